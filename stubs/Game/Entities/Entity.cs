// Stand-in for 7 Days to Die's Entity (the real game cannot be had here); only what src/ uses.
using UnityEngine;

public partial class Entity : MonoBehaviour
{
    public int entityId = -1;
    public int entityClass;
    public Vector3 position;
    public Vector3 rotation;
    public World world;
    public bool isEntityRemote;
    public bool isMarkedForUnload;
    public EModelBase emodel;
    public Entity AttachedToEntity;
    public CharacterControllerAbstract m_characterController;
    public EnumSpawnerSource spawnerSource;
    public float scale = 1f;
    public GameRandom rand = new GameRandom();

    public EntityClass EntityClass => EntityClass.list[entityClass];

    // The class's name in the player's language.
    public virtual string LocalizedEntityName => Localization.Get(EntityClass?.entityClassName ?? GetType().Name);

    // The entity's body collider, which casts hit: a box on its feet, as tall as a living body stands.
    public virtual void Awake()
    {
        float height = this is EntityAlive alive ? alive.physicsHeight : 0.5f;
        BoxCollider body = gameObject.AddComponent<BoxCollider>();
        body.size = new Vector3(0.6f, height, 0.6f);
        body.center = new Vector3(0f, height * 0.5f, 0f);
    }

    public virtual Vector3 GetPosition() => position;

    public virtual void SetPosition(Vector3 _pos, bool _bUpdatePhysics = true)
    {
        position = _pos;
        transform.position = _pos;
    }

    // The body (and its collider) turns with the heading only; the pitch is where the entity looks.
    public virtual void SetRotation(Vector3 _rot)
    {
        rotation = _rot;
        transform.eulerAngles = new Vector3(0f, _rot.y, 0f);
    }

    public virtual Vector3 GetForwardVector() => Quaternion.Euler(0f, rotation.y, 0f) * Vector3.forward;

    public float GetDistanceSq(Entity _other) => (position - _other.position).sqrMagnitude;

    public virtual bool IsDead() => false;

    public bool IsMarkedForUnload() => isMarkedForUnload;

    public void MarkToUnload() => isMarkedForUnload = true;

    public void SetSpawnerSource(EnumSpawnerSource _spawnerSource) => spawnerSource = _spawnerSource;

    public virtual void SetScale(float scale)
    {
        this.scale = scale;
    }

    // The lock manager's answer to a lock request on this entity (a loot bag): true when it may be opened; the bag
    // then opens in the bag window, and goes away when the window closes on it emptied.
    public virtual void OnLockResponseLocal(bool _success)
    {
        XUi xui = LocalPlayerUI.GetUIForPrimaryPlayer()?.xui;
        if (_success && this is EntityContainerAbs container && xui != null)
        {
            XUiC_BagStorageWindowGroup.Open(xui, null, container.bag, null, LocalizedEntityName, null, () => { if (container.bag.IsEmpty()) container.removeBackpack(); });
        }
    }

    // Sounds go through the game's audio manager, which records them.
    public virtual void PlayOneShot(string _clipName, bool _is2D = false, bool _serverSignalOnly = false, bool _isUnique = false, Transform _at = null, float _volumeScale = 1f)
    {
        Audio.Manager.Play(this, _clipName, _volumeScale, false);
    }

    // Per-frame update as the game runs it for every entity.
    public virtual void OnUpdateEntity()
    {
    }
}

public enum EnumRemoveEntityReason
{
    Killed,
    Despawned,
    Unloaded,
    Undef
}

public enum EnumSpawnerSource
{
    Unknown,
    StaticSpawner,
    Dynamic,
    Biome,
    Delete
}

// The game's random number source (seeded in creation order, so runs repeat).
public partial class GameRandom
{
    private static int nextSeed = 1;
    private readonly System.Random random;

    public GameRandom() : this(nextSeed++) { }

    public GameRandom(int _seed)
    {
        random = new System.Random(_seed);
    }

    public float RandomFloat => (float)random.NextDouble();

    public int RandomRange(int _min, int _maxExclusive) => random.Next(_min, _maxExclusive);
}

