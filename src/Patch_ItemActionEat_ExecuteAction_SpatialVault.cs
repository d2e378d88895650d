using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Makes the bracelet's Eat action do something useful.
    ///
    ///   secondary -> opens the vault, unless a cancel that opened it was
    ///   accepted a moment ago.
    ///   primary -> starts taking the block under the crosshair
    ///   (see SpatialVaultPickup).
    ///
    /// The vault holds one slot per 10 levels of Necromancy.
    /// </summary>
    [HarmonyPatch(typeof(ItemActionEat), nameof(ItemActionEat.ExecuteAction))]
    public static class Patch_ItemActionEat_ExecuteAction_SpatialVault
    {
        public const string ItemName = "braceletSpatialVault";
        /// <summary>Progression whose level sets the number of vault slots.</summary>
        public const string NecromancySkillName = "craftingNecroNecromancy";
        /// <summary>Reach of the shove ray.</summary>
        public const float MaxRange = 50f;
        /// <summary>How far the shoved zombie travels.</summary>
        public const float ShoveDistance = 6f;

        /// <summary>
        /// PlayerVaults - the runtime session cache keyed by entity id.
        /// Distinct from SpatialVaultPersistence.AttachedVaults, which hangs
        /// off the PlayerDataFile instance.
        /// </summary>
        public static readonly Dictionary<int, Bag> PlayerVaults = new Dictionary<int, Bag>();

        /// <summary>
        /// Only a release of the bracelet by a local player is handled. Everything else runs the
        /// original action, and returning false skips it.
        /// </summary>
        public static bool Prefix(ItemActionData _actionData, bool _bReleased)
        {
            if (!_bReleased) return true;
            if (_actionData?.invData?.itemValue?.ItemClass?.Name != ItemName) return true;
            var localPlayer = _actionData.invData.holdingEntity as EntityPlayerLocal;
            if (localPlayer == null) return true;
            if (_actionData.indexInEntityOfAction == 1)
            {
                // When ConsumeCancelOpen returns true, this release opens nothing.
                if (!SpatialVaultPickup.ConsumeCancelOpen())
                    OpenVault(localPlayer);
            }
            else
            {
                SpatialVaultPickup.Begin(localPlayer, _actionData.invData.itemValue);
            }
            return false;
        }

        /// <summary>Opens the player's vault window, sized by the Necromancy level</summary>
        public static void OpenVault(EntityPlayerLocal player)
        {
            if (SpatialVaultPersistence.IsLocked(player))
            {
                GameManager.ShowTooltip(player, "braceletSpatialVaultUnreadable");
                return;
            }
            int necromancyLevel = player.Progression?.GetProgressionValue(NecromancySkillName)?.Level ?? 0;
            // Integer division: level 9 gives 0 slots, refused below, and level 27 gives 2.
            int slotCount = necromancyLevel / 10;

            if (slotCount <= 0)
            {
                GameManager.ShowTooltip(player, "braceletSpatialVaultTooWeak");
                return;
            }

            if (!PlayerVaults.TryGetValue(player.entityId, out var vault))
            {
                // Used only when nothing is cached for this entity, so the first open after
                // loading reuses the bag from the save instead of starting empty.
                vault = SpatialVaultPersistence.LastLoadedVault
                        ?? new Bag(new Vector2i(slotCount, 1), XUiC_ItemStack.StackLocationTypes.Equipment);
                if (vault == SpatialVaultPersistence.LastLoadedVault)
                {
                    Debug.Log($"[NecromancerTome] SpatialVaultPatch: session cache was empty, adopted the last loaded vault ({vault.SlotCount} slots, {vault.GetUsedSlotCount()} used)");
                }
                PlayerVaults[player.entityId] = vault;
            }
            // The vault only grows. A lower level never shrinks it, so items in higher slots are
            // kept.
            if (vault.SlotCount < slotCount)
            {
                vault.Resize(new Vector2i(slotCount, 1));
            }

            Debug.Log($"[NecromancerTome] SpatialVaultPatch: owner={player.entityId} opened vault, {slotCount} slots (Necromancy level {necromancyLevel})");

            // The close callback saves the local player data, so changes made in the window reach
            // the player file.
            XUiC_BagStorageWindowGroup.Open(
                LocalPlayerUI.GetUIForPlayer(player).xui,
                player, vault, LootContainer.GetLootContainer("roboticDrone"),
                Localization.Get("braceletSpatialVaultWindowTitle"),
                null,
                () => GameManager.Instance.SaveLocalPlayerData());
        }

        /// <summary>
        /// Throws the zombie under the crosshair away from the player,
        /// no wear at all, and gives it the buffInjurySlow buff.
        /// </summary>
        public static void ShoveZombieAtCrosshair(EntityPlayerLocal player)
        {
            if (!Physics.Raycast(player.GetLookRay(), out RaycastHit hit, MaxRange))
            {
                GameManager.ShowTooltip(player, "braceletSpatialVaultNoTarget");
                return;
            }
            Transform rootTransform = RootTransformRefEntity.FindEntityUpwards(hit.collider.transform);
            if (!((rootTransform != null ? rootTransform.GetComponent<Entity>() : null) is EntityZombie zombie) ||
                zombie.IsDead())
            {
                GameManager.ShowTooltip(player, "braceletSpatialVaultNoTarget");
                return;
            }
            zombie.Buffs?.AddBuff("buffInjurySlow");
            // The push is horizontal. Closer than 0.1 (sqrMagnitude 0.01), the player's facing is
            // used so a near-zero vector is never normalized.
            Vector3 away = zombie.position - player.position;
            away.y = 0f;
            away = away.sqrMagnitude > 0.01f ? away.normalized : player.transform.forward;
            // Example: a zombie 3 east of the player lands 6 further east and 1 higher.
            Vector3 destination = zombie.position + away * ShoveDistance + Vector3.up * 1f;
            zombie.SetPosition(destination);
            player.PlayOneShot("swoosh");
            Debug.Log($"[NecromancerTome] SpatialVaultPatch: owner={player.entityId} shoved zombie {zombie.entityId}");
        }
    }
}
