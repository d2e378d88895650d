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

    // No level of detail is set up here: a group has none.
    public class LODGroup : Component
    {
        public LOD[] GetLODs() => new LOD[0];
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
