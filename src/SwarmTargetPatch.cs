/*
 * Redirects the attacks of swarm-like pets and keeps turrets away from the add-on's creatures. The
 * SetAttackTarget prefix acts only when a player is the target and the attacker's class is in
 * SpeciesByName, resolved lazily through ClassIds. It swaps the target for the nearest live,
 * unpossessed zombie in a box 80 units across centred on the pet, or for null if there is none.
 * Both turret postfixes turn a false ignore verdict into true for targets that
 * SnakeControl.IsNecroEntity reports.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
	// Swarm-like pets never attack players: a player target is replaced by the nearest zombie.
	[HarmonyPatch(typeof(EntityAlive), "SetAttackTarget", new[] { typeof(EntityAlive), typeof(int) })]
	public static class Patch_EntityAlive_SetAttackTarget_SwarmRetarget
	{
		// Resolves names to class ids on demand and caches the ones that resolve. While any name
		// is unresolved the cache stays smaller than SpeciesByName, so later calls rescan,
		// skipping species whose info object is already cached (compared by reference). For
		// example, if the swarm resolves but the griffin does not, the count is 1 against 2, and
		// the next call retries only the griffin.
		public static Dictionary<int, VultureBasedPetInfo> ClassIds()
		{
			if (cachedClassIds.Count >= SpeciesByName.Count) return cachedClassIds;

			foreach (KeyValuePair<string, VultureBasedPetInfo> species in SpeciesByName)
			{
				bool alreadyCached = false;
				foreach (KeyValuePair<int, VultureBasedPetInfo> cached in cachedClassIds)
				{
					if (cached.Value == species.Value)
					{
						alreadyCached = true;
						break;
					}
				}
				if (alreadyCached) continue;

				int classId = EntityClass.GetId(species.Key);
				if (classId != -1)
					cachedClassIds[classId] = species.Value;
			}
			return cachedClassIds;
		}

		// -1 means unresolved; if the name never resolves, the lookup is repeated on every call.
		public static int SwarmOnlyClassId()
		{
			if (cachedSwarmOnlyClassId == -1)
				cachedSwarmOnlyClassId = EntityClass.GetId("necroInsectSwarm");
			return cachedSwarmOnlyClassId;
		}

		// Only player targets are replaced. If no zombie is found the ref becomes null, so the pet
		// gets no target instead of the player.
		public static void Prefix(EntityAlive __instance, ref EntityAlive _attackTarget)
		{
			if (__instance == null || !(_attackTarget is EntityPlayer)) return;
			if (!ClassIds().TryGetValue(__instance.entityClass, out VultureBasedPetInfo info)) return;

			EntityAlive zombie = FindNearestZombie(__instance, info.SkipAlreadyCharmedZombies);
			UnityEngine.Debug.Log("[NecromancerTome] SwarmTargetPatch: redirected " + __instance.entityId + " from player " + _attackTarget.entityId + " to " + (zombie != null ? zombie.entityId.ToString() : "nothing nearby"));
			_attackTarget = zombie;
		}

		public static EntityAlive FindNearestZombie(EntityAlive swarm, bool skipAlreadyCharmed)
		{
			World world = swarm.world;
			if (world == null) return null;

			List<Entity> found = new List<Entity>();
			Bounds bounds = new Bounds(swarm.position, new Vector3(80f, 80f, 80f));
			world.GetEntitiesInBounds(typeof(EntityZombie), bounds, found);

			EntityAlive nearest = null;
			float bestDistance = float.MaxValue;
			foreach (Entity entity in found)
			{
				EntityAlive zombie = entity as EntityAlive;
				if (zombie == null || zombie.IsDead() || Possession.IsPossessed(zombie)) continue;
				// Set for the swarm but not the griffin: zombies already carrying the charm buff
				// are passed over.
				if (skipAlreadyCharmed && zombie.Buffs != null && zombie.Buffs.HasBuff("buffNecroDeviatorCharm")) continue;

				float distance = (zombie.position - swarm.position).sqrMagnitude;
				if (distance < bestDistance)
				{
					bestDistance = distance;
					nearest = zombie;
				}
			}
			return nearest;
		}

		public static readonly Dictionary<string, VultureBasedPetInfo> SpeciesByName = new Dictionary<string, VultureBasedPetInfo>
		{
			{ "necroInsectSwarm", new VultureBasedPetInfo { SkipAlreadyCharmedZombies = true } },
			{ "necroZombieGriffin", new VultureBasedPetInfo { SkipAlreadyCharmedZombies = false } }
		};

		// Keyed by class id and filled only by ClassIds.
		public static readonly Dictionary<int, VultureBasedPetInfo> cachedClassIds = new Dictionary<int, VultureBasedPetInfo>();

		public static int cachedSwarmOnlyClassId = -1;

		public class VultureBasedPetInfo
		{
			public bool SkipAlreadyCharmedZombies;
		}
	}

	// Turrets leave the add-on's own creatures alone.
	[HarmonyPatch(typeof(AutoTurretFireController), "shouldIgnoreTarget")]
	public static class Patch_AutoTurretFireController_shouldIgnoreTarget_Pets
	{
		public static void Postfix(Entity _target, ref bool __result)
		{
			// A true verdict from vanilla is kept; this postfix can only add ignores.
			if (__result) return;
			EntityAlive alive = _target as EntityAlive;
			if (alive != null && SnakeControl.IsNecroEntity(alive))
				__result = true;
		}
	}

	[HarmonyPatch(typeof(MiniTurretFireController), "shouldIgnoreTarget")]
	public static class Patch_MiniTurretFireController_shouldIgnoreTarget_Pets
	{
		public static void Postfix(Entity _target, ref bool __result)
		{
			// As with the auto turret, the patch only ever turns false into true.
			if (__result) return;
			EntityAlive alive = _target as EntityAlive;
			if (alive != null && SnakeControl.IsNecroEntity(alive))
				__result = true;
		}
	}
}
