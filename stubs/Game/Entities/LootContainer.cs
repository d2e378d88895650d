// Stand-in for 7 Days to Die's LootContainer (loot container kinds) (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;

public partial class LootContainer
{
    // World setting: chance multiplier for loot bags dropped by dead creatures; NoLoot turns them off.
    public static float LootBagChance = 1f;
    public static bool NoLoot;
    public static Dictionary<string, LootContainer> lootList = new Dictionary<string, LootContainer>();

    public string Name;
    // What a bag of this list holds.
    public List<ItemStack> items = new List<ItemStack>();

    public LootContainer(string _name)
    {
        Name = _name;
    }

    public static LootContainer GetLootContainer(string _name, bool _errorOnMiss = true)
    {
        return _name != null && lootList.TryGetValue(_name, out LootContainer c) ? c : null;
    }
}
