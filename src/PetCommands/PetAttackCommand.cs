using UnityEngine;

namespace NecromancerTome
{
	/// <summary>Attack orders for tamed pets: the pet attacks the living entity under the owner's crosshair.</summary>
	public static class PetAttackCommand
	{
		/// <summary>Attack target duration passed with the order.</summary>
		public const int OrderTicks = 6000;

		/// <summary>The living entity under the player's crosshair, or null: players, traders and tamed pets are never valid targets.</summary>
		public static EntityAlive TargetUnderCrosshair(EntityPlayerLocal _local)
		{
			WorldRayHitInfo hitInfo = _local.HitInfo;
			if (hitInfo == null || !hitInfo.bHitValid || hitInfo.transform == null)
				return null;
			EntityAlive target = ItemActionAttack.GetEntityFromHit(hitInfo) as EntityAlive;
			if (target == null || target.IsDead() || target == _local)
				return null;
			if (target is EntityPlayer || target is EntityTrader)
				return null;
			if (PetFollowPatch.FindOwnerOfPet(target.entityId) != null)
				return null;
			return target;
		}

		/// <summary>Orders the pet to attack the entity under the owner's crosshair. False if there is no valid target.</summary>
		public static bool TryOrderAttack(EntityAlive _owner, EntityAlive _pet)
		{
			if (_owner == null || _pet == null || _pet.IsDead())
				return false;
			EntityPlayerLocal local = _owner as EntityPlayerLocal;
			if (local == null)
			{
				Debug.Log("[NecromancerTome] PetAttackCommand: owner is not the local player, no crosshair to read");
				return false;
			}
			EntityAlive target = TargetUnderCrosshair(local);
			if (target == null || target == _pet)
				return false;
			_pet.SetRevengeTarget(null);
			_pet.SetAttackTarget(target, OrderTicks);
			PetFollowPatch.NoteOrder(_pet.entityId, target.entityId);
			Debug.Log("[NecromancerTome] PetAttackCommand: pet " + _pet.entityId + " ordered to attack " + target.entityId + " (" + target.EntityClass.entityClassName + ")");
			return true;
		}
	}
}
