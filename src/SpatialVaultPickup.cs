using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Channel-then-take pick up of the block under the crosshair.
    ///
    /// Primary begins a channel toward the block - ten seconds plus one per
    /// block of distance - shown as a HUD timer, with ChannelVision active
    /// until the timer closes.  When the timer runs out the block is checked
    /// again and taken: `BlockValue.ToItemValue()` gives the item the block
    /// was made from, it goes into the vault, and the block is set to air
    /// through `World.SetBlockRPC`.  <br />
    /// A taken block charges one point of wear to each `resourceBloodSphere`
    /// on the bracelet for every second of the channel.
    /// </summary>
    public static class SpatialVaultPickup
    {
        /// <summary>Channel before the block is taken</summary>
        public const float BaseChannelSeconds = 10f;
        /// <summary>Added per whole block of distance to the target</summary>
        public const float SecondsPerBlock = 1f;
        public const string MsgRepairFirst = "ttRepairBeforePickup";
        public const string MsgBlockMissing = "ttBlockMissingPickup";
        public const string MsgInUse = "ttCantPickupInUse";
        public const string MsgNotEmpty = "ttWorkstationNotEmpty";
        public const string MsgNoBlock = "braceletSpatialVaultNoBlock";
        public const string MsgNoItemForm = "braceletSpatialVaultNoItemForm";
        public const string MsgVaultFull = "braceletSpatialVaultFull";
        public const string MsgChanneling = "braceletSpatialVaultPickupChanneling";
        public const string MsgTraderArea = "braceletSpatialVaultTraderArea";
        public const string MsgIndestructible = "braceletSpatialVaultIndestructible";
        public const string MsgNoMod = "braceletSpatialVaultNoMod";
        public const string DeniedSound = "ui_denied";
        public const string ChargeItemName = "resourceBloodSphere";

        /// <summary>
        /// Job state captured at Begin.
        /// </summary>
        public class PickupJob
        {
            public EntityPlayerLocal Player;
            public Vector3i Position;
            /// <summary>Block as it was when the channel started</summary>
            public BlockValue Expected;
            public ItemValue Bracelet;
            public float ChannelSeconds;
        }

        public static void Begin(EntityPlayerLocal _player, ItemValue _bracelet)
        {
            if (_bracelet == null || !_bracelet.HasMods())
            {
                Deny(_player, MsgNoMod);
                return;
            }
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (world == null) return;
            WorldRayHitInfo hitInfo = _player.HitInfo;
            if (hitInfo == null || !hitInfo.bHitValid)
            {
                Deny(_player, MsgNoBlock);
                return;
            }
            Vector3i position = hitInfo.hit.blockPos;
            BlockValue blockValue = world.GetBlock(position);
            if (blockValue.isair || blockValue.Block == null)
            {
                Deny(_player, MsgNoBlock);
                return;
            }
            // A child cell of a multiblock is redirected to its parent, so the checks, the
            // expected type and the later removal all use the parent position.
            if (blockValue.Block.isMultiBlock && blockValue.ischild)
            {
                position = blockValue.Block.multiBlockPos.GetParentPos(position, blockValue);
                blockValue = world.GetBlock(position);
                if (blockValue.isair || blockValue.Block == null)
                {
                    Deny(_player, MsgNoBlock);
                    return;
                }
            }
            if (!CanTakeHere(world, position, blockValue, _player)) return;
            // Damaged blocks are refused rather than stored, since the item form carries no
            // damage.
            if (blockValue.damage > 0)
            {
                Deny(_player, MsgRepairFirst);
                return;
            }
            ItemValue itemValue = blockValue.ToItemValue();
            if (itemValue == null || itemValue.IsEmpty())
            {
                Deny(_player, MsgNoItemForm);
                return;
            }
            if (!CanTakeTileEntity(world, position, _player)) return;
            Bag vault = GetVault(_player);
            if (vault == null) return;
            // This only tests for space. The item is added when the channel ends, so the vault can
            // fill in the meantime and AddItem can still fail then.
            if (!vault.CanTakeItem(new ItemStack(itemValue, 1)))
            {
                Deny(_player, MsgVaultFull);
                return;
            }
            // At 7.6 blocks away this gives 10 + 7 = 17 seconds, and each sphere is charged 17
            // points of wear.
            float channelSeconds = ChannelSecondsFor(hitInfo);
            var timerData = new TimerEventData
            {
                Data = new PickupJob
                {
                    Player = _player,
                    Position = position,
                    Expected = blockValue,
                    Bracelet = _bracelet,
                    ChannelSeconds = channelSeconds
                },
                CloseOnHit = true,
                CancelWithActivateButton = true
            };
            timerData.FullTimeFinishEvent += OnChannelComplete;
            // The vision ends however the timer closes, including a hit or a cancel.
            // OnChannelComplete also ends it, in case it runs first.
            timerData.CloseEvent += _ => ChannelVision.End(_player);
            XUiC_Timer.OpenTimer(LocalPlayerUI.GetUIForPlayer(_player).xui, channelSeconds, timerData, -1f,
                Localization.Get(MsgChanneling), true);
            ChannelVision.Begin(_player);
            Debug.Log($"[NecromancerTome] SpatialVaultPickup: owner={_player.entityId} started taking {blockValue.Block.GetBlockName()} at {position} - {Mathf.Sqrt(hitInfo.hit.distanceSq):0.##} blocks away, {channelSeconds:0.#}s channel");
        }

        /// <summary>
        /// Runs when the channel timer completes: checks the block again,
        /// puts it into the vault, removes it from the world and charges
        /// the bracelet.
        /// </summary>
        public static void OnChannelComplete(TimerEventData _timerData)
        {
            // Data is an object, so a timer with other data, or a job without a player, is
            // ignored.
            if (!(_timerData.Data is PickupJob job) || job.Player == null) return;
            ChannelVision.End(job.Player);
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (world == null) return;
            BlockValue blockValue = world.GetBlock(job.Position);
            // The world may have changed during the channel, so every check from Begin is repeated
            // on the current block.
            if (!CanTakeHere(world, job.Position, blockValue, job.Player)) return;
            if (blockValue.damage > 0)
            {
                Deny(job.Player, MsgRepairFirst);
                return;
            }
            // Only the type is compared, so a block still of the same type passes even if its
            // other state changed.
            if (blockValue.isair || blockValue.Block == null || blockValue.type != job.Expected.type)
            {
                Deny(job.Player, MsgBlockMissing);
                return;
            }
            if (!CanTakeTileEntity(world, job.Position, job.Player)) return;
            ItemValue itemValue = blockValue.ToItemValue();
            if (itemValue == null || itemValue.IsEmpty())
            {
                Deny(job.Player, MsgNoItemForm);
                return;
            }
            Bag vault = GetVault(job.Player);
            if (vault == null) return;
            // The vault is filled before the block is cleared. When the vault is full, the block
            // stays in the world, no charge is spent and nothing is saved.
            if (!vault.AddItem(new ItemStack(itemValue, 1)))
            {
                Deny(job.Player, MsgVaultFull);
                return;
            }
            world.SetBlockRPC(job.Position, BlockValue.Air);
            float spent = SpendCharge(job);
            // Saving right after the removal keeps the stored item and the missing block in step
            // in the player file.
            GameManager.Instance.SaveLocalPlayerData();
            Debug.Log($"[NecromancerTome] SpatialVaultPickup: owner={job.Player.entityId} took {blockValue.Block.GetBlockName()} at {job.Position} into the vault for {spent:0.#} of charge");
        }

        /// <summary>
        /// Taking the block charges one point of wear per second of the
        /// channel to every sphere on the bracelet; a sphere is removed
        /// from the bracelet when MaxUseTimes runs out.  Returns the charge
        /// spent, 0 when the sphere is absent.
        /// </summary>
        public static float SpendCharge(PickupJob _job)
        {
            ItemValue braceletValue = _job.Bracelet;
            if (braceletValue == null ||
                braceletValue.ModificationCount == 0 ||
                _job.ChannelSeconds <= 0f)
                return 0f;
            float spent = 0f;
            bool sphereRemoved = false;
            for (int slot = 0; slot < braceletValue.ModificationCount; slot++)
            {
                ItemValue modValue = braceletValue.GetModification(slot);
                if (modValue == null || modValue.IsEmpty() ||
                    modValue.ItemClass == null ||
                    modValue.ItemClass.Name != ChargeItemName)
                    continue;
                // With MaxUseTimes at 0, any use would remove the sphere at once, so such a sphere
                // is skipped and not charged.
                int maxUseTimes = modValue.MaxUseTimes;
                if (maxUseTimes <= 0)
                {
                    Debug.LogWarning($"[NecromancerTome] SpatialVaultPickup: sphere in slot {slot} has MaxUseTimes 0 - nothing to spend, flask kept. Check the DegradationMax passive_effect in Config/item_modifiers.xml");
                    continue;
                }
                // Every matching sphere is charged the full channel time; it is not split between
                // them. Two spheres and a 12 s channel give 24 spent. One sphere at 30/100 moves
                // to 42/100.
                modValue.UseTimes += _job.ChannelSeconds;
                spent += _job.ChannelSeconds;
                if (modValue.UseTimes >= maxUseTimes)
                {
                    // The spent sphere is cleared from its slot, so a later pickup skips that
                    // slot.
                    braceletValue.SetModification(slot, ItemValue.None);
                    sphereRemoved = true;
                    Debug.Log($"[NecromancerTome] SpatialVaultPickup: sphere in slot {slot} ran out ({modValue.UseTimes:0.#}/{maxUseTimes}) - sphere removed from the bracelet");
                }
                else
                {
                    Debug.Log($"[NecromancerTome] SpatialVaultPickup: sphere in slot {slot} now {modValue.UseTimes:0.#}/{maxUseTimes} used");
                }
            }
            if (sphereRemoved)
            {
                _job.Player.PlayOneShot("itembreak");
            }
            if (spent > 0f && _job.Player.inventory != null)
            {
                // Refreshes the toolbelt so the new wear and any removed sphere show on the held
                // bracelet.
                _job.Player.inventory.CallOnToolbeltChangedInternal();
            }
            return spent;
        }

        /// <summary>
        /// How long the channel runs: BaseChannelSeconds plus
        /// SecondsPerBlock for every WHOLE block of distance to the target.
        /// </summary>
        public static float ChannelSecondsFor(WorldRayHitInfo _hitInfo)
        {
            float distance = Mathf.Sqrt(_hitInfo.hit.distanceSq);
            // Partial blocks are dropped: 3.9 blocks counts as 3, giving 13 seconds.
            int wholeBlocks = Mathf.Max(0, Mathf.FloorToInt(distance));
            return BaseChannelSeconds + wholeBlocks * SecondsPerBlock;
        }

        /// <summary>
        /// Returns false and tells the player why when this block can't be
        /// carried into the vault.
        /// </summary>
        public static bool CanTakeHere(World _world, Vector3i _position, BlockValue _blockValue, EntityPlayerLocal _player)
        {
            // Not inside a trader's protected area
            if (World.SandboxUseTraderArea == TraderAreaStates.Vanilla &&
                _world.IsWithinTraderArea(_position))
            {
                // The trader check applies only when the sandbox trader-area setting is Vanilla.
                Deny(_player, MsgTraderArea);
                return false;
            }
            // A pickup is a destroy, so an indestructible block is denied
            if (_blockValue.Block != null && _blockValue.Block.blockMaterial != null &&
                !_blockValue.Block.blockMaterial.CanDestroy)
            {
                Deny(_player, MsgIndestructible);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Blocks whose tile entity is in use or still holds items can't be
        /// taken.
        /// </summary>
        public static bool CanTakeTileEntity(World _world, Vector3i _position, EntityPlayerLocal _player)
        {
            TileEntity tileEntity = _world.GetTileEntity(_position);
            // A block without a tile entity has nothing inside to lose.
            if (tileEntity == null) return true;
            if (tileEntity.IsUserAccessing())
            {
                Deny(_player, MsgInUse);
                return false;
            }
            if (tileEntity is TileEntityWorkstation workstation && !workstation.IsEmpty)
            {
                Deny(_player, MsgNotEmpty);
                return false;
            }
            if (tileEntity is TileEntityCollector collector && !collector.IsEmpty())
            {
                Deny(_player, MsgNotEmpty);
                return false;
            }
            // Storage may be the entity itself or a feature on a composite tile entity; both are
            // covered.
            if (tileEntity.TryGetSelfOrFeature(out TEFeatureStorage storage) && !storage.IsEmpty())
            {
                Deny(_player, MsgNotEmpty);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Vault accessor for the pickup flow.  Capacity comes from
        /// Necromancy.  Without a cached vault the last loaded one is
        /// adopted, otherwise a fresh Bag starts empty.  A locked vault
        /// is denied before anything else.
        /// </summary>
        public static Bag GetVault(EntityPlayerLocal _player)
        {
            if (SpatialVaultPersistence.IsLocked(_player))
            {
                Deny(_player, "braceletSpatialVaultUnreadable");
                return null;
            }
            int necromancyLevel = _player.Progression?.GetProgressionValue(
                Patch_ItemActionEat_ExecuteAction_SpatialVault.NecromancySkillName)?.Level ?? 0;
            // One slot per ten levels: level 9 gives 0 and is denied, level 25 gives 2 slots.
            int slotCount = necromancyLevel / 10;
            if (slotCount <= 0)
            {
                Deny(_player, "braceletSpatialVaultTooWeak");
                return null;
            }
            if (!Patch_ItemActionEat_ExecuteAction_SpatialVault.PlayerVaults.TryGetValue(_player.entityId, out Bag vault))
            {
                // The vault is cached per player entity id. LastLoadedVault is adopted as it is,
                // whatever its size.
                vault = SpatialVaultPersistence.LastLoadedVault
                        ?? new Bag(new Vector2i(slotCount, 1), XUiC_ItemStack.StackLocationTypes.Equipment);
                Patch_ItemActionEat_ExecuteAction_SpatialVault.PlayerVaults[_player.entityId] = vault;
            }
            // The vault only grows. A lower level never removes slots or the items in them.
            if (vault.SlotCount < slotCount)
            {
                vault.Resize(new Vector2i(slotCount, 1));
            }
            return vault;
        }

        /// <summary>
        /// Shows the localized reason with the "ui_denied" sound.
        /// </summary>
        public static void Deny(EntityPlayerLocal _player, string _localizationKey)
        {
            GameManager.ShowTooltip(_player, Localization.Get(_localizationKey), string.Empty, DeniedSound);
        }

        /// <summary>
        /// When a cancel that opened the vault was accepted, so the
        /// secondary press of the same moment doesn't open the vault again.
        /// </summary>
        public static float CancelOpenedVaultAt = -1f;
        public const float CancelSwallowSeconds = 0.5f;
        /// <summary>True once per Cancel-opened vault</summary>
        public static bool ConsumeCancelOpen()
        {
            // Returns true only within half a second of the cancel, and at most once, because the
            // stamp is reset to -1. Unscaled time keeps the window the same length under any time
            // scale.
            if (CancelOpenedVaultAt < 0f ||
                Time.unscaledTime - CancelOpenedVaultAt > CancelSwallowSeconds)
                return false;
            CancelOpenedVaultAt = -1f;
            return true;
        }
    }
}
