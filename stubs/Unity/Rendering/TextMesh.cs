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

        // The box of the text's mesh: a line is a tenth of the font size high (times the character size), a character
        // half as wide; it lies on its anchor.
        public Bounds TextBounds()
        {
            if (string.IsNullOrEmpty(text)) return new Bounds();
            string[] lines = text.Split('\n');
            float h = fontSize * characterSize * 0.1f, w = 0f;
            foreach (string line in lines) w = Mathf.Max(w, line.Length * h * 0.5f);
            Vector3 size = new Vector3(w, lines.Length * h, 0f);
            int a = (int)anchor;
            return new Bounds(new Vector3((1 - a % 3) * size.x * 0.5f, (a / 3 - 1) * size.y * 0.5f, 0f), size);
        }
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
