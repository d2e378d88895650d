/*
 * Harmony postfix on the block-shape radial menu that, when the held item is a skull decoration,
 * adds an entry 40 for cancelling the decoration plus one entry for switching to the other
 * placement: 42 (back) when holding the center variant, otherwise 41 (center). It then routes the
 * chosen entry to SkullDecorPlace.OnBlockMenu with the holding slot index as context, valid only
 * while that same slot stays held.
 */
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    // колесо формы блока (в руке - череп-декорация или ее готовая версия):
    // 40 = отмена декорации, 41 = посадка в центр, 42 = назад.
    [HarmonyPatch(typeof(XUiC_Radial), "SetupBlockShapeData")]
    public static class Patch_XUiC_Radial_SetupBlockShapeData_SkullDecor
    {
        public static void Postfix(XUiC_Radial __instance)
        {
            EntityPlayerLocal player = __instance.xui?.playerUI?.entityPlayer;
            ItemClass held = player?.inventory?.holdingItem;
            if (!SkullDecorPlace.IsDecor(held))
                return;

            __instance.CreateRadialEntry(40, "necroSkull", "ItemIconAtlas", "", Localization.Get("necroSkullModeOff", false), false);

            if (held.Name == "necroSkullDecorCenter")
                __instance.CreateRadialEntry(42, "ui_game_symbol_skull", "UIAtlas", "", Localization.Get("necroSkullDecorBack", false), false);
            else
                __instance.CreateRadialEntry(41, "ui_game_symbol_skull", "UIAtlas", "", Localization.Get("necroSkullDecorCenter", false), false);

            __instance.SetCommonData(GUI_2.UIUtils.GetButtonIconForAction(__instance.xui.playerUI.playerInput.Activate), SkullDecorPlace.OnBlockMenu, new XUiC_Radial.RadialContextHoldingSlotIndex(player.inventory.holdingItemIdx), -1, true, XUiC_Radial.RadialValidSameHoldingSlotIndex);
        }
    }
}
