// Stand-in for 7 Days to Die's EntityAlive (the real game cannot be had here); only what src/ uses.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EntityAlive : Entity
{
    public EntityBuffs Buffs;
    public EntityStats Stats;
    public Progression Progression;
    public Inventory inventory;
    public EAIManager aiManager;
    public BodyDamage bodyDamage = new BodyDamage();
    public string EntityName = "";
    public bool hasAI;
    public bool Electrocuted;
    public bool RootMotion;
    public bool Jumping;
    public bool IsSleeping;
    public DataItem<bool> IsFlyMode = new DataItem<bool>();
    public DataItem<bool> IsNoCollisionMode = new DataItem<bool>();

    public float speedForward;
    public float speedStrafe;
    public Vector3 motion;
    public Vector3 moveDirection;
    public Vector3 lookPosition;
    public EntityMoveHelper moveHelper;
    public PathNavigate navigator;

    public int walkType;
    public int walkTypeBeforeCrouch;
    public int crouchType;
    public float crouchBendPer;
    public float crouchBendPerTarget;
    public float physicsBaseHeight = 1.8f;
    public float physicsHeight = 1.8f;
    public Transform PhysicsTransform;
    public Transform physicsRBT;
    public float renderFadeMax = 1f;
    public float renderFadeTarget = 1f;

    public float seeDistance = 48f;
    public float lootDropProb;
    public int experienceValue;
    public string soundAlert;
    public string soundHurt;
    public string soundHurtSmall;
    public FastTags<TagGroup.Global> tags;

    public EntityAlive attackTarget;
    public int attackTargetTime;
    public EntityAlive revengeTarget;
    public EntityAlive entityThatKilledMe;
    public int ticksNoPlayerAdjacent;
    public bool isDead;
    public List<string> navObjects = new List<string>();
    public List<OwnedEntityData> ownedEntities = new List<OwnedEntityData>();

    public EntityAlive()
    {
        Buffs = new EntityBuffs(this);
        Stats = new EntityStats(this);
        Progression = new Progression(this);
        inventory = new Inventory(this);
        moveHelper = new EntityMoveHelper(this);
        navigator = new PathNavigate(this);
        if (!(this is EntityPlayer))
        {
            aiManager = new EAIManager(this);
            hasAI = true;
        }
        emodel = CreateEModel();
        emodel.entity = this;
        emodel.avatarController = CreateAvatarController();
        if (emodel.avatarController != null) emodel.avatarController.entity = this;
    }

    // The avatar is a component of the entity's object, animated with every frame.
    public override void Awake()
    {
        base.Awake();
        if (emodel.avatarController != null) gameObject.AttachComponent(emodel.avatarController);
    }

    protected virtual EModelBase CreateEModel() => new EModelBase();

    protected virtual AvatarController CreateAvatarController()
    {
        if (this is EntityZombie) return new AvatarZombieController();
        if (this is EntityAnimal || this is EntityEnemyAnimal) return new AvatarAnimalController();
        return new AvatarController();
    }

    // Reads what the entity class gives (names, sounds, tags, AI, loot chance, the buffs it starts with).
    public virtual void InitFromClass(EntityClass _class)
    {
        if (_class == null) return;
        entityClass = EntityClass.FromString(_class.entityClassName);
        EntityName = _class.entityClassName;
        soundAlert = _class.GetString("SoundAlert");
        soundHurt = _class.GetString("SoundHurt");
        soundHurtSmall = _class.GetString("SoundHurtSmall");
        string tagList = _class.GetString("Tags");
        if (!string.IsNullOrEmpty(tagList)) tags = FastTags<TagGroup.Global>.Parse(tagList);
        if (int.TryParse(_class.GetString("MaxHealth"), out int maxHealth) && maxHealth > 0)
        {
            Stats.Health.BaseMax = maxHealth;
            Stats.Health.Value = maxHealth;
        }
        if (int.TryParse(_class.GetString("ExperienceGain"), out int xp)) experienceValue = xp;
        if (float.TryParse(_class.GetString("LootDropProb"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float prob)) lootDropProb = prob;
        int.TryParse(_class.GetString("CrouchType"), out crouchType);
        string hand = _class.GetString("HandItem");
        if (!string.IsNullOrEmpty(hand)) inventory.SetItem(0, new ItemStack(ItemClass.GetItem(hand), 1));
        aiManager?.CopyPropertiesFromEntityClass(_class);
        foreach (string buff in (_class.GetString("Buffs") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)) Buffs.AddBuff(buff.Trim());
        emodel?.Init(this);
    }

    // Health

    public int Health
    {
        get => (int)Stats.Health.Value;
        set => Stats.Health.Value = value;
    }

    public virtual int GetMaxHealth() => (int)Stats.Health.Max;

    public virtual void AddHealth(int _v)
    {
        Health = Math.Min(GetMaxHealth(), Health + _v);
        if (Health <= 0 && !IsDead()) Kill(DamageResponse.New(new DamageSource(EnumDamageSource.Internal, EnumDamageTypes.Suicide), true));
    }

    public override bool IsDead() => isDead || Health <= 0;

    public bool IsAlive() => !IsDead();

    public virtual int DamageEntity(DamageSource _damageSource, int _strength, bool _criticalHit, float _impulseScale)
    {
        if (IsDead() || _strength <= 0) return 0;
        int before = Health;
        Health = Math.Max(0, before - _strength);
        EntityAlive attacker = GetEntityById(_damageSource?.getEntityId() ?? -1) as EntityAlive;
        if (attacker != null && attacker != this) SetRevengeTarget(attacker);
        DamageResponse response = DamageResponse.New(_damageSource, Health <= 0);
        response.Strength = before - Health;
        response.Critical = _criticalHit;
        if (Health <= 0)
        {
            entityThatKilledMe = attacker;
            Kill(response);
        }
        return before - Health;
    }

    public virtual void Kill(DamageResponse _dmResponse)
    {
        if (isDead) return;
        Health = 0;
        isDead = true;
        // the dead body falls and lies on the ground: its box lies flat, as long as the body stood tall
        BoxCollider body = GetComponent<BoxCollider>();
        if (body != null)
        {
            body.size = new Vector3(0.6f, 0.3f, physicsHeight);
            body.center = new Vector3(0f, 0.15f, 0f);
        }
        ClientKill(_dmResponse);
    }

    public virtual void ClientKill(DamageResponse _dmResponse)
    {
        OnEntityDeath();
        if (entityThatKilledMe is EntityPlayer killer) killer.AddKillXP(this);
    }

    public virtual void OnEntityDeath()
    {
        attackTarget = null;
        revengeTarget = null;
        // a dead creature is off its owner's list
        if (world != null) foreach (EntityPlayer player in world.Players.list) player.RemoveOwnedEntity(entityId);
        if (!isEntityRemote) dropItemOnDeath();
    }

    // Drops the loot bag with the class's chance.
    public virtual void dropItemOnDeath()
    {
        if (lootDropProb > 0f && rand.RandomFloat < lootDropProb) DropBagServer();
    }

    // The loot bag lies as a sack at the body, filled from the class's loot list (LootListOnDeath).
    public virtual void DropBagServer()
    {
        LootContainer loot = LootContainer.GetLootContainer(EntityClass?.GetString("LootListOnDeath"), false);
        if (loot != null) GameManager.Instance.DropContentInLootContainerServer(entityId, "DroppedLootContainer", position + Vector3.up * 0.5f, loot.items.ConvertAll(i => i.Clone()).ToArray(), true);
    }

    // Targets

    public EntityAlive GetAttackTarget() => attackTarget;

    public virtual void SetAttackTarget(EntityAlive _attackTarget, int _attackTargetTime)
    {
        attackTarget = _attackTarget;
        attackTargetTime = _attackTargetTime;
    }

    public EntityAlive GetRevengeTarget() => revengeTarget;

    public virtual void SetRevengeTarget(EntityAlive _other)
    {
        revengeTarget = _other;
    }

    public virtual bool IsAttackValid()
    {
        if (IsDead() || Electrocuted) return false;
        return bodyDamage.CurrentStun != EnumEntityStunType.Prone && bodyDamage.CurrentStun != EnumEntityStunType.Kneel;
    }

    public virtual bool IsAttackImpact() => emodel?.avatarController != null && emodel.avatarController.IsAttackImpact();

    // An attack with the first action of the held item: a press starts only when the entity may attack and no
    // attack animation is playing; the release lets the action go.
    public virtual bool Attack(bool _bAttackReleased)
    {
        if (!_bAttackReleased && (!IsAttackValid() || (emodel?.avatarController != null && emodel.avatarController.IsAnimationAttackPlaying()))) return false;
        ItemInventoryData data = inventory?.holdingItemData;
        if (data?.item?.Actions == null || data.item.Actions.Length == 0 || data.item.Actions[0] == null || data.actionData.Count == 0) return false;
        if (!_bAttackReleased) emodel?.avatarController?.StartAnimationAttack();
        data.item.Actions[0].ExecuteAction(data.actionData[0], _bAttackReleased);
        return true;
    }

    public virtual void SetStun(EnumEntityStunType _stun)
    {
        bodyDamage.CurrentStun = _stun;
    }

    // Senses

    public virtual float GetSeeDistance() => seeDistance;

    public virtual bool CanSee(EntityAlive _other) => _other != null && !_other.IsDead() && GetDistanceSq(_other) <= seeDistance * seeDistance;

    public virtual string GetSoundAlert() => soundAlert;

    public virtual string GetSoundHurt() => soundHurt;

    public virtual string GetSoundHurtSmall() => soundHurtSmall;

    public bool HasAnyTags(FastTags<TagGroup.Global> _tags) => tags.Test_AnySet(_tags);

    public virtual void ConditionalTriggerSleeperWakeUp()
    {
        if (!IsSleeping) return;
        IsSleeping = false;
    }

    // Body positions

    public virtual Vector3 getHeadPosition() => position + new Vector3(0f, physicsHeight * 0.9f, 0f);

    public virtual Vector3 getChestPosition() => position + new Vector3(0f, physicsHeight * 0.6f, 0f);

    public virtual Vector3 GetChestTransformPosition() => getChestPosition();

    public Vector3i GetBlockPosition() => new Vector3i((int)Math.Floor(position.x), (int)Math.Floor(position.y), (int)Math.Floor(position.z));

    // On a ladder (an elevator block).
    public bool isInElevator;

    public virtual bool IsInElevator() => isInElevator;

    // Movement

    public virtual void SetHeight(float _height)
    {
        physicsHeight = _height;
    }

    public virtual void SetWalkType(int _walkType)
    {
        walkType = _walkType;
    }

    public void SetLookPosition(Vector3 _pos)
    {
        lookPosition = _pos;
    }

    // The horizontal motion steps toward the given one by _acc at most, along the line between them.
    public void MakeMotionMoveToward(float _motionX, float _motionZ, float _acc, float _speed)
    {
        Vector2 now = new Vector2(motion.x, motion.z), step = new Vector2(_motionX * _speed, _motionZ * _speed) - now;
        if (step.magnitude > _acc) step = step.normalized * _acc;
        motion = new Vector3(now.x + step.x, motion.y, now.y + step.y);
    }

    // Walking speed added per update along the move direction.
    public float moveSpeed = 0.05f;

    // A body that is not moved by its animation walks along the direction (turned by its heading unless absolute);
    // then the motion is applied to the position, standing on a solid block it would enter, and dies down.
    public virtual void MoveEntityHeaded(Vector3 _direction, bool _isDirAbsolute)
    {
        if (!RootMotion && _direction.sqrMagnitude > 0f)
        {
            Vector3 dir = _isDirAbsolute ? _direction : Quaternion.Euler(0f, rotation.y, 0f) * _direction;
            motion += (dir.magnitude > 1f ? dir.normalized : dir) * moveSpeed;
        }
        if (motion.sqrMagnitude > 0f)
        {
            Vector3 next = position + motion;
            Block below = world?.GetBlock(World.worldToBlockPos(next)).Block;
            if (below != null && below.IsCollideMovement)
            {
                next.y = Mathf.FloorToInt(next.y) + 1f;
                motion.y = 0f;
            }
            SetPosition(next);
        }
        motion *= 0.5f;
    }

    // Standing height and crouch bend move back toward their targets.
    public virtual void CrouchHeightFixedUpdate()
    {
        if (physicsHeight != physicsBaseHeight) SetHeight(MoveTowards(physicsHeight, physicsBaseHeight, 0.1f));
        if (physicsHeight >= physicsBaseHeight * 0.7f && walkType == 8 && walkTypeBeforeCrouch != 0) SetWalkType(walkTypeBeforeCrouch);
        crouchBendPer = MoveTowards(crouchBendPer, crouchBendPerTarget, 0.1f);
    }

    public virtual void FindPath(Vector3 _target, float _speed, bool _canBreak, EAIBase _behavior)
    {
        navigator.SetPath(new PathEntity(position, _target), _speed);
    }

    protected static float MoveTowards(float _current, float _target, float _maxDelta)
    {
        if (Math.Abs(_target - _current) <= _maxDelta) return _target;
        return _current + Math.Sign(_target - _current) * _maxDelta;
    }

    // AI and per-frame update

    public virtual void updateTasks()
    {
        aiManager?.Update();
        // the body walks the path it was given, at its speed
        motion += navigator.NextStep(position) * (moveSpeed * navigator.speed);
    }

    // Despawns a wild creature (enemy or animal) that no player has been near for a while.
    public virtual void CheckDespawn()
    {
        if (!(this is EntityEnemy || this is EntityAnimal) || world == null || isMarkedForUnload) return;
        bool near = false;
        foreach (EntityPlayer player in world.Players.list)
        {
            if (GetDistanceSq(player) < 80f * 80f)
            {
                near = true;
                break;
            }
        }
        ticksNoPlayerAdjacent = near ? 0 : ticksNoPlayerAdjacent + 1;
        if (ticksNoPlayerAdjacent > 100)
        {
            MarkToUnload();
            world.RemoveEntity(entityId, EnumRemoveEntityReason.Despawned);
        }
    }

    public override void OnUpdateEntity()
    {
        base.OnUpdateEntity();
        OnUpdateLive();
    }

    // The host runs it once a frame, so buffs, stats and the ragdoll run by the frame's time.
    public virtual void OnUpdateLive()
    {
        emodel?.FrameUpdate(Time.deltaTime);
        if (IsDead()) return;
        Buffs.Update(Time.deltaTime);
        Stats.Tick(Time.deltaTime);
        inventory.OnUpdate();
        if (hasAI && !isEntityRemote)
        {
            CheckDespawn();
            updateTasks();
        }
        isInElevator = world?.GetBlock(GetBlockPosition()).Block is BlockLadder;
        MoveEntityHeaded(moveDirection, false);
        CrouchHeightFixedUpdate();
    }

    // Buffs and cvars

    public float GetCVar(string _name) => Buffs.GetCustomVar(_name);

    public void SetCVar(string _name, float _value) => Buffs.SetCustomVar(_name, _value);

    // Map markers on the entity

    public void AddNavObject(string _navObjectClass, string _overrideSprite, string _overrideText)
    {
        if (!navObjects.Contains(_navObjectClass)) navObjects.Add(_navObjectClass);
    }

    public void RemoveNavObject(string _navObjectClass)
    {
        navObjects.Remove(_navObjectClass);
    }

    // Owned entities (pets)

    public List<OwnedEntityData> GetOwnedEntities(int _classId)
    {
        return ownedEntities.FindAll(d => d.ClassId == _classId);
    }

    public void AddOwnedEntity(Entity _entity)
    {
        if (_entity == null || ownedEntities.Exists(d => d.Id == _entity.entityId)) return;
        ownedEntities.Add(new OwnedEntityData(_entity.entityId, _entity.entityClass));
    }

    public void RemoveOwnedEntity(int _entityId)
    {
        ownedEntities.RemoveAll(d => d.Id == _entityId);
    }

    protected Entity GetEntityById(int _entityId)
    {
        if (_entityId < 0 || world == null) return null;
        return world.GetEntity(_entityId);
    }
}

public partial class OwnedEntityData
{
    public int Id;
    public int ClassId;

    public OwnedEntityData() { }

    public OwnedEntityData(int _id, int _classId)
    {
        Id = _id;
        ClassId = _classId;
    }
}

public partial class BodyDamage
{
    public EnumEntityStunType CurrentStun;
    public float StunDuration;
}

public enum EnumEntityStunType
{
    None,
    Prone,
    Kneel,
    Getup,
    Recovery
}

public enum EnumBodyPartHit
{
    None = 0,
    Torso = 1,
    Head = 2,
    LeftUpperArm = 4,
    RightUpperArm = 8,
    LeftUpperLeg = 16,
    RightUpperLeg = 32
}
