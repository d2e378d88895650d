// Stand-in for Unity's Shader (the real Unity cannot be had here); only what src/ uses.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();

        // The properties the shader declares, in order.
        public readonly List<(string name, ShaderPropertyType type)> properties = new List<(string, ShaderPropertyType)>();

        public bool isSupported = true;

        // One shader per name, made on first use.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // For any non-empty name, this stub makes a shader if none exists, with no properties.
            // Unity's Shader.Find returns null when no shader has that name.
            if (!byName.TryGetValue(name, out Shader s) || s.wasDestroyed)
            {
                s = new Shader { name = name };
                byName[name] = s;
            }
            return s;
        }

        public int GetPropertyCount() => properties.Count;
        public string GetPropertyName(int propertyIndex) => properties[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => properties[propertyIndex].type;

        public int FindPropertyIndex(string propertyName) => properties.FindIndex(p => p.name == propertyName);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}
