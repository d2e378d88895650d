/*
 * Keeps a small item bag for the possessed wolf, stored per save directory in a binary file and
 * loaded lazily by Get. Most operations act on Target, which is the zombie's bag while
 * ZombieBag.Active and the wolf bag otherwise. Items enter through Take, from storage blocks, loot
 * containers, dropped items and pickable decoration blocks. They leave through Give into
 * containers, through TryUnload into the player's body, or through Drop as a sack. Every change
 * ends in SaveTarget or Save, which bump Version. Two Harmony postfixes clear bag map markers when
 * a sack is picked up and adjust the bag window while possessing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome {
	// The possessed wolf's bag: a small grid kept in a file of the save game, or the
	// zombie's bag while that one is active.
	public static class WolfBag {
		/// <summary>
		/// Width of the one-row grid, and also the minimum size a loaded bag is grown to.
		/// </summary>
		public const int Slots = 3;
		private const string FileName = "NecromancerTome_wolfbag.bin";
		/// <summary>
		/// Maximum distance between body and wolf for unloading; it is compared squared.
		/// </summary>
		public const float UnloadRange = 3f;
		public const string WaypointName = "necroWolfBagWaypoint";
		public const string WaypointIcon = "ui_game_symbol_backpack";
		/// <summary>
		/// Set by OpenWindow and cleared by its close callback or by CloseWindow; the OnOpen patch
		/// reads it.
		/// </summary>
		public static bool WindowOpen;
		/// <summary>
		/// Counts save calls, including those skipped because the file was unreadable and those
		/// made for the zombie's bag; it is never reset here.
		/// </summary>
		public static int Version;
		/// <summary>
		/// Radius around the wolf in which items and blocks can be picked up; the aim angle is
		/// measured from the player's camera instead.
		/// </summary>
		private const float PickupReach = 2.5f;
		private const float PickupAimDeg = 25f;
		private static global::Bag _bag;
		private static string _dir;
		// The file could not be read: it is left as it is, the bag is not saved over it.
		private static bool _unread;

		/// <summary>
		/// Rebuilt from the current save directory on every access, so it follows a save switch.
		/// </summary>
		private static string FilePath {
			get {
				return Path.Combine(global::GameIO.GetSaveGameDir(), FileName);
			}
		}

		// Loaded once per save game directory.
		public static global::Bag Get() {
			string dir = global::GameIO.GetSaveGameDir();
			// The cache is used only while the save directory is unchanged; loading another save
			// reloads from that save's file.
			if (_bag != null && _dir == dir) {
				return _bag;
			}
			_dir = dir;
			_bag = null;
			// A new directory starts with a fresh unread flag, so an unreadable file in one save
			// does not block saving in another.
			_unread = false;
			try {
				if (File.Exists(FilePath)) {
					// ParsePayload may yield null; that case and a missing file both end in the
					// empty bag built below.
					_bag = SpatialVaultPersistence.ParsePayload(File.ReadAllBytes(FilePath));
				}
			} catch (Exception e) {
				Debug.LogWarning("[NecromancerTome] WolfBag: файл сумки не прочитан (" + e.Message + ") - оставлен как есть, сумка пустая");
				// After a failed read an empty bag is returned and _unread stays set, so Save
				// neither writes nor deletes the file until the directory changes or Forget runs.
				_bag = new global::Bag(new global::Vector2i(Slots, 1), global::XUiC_ItemStack.StackLocationTypes.Equipment, null);
				_unread = true;
				return _bag;
			}
			if (_bag == null) {
				_bag = new global::Bag(new global::Vector2i(Slots, 1), global::XUiC_ItemStack.StackLocationTypes.Equipment, null);
			} else if (_bag.SlotCount < Slots) {
				_bag.Resize(new global::Vector2i(Slots, 1));
			}
			Debug.Log("[NecromancerTome] WolfBag: сумка загружена - " + Describe());
			return _bag;
		}

		public static global::Bag Target {
			get {
				// Take, Give, Describe, Show and Sort all go through this, so they work on the
				// zombie's bag whenever one is active.
				return ZombieBag.Active ? ZombieBag.Current : Get();
			}
		}

		public static int TargetSlots {
			get {
				return ZombieBag.Active ? ZombieBag.Current.SlotCount : Slots;
			}
		}

		/// <summary>
		/// The zombie branch bumps Version itself because it bypasses Save, which does its own
		/// bump.
		/// </summary>
		private static void SaveTarget() {
			if (ZombieBag.Active) {
				Version++;
				ZombieBag.SaveNow();
				return;
			}
			Save();
		}

		// An empty bag removes its file.
		private static void Save() {
			Version++;
			// Version is still bumped before this early return.
			if (_unread) {
				return;
			}
			try {
				// An empty bag leaves no file, so a missing file at load time simply means an
				// empty bag.
				if (_bag == null || _bag.IsEmpty()) {
					if (File.Exists(FilePath)) {
						File.Delete(FilePath);
					}
					return;
				}
				File.WriteAllBytes(FilePath, SpatialVaultPersistence.BuildPayload(_bag));
			} catch (Exception e) {
				Debug.LogWarning("[NecromancerTome] WolfBag: сумка не записана - " + e.Message);
			}
		}

		public static string Describe() {
			// Describes Target, so the load log line in Get describes the zombie's bag while one
			// is active.
			global::Bag bag = Target;
			List<string> names = new List<string>();
			foreach (global::ItemStack stack in bag.ItemGrid.items) {
				if (stack != null && !stack.IsEmpty()) {
					names.Add(stack.itemValue.ItemClass.GetLocalizedItemName() + (stack.count > 1 ? " x" + stack.count : ""));
				}
			}
			if (names.Count == 0) {
				return global::Localization.Get("necroWolfBagEmpty", false, null);
			}
			return string.Join(", ", names);
		}

		private static void Show(string _key) {
			global::EntityPlayerLocal player = global::GameManager.Instance?.World?.GetPrimaryPlayer();
			if (player == null) {
				return;
			}
			// Swaps the key prefix for the zombie's bag, e.g. "necroWolfBagFull" becomes
			// "necroZombieBagFull".
			string key = ZombieBag.Active ? _key.Replace("necroWolfBag", "necroZombieBag") : _key;
			// The localized text receives the contents as {0}, the used slot count as {1} and the
			// total slots as {2}.
			global::GameManager.ShowTooltip(player, string.Format(global::Localization.Get(key, false, null), Describe(), Target.GetUsedSlotCount(), TargetSlots), false, false, 0f);
		}

		public static bool TakeFrom(global::TEFeatureStorage _te, int _idx) {
			// When nothing fits, Take returns null and the container slot is left untouched;
			// otherwise the slot gets the remainder, which is an empty stack when everything
			// moved.
			global::ItemStack rest = Take(_te.ItemGrid.GetItem(_idx));
			if (rest == null) {
				return false;
			}
			_te.UpdateSlot(_idx, rest);
			_te.SetModified();
			_te.Parent?.NotifyListeners();
			return true;
		}

		public static bool TakeFrom(global::EntityLootContainer _src, int _idx) {
			// An index past the container's slots counts as nothing taken.
			if (_idx >= _src.bag.SlotCount) {
				return false;
			}
			global::ItemStack rest = Take(_src.bag.ItemGrid.items[_idx]);
			if (rest == null) {
				return false;
			}
			_src.bag.SetSlot(_idx, rest);
			_src.OnBagModified();
			return true;
		}

		// Moves what fits into the bag; returns what stays behind, or null if nothing fit.
		private static global::ItemStack Take(global::ItemStack _src) {
			if (_src == null || _src.IsEmpty()) {
				return null;
			}
			global::Bag bag = Target;
			// Works on a clone, so the source stack is unchanged; callers write the returned
			// remainder back themselves.
			global::ItemStack moving = _src.Clone();
			int before = moving.count;
			// Existing stacks are topped up first, then whatever is left goes whole into a free
			// slot. For example, with 30 items and room for only 10 on an existing stack and no
			// free slot, moving ends at 20, taken is 10 and the remainder is 20.
			bag.TryStackItem(0, moving);
			if (moving.count > 0 && bag.AddItem(moving.Clone())) {
				moving.count = 0;
			}
			int taken = before - moving.count;
			if (taken <= 0) {
				Audio.Manager.PlayInsidePlayerHead("ui_denied", -1, 0f, false, false);
				Show("necroWolfBagFull");
				return null;
			}
			global::ItemStack rest = _src.Clone();
			rest.count = moving.count;
			SaveTarget();
			Audio.Manager.PlayInsidePlayerHead("UseActions/takeall1", -1, 0f, false, false);
			Show("necroWolfBagTook");
			Debug.Log("[NecromancerTome] WolfBag: в сумку " + _src.itemValue.ItemClass.GetItemName() + " x" + taken + " - " + Describe());
			// Returns a fresh empty stack when everything moved, so callers can tell "all taken"
			// (IsEmpty) apart from "nothing taken" (null).
			return rest.count <= 0 ? global::ItemStack.Empty.Clone() : rest;
		}

		public static bool PutTo(global::TEFeatureStorage _te, int _idx) {
			// Give edits this array in place and records the indices it touched; each of those
			// slots is then written back through UpdateSlot with a clone.
			global::ItemStack[] grid = _te.ItemGrid.items;
			List<int> changed = new List<int>();
			if (!Give(_idx, grid, changed)) {
				return false;
			}
			foreach (int slot in changed) {
				_te.UpdateSlot(slot, grid[slot].Clone());
			}
			_te.SetModified();
			_te.Parent?.NotifyListeners();
			return true;
		}

		public static bool PutTo(global::EntityLootContainer _dst, int _idx) {
			global::ItemStack[] grid = _dst.bag.ItemGrid.items;
			List<int> changed = new List<int>();
			if (!Give(_idx, grid, changed)) {
				return false;
			}
			foreach (int slot in changed) {
				_dst.bag.SetSlot(slot, grid[slot].Clone());
			}
			_dst.OnBagModified();
			return true;
		}

		// With _similarOnly, only items the container already holds a stack of.
		public static void PutAll(global::TEFeatureStorage _te, global::EntityLootContainer _lootBag, bool _similarOnly) {
			bool any = false;
			// Iterates over Target's slots. Each PutTo call may empty a slot, and that slot is
			// skipped on its own check.
			global::ItemStack[] slots = Target.ItemGrid.items;
			for (int i = 0; i < slots.Length; i++) {
				if (slots[i] == null || slots[i].IsEmpty()) {
					continue;
				}
				global::ItemStack[] grid = _te != null ? _te.ItemGrid.items : _lootBag != null ? _lootBag.bag.ItemGrid.items : null;
				if (grid == null) {
					continue;
				}
				int type = slots[i].itemValue.type;
				// With _similarOnly, a bag item is skipped unless the container already has a
				// non-empty stack of the same item type.
				if (_similarOnly && Array.FindIndex(grid, s => s != null && !s.IsEmpty() && s.itemValue.type == type) < 0) {
					continue;
				}
				any |= _te != null ? PutTo(_te, i) : PutTo(_lootBag, i);
			}
			if (!any) {
				// Played once when no slot moved at all, on top of any denial Give already played
				// for each failed slot.
				Audio.Manager.PlayInsidePlayerHead("ui_denied", -1, 0f, false, false);
			}
		}

		public static void Sort() {
			Target.ItemGrid.Sort();
			SaveTarget();
		}

		// Tops up matching stacks first, then fills the first empty slot.
		private static bool Give(int _idx, global::ItemStack[] _grid, List<int> _changed) {
			global::Bag bag = Target;
			// An index beyond the bag's size, or an empty slot, gives nothing.
			global::ItemStack stack = _idx < bag.SlotCount ? bag.ItemGrid.items[_idx] : null;
			if (stack == null || stack.IsEmpty()) {
				return false;
			}
			int left = stack.count;
			// Without an item class the stack size counts as 1, so the top-up loop is skipped and
			// the item goes only into an empty slot.
			int max = stack.itemValue.ItemClass?.Stacknumber.Value ?? 1;
			for (int i = 0; i < _grid.Length && left > 0 && max > 1; i++) {
				// Example: a bag stack of 50 with a stack limit of 100, and a container holding 80
				// and 95 of that item. The first stack takes 20 and the second takes 5, leaving 25
				// for the next loop.
				if (_grid[i] != null && !_grid[i].IsEmpty() && _grid[i].itemValue.type == stack.itemValue.type && _grid[i].count < max) {
					int add = Mathf.Min(left, max - _grid[i].count);
					_grid[i] = _grid[i].Clone();
					_grid[i].count += add;
					left -= add;
					_changed.Add(i);
				}
			}
			// All of the remainder goes into the first empty slot; the loop then stops because
			// left becomes 0.
			for (int i = 0; i < _grid.Length && left > 0; i++) {
				if (_grid[i] == null || _grid[i].IsEmpty()) {
					_grid[i] = new global::ItemStack(stack.itemValue.Clone(), left);
					left = 0;
					_changed.Add(i);
				}
			}
			int given = stack.count - left;
			if (given <= 0) {
				Audio.Manager.PlayInsidePlayerHead("ui_denied", -1, 0f, false, false);
				return false;
			}
			string name = stack.itemValue.ItemClass?.GetItemName();
			global::ItemStack rest = stack.Clone();
			rest.count = left;
			// The bag slot keeps what did not fit, or becomes empty.
			bag.SetSlot(_idx, left > 0 ? rest : global::ItemStack.Empty.Clone());
			SaveTarget();
			Audio.Manager.PlayInsidePlayerHead("UseActions/takeall1", -1, 0f, false, false);
			Debug.Log("[NecromancerTome] WolfBag: из сумки в контейнер " + name + " x" + given + " - " + Describe());
			return true;
		}

		// Picks up the dropped item nearest the camera's aim within reach of the wolf,
		// or else a pickable terrain decoration.
		public static bool TryPickup(global::World _world, global::EntityPlayerLocal _player, global::EntityAlive _wolf) {
			Transform cam = _player.cameraTransform;
			// Returns false only without a camera, on a remote world, or when no item or block is
			// in reach and aim. A full bag still returns true, because Take has already shown the
			// "full" tooltip.
			if (cam == null || _world.IsRemote()) {
				return false;
			}
			// Adding Origin.position places the camera in the same coordinates as entity
			// positions, so the angles below line up.
			Vector3 from = cam.position + global::Origin.position;
			global::EntityItem best = null;
			// Starting at the aim limit means only items within 25 degrees of the view direction
			// can win.
			float bestAngle = PickupAimDeg;
			for (int i = 0; i < _world.Entities.list.Count; i++) {
				global::EntityItem item = _world.Entities.list[i] as global::EntityItem;
				if (item == null || item.IsDead() || item.IsMarkedForUnload() || item.itemStack == null || item.itemStack.IsEmpty() || !item.CanCollect()) {
					continue;
				}
				if ((item.position - _wolf.position).sqrMagnitude > PickupReach * PickupReach) {
					continue;
				}
				float angle = Vector3.Angle(cam.forward, item.position - from);
				if (angle < bestAngle) {
					bestAngle = angle;
					best = item;
				}
			}
			if (best == null) {
				return TryPickupBlock(_world, _player, cam, from, _wolf);
			}
			global::ItemStack rest = Take(best.itemStack);
			if (rest == null) {
				return true;
			}
			if (rest.IsEmpty()) {
				_world.RemoveEntity(best.entityId, global::EnumRemoveEntityReason.Despawned);
			} else {
				// A partial pickup leaves the item lying in the world with its count reduced.
				best.itemStack.count = rest.count;
			}
			return true;
		}

		private static bool TryPickupBlock(global::World _world, global::EntityPlayerLocal _player, Transform _cam, Vector3 _from, global::EntityAlive _who) {
			global::Vector3i center = global::World.worldToBlockPos(_who.position);
			// Reach 2.5 rounds up to 3, so the scan covers a 7×4×7 box: x and z from -3 to 3, y
			// from -1 to 2 around the wolf's block. The sphere test below trims it to 2.5.
			int reach = Mathf.CeilToInt(PickupReach);
			global::Vector3i bestPos = global::Vector3i.zero;
			global::BlockValue bestBlock = global::BlockValue.Air;
			float bestAngle = PickupAimDeg;
			for (int x = -reach; x <= reach; x++) {
				for (int y = -1; y <= 2; y++) {
					for (int z = -reach; z <= reach; z++) {
						global::Vector3i pos = new global::Vector3i(center.x + x, center.y + y, center.z + z);
						global::BlockValue value = _world.GetBlock(pos);
						// Child cells of multi-block blocks are skipped; only the parent cell is
						// considered.
						if (value.isair || value.ischild) {
							continue;
						}
						global::Block block = value.Block;
						if (block == null || !block.CanPickup || !block.IsTerrainDecoration) {
							continue;
						}
						// The aim point is near the bottom centre of the block.
						Vector3 point = pos.ToVector3() + new Vector3(0.5f, 0.3f, 0.5f);
						if ((point - _who.position).sqrMagnitude > PickupReach * PickupReach) {
							continue;
						}
						float angle = Vector3.Angle(_cam.forward, point - _from);
						if (angle < bestAngle) {
							bestAngle = angle;
							bestPos = pos;
							bestBlock = value;
						}
					}
				}
			}
			// A bestBlock that is still air means nothing qualified; the world's pickup permission
			// is then checked for the persistent local player.
			if (bestBlock.isair || !_world.CanPickupBlockAt(bestPos, global::GameManager.Instance.GetPersistentLocalPlayer())) {
				return false;
			}
			global::ItemStack rest = Take(bestBlock.Block.OnBlockPickedUp(_world, bestPos, bestBlock, _player.entityId));
			if (rest == null) {
				return true;
			}
			if (rest.IsEmpty()) {
				// The block is set to air only when the whole picked-up stack fit into the bag.
				_world.SetBlockRPC(bestPos, global::BlockValue.Air);
				Debug.Log("[NecromancerTome] WolfBag: поднят блок " + bestBlock.Block.GetBlockName() + " " + bestPos.ToString());
			}
			return true;
		}

		public static void TakeAll(global::TEFeatureStorage _te) {
			bool any = false;
			for (int i = 0; i < _te.ItemGrid.items.Length; i++) {
				// CanTakeItem filters slots up front; each TakeFrom still shows its own tooltip
				// and plays its own sound.
				if (!_te.ItemGrid.items[i].IsEmpty() && Target.CanTakeItem(_te.ItemGrid.items[i])) {
					any |= TakeFrom(_te, i);
				}
			}
			if (!any) {
				Audio.Manager.PlayInsidePlayerHead("ui_denied", -1, 0f, false, false);
				Show("necroWolfBagFull");
			}
		}

		public static void TakeAll(global::EntityLootContainer _src) {
			bool any = false;
			global::ItemStack[] items = _src.bag.ItemGrid.items;
			for (int i = 0; i < items.Length; i++) {
				if (!items[i].IsEmpty() && Target.CanTakeItem(items[i])) {
					any |= TakeFrom(_src, i);
				}
			}
			if (!any) {
				Audio.Manager.PlayInsidePlayerHead("ui_denied", -1, 0f, false, false);
				Show("necroWolfBagFull");
			}
		}

		public static void OpenWindow(global::EntityPlayerLocal _player, global::EntityAlive _wolf) {
			// Always opens the wolf's bag from Get, never Target. Save runs as the change
			// callback, and closing clears WindowOpen and saves again.
			global::LocalPlayerUI ui = global::LocalPlayerUI.GetUIForPlayer(_player);
			if (ui == null) {
				return;
			}
			WindowOpen = true;
			global::XUiC_BagStorageWindowGroup.Open(ui.xui, _wolf, Get(), global::LootContainer.GetLootContainer("roboticDrone", true),
				global::Localization.Get("necroWolfBagWindowTitle", false, null), Save, () => {
					WindowOpen = false;
					Save();
				}, null, false);
			Debug.Log("[NecromancerTome] WolfBag: окно сумки - " + Describe());
		}

		public static void CloseWindow() {
			if (!WindowOpen) {
				return;
			}
			// Closes every open modal window, not only the bag window.
			global::LocalPlayerUI.GetUIForPrimaryPlayer()?.windowManager.CloseAllOpenModalWindows(null, false);
			WindowOpen = false;
		}

		// Empties the bag into the player's own body; what does not fit drops as a sack.
		public static bool TryUnload(global::EntityPlayerLocal _body, global::EntityAlive _wolf) {
			// Works on the wolf's bag from Get, not Target. It returns false when the body is
			// missing or farther than UnloadRange (compared squared), so the caller can fall back
			// to something else.
			if (_body == null || (_body.position - _wolf.position).sqrMagnitude > UnloadRange * UnloadRange) {
				return false;
			}
			global::Bag bag = Get();
			if (bag.IsEmpty()) {
				Show("necroWolfBagShow");
				return true;
			}
			List<global::ItemStack> leftover = new List<global::ItemStack>();
			foreach (global::ItemStack stack in bag.ItemGrid.items) {
				global::ItemStack moving = stack?.Clone();
				if (moving == null || moving.IsEmpty()) {
					continue;
				}
				// Uses the same stack-then-add order as Take, here into the body's own bag.
				_body.bag.TryStackItem(0, moving);
				if (moving.count > 0 && _body.bag.AddItem(moving.Clone())) {
					moving.count = 0;
				}
				if (moving.count > 0) {
					leftover.Add(moving);
				}
			}
			bag.Clear();
			// The bag is now empty, so Save deletes its file unless the file was unreadable.
			Save();
			if (leftover.Count > 0) {
				// Leftovers fall 0.8 units in front of the body; Drop also raises them by half a
				// unit.
				Drop(_body.position + _body.GetForwardVector() * 0.8f, leftover);
			}
			Audio.Manager.PlayInsidePlayerHead("UseActions/takeall1", -1, 0f, false, false);
			global::GameManager.ShowTooltip(_body, global::Localization.Get(leftover.Count > 0 ? "necroWolfBagUnloadedPart" : "necroWolfBagUnloaded", false, null), false, false, 0f);
			Debug.Log("[NecromancerTome] WolfBag: выгружена у тела" + (leftover.Count > 0 ? ", не влезло " + leftover.Count + " - мешком" : ""));
			return true;
		}

		// The whole bag falls as a sack where the wolf stands; a recalled wolf also leaves a map marker.
		public static void DropFrom(global::EntityAlive _wolf, string _why) {
			// Does nothing for entities WolfControl does not recognise, or for an empty bag.
			if (_wolf == null || !WolfControl.Is(_wolf)) {
				return;
			}
			global::Bag bag = Get();
			if (bag.IsEmpty()) {
				return;
			}
			List<global::ItemStack> items = new List<global::ItemStack>();
			foreach (global::ItemStack stack in bag.ItemGrid.items) {
				if (stack != null && !stack.IsEmpty()) {
					items.Add(stack.Clone());
				}
			}
			bag.Clear();
			Save();
			Drop(_wolf.position, items);
			if (_why == "отозван") {
				AddWaypoint(_wolf.position, WaypointName);
			}
			Debug.Log("[NecromancerTome] WolfBag: волк " + _why + " - сумка выпала мешком (" + items.Count + ")");
		}

		/// <summary>
		/// The name is stored as a localization id, and the nav object starts inactive.
		/// </summary>
		public static void AddWaypoint(Vector3 _at, string _name = WaypointName) {
			global::EntityPlayerLocal player = global::GameManager.Instance?.World?.GetPrimaryPlayer();
			if (player?.Waypoints == null) {
				return;
			}
			global::Waypoint waypoint = new global::Waypoint();
			waypoint.pos = global::World.worldToBlockPos(_at);
			waypoint.icon = WaypointIcon;
			waypoint.ownerId = Platform.PlatformManager.InternalLocalUserIdentifier;
			waypoint.name.Update(_name, Platform.PlatformManager.MultiPlatform.User.PlatformUserId);
			waypoint.bUsingLocalizationId = true;
			player.Waypoints.Collection.Add(waypoint);
			waypoint.navObject = global::NavObjectManager.Instance.RegisterNavObject("waypoint", waypoint.pos.ToVector3(), waypoint.icon, false, -1, null);
			waypoint.navObject.IsActive = false;
			waypoint.navObject.name = waypoint.name.Text;
			waypoint.navObject.usingLocalizationId = true;
			Debug.Log("[NecromancerTome] WolfBag: метка сумки на карте " + waypoint.pos.ToString());
		}

		// Removes the wolf's or the zombie's bag markers near a sack that was picked up.
		public static void RemoveWaypointAt(Vector3 _at) {
			global::EntityPlayerLocal player = global::GameManager.Instance?.World?.GetPrimaryPlayer();
			if (player?.Waypoints == null) {
				return;
			}
			List<global::Waypoint> list = player.Waypoints.Collection.list;
			// Iterates backwards so removing an entry does not skip the next one.
			for (int i = list.Count - 1; i >= 0; i--) {
				global::Waypoint waypoint = list[i];
				if (waypoint.name.Text != WaypointName && waypoint.name.Text != "necroZombieBagWaypoint") {
					continue;
				}
				// 9 is 3 squared, so only markers within 3 units of the sack's position are
				// removed; both wolf and zombie bag marker names qualify.
				if ((waypoint.pos.ToVector3() - _at).sqrMagnitude >= 9f) {
					continue;
				}
				player.Waypoints.Collection.Remove(waypoint);
				if (waypoint.navObject != null) {
					global::NavObjectManager.Instance.UnRegisterNavObject(waypoint.navObject);
				}
				Debug.Log("[NecromancerTome] WolfBag: мешок сумки подобран - метка снята " + waypoint.pos.ToString());
			}
		}

		public static void DropSack(Vector3 _at, List<global::ItemStack> _items) {
			Drop(_at, _items);
		}

		private static void Drop(Vector3 _at, List<global::ItemStack> _items) {
			// Spawns a dropped loot container half a unit above the given point.
			global::GameManager.Instance.DropContentInLootContainerServer(-1, "DroppedLootContainer", _at + Vector3.up * 0.5f, _items.ToArray(), false, null);
		}

		/// <summary>
		/// Clears the cache so the next Get reloads from disk; Get also resets _unread at that
		/// point.
		/// </summary>
		public static void Forget() {
			_bag = null;
			_dir = null;
		}
	}

	[HarmonyPatch(typeof(global::EntityContainerAbs), "removeBackpack")]
	public static class Patch_EntityContainerAbs_removeBackpack_WolfBag {
		public static void Postfix(global::EntityContainerAbs __instance) {
			// Only loot containers clear markers, which ties marker removal to picking up a sack.
			if (__instance is global::EntityLootContainer) {
				WolfBag.RemoveWaypointAt(__instance.position);
			}
		}
	}

	// While possessing, the bag window opens without the player's backpack and hides the listed controls.
	[HarmonyPatch(typeof(global::XUiC_BagStorageWindowGroup), "OnOpen")]
	public static class Patch_XUiC_BagStorageWindowGroup_OnOpen_WolfBag {
		public static void Postfix(global::XUiC_BagStorageWindowGroup __instance) {
			// Counts as possessing only while one of the bag windows was opened through this code
			// and Possession is active.
			bool possessed = (WolfBag.WindowOpen || ZombieBag.WindowOpen) && Possession.Active;
			if (possessed) {
				__instance.xui.playerUI.windowManager.Close("backpack");
			}
			// The listed controls are set back to visible on any other bag window open, because
			// this window group is shared with ordinary bags.
			global::XUiC_ContainerStandardControls controls = __instance.GetChildByType<global::XUiC_BagContainer>()?.standardControls;
			foreach (string id in WolfBagControls.Hidden) {
				global::XUiController child = controls?.GetChildById(id);
				if (child?.ViewComponent != null) {
					child.ViewComponent.IsVisible = !possessed;
				}
			}
		}
	}
}
