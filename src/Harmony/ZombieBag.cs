using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace NecromancerTome {
	// The possessed zombie's own bag, kept as the wolf's is: a small grid in a file of the save game.
	// While a zombie (not a pet) is possessed, WolfBag takes and puts into this one; when the zombie is left,
	// the bag falls as a sack with a map marker.
	public static class ZombieBag {
		private const string FileName = "NecromancerTome_zombiebag.bin";
		public const string WaypointName = "necroZombieBagWaypoint";
		public static bool WindowOpen;
		private static global::Bag _bag;
		private static string _dir;
		// The file could not be read: it is left as it is, the bag is not saved over it.
		private static bool _unread;

		public static bool Active {
			get {
				// True only while a zombie is possessed, never while the possessed creature is a
				// pet.
				return Possession.Active && !Possession.IsPet;
			}
		}

		private static string FilePath {
			get {
				return Path.Combine(global::GameIO.GetSaveGameDir(), FileName);
			}
		}

		// Loaded once per save game directory.
		public static global::Bag Current {
			get {
				string dir = global::GameIO.GetSaveGameDir();
				// The cached bag is reused only while the save directory is unchanged. Switching
				// saves reloads it from that save's file.
				if (_bag != null && _dir == dir) {
					return _bag;
				}
				_dir = dir;
				_bag = null;
				// Each reload starts from scratch, so the unread flag from a previous save does
				// not carry over.
				_unread = false;
				try {
					if (File.Exists(FilePath)) {
						_bag = SpatialVaultPersistence.ParsePayload(File.ReadAllBytes(FilePath));
					}
				} catch (Exception e) {
					Debug.LogWarning("[NecromancerTome] ZombieBag: файл сумки не прочитан (" + e.Message + ") - сумка пустая");
					// The file is kept as it is. SaveNow will neither overwrite nor delete it
					// while this flag is set.
					_unread = true;
				}
				// A missing file gives an empty bag WolfBag.Slots wide. A smaller saved bag is
				// grown to that width; a larger one is kept as it is.
				if (_bag == null) {
					_bag = new global::Bag(new global::Vector2i(WolfBag.Slots, 1), global::XUiC_ItemStack.StackLocationTypes.Equipment, null);
				} else if (_bag.SlotCount < WolfBag.Slots) {
					_bag.Resize(new global::Vector2i(WolfBag.Slots, 1));
				}
				return _bag;
			}
		}

		// An empty bag removes its file.
		public static void SaveNow() {
			// Protects a file that could not be read: it is not written over and not deleted.
			if (_unread) {
				return;
			}
			try {
				// An empty bag deletes the file instead of writing an empty payload.
				if (_bag == null || _bag.IsEmpty()) {
					if (File.Exists(FilePath)) {
						File.Delete(FilePath);
					}
					return;
				}
				File.WriteAllBytes(FilePath, SpatialVaultPersistence.BuildPayload(_bag));
			} catch (Exception e) {
				Debug.LogWarning("[NecromancerTome] ZombieBag: сумка не записана - " + e.Message);
			}
		}

		public static void OpenWindow(global::EntityPlayerLocal _player, global::EntityAlive _zombie) {
			global::LocalPlayerUI ui = global::LocalPlayerUI.GetUIForPlayer(_player);
			if (ui == null) {
				return;
			}
			WindowOpen = true;
			// Both callbacks save the bag; the second also clears WindowOpen.
			global::XUiC_BagStorageWindowGroup.Open(ui.xui, _zombie, Current, global::LootContainer.GetLootContainer("roboticDrone", true),
				global::Localization.Get("necroZombieBagWindowTitle", false, null), SaveNow, () => {
					WindowOpen = false;
					SaveNow();
				}, null, false);
			Debug.Log("[NecromancerTome] ZombieBag: окно сумки, занято " + Current.GetUsedSlotCount() + " из " + Current.SlotCount);
		}

		public static void CloseWindow() {
			if (!WindowOpen) {
				return;
			}
			// This closes every open modal window, not only the bag.
			global::LocalPlayerUI.GetUIForPrimaryPlayer()?.windowManager.CloseAllOpenModalWindows(null, false);
			WindowOpen = false;
		}

		// The zombie is left: whatever it carried falls as a sack, with a marker on the map.
		public static void Drop(Vector3 _at) {
			global::Bag bag = Current;
			if (bag.IsEmpty()) {
				return;
			}
			List<global::ItemStack> items = new List<global::ItemStack>();
			foreach (global::ItemStack stack in bag.ItemGrid.items) {
				if (stack != null && !stack.IsEmpty()) {
					// The stacks are cloned before Clear, so the sack gets its own copies.
					items.Add(stack.Clone());
				}
			}
			bag.Clear();
			// Saving the now empty bag deletes its file, so the items exist only in the sack.
			SaveNow();
			WolfBag.DropSack(_at, items);
			WolfBag.AddWaypoint(_at, WaypointName);
			Debug.Log("[NecromancerTome] ZombieBag: зомби оставлен - сумка выпала мешком (" + items.Count + ")");
		}

		public static void Forget() {
			// Clearing _dir makes the next Current reload from the file, which also resets
			// _unread. Nothing is saved here.
			_bag = null;
			_dir = null;
			WindowOpen = false;
		}
	}

	// The standard container controls hidden in a bag window opened while possessing: with the player's own
	// backpack left behind, they would move items to nowhere.
	public static class WolfBagControls {
		public static readonly string[] Hidden = { "btnMoveAll", "btnMoveFillAndSmart", "btnMoveFillStacks", "btnMoveSmart", "btnToggleLockMode" };
	}
}
