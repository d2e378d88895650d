/*
 * Lets the possessed body, a rat or a wolf from Possession.Body, search storage blocks and loot
 * bag entities near it through the game's own loot windows. Tick is called with activate and take
 * flags. It first looks for a storage block hit by the camera ray within Reach of the body's head,
 * then for a bag entity close to the view direction, shows the prompt, and on activation sets
 * Viewing and Taking and requests a lock on the target. The Harmony patches below read these
 * shared static flags: they lock the window's slots, move the player to the body's position during
 * window updates, route container buttons and slot clicks to WolfBag or deny them, and clear
 * Viewing on close, cancel or a failed lock. _sparePos and _spareUntil keep CheckDestroyTileEntity
 * from running on the searched block for a short time after it is closed.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace NecromancerTome
{
    public static class RatLoot
    {
        /// <summary>
        /// Set by a successful activation in Tick and cleared by the close, cancel and failed-lock
        /// patches; every patch below does nothing while it is false, and Tick will not start
        /// another search while it is true.
        /// </summary>
        public static bool Viewing;
        /// <summary>
        /// Copied from Tick's _take; when true the backpack stays open, and MoveAll and slot clicks
        /// move items through WolfBag instead of being denied.
        /// </summary>
        public static bool Taking;
        /// <summary>
        /// Block protected from CheckDestroyTileEntity; _spareUntil is float.MaxValue while its
        /// window is open, Time.time + 5 after closing, and 0 once the protection is used up or the
        /// lock fails.
        /// </summary>
        static Vector3i _sparePos;
        static float _spareUntil;
        /// <summary>
        /// Greatest distance between the body and the container, compared as a square (6.25).
        /// </summary>
        const float Reach = 2.5f;

        /// <summary>
        /// Used only in log messages.
        /// </summary>
        static string Who {
            get { return Possession.Body != null && WolfControl.Is(Possession.Body) ? "волк" : "крыса"; }
        }

        /// <summary>
        /// Widest allowed angle in degrees between the camera direction and a bag; FindBag starts
        /// its best score here, so a bag at 25° or more is never chosen.
        /// </summary>
        const float BagAimDeg = 25f;

        // -------- мешок рядом с крысой, ближайший к направлению взгляда --------
        public static EntityLootContainer FindBag(World _world, EntityPlayerLocal _player, EntityAlive _rat)
        {
            // Scans every world entity for loot bags within Reach of the rat and keeps the one
            // with the smallest angle off the camera direction, or returns null.
            Transform t = _player.cameraTransform;
            if (t == null) return null;
            // The camera position is shifted by Origin.position so it can be compared with entity
            // positions.
            Vector3 from = t.position + Origin.position;
            EntityLootContainer best = null;
            float score = BagAimDeg;
            for (int i = 0; i < _world.Entities.list.Count; i++)
            {
                Entity e = _world.Entities.list[i];
                EntityLootContainer bag = e as EntityLootContainer;
                if (bag == null || bag.IsMarkedForUnload() || bag.bag == null) continue;
                // Distance is measured from the rat, not the player: a bag 2 away passes (4 ≤
                // 6.25), one 3 away fails (9 > 6.25).
                if ((bag.position - _rat.position).sqrMagnitude > Reach * Reach) continue;
                // Aims at a point 0.2 above the bag's position.
                float angle = Vector3.Angle(_player.cameraTransform.forward, bag.position + Vector3.up * 0.2f - from);
                // Strict comparison, so on a tie the entity seen first stays chosen.
                if (angle < score)
                {
                    score = angle;
                    best = bag;
                }
            }
            return best;
        }

        // -------- какой ящик смотрит игрок --------
        public static TEFeatureStorage Find(World _world, EntityPlayerLocal _player, EntityAlive _rat,
            out Vector3i _pos, out BlockValue _bv)
        {
            // Outputs get defaults first, so every null return leaves a zero position and air.
            _pos = Vector3i.zero;
            _bv = BlockValue.Air;
            Camera cam = _player.playerCamera;
            if (cam == null) return null;
            Vector3 ratHead = _rat.getHeadPosition();
            Vector3 origin = cam.transform.position + Origin.position;
            // The ray must reach past the rat: with the camera 3 from the rat's head, max is 3 +
            // 2.5 + 1 = 6.5.
            float max = Vector3.Distance(origin, ratHead) + Reach + 1f;
            Ray ray = new Ray(origin, cam.transform.forward);
            if (!Voxel.Raycast(_world, ray, max, -555266077, 69, 0f)) return null;
            WorldRayHitInfo hitInfo = Voxel.voxelRayHitInfo;
            // The ray only decides what is aimed at; the hit point itself must lie within Reach of
            // the rat's head.
            if ((hitInfo.hit.pos - ratHead).sqrMagnitude > Reach * Reach) return null;
            Vector3i bp = hitInfo.hit.blockPos;
            BlockValue bv = hitInfo.hit.blockValue;
            Block block = bv.Block;
            if (block == null || bv.isair) return null;
            // A child cell of a multi-block is replaced by its parent position and block value, so
            // the tile entity lookup below uses the parent.
            if (bv.ischild && block.multiBlockPos != null)
            {
                bp = block.multiBlockPos.GetParentPos(bp, bv);
                bv = _world.GetBlock(bp);
            }
            TileEntity te = _world.GetTileEntity(bp);
            // Takes the tile entity itself or its storage feature; a block without storage gives
            // null.
            TEFeatureStorage storage = te != null ? te.GetSelfOrFeature<TEFeatureStorage>() : null;
            if (storage == null) return null;
            _pos = bp;
            _bv = bv;
            return storage;
        }

        /// <summary>
        /// Call every frame, with _activate when the key is pressed. It shows a prompt whenever a
        /// target is found, but returns true only when an activation was used: a search started or
        /// the locked sound played. It returns false without a player UI, while already viewing, or
        /// under a modal window.
        /// </summary>
        public static bool Tick(World _world, EntityPlayerLocal _player, EntityAlive _rat, bool _activate, bool _take = false)
        {
            LocalPlayerUI ui = _player.PlayerUI;
            if (ui == null || Viewing || ui.windowManager.IsModalWindowOpen()) return false;
            PlayerActionsLocal actions = _player.playerInput;
            // Both activate bindings are joined for the prompt; an unbound one adds an empty
            // string.
            string keys = XUiUtils.GetBindingXuiMarkupString(actions.Activate, XUiUtils.EmptyBindingStyle.EmptyString, XUiUtils.DisplayStyle.Plain)
                        + XUiUtils.GetBindingXuiMarkupString(actions.PermanentActions.Activate, XUiUtils.EmptyBindingStyle.EmptyString, XUiUtils.DisplayStyle.Plain);

            // A storage block takes priority; bags are searched only when no block is aimed at.
            TEFeatureStorage storage = Find(_world, _player, _rat, out Vector3i pos, out BlockValue bv);
            if (storage == null)
            {
                EntityLootContainer bag = FindBag(_world, _player, _rat);
                if (bag == null) return false;
                XUiC_InteractionPrompt.SetText(ui, string.Format(Localization.Get("necroPossessSearchBag"), keys, bag.LocalizedEntityName));
                // Without activation only the prompt is shown.
                if (!_activate) return false;
                Viewing = true;
                Taking = _take;
                _viewBag = bag;
                XUiC_InteractionPrompt.SetText(ui, null);
                // The method is found by reflection once and cached; the bag itself is passed as
                // the lock target, and Patch_Entity_OnLockResponseLocal handles a refused lock.
                _lockRequest = _lockRequest ?? AccessTools.Method(typeof(LockManager), "LockRequestLocal", new[] { typeof(ILockTarget), typeof(ushort) });
                _lockRequest.Invoke(LockManager.Instance, new object[] { bag, (ushort)0 });
                Debug.Log("[NecromancerTome] RatLoot: " + Who + " осматривает мешок " + EntityClass.GetEntityClassName(bag.entityClass) + " (" + bag.entityId + ")");
                return true;
            }

            // The prompt text is built with the rat as the entity; an empty result leaves the
            // current prompt unchanged.
            string prompt = storage.GetActivationText(_world, pos, bv, _rat, keys, bv.Block.GetLocalizedBlockName());
            if (!string.IsNullOrEmpty(prompt)) XUiC_InteractionPrompt.SetText(ui, prompt);
            if (!_activate) return false;
            // на запертый замок крыса не покажет - ванильный звук
            if ((storage.lockpickFeature != null && storage.lockpickFeature.NeedsLockpicking())
                || (storage.lockFeature != null && storage.lockFeature.IsLocked() && !storage.lockFeature.IsUserAllowed(Platform.PlatformManager.InternalLocalUserIdentifier))
                || storage.isJammed)
            {
                // Sound plays at the block's centre (pos + 0.5 on each axis); returning true uses
                // up the press while Viewing stays false.
                Audio.Manager.BroadcastPlayByLocalPlayer(pos.ToVector3() + Vector3.one * 0.5f, "Misc/locked");
                return true;
            }

            Viewing = true;
            Taking = _take;
            // The position is recorded and the protection has no time limit until a close handler
            // sets a five-second window.
            _sparePos = pos;
            _spareUntil = float.MaxValue;
            XUiC_InteractionPrompt.SetText(ui, null);
            // ящик открывается через LockManager.LockRequestLocal
            _lockRequest = _lockRequest ?? AccessTools.Method(typeof(LockManager), "LockRequestLocal", new[] { typeof(ILockTarget), typeof(ushort) });
            _lockRequest.Invoke(LockManager.Instance, new object[] { storage, (ushort)0 });
            Debug.Log("[NecromancerTome] RatLoot: " + Who + " осматривает " + bv.Block.GetBlockName() + " " + pos);
            return true;
        }

        /// <summary>
        /// Shows the inventory-full tooltip with the denied sound to the primary player; used for
        /// every blocked move during a search.
        /// </summary>
        public static void Deny()
        {
            LocalPlayerUI ui = LocalPlayerUI.GetUIForPrimaryPlayer();
            if (ui?.entityPlayer != null)
                GameManager.ShowTooltip(ui.entityPlayer, Localization.Get("xuiInventoryFullForPickup"), string.Empty, "ui_denied");
        }

        // -------- окно ящика уже открыто - закрыть --------
        public static void CloseIfViewing()
        {
            // Does nothing when no search is open.
            if (!Viewing) return;
            LocalPlayerUI ui = LocalPlayerUI.GetUIForPrimaryPlayer();
            // Closes all modal windows, not only the loot window.
            ui?.windowManager.CloseAllOpenModalWindows();
            Viewing = false;
            _viewBag = null;
            // Starts five seconds of protection for _sparePos: closed at 100 s,
            // CheckDestroyTileEntity is skipped until 105 s.
            _spareUntil = Time.time + 5f;
        }

        /// <summary>
        /// Filled by Tick on first use and shared by both lock requests.
        /// </summary>
        static MethodInfo _lockRequest;

        // -------- кнопки рюкзака при включённом WolfBagBackpack --------
        static bool WolfBagButton(XUiC_ContainerStandardControls _c, bool _similarOnly)
        {
            // Returns true only when WolfBagBackpack is on and the control sits in the backpack
            // window; the backpack is then put into the visible loot window's storage, or into
            // _viewBag when no storage is visible. False lets the caller carry on.
            if (!WolfBagBackpack.On || _c.GetParentByType<XUiC_BackpackWindow>() == null) return false;
            XUiC_LootWindow lw = _c.xui.GetChildByType<XUiC_LootWindow>();
            TEFeatureStorage te = lw != null && lw.ViewComponent.IsVisible ? lw.te : null;
            // Exactly one target is passed: the storage if present, otherwise the bag.
            if (te != null || _viewBag != null) WolfBag.PutAll(te, te == null ? _viewBag : null, _similarOnly);
            return true;
        }

        [HarmonyPatch(typeof(XUiC_LootWindowGroup), "openContainer")]
        public static class Patch_openContainer
        {
            public static void Postfix(XUiC_LootWindowGroup __instance)
            {
                // Runs only for a rat search, not for the player's own looting.
                if (!Viewing) return;
                // When only looking, the backpack is closed so nothing can be moved into it.
                if (!Taking) __instance.xui.playerUI.windowManager.Close("backpack");
                // Slots are locked so items can't be dragged out; Patch_OnClose unlocks them.
                LockSlots(__instance.lootWindow, true);
            }
        }

        [HarmonyPatch(typeof(GameManager), "CheckDestroyTileEntity")]
        public static class Patch_CheckDestroyTileEntity
        {
            public static bool Prefix(Vector3i _blockPos)
            {
                // True lets the game run its check; only the recorded position within the time
                // limit is skipped, and only once, because _spareUntil = 0 lets the next call
                // through.
                if (_blockPos != _sparePos || Time.time > _spareUntil) return true;
                _spareUntil = 0;
                Debug.Log("[NecromancerTome] RatLoot: " + _blockPos + " после осмотра крысой не разрушен");
                return false;
            }
        }

        [HarmonyPatch(typeof(XUiC_LootWindowGroup), "openTimerClosedManually")]
        public static class Patch_openTimerClosedManually
        {
            public static void Postfix()
            {
                // Clears the search and starts the same five-second protection as a normal close.
                if (!Viewing) return;
                Viewing = false;
                _spareUntil = Time.time + 5f;
            }
        }

        [HarmonyPatch(typeof(TEFeatureStorage), "OnLockResponseLocal")]
        public static class Patch_OnLockResponseLocal
        {
            public static void Postfix(bool _success)
            {
                // A refused lock opens no window, so the search ends and the protection is dropped
                // at once.
                if (_success || !Viewing) return;
                Viewing = false;
                _spareUntil = 0;
            }
        }

        // -------- закрытие окна ящика: снять блокировку слотов --------
        [HarmonyPatch(typeof(XUiC_LootWindowGroup), "OnClose")]
        public static class Patch_OnClose
        {
            public static void Postfix(XUiC_LootWindowGroup __instance)
            {
                // Unlocks on every close, even outside a search, so no slot stays locked.
                LockSlots(__instance.lootWindow, false);
                if (!Viewing) return;
                Viewing = false;
                // Five-second protection, as in CloseIfViewing.
                _spareUntil = Time.time + 5f;
            }
        }

        // -------- на время обновления окна позиция игрока подменяется позицией крысы --------
        [HarmonyPatch(typeof(XUiC_LootWindow), "Update")]
        public static class Patch_LootWindow_Update
        {
            /// <summary>
            /// Stores the player's real position in __state and puts the player at the rat's
            /// position, so anything in Update that reads the player's position sees the rat's
            /// instead.
            /// </summary>
            public static void Prefix(XUiC_LootWindow __instance, out Vector3? __state)
            {
                __state = null;
                EntityPlayerLocal p = __instance.xui.playerUI.entityPlayer;
                EntityAlive rat = Possession.Body;
                if (!Viewing || p == null || rat == null) return;
                __state = p.position;
                p.position = rat.position;
            }

            /// <summary>
            /// A finalizer runs even if Update throws, so the position is restored; a null __state
            /// means nothing was moved.
            /// </summary>
            public static void Finalizer(XUiC_LootWindow __instance, Vector3? __state)
            {
                if (__state.HasValue) __instance.xui.playerUI.entityPlayer.position = __state.Value;
            }
        }

        // -------- окно мешка: то же, что и у ящика --------
        [HarmonyPatch(typeof(XUiC_BagStorageWindowGroup), "OnOpen")]
        public static class Patch_Bag_OnOpen
        {
            public static void Postfix(XUiC_BagStorageWindowGroup __instance)
            {
                // Only bag searches (_viewBag set); block searches go through Patch_openContainer.
                if (!Viewing || _viewBag == null) return;
                if (!Taking) __instance.xui.playerUI.windowManager.Close("backpack");
                LockSlots(__instance.containerWindow, true);
            }
        }

        [HarmonyPatch(typeof(XUiC_BagStorageWindowGroup), "OnClose")]
        public static class Patch_Bag_OnClose
        {
            /// <summary>
            /// Prefix, so slots are unlocked before the original OnClose; a bag is not a tile
            /// entity, so no protection timer is set.
            /// </summary>
            public static void Prefix(XUiC_BagStorageWindowGroup __instance)
            {
                LockSlots(__instance.containerWindow, false);
                if (!Viewing || _viewBag == null) return;
                Viewing = false;
                _viewBag = null;
            }
        }

        [HarmonyPatch(typeof(XUiC_BagStorageWindowGroup), "CancelOpen")]
        public static class Patch_Bag_CancelOpen
        {
            public static void Postfix()
            {
                // A cancelled open ends the bag search.
                if (!Viewing || _viewBag == null) return;
                Viewing = false;
                _viewBag = null;
            }
        }

        [HarmonyPatch(typeof(Entity), "OnLockResponseLocal")]
        public static class Patch_Entity_OnLockResponseLocal
        {
            public static void Postfix(Entity __instance, bool _success)
            {
                // Only the bag being searched; failed locks of other entities are ignored.
                if (_success || !Viewing || _viewBag == null || __instance != _viewBag) return;
                Viewing = false;
                _viewBag = null;
            }
        }

        [HarmonyPatch(typeof(XUiC_BagStorageWindowGroup), "Update")]
        public static class Patch_Bag_Update
        {
            /// <summary>
            /// Same position swap as Patch_LootWindow_Update, for bag windows only.
            /// </summary>
            public static void Prefix(XUiC_BagStorageWindowGroup __instance, out Vector3? __state)
            {
                __state = null;
                EntityPlayerLocal p = __instance.xui.playerUI.entityPlayer;
                EntityAlive rat = Possession.Body;
                if (!Viewing || _viewBag == null || p == null || rat == null) return;
                __state = p.position;
                p.position = rat.position;
            }

            public static void Finalizer(XUiC_BagStorageWindowGroup __instance, Vector3? __state)
            {
                if (__state.HasValue) __instance.xui.playerUI.entityPlayer.position = __state.Value;
            }
        }

        // -------- кнопки контейнера при осмотре --------
        [HarmonyPatch(typeof(XUiC_ContainerStandardControls), "MoveAll")]
        public static class Patch_MoveAll
        {
            public static bool Prefix(XUiC_ContainerStandardControls __instance)
            {
                // Outside a search the game's MoveAll runs. During one the original is always
                // skipped: a backpack button goes to WolfBagButton, taking moves everything from
                // the storage or the bag, and anything else is denied.
                if (!Viewing) return true;
                if (WolfBagButton(__instance, false)) return false;
                TEFeatureStorage te = __instance.GetParentByType<XUiC_LootWindow>()?.te;
                if (Taking && te != null) WolfBag.TakeAll(te);
                else if (Taking && _viewBag != null) WolfBag.TakeAll(_viewBag);
                else Deny();
                return false;
            }
        }

        [HarmonyPatch(typeof(XUiC_ContainerStandardControls), "Sort")]
        public static class Patch_Sort
        {
            public static bool Prefix(XUiC_ContainerStandardControls __instance)
            {
                // During a search, backpack sort goes to WolfBag.Sort when WolfBagBackpack is on;
                // the original sort is skipped for every control.
                if (Viewing && WolfBagBackpack.On && __instance.GetParentByType<XUiC_BackpackWindow>() != null) WolfBag.Sort();
                return !Viewing;
            }
        }

        [HarmonyPatch(typeof(XUiC_ContainerStandardControls))]
        public static class Patch_OtherMoves
        {
            /// <summary>
            /// One prefix serves all four methods.
            /// </summary>
            static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(XUiC_ContainerStandardControls), "MoveFillAndSmart");
                yield return AccessTools.Method(typeof(XUiC_ContainerStandardControls), "MoveFillStacks");
                yield return AccessTools.Method(typeof(XUiC_ContainerStandardControls), "MoveSmart");
                yield return AccessTools.Method(typeof(XUiC_ContainerStandardControls), "ToggleLockMode");
            }

            public static bool Prefix(XUiC_ContainerStandardControls __instance, MethodBase __originalMethod)
            {
                if (!Viewing) return true;
                // Of the four, only MoveFillAndSmart is forwarded, as a similar-items-only put;
                // the others do nothing during a search.
                if (__originalMethod.Name == "MoveFillAndSmart") WolfBagButton(__instance, true);
                return false;
            }
        }

        // -------- клик по слоту во время осмотра --------
        [HarmonyPatch(typeof(XUiC_ItemStack), "Update")]
        public static class Patch_ItemStack_Update
        {
            public static void Postfix(XUiC_ItemStack __instance)
            {
                // Runs every frame for each slot, so only a hovered, non-empty slot with a button
                // pressed this frame is handled.
                if (!Viewing || !__instance.isOver || __instance.ItemStack == null || __instance.ItemStack.IsEmpty()) return;
                XUiC_Backpack backpack = __instance.GetParentByType<XUiC_Backpack>();
                // Backpack slots never reach the take-or-deny branch below; with WolfBagBackpack
                // on, a click puts that slot into the open storage or the bag.
                if (backpack != null)
                {
                    CursorControllerAbs mouse = __instance.xui.playerUI.CursorController;
                    if (WolfBagBackpack.On && (mouse.GetMouseButtonDown(UICamera.MouseButton.LeftButton) || mouse.GetMouseButtonDown(UICamera.MouseButton.RightButton)))
                    {
                        // Slot index is its place among the backpack's controllers; -1 means not
                        // found and nothing happens.
                        int slot = backpack.itemControllers != null ? Array.IndexOf(backpack.itemControllers, __instance) : -1;
                        XUiC_LootWindow lw = __instance.xui.GetChildByType<XUiC_LootWindow>();
                        TEFeatureStorage lootStorage = lw != null && lw.ViewComponent.IsVisible ? lw.te : null;
                        if (slot >= 0 && lootStorage != null) WolfBag.PutTo(lootStorage, slot);
                        else if (slot >= 0 && _viewBag != null) WolfBag.PutTo(_viewBag, slot);
                    }
                    return;
                }

                // Only loot or bag container grids are handled; clicks in other grids are ignored.
                XUiC_ItemStackGrid grid = __instance.GetParentByType<XUiC_LootContainer>() ?? (XUiC_ItemStackGrid)__instance.GetParentByType<XUiC_BagContainer>();
                if (grid == null) return;
                CursorControllerAbs cursor = __instance.xui.playerUI.CursorController;
                if (!cursor.GetMouseButtonDown(UICamera.MouseButton.LeftButton) && !cursor.GetMouseButtonDown(UICamera.MouseButton.RightButton)) return;
                TEFeatureStorage te = __instance.GetParentByType<XUiC_LootWindow>()?.te;
                int gridSlot = grid.itemControllers != null ? Array.IndexOf(grid.itemControllers, __instance) : -1;
                // With Taking, the slot is taken from the storage or, in a bag grid, from the bag;
                // any other click, including all clicks while only looking, is denied.
                if (Taking && te != null && gridSlot >= 0) WolfBag.TakeFrom(te, gridSlot);
                else if (Taking && _viewBag != null && grid is XUiC_BagContainer && gridSlot >= 0) WolfBag.TakeFrom(_viewBag, gridSlot);
                else Deny();
            }
        }

        // -------- слоты осматриваемого контейнера блокируются --------
        static EntityLootContainer _viewBag;

        /// <summary>
        /// Forwards the window's container grid; a null window does nothing.
        /// </summary>
        static void LockSlots(XUiC_LootWindow _w, bool _lock)
        {
            LockSlots(_w?.lootContainer, _lock);
        }

        static void LockSlots(XUiC_ItemStackGrid _grid, bool _lock)
        {
            // Sets IsLocked on every non-null slot of the grid.
            if (_grid?.itemControllers == null) return;
            foreach (XUiC_ItemStack slot in _grid.itemControllers)
                if (slot != null) slot.IsLocked = _lock;
        }
    }
}
