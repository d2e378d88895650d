// Stand-in for Unity's textures (the real Unity cannot be had here); only what src/ uses.
// No pixels are kept: nothing is drawn.
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        public int m_Width;
        public int m_Height;

        public int width => m_Width;
        public int height => m_Height;
        public FilterMode filterMode = FilterMode.Bilinear;
        public bool isReadable = true;
        public int mipmapCount = 1;
        public GraphicsFormat graphicsFormat;
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;

        public TextureFormat format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) {}

        /// <summary>
        /// mipChain is ignored here and mipmapCount stays 1, unlike Unity, which gives a texture
        /// with a mip chain more than one level when it is larger than 1x1.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = width;
            m_Height = height;
            format = textureFormat;
        }

        public static Texture2D whiteTexture => white ?? (white = new Texture2D(4, 4) { name = "whiteTexture" });

        public bool Reinitialize(int width, int height)
        {
            m_Width = width;
            m_Height = height;
            return true;
        }

        // Reads from RenderTexture.active: nothing is rendered here, so the texture stays blank.
        public void ReadPixels(Rect source, int destX, int destY) {}

        public void Apply() {}
    }

    public class Texture2DArray : Texture
    {
        public int depth;
        public TextureFormat format;

        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = width;
            m_Height = height;
            this.depth = depth;
            format = textureFormat;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTextureFormat format;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width;
            m_Height = height;
            this.format = format;
        }

        /// <summary>
        /// This stub makes a new texture on every call, while Unity hands out pooled ones.
        /// ReleaseTemporary marks the texture destroyed here, while Unity returns it to the pool
        /// for reuse.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null) temp.wasDestroyed = true;
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0 }
}
