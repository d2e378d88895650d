// Stand-in for Unity's LayerMask (the real Unity cannot be had here); only what src/ uses.
namespace UnityEngine
{
    public struct LayerMask
    {
        // Layer names by number; the host may name the game's layers.
        public static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "" };

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : System.Array.IndexOf(names, layerName);

        public static string LayerToName(int layer) => layer >= 0 && layer < names.Length ? names[layer] : "";
    }
}
