// Stand-in for 7 Days to Die's Progression (skills and perks) (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;

public partial class Progression
{
    // The loaded progression classes (skills, perks), by name.
    public static Dictionary<string, ProgressionClass> ProgressionClasses = new Dictionary<string, ProgressionClass>();

    public EntityAlive parent;
    public bool bProgressionStatsChanged;
    public int ExpTotal;
    public Dictionary<string, ProgressionValue> values = new Dictionary<string, ProgressionValue>();

    public Progression(EntityAlive _parent)
    {
        parent = _parent;
    }

    // The entity's value of a loaded progression class (level 0 until raised), or null for an unknown name.
    public ProgressionValue GetProgressionValue(string _name)
    {
        if (_name == null) return null;
        if (values.TryGetValue(_name, out ProgressionValue v)) return v;
        if (!ProgressionClasses.TryGetValue(_name, out ProgressionClass pc)) return null;
        v = new ProgressionValue(pc);
        values[_name] = v;
        return v;
    }

    public void AddLevelExp(int _exp)
    {
        ExpTotal += _exp;
        bProgressionStatsChanged = true;
    }
}

public partial class ProgressionValue
{
    public ProgressionClass ProgressionClass;
    private int level;

    public ProgressionValue(ProgressionClass _class)
    {
        ProgressionClass = _class;
    }

    public string Name => ProgressionClass?.Name;

    public int Level
    {
        get => level;
        set => level = ProgressionClass != null && value > ProgressionClass.MaxLevel ? ProgressionClass.MaxLevel : value;
    }
}

public partial class ProgressionClass
{
    public string Name;
    public int MaxLevel;
    public bool IsCrafting;
    // Crafting level changes seen (player, old level, new level), as the crafting windows would learn of them.
    public List<int[]> craftingChecks = new List<int[]>();

    public ProgressionClass(string _name, int _maxLevel = 1, bool _isCrafting = false)
    {
        Name = _name;
        MaxLevel = _maxLevel;
        IsCrafting = _isCrafting;
    }

    public void HandleCheckCrafting(EntityPlayerLocal _player, int _oldLevel, int _newLevel)
    {
        craftingChecks.Add(new[] { _player != null ? _player.entityId : -1, _oldLevel, _newLevel });
    }
}
