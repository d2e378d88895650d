// Stand-in for Unity's immediate-mode GUI (the real Unity cannot be had here); only what src/ uses.
// Nothing is drawn: labels' text and textures' names are recorded for the example and the tests.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        // Text of each label drawn this frame (UnityHost.Frame() clears it when a frame starts).
        public static readonly List<string> Drawn = new List<string>();

        // Name of each texture drawn this frame (cleared with Drawn).
        public static readonly List<string> DrawnTextures = new List<string>();

        public static Color color { get; set; } = Color.white;

        public static GUISkin skin { get; set; } = new GUISkin();

        public static void Label(Rect position, string text) => Drawn.Add(text);

        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);

        public static void DrawTexture(Rect position, Texture image) => DrawnTextures.Add(image != null ? image.name : "");

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image);

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTexture(position, image);
    }

    public class GUISkin : Object
    {
        public GUIStyle label = new GUIStyle();
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public TextClipping clipping;
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() {}

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            clipping = other.clipping;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public class Event
    {
        public static Event current { get; set; } = new Event { type = EventType.Repaint };

        public EventType type;
    }

    public enum EventType { Repaint = 7 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextAlignment { Left, Center, Right }
}
