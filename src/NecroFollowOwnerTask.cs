using GamePath;
using UnityEngine;

namespace NecromancerTome
{
	// AI task of a summoned pet: it walks to its owner and keeps at its slot distance from him.
	// It gives way while the pet has a living attack target (an order, or a guard fight).
	public class NecroFollowOwnerTask : EAIBase
	{
		public const float DefaultSlotDistance = 2f;
		public const float FollowSpeed = 1f;
		public const int RepathTicks = 20;

		public int OwnerEntityId = -1;
		public float SlotDistance = DefaultSlotDistance;

		private EntityPlayer owner;
		private int repathTicks;

		public override void Init(EntityAlive _theEntity)
		{
			base.Init(_theEntity);
			MutexBits = 1;
		}

		public override bool CanExecute()
		{
			// Squared distances avoid a square root: the default 2 m slot compares against 4.
			return FindOwner() && !HasTarget() && theEntity.GetDistanceSq(owner) > SlotDistance * SlotDistance;
		}

		public override void Start()
		{
			repathTicks = 0;
		}

		public override bool Continue()
		{
			return !theEntity.IsDead() && FindOwner() && !HasTarget() && theEntity.GetDistanceSq(owner) > SlotDistance * SlotDistance;
		}

		public override void Update()
		{
			theEntity.SetLookPosition(owner.getHeadPosition());
			// Start sets the counter to 0, so the first Update asks for a path at once, then every
			// RepathTicks updates, and never while a search for this entity is still running.
			if (--repathTicks > 0 || PathFinderThread.Instance.IsCalculatingPath(theEntity.entityId)) return;

			repathTicks = RepathTicks;
			theEntity.FindPath(SlotPosition(), FollowSpeed, false, this);
		}

		public override void Reset()
		{
			theEntity.moveHelper.Stop();
			theEntity.SetLookPosition(Vector3.zero);
		}

		// The point at slot distance from the owner, on the pet's side.
		private Vector3 SlotPosition()
		{
			Vector3 away = theEntity.position - owner.position;
			// Height is ignored so the slot lies level with the owner.
			away.y = 0f;
			// When the pet stands within 0.1 m of the owner there is no usable direction, so the
			// slot goes behind the owner.
			if (away.sqrMagnitude < 0.01f)
				away = -owner.GetForwardVector();
			return owner.position + away.normalized * SlotDistance;
		}

		private bool FindOwner()
		{
			// The owner is looked up again on every check, so a despawned or dead owner ends the
			// task.
			owner = theEntity.world != null ? theEntity.world.GetEntity(OwnerEntityId) as EntityPlayer : null;
			return owner != null && !owner.IsDead();
		}

		private bool HasTarget()
		{
			EntityAlive target = theEntity.GetAttackTarget();
			return target != null && !target.IsDead();
		}

		public override string ToString()
		{
			return base.ToString() + ", follow owner " + OwnerEntityId + " at " + SlotDistance.ToString("F1") + " m";
		}
	}
}
