/*
 * After each XUiC_Timer update, checks whether the timer's eventData.Data is the portal stone's
 * ChannelMarker by reference. If it is, a secondary action or right mouse press closes the timer's
 * window group, which cancels the channel.
 */
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    // Power-attack-to-cancel for the portal stone channel's timer, polled on
    // every timer update.
    [HarmonyPatch(typeof(XUiC_Timer), "Update")]
    public static class Patch_XUiC_Timer_Update_PortalStoneCancel
    {
        public static void Postfix(XUiC_Timer __instance)
        {
            if (__instance?.eventData == null || __instance.eventData.Data != Patch_ItemActionEat_ExecuteAction_PortalStones.ChannelMarker)
            {
                return;
            }

            PlayerActionsLocal input = __instance.xui?.playerUI?.playerInput;
            // The raw right-mouse check still works when the player input is unavailable.
            if ((input != null && input.Secondary.WasPressed) || Input.GetMouseButtonDown(1))
            {
                Debug.Log("[NecromancerTome] PortalStonePatch: channel cancelled via power attack");
                __instance.xui.playerUI.windowManager.Close(__instance.windowGroup);
            }
        }
    }
}
