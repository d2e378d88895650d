// Stand-in for Unity's AssetBundle (the real Unity cannot be had here); only what src/ uses.
// Bundle files cannot be read here: a bundle holds the assets a test put in it (AssetBundle.ForPath).
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private static readonly Dictionary<string, AssetBundle> byPath = new Dictionary<string, AssetBundle>();

        public readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle ForPath(string path)
        {
            string full = Path.GetFullPath(path);
            if (!byPath.TryGetValue(full, out AssetBundle bundle))
            {
                bundle = new AssetBundle { name = Path.GetFileName(path) };
                byPath[full] = bundle;
            }
            return bundle;
        }

        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? ForPath(path) : null;

        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out Object o) ? o as T : null;
    }
}
