// Stand-in for Unity's TextMesh and Font (the real Unity cannot be had here); only what src/ uses.
using System;

namespace UnityEngine
{
    public class Font : Object
    {
        // Raised when a font's atlas texture is rebuilt (nothing rebuilds one here).
        public static event Action<Font> textureRebuilt;

        public Material material;

        public static void OnTextureRebuilt(Font font) => textureRebuilt?.Invoke(font);
    }

    public class TextMesh : Component
    {
        public string text = "";
        public Font font;
        public int fontSize;
        public float characterSize = 1f;
        public TextAnchor anchor = TextAnchor.UpperLeft;
        public TextAlignment alignment = TextAlignment.Left;
        public Color color = Color.white;
    }

    public class LODGroup : Component
    {
        private LOD[] m_LODs = new LOD[0];

        public LOD[] GetLODs() => (LOD[])m_LODs.Clone();

        public void SetLODs(LOD[] lods) => m_LODs = (LOD[])lods.Clone();
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }
}
