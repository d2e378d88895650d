/*
 * Identifies the geo ossuary collector block and checks which of its mod slots hold a resource
 * from a fixed list. A Harmony postfix on the dew collector mod grid limits each ossuary mod slot
 * to one item from that list. Helpers map an output type name to a mod slot index and read the
 * listed resource lying in that slot.
 */
using System;
using HarmonyLib;

namespace NecromancerTome
{
    /// <summary>
    /// Урна-сборщик: в слоты модов принимает только перечисленные ресурсы
    /// </summary>
    public static class GeoOssuary
    {
        public const string BlockName = "necroGeoOssuary";

        public static readonly string[] ResourceNames =
        {
            "resourceRockSmall", "resourceCoal", "resourcePotassiumNitratePowder", "resourceScrapIron", "resourceOilShale",
        };

        private static ItemClass[] resourceClasses;
        public static ItemClass[] ResourceClasses
        {
            get
            {
                // Resolved on first read and then cached. The array keeps the order of
                // ResourceNames.
                if (resourceClasses == null)
                {
                    resourceClasses = new ItemClass[ResourceNames.Length];
                    for (int i = 0; i < ResourceNames.Length; i++)
                        resourceClasses[i] = ItemClass.GetItemClass(ResourceNames[i], false);
                }
                return resourceClasses;
            }
        }

        public static bool Is(Block block)
        {
            // Matches by exact block name.
            return block != null && block.GetBlockName() == BlockName;
        }

        public static bool Is(TileEntityCollector te)
        {
            return te != null && Is(te.blockValue.Block);
        }

        /// <summary>Номер слота мода по имени типа выхода «os1», «os2»...; -1, если имя не такое</summary>
        public static int ModSlotOf(BlockCollector.OutputType outputType)
        {
            string name = outputType != null ? outputType.Name : null;
            if (name == null || name.Length != 3 || !name.StartsWith("os")) return -1;
            // The third character minus '1' gives a zero-based index, so os1 gives 0 and os2 gives
            // 1.
            return name[2] - '1';
        }

        /// <summary>Ресурс из списка, лежащий в слоте мода, или null</summary>
        public static ItemClass ResourceIn(TileEntityCollector te, int modSlot)
        {
            ItemStack[] slots = te.ModSlots;
            // Negative or too-large indices, a missing slot array and empty stacks all return
            // null.
            if (modSlot < 0 || slots == null || modSlot >= slots.Length) return null;
            ItemStack stack = slots[modSlot];
            if (stack == null || stack.IsEmpty()) return null;
            ItemClass itemClass = stack.itemValue.ItemClass;
            // The item class name is compared against ResourceNames.
            if (itemClass == null || Array.IndexOf(ResourceNames, itemClass.Name) < 0) return null;
            return itemClass;
        }
    }

    /// <summary>
    /// В урне каждый слот мода держит ровно один предмет и только ресурс из списка;
    /// у обычных сборщиков ограничение количества снимается
    /// </summary>
    [HarmonyPatch(typeof(XUiC_DewCollectorModGrid), "SetTileEntity")]
    public static class Patch_XUiC_DewCollectorModGrid_SetTileEntity_GeoOssuary
    {
        public static void Postfix(XUiC_DewCollectorModGrid __instance, TileEntityCollector te)
        {
            bool geo = GeoOssuary.Is(te);
            foreach (XUiC_ItemStack ctl in __instance.itemControllers)
            {
                XUiC_RequiredItemStack stack = ctl as XUiC_RequiredItemStack;
                if (stack == null) continue;
                // Every required-item stack control in the grid is set to 1 for the ossuary and to
                // -1 otherwise. The allowed classes and the required-only flag are set only for
                // the ossuary.
                stack.OverrideStackCount = geo ? 1 : -1;
                if (geo)
                {
                    stack.SetAllowedItemClasses(GeoOssuary.ResourceClasses);
                    stack.RequiredItemOnly = true;
                }
            }
        }
    }
}
