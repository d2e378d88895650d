// Stand-in for 7 Days to Die's block mesh descriptions and texture atlases (the real game cannot be had here); only what src/ uses.
public partial class MeshDescription
{
    public static MeshDescription[] meshes;

    public TextureAtlas textureAtlas;

    // Textures are not loaded here.
    public virtual void ReloadTextureArrays() {}
}

public class TextureAtlas
{
    public UVRectTiling[] uvMapping;
    public UnityEngine.Texture diffuseTexture;
    public UnityEngine.Texture normalTexture;
    public UnityEngine.Texture specularTexture;
}

public class TextureAtlasBlocks : TextureAtlas {}

public struct UVRectTiling {}

public class BlockTextureData
{
    public static BlockTextureData[] list;
}
