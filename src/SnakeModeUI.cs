/*
 * Two Harmony patches give the necro knife its own radial menu. The HasRadial postfix makes the
 * knife report a radial while neither snake mode nor the mind palace is active, and the
 * SetupRadial prefix fills that radial with three entries and sends the player's choice to
 * SnakeMode.OnRadialCommand.
 */
using GUI_2;
using HarmonyLib;
using static XUiC_Radial;

namespace NecromancerTome
{
    // Knife radial: 0 - human, 1 - snake spirit, 2 - mind palace.
    // By day slots 1 and 2 show the clock instead.
    [HarmonyPatch(typeof(ItemAction), "HasRadial")]
    [HarmonyPriority(Priority.High)] // before the hand holds' radial
    public static class Patch_ItemAction_HasRadial_SnakeKnife
    {
        public static void Postfix(ItemAction __instance, ref bool __result)
        {
            // Only a false result is turned into true, so an item action that already has a radial
            // keeps it; while either mode is active the knife offers no radial at all.
            if (!__result && !SnakeMode.Active && !MindPalace.Active && SnakeMode.IsKnife(__instance.item))
            {
                __result = true;
            }
        }
    }


    [HarmonyPatch(typeof(ItemAction), "SetupRadial")]
    [HarmonyPriority(Priority.High)] // before the hand holds' radial
    public static class Patch_ItemAction_SetupRadial_SnakeKnife
    {
        public const string MindPalaceIcon = "ui_game_symbol_book";

        /// <summary>
        /// For the knife, returning false skips the game's own SetupRadial; for every other item,
        /// returning true lets the original run unchanged.
        /// </summary>
        public static bool Prefix(ItemAction __instance, XUiC_Radial _xuiRadialWindow, EntityPlayerLocal _epl)
        {
            if (!SnakeMode.IsKnife(__instance.item))
            {
                return true;
            }

            // Old entries are cleared first so that only indices 0, 1 and 2 remain;
            // OnRadialCommand acts on 1 and 2, so choosing entry 0 does nothing.
            _xuiRadialWindow.ResetRadialEntries();
            _xuiRadialWindow.CreateRadialEntry(0, "ui_game_symbol_player", "UIAtlas", "", Localization.Get("necroSnakeModeHuman"), true);
            // Night is checked when the radial is built. A radial opened just before dawn can
            // still offer entry 1, and Enter then refuses it with its own night check.
            if (SnakeMode.IsNight())
            {
                _xuiRadialWindow.CreateRadialEntry(1, "ui_game_symbol_tracking_snake", "UIAtlas", "", Localization.Get("necroSnakeModeSnake"), false);
            }
            else
            {
                _xuiRadialWindow.CreateRadialEntry(1, SnakeMode.DayIcon, "UIAtlas", "", Localization.Get("necroSnakeModeDay"), false);
            }
            if (SnakeMode.IsNight())
            {
                _xuiRadialWindow.CreateRadialEntry(2, MindPalaceIcon, "UIAtlas", "", Localization.Get("necroMindModePalace"), false);
            }
            else
            {
                _xuiRadialWindow.CreateRadialEntry(2, SnakeMode.DayIcon, "UIAtlas", "", Localization.Get("necroSnakeModeDay"), false);
            }
            // the hint shows the reload button
            _xuiRadialWindow.SetCommonData(UIUtils.GetButtonIconForAction(_epl.playerInput.Reload), SnakeMode.OnRadialCommand, null, 0, false);
            return false;
        }
    }
}
