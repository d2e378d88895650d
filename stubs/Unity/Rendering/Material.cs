// Stand-in for Unity's Material and MaterialPropertyBlock (the real Unity cannot be had here); only what src/ uses.
// A material keeps what was set on it; a property also counts as present when its shader declares it.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public class Material : Object
    {
        public Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Dictionary<string, float> floats = new Dictionary<string, float>();
        public Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        public HashSet<string> keywords = new HashSet<string>();
        public Dictionary<string, string> tags = new Dictionary<string, string>();

        public Shader shader;
        /// <summary>
        /// The queue here is Geometry unless set, whatever the shader, unlike Unity, where a
        /// material without its own queue reports the queue of its shader.
        /// </summary>
        public int renderQueue = (int)RenderQueue.Geometry;
        public bool enableInstancing;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            enableInstancing = source.enableInstancing;
            globalIlluminationFlags = source.globalIlluminationFlags;
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
            textures = new Dictionary<string, Texture>(source.textures);
            keywords = new HashSet<string>(source.keywords);
            tags = new Dictionary<string, string>(source.tags);
        }

        public override void OnCloned()
        {
            colors = new Dictionary<string, Color>(colors);
            floats = new Dictionary<string, float>(floats);
            textures = new Dictionary<string, Texture>(textures);
            keywords = new HashSet<string>(keywords);
            tags = new Dictionary<string, string>(tags);
        }

        private bool Declares(string name, ShaderPropertyType? type)
        {
            if (shader == null) return false;
            int i = shader.FindPropertyIndex(name);
            return i >= 0 && (type == null || shader.GetPropertyType(i) == type);
        }

        public bool HasProperty(string name) => colors.ContainsKey(name) || floats.ContainsKey(name) || textures.ContainsKey(name) || Declares(name, null);

        public bool HasColor(string name) => colors.ContainsKey(name) || Declares(name, ShaderPropertyType.Color);

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public void SetColor(string name, Color value) => colors[name] = value;
        /// <summary>
        /// In this stub, a name never set gives clear black (0,0,0,0) even when the shader declares
        /// it. Unity gives the shader's default value instead. GetFloat (0) and GetTexture (null)
        /// work the same way here.
        /// </summary>
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : default(Color);

        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out float f) ? f : 0f;

        public void SetInt(string name, int value) => floats[name] = value;

        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        public void SetOverrideTag(string tag, string val) => tags[tag] = val;
    }

    public class MaterialPropertyBlock
    {
        public readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public void SetColor(string name, Color value) => colors[name] = value;
        public void SetFloat(string name, float value) => floats[name] = value;

        public void Clear()
        {
            colors.Clear();
            floats.Clear();
        }

        public void CopyFrom(MaterialPropertyBlock other)
        {
            Clear();
            foreach (KeyValuePair<string, Color> kv in other.colors) colors[kv.Key] = kv.Value;
            foreach (KeyValuePair<string, float> kv in other.floats) floats[kv.Key] = kv.Value;
        }
    }
}
