/*
 * Enforces per-owner limits on summoned pets by patching the spawn-item action, the interact key
 * and entity creation. The Spawn prefix looks up the spawned class in LimitedPets and blocks a
 * summon when the holder already owns one of that species, ordering an attack or showing a tooltip
 * instead. Otherwise it recalls companions of other species and sets summonAllowedThisCall, so the
 * postfix can clear any target the fresh pet was given. The second action (index 1) goes to
 * TryPossessPet, and the CreateEntity postfix hands each new limited pet to the nearest player and
 * registers it for following; recall runs through RecallPet, which despawns the pet, unregisters
 * it and sweeps unowned pets with RemoveOrphans.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
	// Only one pet of each limited species may be active per owner, and only one companion at a time.
	// The second action of a summon book possesses the active pet instead of summoning.
	[HarmonyPatch(typeof(ItemActionSpawnEntity), "Spawn", new[] { typeof(ItemActionData) })]
	[HarmonyPriority(Priority.High)] // before the possessed rancher's swarm
	public static class Patch_ItemActionSpawnEntity_Spawn_PetLimit
	{
		// Index of the book's second action; the Spawn and ExecuteAction prefixes both compare
		// indexInEntityOfAction against it to route the press to possession instead of summoning.
		public const int RecallActionIndex = 1;

		// Set by Prefix only when it lets a limited summon go ahead, then read and reset by
		// Postfix; Prefix clears it first on every call, so a blocked or passed-through call never
		// leaves it true.
		public static bool summonAllowedThisCall;

		// Filled lazily by RemoveOrphans with the class ids of the LimitedPets names that resolved
		// at first use; a name that failed to resolve then is not retried later.
		private static HashSet<int> _orphanClassIds;

		// Returning false skips vanilla Spawn. Possessed holders, species not in LimitedPets, a
		// null holder and an unknown class all fall through to vanilla unchanged.
		public static bool Prefix(ItemActionSpawnEntity __instance, ItemActionData _actionData)
		{
			summonAllowedThisCall = false;
			if (Possession.IsPossessed(_actionData?.invData?.holdingEntity)) return true;

			if (!LimitedPets.TryGetValue(__instance.entityToSpawn, out PetInfo info)) return true;

			EntityAlive holder = _actionData?.invData?.holdingEntity;
			if (holder == null) return true;

			int classId = EntityClass.GetId(__instance.entityToSpawn);
			if (classId == -1)
			{
				UnityEngine.Debug.LogWarning("[NecromancerTome] SummonPatch: entity class '" + __instance.entityToSpawn + "' not found");
				return true;
			}

			// Holds only the holder's entities of this one class, so the limit is per species;
			// exclusion across species is handled by RecallOtherCompanions.
			List<OwnedEntityData> owned = holder.GetOwnedEntities(classId);
			UnityEngine.Debug.Log("[NecromancerTome] SummonPatch: Spawn prefix for " + __instance.entityToSpawn + ", action index=" + _actionData.indexInEntityOfAction + ", owned count=" + owned.Count);

			// At index 1 nothing is ever spawned, whether or not a pet exists; TryPossessPet shows
			// a tooltip when there is nothing to possess.
			if (_actionData.indexInEntityOfAction == RecallActionIndex)
			{
				TryPossessPet(holder, owned, info);
				return false;
			}

			// A second summon of an owned species: species with CommandsAttack treat it as an
			// attack order for the first owned pet and show NoTargetKey when TryOrderAttack
			// reports failure, while the others show AlreadyActiveKey. Both paths cancel vanilla
			// Spawn.
			if (owned.Count > 0)
			{
				if (info.CommandsAttack)
				{
					EntityAlive pet = holder.world != null ? holder.world.GetEntity(owned[0].Id) as EntityAlive : null;
					if (!PetAttackCommand.TryOrderAttack(holder, pet) && holder.world != null)
						GameManager.ShowTooltip(GameManager.Instance.World.GetPrimaryPlayer(), info.NoTargetKey, false, false, 0f);
					return false;
				}
				if (holder.world != null)
					GameManager.ShowTooltip(GameManager.Instance.World.GetPrimaryPlayer(), info.AlreadyActiveKey, false, false, 0f);
				return false;
			}

			// Companions of other species are recalled before vanilla Spawn creates the new one,
			// and the flag tells Postfix that this call really spawned.
			RecallOtherCompanions(holder, __instance.entityToSpawn, info);
			summonAllowedThisCall = true;
			return true;
		}

		// Does nothing when the summoned species has no RecalledKey (the insect swarm), so such a
		// summon coexists with a companion; species without a RecalledKey are also never recalled
		// here. The backward loop stays valid even if RecallPet shrinks the owned list.
		public static void RecallOtherCompanions(EntityAlive _owner, string _summoned, PetInfo _summonedInfo)
		{
			if (_summonedInfo.RecalledKey == null) return;

			foreach (KeyValuePair<string, PetInfo> entry in LimitedPets)
			{
				if (entry.Key == _summoned || entry.Value.RecalledKey == null) continue;

				int classId = EntityClass.GetId(entry.Key);
				if (classId == -1) continue;

				List<OwnedEntityData> owned = _owner.GetOwnedEntities(classId);
				for (int i = owned.Count - 1; i >= 0; i--)
				{
					UnityEngine.Debug.Log("[NecromancerTome] SummonPatch: один питомец за раз - " + entry.Key + " " + owned[i].Id + " отозван ради " + _summoned);
					// A null item name means no book is handed back for recalls made this way.
					RecallPet(_owner, owned[i].Id, entry.Value.RecalledKey, null);
				}
			}
		}

		// Runs after vanilla Spawn, and only for species with UsesFollowTask (dog, bear, wolf, rat
		// spirit). It clears the attack target of the holder's owned pets of this class.
		public static void Postfix(ItemActionSpawnEntity __instance, ItemActionData _actionData)
		{
			if (!summonAllowedThisCall) return;
			summonAllowedThisCall = false;

			if (!LimitedPets.TryGetValue(__instance.entityToSpawn, out PetInfo info) || !info.UsesFollowTask) return;

			World world = GameManager.Instance != null ? GameManager.Instance.World : null;
			if (world == null || world.EntityAlives == null) return;

			int classId = EntityClass.GetId(__instance.entityToSpawn);
			List<OwnedEntityData> owned = _actionData.invData.holdingEntity.GetOwnedEntities(classId);
			// Matches on class, on a target being set and on membership in the holder's owned
			// list, so other players' pets of the same species are left alone.
			for (int i = world.EntityAlives.Count - 1; i >= 0; i--)
			{
				EntityAlive pet = world.EntityAlives[i];
				if (pet != null && pet.entityClass == classId && pet.GetAttackTarget() != null && owned.Exists(o => o.Id == pet.entityId))
				{
					pet.SetAttackTarget(null, 0);
					UnityEngine.Debug.Log("[NecromancerTome] SummonPatch: cleared the target vanilla Spawn handed to fresh pet " + pet.entityId + " (this species never attacks on its own)");
				}
			}
		}

		// Works only for a local player and only for species with a RecalledKey. The first owned
		// entry is the target; a missing or dead pet gives the nothing-to-possess tooltip, and a
		// refusal from Possession.EnterPet is only logged.
		public static void TryPossessPet(EntityAlive holdingEntity, List<OwnedEntityData> owned, PetInfo petInfo)
		{
			EntityPlayerLocal player = holdingEntity as EntityPlayerLocal;
			if (player == null || petInfo.RecalledKey == null) return;

			EntityAlive pet = owned.Count > 0 && holdingEntity.world != null ? holdingEntity.world.GetEntity(owned[0].Id) as EntityAlive : null;
			if (pet == null || pet.IsDead())
			{
				GameManager.ShowTooltip(player, "necroPetNothingToPossess", false, false, 0f);
				return;
			}

			if (!Possession.EnterPet(player, pet))
				UnityEngine.Debug.Log("[NecromancerTome] SummonPatch: вселиться в питомца " + pet.entityId + " нельзя (змея, чертоги, транспорт или уже одержимость)");
		}

		// Recalls the first owned pet of the held book's species and returns the book only when
		// ConsumesBook is set. With no owned pet it despawns unowned pets of limited species and
		// shows RecalledKey if any were removed, otherwise NothingToRecallKey.
		public static void RecallHeldBookPet(EntityAlive holdingEntity, string entityToSpawn, PetInfo petInfo)
		{
			int classId = EntityClass.GetId(entityToSpawn);
			if (classId == -1) return;

			List<OwnedEntityData> owned = holdingEntity.GetOwnedEntities(classId);
			if (owned.Count > 0)
			{
				RecallPet(holdingEntity, owned[0].Id, petInfo.RecalledKey, petInfo.ConsumesBook ? petInfo.SummonItemName : null);
				return;
			}

			if (holdingEntity.world != null && RemoveOrphans(holdingEntity.world) > 0)
			{
				GameManager.ShowTooltip(GameManager.Instance.World.GetPrimaryPlayer(), petInfo.RecalledKey, false, false, 0f);
				return;
			}

			if (holdingEntity.world != null)
				GameManager.ShowTooltip(GameManager.Instance.World.GetPrimaryPlayer(), petInfo.NothingToRecallKey, false, false, 0f);
		}

		// Removes living pets of a limited species that no player owns (server only).
		public static int RemoveOrphans(World _world)
		{
			// Only the server despawns; clients and a null world get 0.
			if (_world == null || !SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer) return 0;

			if (_orphanClassIds == null)
			{
				_orphanClassIds = new HashSet<int>();
				foreach (string name in LimitedPets.Keys)
				{
					int classId = EntityClass.GetId(name);
					if (classId != -1)
						_orphanClassIds.Add(classId);
				}
			}

			int removed = 0;
			// Iterating from the end keeps the remaining indices valid if RemoveEntity shrinks
			// EntityAlives.
			for (int i = _world.EntityAlives.Count - 1; i >= 0; i--)
			{
				EntityAlive entity = _world.EntityAlives[i];
				if (entity == null || entity.IsDead()) continue;
				if (!_orphanClassIds.Contains(entity.entityClass)) continue;
				// Possessed bodies are never despawned here, even when no one owns them.
				if (Possession.IsPossessed(entity)) continue;
				// A pet counts as an orphan only if no player's owned list for its class holds its
				// id.
				if (OwnedByAnyPlayer(_world, entity.entityId, entity.entityClass)) continue;

				UnityEngine.Debug.Log("[NecromancerTome] SummonPatch: ничейный питомец " + entity.EntityName + " (" + entity.entityId + ") убран");
				_world.RemoveEntity(entity.entityId, EnumRemoveEntityReason.Despawned);
				removed++;
			}
			return removed;
		}

		private static bool OwnedByAnyPlayer(World _world, int _entityId, int _classId)
		{
			foreach (EntityPlayer player in _world.Players.list)
			{
				if (player == null) continue;
				foreach (OwnedEntityData data in player.GetOwnedEntities(_classId))
				{
					if (data.Id == _entityId) return true;
				}
			}
			return false;
		}

		// Order matters: possession is left first if this pet is the possessed body, and WolfBag
		// drops the pet's contents while the entity still exists, before it is despawned. Removing
		// ownership and unregistering from PetFollowPatch run even when world is null; the book
		// return and the tooltip come last.
		public static void RecallPet(EntityAlive owner, int petEntityId, string recalledTooltipKey, string summonItemName)
		{
			if (Possession.Active && Possession.Body != null && Possession.Body.entityId == petEntityId)
				Possession.Exit("питомец отозван");

			World world = owner.world;
			if (world != null)
			{
				WolfBag.DropFrom(world.GetEntity(petEntityId) as EntityAlive, "отозван");
				world.RemoveEntity(petEntityId, EnumRemoveEntityReason.Despawned);
			}
			owner.RemoveOwnedEntity(petEntityId);
			PetFollowPatch.Unregister(petEntityId);
			RemoveOrphans(world);

			if (summonItemName != null)
				GiveBackSummonItem(owner, summonItemName);

			if (world != null && recalledTooltipKey != null)
				GameManager.ShowTooltip(GameManager.Instance.World.GetPrimaryPlayer(), recalledTooltipKey, false, false, 0f);

			UnityEngine.Debug.Log("[NecromancerTome] SummonPatch: owner=" + owner.entityId + " recalled pet " + petEntityId);
		}

		// An item whose type is 0 or less counts as unresolved. The inventory is tried first and
		// then the player's bag; if neither takes the stack, only a warning is logged.
		public static void GiveBackSummonItem(EntityAlive owner, string itemName)
		{
			ItemValue itemValue = ItemClass.GetItem(itemName, false);
			if (itemValue == null || itemValue.type <= 0)
			{
				UnityEngine.Debug.LogWarning("[NecromancerTome] SummonPatch: could not resolve item '" + itemName + "' to give back on recall");
				return;
			}

			ItemStack stack = new ItemStack(itemValue, 1);
			bool added = owner.inventory != null && owner.inventory.AddItem(stack, out _);
			if (!added)
			{
				EntityPlayer player = owner as EntityPlayer;
				if (player != null && player.bag != null)
					added = player.bag.AddItem(stack);
			}

			if (!added)
				UnityEngine.Debug.LogWarning("[NecromancerTome] SummonPatch: " + itemName + " didn't fit back into " + owner.entityId + "'s inventory on recall (full?)");
		}

		// Keyed by entity class name. The insect swarm has no RecalledKey, so it cannot be
		// recalled by key, possessed or displaced by another summon, and its book is consumed. The
		// rat spirit has a null AlreadyActiveKey, but because CommandsAttack is set, a repeat
		// summon always takes the attack path and never shows that key.
		public static readonly Dictionary<string, PetInfo> LimitedPets = new Dictionary<string, PetInfo>
		{
			{
				"necroZombieDog", new PetInfo
				{
					AlreadyActiveKey = "necroZombieDogAlreadyActive",
					RecalledKey = "necroZombieDogRecalled",
					NothingToRecallKey = "necroZombieDogNothingToRecall",
					SummonItemName = "bookSummonZombieDog",
					ConsumesBook = false,
					LitEyes = true,
					CommandsAttack = true,
					NoTargetKey = "necroPetNoTarget",
					Guards = true,
					UsesFollowTask = true
				}
			},
			{
				"necroInsectSwarm", new PetInfo
				{
					AlreadyActiveKey = "necroInsectSwarmAlreadyActive",
					RecalledKey = null,
					NothingToRecallKey = null,
					SummonItemName = "bookSummonInsectSwarm",
					ConsumesBook = true
				}
			},
			{
				"necroZombieGriffin", new PetInfo
				{
					AlreadyActiveKey = "necroZombieGriffinAlreadyActive",
					RecalledKey = "necroZombieGriffinRecalled",
					NothingToRecallKey = "necroZombieGriffinNothingToRecall",
					SummonItemName = "bookSummonZombieGriffin",
					ConsumesBook = false,
					FlyingHomeRadius = 15,
					CommandsAttack = true,
					NoTargetKey = "necroPetNoTarget",
					Guards = true
				}
			},
			{
				"necroZombieBear", new PetInfo
				{
					AlreadyActiveKey = "necroZombieBearAlreadyActive",
					RecalledKey = "necroZombieBearRecalled",
					NothingToRecallKey = "necroZombieBearNothingToRecall",
					SummonItemName = "bookSummonZombieBear",
					ConsumesBook = false,
					FollowDistance = 3f,
					CommandsAttack = true,
					NoTargetKey = "necroPetNoTarget",
					Guards = true,
					UsesFollowTask = true
				}
			},
			{
				"necroZombieWolf", new PetInfo
				{
					AlreadyActiveKey = "necroZombieWolfAlreadyActive",
					RecalledKey = "necroZombieWolfRecalled",
					NothingToRecallKey = "necroZombieWolfNothingToRecall",
					SummonItemName = "bookSummonZombieWolf",
					ConsumesBook = false,
					FollowDistance = 3f,
					CommandsAttack = true,
					NoTargetKey = "necroPetNoTarget",
					Guards = true,
					UsesFollowTask = true
				}
			},
			{
				"necroRatSpirit", new PetInfo
				{
					AlreadyActiveKey = null,
					RecalledKey = "necroRatSpiritRecalled",
					NothingToRecallKey = "necroRatSpiritNothingToRecall",
					SummonItemName = "bookSummonRatSpirit",
					ConsumesBook = false,
					CommandsAttack = true,
					NoTargetKey = "necroPetNoTarget",
					UsesFollowTask = true
				}
			}
		};

		// Zero or false means the option is off: FollowDistance replaces the task's SlotDistance
		// only when above 0, and FlyingHomeRadius, LitEyes and Guards are passed as they are to
		// PetFollowPatch.Register.
		public class PetInfo
		{
			public string AlreadyActiveKey;
			public string RecalledKey;
			public string NothingToRecallKey;
			public string SummonItemName;
			public bool ConsumesBook;
			public bool CommandsAttack;
			public string NoTargetKey;
			public int FlyingHomeRadius;
			public bool LitEyes;
			public float FollowDistance;
			public bool UsesFollowTask;
			public bool Guards;
		}
	}

	// The recall/possess action runs instantly instead of going through the spawn flow.
	[HarmonyPatch(typeof(ItemActionSpawnEntity), "ExecuteAction")]
	public static class Patch_ItemActionSpawnEntity_ExecuteAction_InstantRecall
	{
		/// <summary>
		/// Presses closer together than this are swallowed. For example, a press accepted at 10.0 s
		/// means one at 10.3 s is dropped and one at 10.6 s is accepted.
		/// </summary>
		public const float RepeatGuardSeconds = 0.5f;

		/// <summary>
		/// One value shared by every summon book, so a recall with one book also guards the next
		/// press with another.
		/// </summary>
		public static float lastRecallTime;

		/// <summary>
		/// Handles only the press, not the release, of action index 1 for limited species whose
		/// holder is in a world; anything else goes to vanilla. Returning false skips vanilla
		/// ExecuteAction, so these presses never reach Spawn. The timestamp is updated only after
		/// the class resolves.
		/// </summary>
		public static bool Prefix(ItemActionSpawnEntity __instance, ItemActionData _actionData, bool _bReleased)
		{
			if (_bReleased || _actionData == null || _actionData.indexInEntityOfAction != Patch_ItemActionSpawnEntity_Spawn_PetLimit.RecallActionIndex) return true;

			if (!Patch_ItemActionSpawnEntity_Spawn_PetLimit.LimitedPets.TryGetValue(__instance.entityToSpawn, out Patch_ItemActionSpawnEntity_Spawn_PetLimit.PetInfo info)) return true;

			EntityAlive holder = _actionData.invData != null ? _actionData.invData.holdingEntity : null;
			if (holder == null || holder.world == null) return true;

			if (Time.time - lastRecallTime < RepeatGuardSeconds) return false;

			int classId = EntityClass.GetId(__instance.entityToSpawn);
			if (classId == -1) return true;

			lastRecallTime = Time.time;
			List<OwnedEntityData> owned = holder.GetOwnedEntities(classId);
			Patch_ItemActionSpawnEntity_Spawn_PetLimit.TryPossessPet(holder, owned, info);
			return false;
		}
	}

	/// <summary>
	/// While a limited species' spawn data is in the Cooldown state, the action is reported as not
	/// running, so callers of IsActionRunning treat the book as free during cooldown.
	/// </summary>
	[HarmonyPatch(typeof(ItemActionSpawnEntity), "IsActionRunning")]
	public static class Patch_ItemActionSpawnEntity_IsActionRunning_FreeTheRecall
	{
		public static void Postfix(ItemActionSpawnEntity __instance, ItemActionData _actionData, ref bool __result)
		{
			if (!__result || _actionData == null) return;
			if (!Patch_ItemActionSpawnEntity_Spawn_PetLimit.LimitedPets.ContainsKey(__instance.entityToSpawn)) return;

			ItemActionSpawnEntity.ItemActionDataSpawnEntity spawnData = _actionData as ItemActionSpawnEntity.ItemActionDataSpawnEntity;
			if (spawnData != null && spawnData.state == ItemActionSpawnEntity.ItemActionDataSpawnEntity.State.Cooldown)
				__result = false;
		}
	}

	// The interact key with a summon book in hand (and nothing pointed at) recalls that book's pet.
	[HarmonyPatch(typeof(PlayerMoveController), "HandleInteraction")]
	public static class Patch_PlayerMoveController_HandleInteraction_PetRecallKey
	{
		/// <summary>
		/// Acts only on activation, outside possession and with no interactable label pointed at,
		/// for a player who is unattached, alive and has an inventory. Only the held item's first
		/// action is checked, and species without a RecalledKey are ignored. The warning sound
		/// plays after any recall attempt, whatever its outcome.
		/// </summary>
		public static void Postfix(PlayerMoveController __instance, bool _activate)
		{
			if (!_activate || Possession.Active || !string.IsNullOrEmpty(__instance.strTextLabelPointingTo)) return;

			EntityPlayerLocal player = __instance.entityPlayerLocal;
			if (player == null || player.AttachedToEntity != null || player.IsDead() || player.inventory == null) return;

			ItemClass holdingItem = player.inventory.holdingItem;
			if (holdingItem?.Actions == null || holdingItem.Actions.Length == 0) return;

			ItemActionSpawnEntity spawnAction = holdingItem.Actions[0] as ItemActionSpawnEntity;
			if (spawnAction == null) return;
			if (!Patch_ItemActionSpawnEntity_Spawn_PetLimit.LimitedPets.TryGetValue(spawnAction.entityToSpawn, out Patch_ItemActionSpawnEntity_Spawn_PetLimit.PetInfo info) || info.RecalledKey == null) return;

			Patch_ItemActionSpawnEntity_Spawn_PetLimit.RecallHeldBookPet(player, spawnAction.entityToSpawn, info);
			player.PlayOneShot(spawnAction.soundWarn, false, false, false, null, 1f);
		}
	}

	// A freshly created limited pet is owned by the nearest player.
	[HarmonyPatch(typeof(EntityFactory), "CreateEntity", new[] { typeof(int), typeof(Vector3), typeof(Vector3) })]
	public static class Patch_EntityFactory_CreateEntity_PetOwnership
	{
		// _et is matched by resolving each LimitedPets name to a class id on every call, and the
		// first match wins.
		public static void Postfix(int _et, Entity __result)
		{
			if (__result == null) return;

			Patch_ItemActionSpawnEntity_Spawn_PetLimit.PetInfo info = null;
			foreach (KeyValuePair<string, Patch_ItemActionSpawnEntity_Spawn_PetLimit.PetInfo> entry in Patch_ItemActionSpawnEntity_Spawn_PetLimit.LimitedPets)
			{
				if (EntityClass.GetId(entry.Key) == _et)
				{
					info = entry.Value;
					break;
				}
			}
			if (info == null) return;

			UnityEngine.Debug.Log("[NecromancerTome] SummonPatch: CreateEntity postfix, entity=" + __result.entityId + " et=" + _et);

			World world = GameManager.Instance != null ? GameManager.Instance.World : null;
			if (world == null || world.Players == null || world.Players.list == null) return;

			// Ownership goes to the player with the smallest squared distance to the new entity,
			// not necessarily the one holding the book; on a tie the first such player in the list
			// keeps it.
			EntityPlayer owner = null;
			float bestDistance = float.MaxValue;
			foreach (EntityPlayer player in world.Players.list)
			{
				if (player == null) continue;
				float distance = (player.position - __result.position).sqrMagnitude;
				if (distance < bestDistance)
				{
					bestDistance = distance;
					owner = player;
				}
			}

			if (owner == null)
			{
				UnityEngine.Debug.LogWarning("[NecromancerTome] SummonPatch: no player found to own " + __result.entityId);
				return;
			}

			owner.AddOwnedEntity(__result);
			Patch_ItemActionSpawnEntity_Spawn_PetLimit.RemoveOrphans(world);

			// A consuming book (the swarm) is taken from the owner's held slot, except during
			// possession.
			if (info.ConsumesBook && !Possession.Active && owner.inventory != null)
				owner.inventory.DecHoldingItem(1);

			// The result of the collision change is passed to Register, so following can account
			// for it.
			bool ignoresOwnerCollision = PetFollowPatch.TryIgnoreCollisionWithOwner(owner, __result);
			PetFollowPatch.Register(owner, __result, info.UsesFollowTask, ignoresOwnerCollision, info.LitEyes, info.FlyingHomeRadius, info.Guards);
			AttachFollowTask(owner, __result, info);

			if (info.RecalledKey != null)
			{
				EntityPlayerLocal localOwner = owner as EntityPlayerLocal;
				if (localOwner != null)
					GameManager.ShowTooltip(localOwner, "necroPetRecallHint", false, false, 0f);
			}

			UnityEngine.Debug.Log("[NecromancerTome] SummonPatch: owner=" + owner.entityId + " now owns pet " + __result.entityId);
		}

		// Acts only for UsesFollowTask species; a pet with no AI manager or task list is logged
		// and left without the task. Init binds the task to the pet before it is added.
		public static void AttachFollowTask(EntityPlayer owner, Entity pet, Patch_ItemActionSpawnEntity_Spawn_PetLimit.PetInfo petInfo)
		{
			if (!petInfo.UsesFollowTask) return;

			EntityAlive alive = pet as EntityAlive;
			if (alive == null || alive.aiManager == null || alive.aiManager.tasks == null)
			{
				UnityEngine.Debug.LogWarning("[NecromancerTome] SummonPatch: pet " + pet.entityId + " has no aiManager - follow task NOT attached");
				return;
			}

			NecroFollowOwnerTask task = new NecroFollowOwnerTask { OwnerEntityId = owner.entityId };
			if (petInfo.FollowDistance > 0f)
				task.SlotDistance = petInfo.FollowDistance;
			task.Init(alive);
			alive.aiManager.tasks.AddTask(3, task);
			UnityEngine.Debug.Log("[NecromancerTome] SummonPatch: follow task attached to pet " + pet.entityId + " (owner " + owner.entityId + ")");
		}
	}
}
