// Stand-in for 7 Days to Die's ItemAction family (the real game cannot be had here); only what src/ uses.
using UnityEngine;

public partial class ItemActionData
{
    public ItemInventoryData invData;
    public int indexInEntityOfAction;

    public ItemActionData(ItemInventoryData _invData, int _indexInEntityOfAction)
    {
        invData = _invData;
        indexInEntityOfAction = _indexInEntityOfAction;
    }
}

public partial class ItemAction
{
    public ItemClass item;
    public DynamicProperties Properties = new DynamicProperties();

    // The action's properties from its item's XML.
    public virtual void ReadFrom(DynamicProperties _props)
    {
        Properties = _props;
    }

    public virtual ItemActionData CreateModifierData(ItemInventoryData _invData, int _indexInEntityOfAction)
    {
        return new ItemActionData(_invData, _indexInEntityOfAction);
    }

    public virtual void ExecuteAction(ItemActionData _actionData, bool _bReleased)
    {
    }

    public virtual bool IsActionRunning(ItemActionData _actionData)
    {
        return false;
    }

    public virtual void OnHoldingUpdate(ItemActionData _actionData)
    {
    }

    public virtual bool HasRadial()
    {
        return false;
    }

    public virtual void SetupRadial(XUiC_Radial _xuiRadialWindow, EntityPlayerLocal _epl)
    {
    }
}

public partial class ItemActionAttack : ItemAction
{
    public partial class AttackHitInfo
    {
        public bool isCriticalHit;
        public Entity hitEntity;
        public float entityDamageGiven;
        public float blockDamageGiven;
    }

    // How far the attack reaches, from the action's "Range".
    public float Range;

    public override void ReadFrom(DynamicProperties _props)
    {
        base.ReadFrom(_props);
        float.TryParse(_props.GetString("Range"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out Range);
    }

    // The entity the ray hit takes the damage from the attacker; _attackDetails records what the hit did: the entity
    // and the damage it got, or the block damage.
    public static void Hit(WorldRayHitInfo hitInfo, int _attackerEntityId, float _blockDamage, float _entityDamage, ItemActionAttack.AttackHitInfo _attackDetails, ItemValue damagingItemValue = null, bool _isGrazingHit = false)
    {
        if (hitInfo == null || _attackDetails == null)
        {
            return;
        }
        Entity target = GetEntityFromHit(hitInfo);
        if (target != null)
        {
            _attackDetails.hitEntity = target;
            _attackDetails.entityDamageGiven += _entityDamage;
            (target as EntityAlive)?.DamageEntity(new DamageSourceEntity(EnumDamageSource.External, EnumDamageTypes.Slashing, _attackerEntityId), (int)_entityDamage, _attackDetails.isCriticalHit, 1f);
        }
        else
        {
            _attackDetails.blockDamageGiven += _blockDamage;
        }
    }

    public static Entity GetEntityFromHit(WorldRayHitInfo hitInfo)
    {
        return hitInfo?.transform != null ? hitInfo.transform.GetComponentInParent<Entity>() : null;
    }
}

public partial class ItemActionMelee : ItemActionAttack
{
    public partial class InventoryDataMelee : ItemActionData
    {
        public bool bAttackStarted;
        public float attackStartTime;

        public InventoryDataMelee(ItemInventoryData _invData, int _indexInEntityOfAction) : base(_invData, _indexInEntityOfAction)
        {
        }
    }

    public override ItemActionData CreateModifierData(ItemInventoryData _invData, int _indexInEntityOfAction)
    {
        return new InventoryDataMelee(_invData, _indexInEntityOfAction);
    }

    // A press starts the swing; it is over with the first holding update after the attack's time.
    public override void ExecuteAction(ItemActionData _actionData, bool _bReleased)
    {
        if (!_bReleased && _actionData is InventoryDataMelee d)
        {
            d.bAttackStarted = true;
            d.attackStartTime = Time.time;
        }
    }

    public override bool IsActionRunning(ItemActionData _actionData)
    {
        return _actionData is InventoryDataMelee d && d.bAttackStarted;
    }

    // The swing lands as it ends: the holder's weapon hits what it looks at within its range, with the weapon's damage;
    // the local player what the player looks at, any other holder the first body or block from its eyes along its look.
    public override void OnHoldingUpdate(ItemActionData _actionData)
    {
        if (_actionData is InventoryDataMelee d && d.bAttackStarted && Time.time >= d.attackStartTime + AvatarController.AttackTime)
        {
            d.bAttackStarted = false;
            EntityAlive holder = d.invData.holdingEntity;
            WorldRayHitInfo hit = holder is EntityPlayerLocal player ? player.HitInfo : null;
            if (hit == null && Physics.Raycast(holder.getHeadPosition() - Origin.position, Quaternion.Euler(holder.rotation.x, holder.rotation.y, 0f) * Vector3.forward, out RaycastHit ray, Range))
            {
                hit = new WorldRayHitInfo();
                hit.Set(ray, holder.world);
            }
            if (hit != null && hit.bHitValid && hit.hit.distanceSq <= Range * Range)
            {
                ItemValue weapon = d.invData.itemValue;
                Hit(hit, d.invData.holdingEntity.entityId, 0f, EffectManager.GetValue(PassiveEffects.EntityDamage, weapon, 0f, d.invData.holdingEntity), new AttackHitInfo(), weapon);
            }
        }
    }
}

public partial class ItemActionDynamicMelee : ItemActionMelee
{
    public override void ExecuteAction(ItemActionData _actionData, bool _bReleased)
    {
        base.ExecuteAction(_actionData, _bReleased);
    }
}

public partial class ItemActionEat : ItemAction
{
    // Eating happens on release.
    public override void ExecuteAction(ItemActionData _actionData, bool _bReleased)
    {
        if (_bReleased)
        {
            consume(_actionData);
        }
    }

    // Takes one off the holding entity's held stack.
    public virtual void consume(ItemActionData _actionData)
    {
        _actionData?.invData?.holdingEntity?.inventory?.DecHoldingItem(1);
    }
}

// Reading a note: on release a message box shows the item's name and its description (the name's key and "Desc").
public partial class ItemActionReadNote : ItemAction
{
    public override void ExecuteAction(ItemActionData _actionData, bool _bReleased)
    {
        if (_bReleased && _actionData?.invData?.holdingEntity is EntityPlayerLocal player)
        {
            XUiC_MessageBoxWindowGroup.ShowOkCancel(player.PlayerUI.xui, item.GetLocalizedItemName(), Localization.Get(item.Name + "Desc"), "", null, null, false, true, false);
        }
    }
}

public partial class ItemActionSpawnEntity : ItemAction
{
    public partial class ItemActionDataSpawnEntity : ItemActionData
    {
        public enum State
        {
            Idle,
            Cooldown
        }

        public State state;

        public ItemActionDataSpawnEntity(ItemInventoryData _invData, int _indexInEntityOfAction) : base(_invData, _indexInEntityOfAction)
        {
        }
    }

    public string entityToSpawn;
    public string soundWarn;

    public override void ReadFrom(DynamicProperties _props)
    {
        base.ReadFrom(_props);
        entityToSpawn = _props.GetString("Entity");
        soundWarn = _props.GetString("Sound_warning");
    }

    public override ItemActionData CreateModifierData(ItemInventoryData _invData, int _indexInEntityOfAction)
    {
        return new ItemActionDataSpawnEntity(_invData, _indexInEntityOfAction);
    }

    // A press spawns; the action then cools down until the next holding update.
    public override void ExecuteAction(ItemActionData _actionData, bool _bReleased)
    {
        if (_bReleased || IsActionRunning(_actionData))
        {
            return;
        }
        Spawn(_actionData);
        if (_actionData is ItemActionDataSpawnEntity d)
        {
            d.state = ItemActionDataSpawnEntity.State.Cooldown;
        }
    }

    public override bool IsActionRunning(ItemActionData _actionData)
    {
        return _actionData is ItemActionDataSpawnEntity d && d.state != ItemActionDataSpawnEntity.State.Idle;
    }

    public override void OnHoldingUpdate(ItemActionData _actionData)
    {
        if (_actionData is ItemActionDataSpawnEntity d)
        {
            d.state = ItemActionDataSpawnEntity.State.Idle;
        }
    }

    // Creates entityToSpawn two metres in front of the holder and puts it in the holder's world.
    public virtual void Spawn(ItemActionData _actionData)
    {
        EntityAlive holder = _actionData?.invData?.holdingEntity;
        if (holder == null || holder.world == null || string.IsNullOrEmpty(entityToSpawn))
        {
            return;
        }
        int classId = EntityClass.FromString(entityToSpawn);
        Entity e = EntityFactory.CreateEntity(classId, holder.position + holder.GetForwardVector() * 2f, holder.rotation);
        if (e != null)
        {
            holder.world.SpawnEntityInWorld(e);
        }
    }
}

// Putting a vehicle down from its item: on release the action's "Vehicle" (its entity class) is made two metres in front
// of the holder with the held item's value, which it takes on its first frame; the item is used up.
public partial class ItemActionSpawnVehicle : ItemAction
{
    public override void ExecuteAction(ItemActionData _actionData, bool _bReleased)
    {
        EntityAlive holder = _actionData?.invData?.holdingEntity;
        if (!_bReleased || holder?.world == null)
        {
            return;
        }
        EntityVehicle vehicle = (EntityVehicle)EntityFactory.CreateEntity(EntityClass.FromString(Properties.GetString("Vehicle")), holder.position + holder.GetForwardVector() * 2f, holder.rotation);
        vehicle.GetVehicle().itemValue = _actionData.invData.itemValue.Clone();
        holder.world.SpawnEntityInWorld(vehicle);
        holder.inventory.DecHoldingItem(1);
    }
}

public partial class ItemActionVomit : ItemActionAttack
{
    // The shot's speed, from the action's "Velocity".
    public float velocity;

    public override void ReadFrom(DynamicProperties _props)
    {
        base.ReadFrom(_props);
        float.TryParse(_props.GetString("Velocity"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out velocity);
    }

    // The release launches the projectile where the action's effects aim.
    public override void ExecuteAction(ItemActionData _actionData, bool _bReleased)
    {
        if (!_bReleased || GetActionEffectsValues(_actionData, out Vector3 start, out Vector3 direction) == 0)
        {
            return;
        }
        ProjectileMoveScript shot = new GameObject("projectile").AddComponent<ProjectileMoveScript>();
        shot.itemActionProjectile = new ItemActionProjectile();
        shot.speed = velocity;
        shot.transform.position = start - Origin.position;
        shot.Fire(start, direction, _actionData.invData.holdingEntity);
    }

    // One projectile, from the holder's head along its forward vector.
    public virtual int GetActionEffectsValues(ItemActionData _actionData, out Vector3 _startPos, out Vector3 _direction)
    {
        EntityAlive holder = _actionData?.invData?.holdingEntity;
        if (holder == null)
        {
            _startPos = default;
            _direction = default;
            return 0;
        }
        _startPos = holder.getHeadPosition();
        _direction = holder.GetForwardVector();
        return 1;
    }
}

public partial class ItemActionProjectile : ItemActionAttack
{
    public float FlyTime;
}
