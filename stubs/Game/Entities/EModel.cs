// Stand-in for 7 Days to Die's entity models and avatars (EModelBase, EModelSDCS, AvatarController...) (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;
using UnityEngine;

public partial class EModelBase : MonoBehaviour
{
    public enum RagdollMode
    {
        Default,
        Full,
        Hips
    }

    public Entity entity;
    public AvatarController avatarController;
    public Transform modelTransform;
    public Transform meshTransform;
    public Transform headTransform;
    public bool IsFPV;
    public float ragdollTime;
    public float ragdollDuration;
    public RagdollMode ragdollMode;

    public bool IsRagdollActive => ragdollDuration > 0f && ragdollTime < ragdollDuration;

    public virtual void Init(Entity _entity)
    {
        entity = _entity;
        createModel(_entity.position, _entity.EntityClass);
    }

    // The model and its mesh are the entity's own transform here; nothing is drawn. A class that names its Mesh gets a
    // copy of that prefab (a registered asset) under the model, or a blank creature of that name when none is registered:
    // a renderer skinned over the bones hips, neck, head and feet, its mesh from the feet up to the head, with the eyes'
    // renderer and material on the head.
    // The model's bone "Head" is the head.
    public virtual void createModel(Vector3 _position, EntityClass _entityClass)
    {
        modelTransform = entity?.transform;
        meshTransform = modelTransform;
        string mesh = _entityClass?.GetString("Mesh");
        if (string.IsNullOrEmpty(mesh) || modelTransform == null)
        {
            return;
        }
        GameObject prefab = DataLoader.LoadAsset<GameObject>(mesh);
        if (prefab != null)
        {
            Object.Instantiate(prefab, modelTransform);
        }
        else if (modelTransform.Find(mesh) == null)
        {
            GameObject go = new GameObject(mesh);
            go.transform.SetParent(modelTransform, false);
            Transform hips = Bone("Hips", go.transform, new Vector3(0f, 0.3f, 0f));
            Transform neck = Bone("Neck", hips, new Vector3(0f, 0.1f, 0.3f));
            Transform head = Bone("Head", neck, new Vector3(0f, 0.1f, 0.1f));
            Material eyes = new Material(Shader.Find("Standard")) { name = mesh + "Eyes" };
            eyes.SetColor("_Color", Color.white);
            eyes.SetColor("_EmissionColor", Color.black);
            Bone("Eyes", head, new Vector3(0f, 0f, 0.1f)).gameObject.AddComponent<MeshRenderer>().sharedMaterial = eyes;
            SkinnedMeshRenderer skin = go.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = new Mesh { name = mesh, vertices = new[] { new Vector3(-0.15f, 0f, 0f), new Vector3(0.15f, 0f, 0f), new Vector3(0f, 0.5f, 0.4f) }, triangles = new[] { 0, 1, 2 } };
            skin.bones = new[] { hips, neck, head, Bone("LeftFoot", hips, new Vector3(-0.15f, -0.3f, 0f)), Bone("RightFoot", hips, new Vector3(0.15f, -0.3f, 0f)) };
        }
        headTransform = modelTransform.FindInChildren("Head");
    }

    private static Transform Bone(string _name, Transform _parent, Vector3 _localPosition)
    {
        Transform bone = new GameObject(_name).transform;
        bone.SetParent(_parent, false);
        bone.localPosition = _localPosition;
        return bone;
    }

    public Transform GetModelTransform() => modelTransform ?? entity?.transform;

    public Transform GetHeadTransform() => headTransform;

    public void DoRagdoll(RagdollMode _mode, float _duration, EnumBodyPartHit _bodyPart, Vector3 _forceVec, Vector3 _forceWorldPos, bool _isRemote = false)
    {
        ragdollMode = _mode;
        ragdollDuration = _duration;
        ragdollTime = 0f;
    }

    // Ragdoll time runs with the entity's updates.
    public virtual void FrameUpdate(float _dt)
    {
        if (IsRagdollActive) ragdollTime += _dt;
    }
}

public partial class EModelSDCS : EModelBase
{
    public GameObject baseRigFP;
}

public partial class AvatarController : MonoBehaviour
{
    public EntityAlive entity;
    public bool attackPlaying;
    public bool attackImpact;
    public int attacksStarted;
    public EnumEntityStunType stunType;
    public EnumBodyPartHit stunBodyPart;
    public Utils.EnumHitDirection stunHitDirection;
    public float stunDuration;

    // How long an attack animation plays.
    public const float AttackTime = 0.5f;
    public float attackStartTime;

    public virtual void StartAnimationAttack()
    {
        attacksStarted++;
        attackPlaying = true;
        attackImpact = false;
        attackStartTime = Time.time;
    }

    public virtual bool IsAnimationAttackPlaying() => attackPlaying;

    public virtual bool IsAttackImpact() => attackImpact;

    public virtual void BeginStun(EnumEntityStunType stun, EnumBodyPartHit _bodyPart, Utils.EnumHitDirection _hitDirection, bool _criticalHit, float random)
    {
        stunType = stun;
        stunBodyPart = _bodyPart;
        stunHitDirection = _hitDirection;
        stunDuration = random;
        if (entity != null) entity.SetStun(stun);
    }

    // After the frame: the attack that has played ends.
    public virtual void LateUpdate()
    {
        if (attackPlaying && Time.time >= attackStartTime + AttackTime) attackPlaying = false;
    }
}

public partial class AvatarMultiBodyController : AvatarController
{
}

public partial class AvatarZombieController : AvatarMultiBodyController
{
    public override bool IsAnimationAttackPlaying() => attackPlaying;
}

public partial class AvatarAnimalController : AvatarController
{
    public float animForward;
    public float animStrafe;
    public bool animFlying;

    // The animator takes the body's movement after the frame.
    public override void LateUpdate()
    {
        base.LateUpdate();
        if (entity == null) return;
        animForward = entity.speedForward;
        animStrafe = entity.speedStrafe;
        animFlying = entity.IsFlyMode.Value;
    }
}

public partial class CharacterControllerAbstract
{
    public float height = 1.8f;
    public float radius = 0.3f;
    public Vector3 center;

    public float GetHeight() => height;

    public float GetRadius() => radius;

    public Vector3 GetCenter() => center;

    public void SetSize(Vector3 _center, float _height, float _radius)
    {
        center = _center;
        height = _height;
        radius = _radius;
    }
}

// The melee attack state of an animator: the hit is cast RaycastTime into the swing.
public partial class AnimatorMeleeAttackState : StateMachineBehaviour
{
    public float RaycastTime = 0.3f;
    public float elapsed;
    public bool active;
    public bool impactDone;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        active = true;
        impactDone = false;
        elapsed = 0f;
    }

    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (!active) return;
        elapsed += Time.deltaTime;
        if (!impactDone && elapsed >= RaycastTime) impactDone = true;
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        active = false;
    }
}

// Passes animation events of a model on to its entity.
public partial class AnimationEventBridge : MonoBehaviour
{
}

// Sits on a collider and names the root transform of its entity.
public partial class RootTransformRefEntity : MonoBehaviour
{
    public Transform RootTransform;

    // The entity root above the transform: the nearest RootTransformRefEntity's root, or a transform with an Entity.
    public static Transform FindEntityUpwards(Transform _t)
    {
        Transform t = _t;
        while (t != null)
        {
            RootTransformRefEntity r = t.GetComponent<RootTransformRefEntity>();
            if (r != null && r.RootTransform != null) return r.RootTransform;
            Entity e = t.GetComponent<Entity>();
            if (e != null) return t;
            t = t.parent;
        }
        return null;
    }
}

public partial class Archetype
{
    public static Dictionary<string, Archetype> s_Archetypes = new Dictionary<string, Archetype>
    {
        { "BaseMale", new Archetype("BaseMale", true) },
        { "BaseFemale", new Archetype("BaseFemale", false) }
    };

    public string Name;
    public bool IsMale;

    public Archetype(string _name, bool _isMale)
    {
        Name = _name;
        IsMale = _isMale;
    }

    public static Archetype GetArchetype(string _name) => _name != null && s_Archetypes.TryGetValue(_name, out Archetype a) ? a : null;
}

// Character (SDCS) assembly: builds the first-person rig of an archetype.
public static partial class SDCSUtils
{
    public partial class TransformCatalog : Dictionary<string, Transform>
    {
    }

    public partial class AssetRefs
    {
        public GameObject rig;
        public List<string> parts = new List<string>();
    }

    public static Archetype tmpArchetype;
    public static AssetRefs tmpAssetsOwner;
    public static GameObject baseRigFPPrefab;
    public static RuntimeAnimatorController FPAnimController;
    public static string[] basePartsFP = { "head", "hands", "body" };
    private static readonly Dictionary<GameObject, AssetRefs> owners = new Dictionary<GameObject, AssetRefs>();

    // Makes the rig under the parent, with its animator running the controller, when there is none yet and catalogs
    // its bones.
    public static void setupRig(ref GameObject _rigObj, ref TransformCatalog _boneCatalog, GameObject _rigPrefab, Transform _parent, RuntimeAnimatorController _animController)
    {
        if (_rigObj == null)
        {
            _rigObj = new GameObject(tmpArchetype != null ? tmpArchetype.Name + "_rigFP" : "rigFP");
            if (_parent != null) _rigObj.transform.SetParent(_parent, false);
            _rigObj.AddComponent<Animator>().runtimeAnimatorController = _animController;
        }
        _boneCatalog = _boneCatalog ?? new TransformCatalog();
        _boneCatalog["Origin"] = _rigObj.transform;
    }

    public static AssetRefs GetAssetOwnerForRig(GameObject _rig)
    {
        if (_rig == null) return null;
        if (!owners.TryGetValue(_rig, out AssetRefs refs))
        {
            refs = new AssetRefs { rig = _rig };
            owners[_rig] = refs;
        }
        return refs;
    }

    public static void setupBase(GameObject _rig, TransformCatalog _boneCatalog, string[] _baseParts, bool _isFPV)
    {
        AssetRefs refs = tmpAssetsOwner ?? GetAssetOwnerForRig(_rig);
        if (refs == null || _baseParts == null) return;
        foreach (string part in _baseParts)
        {
            if (!refs.parts.Contains(part)) refs.parts.Add(part);
        }
    }

    public static void UnloadViz(GameObject _rig)
    {
        if (_rig == null) return;
        owners.Remove(_rig);
        Object.Destroy(_rig);
    }
}
