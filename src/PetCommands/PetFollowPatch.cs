using System.Collections.Generic;
using UnityEngine;

namespace NecromancerTome
{
	/// <summary>Tracks the summoned pets and their owners. Once a frame (throttled to <see cref="TickSeconds"/>) it drops the pets that left the world,
	/// holds explicit attack orders until their target is dead or gone, keeps flying pets within their home radius of the owner and lets guarding pets
	/// take on what attacks their owner. Ground pets walk after their owner through <see cref="NecroFollowOwnerTask"/>.</summary>
	public static class PetFollowPatch
	{
		/// <summary>Seconds between two passes over the tracked pets.</summary>
		public const float TickSeconds = 0.5f;

		/// <summary>A guarding pet takes on attackers of its owner up to this distance from the owner.</summary>
		public const float GuardRange = 20f;

		/// <summary>Attack target duration given to a guarding pet.</summary>
		public const int GuardTicks = 600;

		/// <summary>A summoned pet and what was registered for it.</summary>
		public class TrackedPet
		{
			public int OwnerEntityId;
			public int PetEntityId;
			public bool UsesFollowTask;
			public bool IgnoresOwnerCollision;
			public int FlyingHomeRadius;
			public bool Guards;
			/// <summary>Target of the explicit attack order, -1 when there is none.</summary>
			public int OrderTargetId = -1;
		}

		/// <summary>Every tracked pet, one entry per pet.</summary>
		public static readonly List<TrackedPet> TrackedPets = new List<TrackedPet>();

		private static float _nextTick;

		public static void Init()
		{
			ModEvents.UnityUpdate.RegisterHandler(OnUnityUpdate);
		}

		/// <summary>Starts tracking the pet for its owner; lights its eyes when asked to.</summary>
		public static void Register(EntityPlayer _owner, Entity _pet, bool _usesFollowTask, bool _ignoresOwnerCollision, bool _litEyes, int _flyingHomeRadius, bool _guards)
		{
			if (_owner == null || _pet == null)
				return;
			Unregister(_pet.entityId);
			TrackedPets.Add(new TrackedPet
			{
				OwnerEntityId = _owner.entityId,
				PetEntityId = _pet.entityId,
				UsesFollowTask = _usesFollowTask,
				IgnoresOwnerCollision = _ignoresOwnerCollision,
				FlyingHomeRadius = _flyingHomeRadius,
				Guards = _guards
			});
			Debug.Log("[NecromancerTome] PetFollowPatch: pet " + _pet.entityId + " of owner " + _owner.entityId + " tracked (follow task " + _usesFollowTask +
				", owner collision ignored " + _ignoresOwnerCollision + ", flying home radius " + _flyingHomeRadius + ", guards " + _guards + ")");
			if (_litEyes)
			{
				PetEyeGlow.DumpMaterialsOnce(_pet, _pet.EntityClass != null ? _pet.EntityClass.entityClassName : null);
				if (!PetEyeGlow.TryLightEyes(_pet))
					Debug.Log("[NecromancerTome] PetFollowPatch: pet " + _pet.entityId + " - no eye material to light");
			}
		}

		/// <summary>Stops tracking the pet.</summary>
		public static void Unregister(int _petId)
		{
			if (TrackedPets.RemoveAll(t => t.PetEntityId == _petId) > 0)
				Debug.Log("[NecromancerTome] PetFollowPatch: pet " + _petId + " no longer tracked");
		}

		/// <summary>Makes the owner's and the pet's colliders ignore each other, so that the pet does not push its owner around. True if any pair was set.</summary>
		public static bool TryIgnoreCollisionWithOwner(EntityPlayer _owner, Entity _pet)
		{
			if (_owner == null || _pet == null)
				return false;
			Collider[] ownerColliders = _owner.GetComponentsInChildren<Collider>(true);
			Collider[] petColliders = _pet.GetComponentsInChildren<Collider>(true);
			if (ownerColliders == null || petColliders == null)
				return false;
			int pairs = 0;
			for (int i = 0; i < ownerColliders.Length; i++)
			{
				for (int j = 0; j < petColliders.Length; j++)
				{
					if (ownerColliders[i] == null || petColliders[j] == null)
						continue;
					Physics.IgnoreCollision(ownerColliders[i], petColliders[j], true);
					pairs++;
				}
			}
			if (pairs > 0)
				Debug.Log("[NecromancerTome] PetFollowPatch: pet " + _pet.entityId + " ignores collision with owner " + _owner.entityId + " (" + pairs + " collider pair(s))");
			return pairs > 0;
		}

		/// <summary>The owner of a tracked pet; null if the entity is no tracked pet (or its owner is not in the world).</summary>
		public static EntityPlayer FindOwnerOfPet(int _petId)
		{
			TrackedPet tracked = Find(_petId);
			World world = GameManager.Instance != null ? GameManager.Instance.World : null;
			if (tracked == null || world == null)
				return null;
			return world.GetEntity(tracked.OwnerEntityId) as EntityPlayer;
		}

		/// <summary>Remembers an explicit attack order: it holds until its target is dead or gone.</summary>
		public static void NoteOrder(int _petId, int _targetId)
		{
			TrackedPet tracked = Find(_petId);
			if (tracked == null)
			{
				Debug.Log("[NecromancerTome] PetFollowPatch: order for untracked pet " + _petId + " not held");
				return;
			}
			tracked.OrderTargetId = _targetId;
			Debug.Log("[NecromancerTome] PetFollowPatch: pet " + _petId + " holds its order on " + _targetId);
		}

		private static TrackedPet Find(int _petId)
		{
			for (int i = 0; i < TrackedPets.Count; i++)
				if (TrackedPets[i].PetEntityId == _petId)
					return TrackedPets[i];
			return null;
		}

		private static void OnUnityUpdate(ref ModEvents.SUnityUpdateData _data)
		{
			World world = GameManager.Instance != null ? GameManager.Instance.World : null;
			if (world == null)
			{
				// The pets of an unloaded world are gone with it.
				TrackedPets.Clear();
				return;
			}
			if (Time.time < _nextTick)
				return;
			_nextTick = Time.time + TickSeconds;

			for (int i = TrackedPets.Count - 1; i >= 0; i--)
			{
				TrackedPet tracked = TrackedPets[i];
				EntityAlive pet = world.GetEntity(tracked.PetEntityId) as EntityAlive;
				if (pet == null || pet.IsMarkedForUnload())
				{
					TrackedPets.RemoveAt(i);
					Debug.Log("[NecromancerTome] PetFollowPatch: pet " + tracked.PetEntityId + " left the world, no longer tracked");
					continue;
				}
				if (pet.IsDead() || Possession.IsPossessed(pet))
					continue;
				EntityPlayer owner = world.GetEntity(tracked.OwnerEntityId) as EntityPlayer;
				if (owner == null || owner.IsDead())
					continue;

				if (HoldOrder(world, tracked, pet))
					continue;
				if (tracked.FlyingHomeRadius > 0 && KeepHome(tracked, owner, pet))
					continue;
				if (tracked.Guards)
					Guard(world, owner, pet);
			}
		}

		/// <summary>Keeps the pet on its ordered target while that target lives; true while an order holds.</summary>
		private static bool HoldOrder(World _world, TrackedPet _tracked, EntityAlive _pet)
		{
			if (_tracked.OrderTargetId == -1)
				return false;
			int targetId = _tracked.OrderTargetId;
			EntityAlive target = _world.GetEntity(targetId) as EntityAlive;
			if (target == null || target.IsDead() || target.IsMarkedForUnload())
			{
				_tracked.OrderTargetId = -1;
				EntityAlive current = _pet.GetAttackTarget();
				if (current != null && current.entityId == targetId)
					_pet.SetAttackTarget(null, 0);
				Debug.Log("[NecromancerTome] PetFollowPatch: pet " + _pet.entityId + " - order on " + targetId + " over (target dead or gone)");
				return false;
			}
			if (_pet.GetAttackTarget() != target)
			{
				_pet.SetRevengeTarget(null);
				_pet.SetAttackTarget(target, PetAttackCommand.OrderTicks);
			}
			return true;
		}

		/// <summary>Brings a flying pet that strayed beyond its home radius back to the edge of it, without the target that drew it away. True if it was brought back.</summary>
		private static bool KeepHome(TrackedPet _tracked, EntityPlayer _owner, EntityAlive _pet)
		{
			Vector3 offset = _pet.position - _owner.position;
			float radius = _tracked.FlyingHomeRadius;
			if (offset.sqrMagnitude <= radius * radius)
				return false;
			_pet.SetAttackTarget(null, 0);
			_pet.SetRevengeTarget(null);
			_pet.SetPosition(_owner.position + offset.normalized * radius);
			Debug.Log("[NecromancerTome] PetFollowPatch: flying pet " + _pet.entityId + " was " + offset.magnitude.ToString("F1") + " m from owner " + _owner.entityId + ", brought back within " + radius + " m");
			return true;
		}

		/// <summary>A guarding pet without a living target takes on what attacks its owner: the one who hurt the owner, else the nearest foe that targets the owner.</summary>
		private static void Guard(World _world, EntityPlayer _owner, EntityAlive _pet)
		{
			EntityAlive current = _pet.GetAttackTarget();
			if (current != null && !current.IsDead())
				return;
			EntityAlive threat = _owner.GetRevengeTarget();
			if (!IsThreat(threat, _owner, _pet))
			{
				threat = null;
				float best = GuardRange * GuardRange;
				for (int i = 0; i < _world.EntityAlives.Count; i++)
				{
					EntityAlive e = _world.EntityAlives[i];
					if (e == null || e.GetAttackTarget() != _owner || !IsThreat(e, _owner, _pet))
						continue;
					float distance = e.GetDistanceSq(_owner);
					if (distance <= best)
					{
						best = distance;
						threat = e;
					}
				}
			}
			if (threat == null)
				return;
			_pet.SetAttackTarget(threat, GuardTicks);
			Debug.Log("[NecromancerTome] PetFollowPatch: pet " + _pet.entityId + " guards owner " + _owner.entityId + " - takes on " + threat.entityId);
		}

		private static bool IsThreat(EntityAlive _e, EntityPlayer _owner, EntityAlive _pet)
		{
			return _e != null && SnakeControl.IsFoe(_e, _pet) && Find(_e.entityId) == null && _e.GetDistanceSq(_owner) <= GuardRange * GuardRange;
		}
	}
}
