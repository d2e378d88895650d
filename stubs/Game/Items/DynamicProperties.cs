// Stand-in for 7 Days to Die's DynamicProperties (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;
using System.Globalization;

public partial class DynamicProperties
{
    public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
    // A property's data="..." beside its value, by the property's name.
    public readonly Dictionary<string, string> Data = new Dictionary<string, string>();

    public bool Contains(string _name)
    {
        return Values.ContainsKey(_name);
    }

    public void SetValue(string _name, string _value)
    {
        Values[_name] = _value;
    }

    public string GetString(string _name)
    {
        return Values.TryGetValue(_name, out string v) ? v : string.Empty;
    }

    public int GetInt(string _name)
    {
        return Values.TryGetValue(_name, out string v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int r) ? r : 0;
    }

    public float GetFloat(string _name)
    {
        return Values.TryGetValue(_name, out string v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float r) ? r : 0f;
    }

    public bool GetBool(string _name)
    {
        return Values.TryGetValue(_name, out string v) && bool.TryParse(v, out bool r) && r;
    }
}
