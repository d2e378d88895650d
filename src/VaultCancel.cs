using HarmonyLib;
using InControl;
using UnityEngine;

namespace NecromancerTome
{
	// A power attack (secondary action or right mouse button) while the pickup timer is running
	// cancels the pickup: the timer window is closed and the vault is opened again for the owner.
	[HarmonyPatch(typeof(XUiC_Timer), "Update")]
	public static class Patch_XUiC_Timer_Update_VaultPickupCancel
	{
		public static void Postfix(XUiC_Timer __instance)
		{
			// Update runs for every timer. Only timers that carry a pickup job with a player are
			// affected.
			SpatialVaultPickup.PickupJob job = __instance?.eventData?.Data as SpatialVaultPickup.PickupJob;
			if (job == null || job.Player == null) return;

			PlayerActionsLocal input = __instance.xui?.playerUI?.playerInput;
			bool cancelPressed = (input != null && input.Secondary.WasPressed) || Input.GetMouseButtonDown(1);
			if (!cancelPressed) return;

			EntityPlayerLocal player = job.Player;
			UnityEngine.Debug.Log("[NecromancerTome] SpatialVaultPickup: pickup cancelled via power attack by owner=" + player.entityId);
			// The timer window is closed before the vault opens again.
			__instance.xui.playerUI.windowManager.Close(__instance.windowGroup, false);
			// Records the cancel in unscaled time, so pausing or slowing the game does not change
			// it.
			SpatialVaultPickup.CancelOpenedVaultAt = Time.unscaledTime;
			Patch_ItemActionEat_ExecuteAction_SpatialVault.OpenVault(player);
		}
	}
}
