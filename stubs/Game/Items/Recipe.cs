// Stand-in for 7 Days to Die's Recipe and CraftingManager (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;

public partial class Recipe
{
    public int itemValueType;
    public int count = 1;
    public bool unlocked;

    public string GetName()
    {
        return ItemClass.GetForId(itemValueType)?.Name;
    }

    public bool IsUnlocked(EntityPlayer _player)
    {
        return unlocked;
    }
}

public partial class CraftingManager
{
    public static readonly List<Recipe> recipes = new List<Recipe>();

    public static Recipe GetRecipe(string _itemName)
    {
        foreach (Recipe r in recipes)
        {
            if (r.GetName() == _itemName)
            {
                return r;
            }
        }
        return null;
    }
}
