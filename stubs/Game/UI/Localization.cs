// Stand-in for 7 Days to Die's Localization (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;

// Texts by key, filled by the host; a key with no text comes back as itself.
public partial class Localization
{
    public static Dictionary<string, string> dictionary = new Dictionary<string, string>();

    public static string Get(string _key, bool _caseInsensitive = false, string _language = null)
    {
        if (_key != null && dictionary.TryGetValue(_key, out string text))
        {
            return text;
        }
        return _key;
    }
}
