/*
 * Handles release of the two portal stone items in the eat action by opening a cancellable timer
 * window in place of the normal action. Before the timer opens, the code adds a buff and starts
 * channel vision. The timer's close handler and OnChannelComplete each remove that buff and end
 * the vision. Completion is routed by the captured item name, either to a bedroll teleport or to a
 * confirmation box that leads to FinalSlides. ChannelMarker is shared state that the timer-update
 * patch compares by reference to find this timer.
 */
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    // Fires when a portal stone (thrownStonePortalBlue / thrownStonePortalBlack)
    // is released. Both variants first run the same channel timer; blue then
    // teleports the owner to their bedroll, black asks for confirmation and
    // hands over to FinalSlides.Begin.
    //
    // Must be a Prefix: returning false skips the original ItemActionEat.ExecuteAction.
    [HarmonyPatch(typeof(ItemActionEat), "ExecuteAction")]
    public static class Patch_ItemActionEat_ExecuteAction_PortalStones
    {
        /// <summary>
        /// Compared against ItemClass.Name in Prefix, and any other name lets the original action
        /// run.
        /// </summary>
        public const string BlueStoneName = "thrownStonePortalBlue";
        public const string BlackStoneName = "thrownStonePortalBlack";

        /// <summary>
        /// Duration handed to XUiC_Timer.OpenTimer, after which FullTimeFinishEvent fires.
        /// </summary>
        public const float ChannelSeconds = 10f;

        /// <summary>
        /// Added when the channel starts and removed on both the cancel and completion paths.
        /// </summary>
        public const string ChannelBuffName = "buffNecroPortalChannel";

        public static bool Prefix(ItemActionData _actionData, bool _bReleased)
        {
            if (!_bReleased)
            {
                return true; // press: never touch it
            }

            // Any null link in this chain yields null, which matches neither stone name, so the
            // original action runs.
            string itemName = _actionData?.invData?.itemValue?.ItemClass?.Name;
            if (itemName != BlueStoneName && itemName != BlackStoneName)
            {
                return true; // some other item - leave it alone
            }

            if (!(_actionData.invData.holdingEntity is EntityPlayerLocal player))
            {
                return true; // defensive; held items should always have one
            }

            Debug.Log("[NecromancerTome] PortalStonePatch: channel started for " + itemName + ", owner=" + player.entityId);

            player.PlayOneShot("swoosh");

            // The buff and vision are started only after every early exit has passed, so a
            // passed-through press never leaves them applied.
            player.Buffs.AddBuff(ChannelBuffName, -1, true, false, -1f);
            ChannelVision.Begin(player);

            TimerEventData timer = new TimerEventData
            {
                CloseOnHit = true,
                CancelWithActivateButton = true,
                // Used as an identity tag so Patch_XUiC_Timer_Update_PortalStoneCancel
                // can tell this timer apart from any other timer window.
                Data = ChannelMarker
            };

            // The lambda captures player and itemName, so the completion handler knows which stone
            // was used without reading the item again.
            timer.FullTimeFinishEvent += data => OnChannelComplete(player, itemName);

            timer.CloseEvent += data =>
            {
                Debug.Log("[NecromancerTome] PortalStonePatch: channel cancelled for " + itemName + ", owner=" + player.entityId);
                player.Buffs.RemoveBuff(ChannelBuffName);
                ChannelVision.End(player);
            };

            // Any name other than blue can only be black here, because of the name check above.
            string timerTextKey = itemName == BlueStoneName ? "thrownStonePortalBlueChanneling" : "thrownStonePortalBlackChanneling";
            XUiC_Timer.OpenTimer(LocalPlayerUI.GetUIForPlayer(player).xui, ChannelSeconds, timer, -1f, global::Localization.Get(timerTextKey));

            return false;
        }

        public static void OnChannelComplete(EntityPlayerLocal player, string itemName)
        {
            Debug.Log("[NecromancerTome] PortalStonePatch: channel completed for " + itemName + ", owner=" + player.entityId);
            player.Buffs.RemoveBuff(ChannelBuffName);
            ChannelVision.End(player);
            // Black returns early so it never reaches the bedroll teleport.
            if (itemName == BlackStoneName)
            {
                ShowBlackPortalConfirmation(player);
                return;
            }

            TeleportToBedroll(player);
        }

        public static void ShowBlackPortalConfirmation(EntityPlayerLocal player)
        {
            XUiC_MessageBoxWindowGroup.ShowCustom(
                LocalPlayerUI.GetUIForPlayer(player).xui,
                global::Localization.Get("thrownStonePortalBlackConfirmTitle"),
                global::Localization.Get("thrownStonePortalBlackConfirmText"),
                "",
                mb =>
                {
                    // Only button 0 triggers ActivateBlackPortal, and the No button on index 2
                    // just closes the box with no further action.
                    mb.Buttons[0].DefaultConfirm("xuiYes", () => ActivateBlackPortal(player));
                    mb.Buttons[2].DefaultCancel("xuiNo");
                },
                false,
                true,
                -1,
                2);
        }

        public static void ActivateBlackPortal(EntityPlayerLocal player)
        {
            Debug.Log("[NecromancerTome] PortalStonePatch: black portal confirmed by owner=" + player.entityId + ", handing over to FinalSlides");
            FinalSlides.Begin(player);
        }

        public static void TeleportToBedroll(EntityPlayerLocal player)
        {
            PersistentPlayerData pData = player.PersistentPlayerData;
            // With no persistent data or no bedroll, the player only gets a tooltip and the
            // stone's channel ends without effect.
            if (pData == null || !pData.HasBedrollPos)
            {
                GameManager.ShowTooltip(player, "thrownStonePortalBlueNoBedroll");
                Debug.LogWarning("[NecromancerTome] PortalStonePatch: owner=" + player.entityId + " has no bedroll set, can't teleport");
                return;
            }

            Vector3i bedrollPos = pData.BedrollPos;
            // Centres the player on the bedroll block and places them one block up, e.g. a bedroll
            // at (10, 64, -3) gives (10.5, 65, -2.5).
            Vector3 position = new Vector3(bedrollPos.x + 0.5f, bedrollPos.y + 1f, bedrollPos.z + 0.5f);
            // The teleport package is built and processed directly against the local world and
            // game manager.
            NetPackageManager.GetPackage<NetPackageTeleportPlayer>().Setup(position, null, false).ProcessPackage(GameManager.Instance.World, GameManager.Instance);

            player.PlayOneShot("spawnInStinger");

            Debug.Log("[NecromancerTome] PortalStonePatch: owner=" + player.entityId + " teleported to bedroll " + bedrollPos);
        }

        // Identity tag for the one open timer this patch owns (see Prefix's Data=
        // assignment).
        public static readonly object ChannelMarker = new object();
    }
}
