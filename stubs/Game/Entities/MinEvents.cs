// Stand-in for 7 Days to Die's effect system bits (MinEventParams, MinEventTypes, MinEventAction*, PassiveEffects, FastTags, TagGroup) (the real game cannot be had here); only what src/ uses.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MinEventParams
{
    public EntityAlive Self;
    public EntityAlive Other;
}

public enum MinEventTypes { onSelfBuffStart, onSelfBuffRemove, onSelfPrimaryActionEnd }

// A triggered effect of a buff's or an item's data: its action runs when its trigger fires.
public partial class MinEventActionBase
{
    public MinEventTypes EventType;

    // The action's settings: the other attributes of its triggered_effect.
    public virtual void ReadFrom(DynamicProperties _props)
    {
    }

    public virtual void Execute(MinEventParams _params)
    {
    }

    // Runs the effects of that trigger for the entity.
    public static void Fire(List<MinEventActionBase> _effects, MinEventTypes _type, EntityAlive _self)
    {
        foreach (MinEventActionBase effect in _effects)
        {
            if (effect.EventType == _type) effect.Execute(new MinEventParams { Self = _self });
        }
    }
}

// ModifyCVar: operation "set" or "add" of value to the entity's cvar.
public partial class MinEventActionModifyCVar : MinEventActionBase
{
    public string cvarName;
    public string operation;
    public float value;

    public override void ReadFrom(DynamicProperties _props)
    {
        cvarName = _props.GetString("cvar");
        operation = _props.GetString("operation");
        value = _props.GetFloat("value");
    }

    public override void Execute(MinEventParams _params)
    {
        EntityBuffs buffs = _params?.Self?.Buffs;
        if (buffs == null) return;
        buffs.SetCustomVar(cvarName, operation == "add" ? buffs.GetCustomVar(cvarName) + value : value);
    }
}

public partial class MinEventActionAttachParticleEffectToEntity : MinEventActionBase
{
    public GameObject goToInstantiate;
    // Entities the particle effect was attached to.
    public List<EntityAlive> attachedTo = new List<EntityAlive>();

    // The particle prefab its name gives: the loaded asset, or a blank placeholder of that name with a particle system.
    public override void ReadFrom(DynamicProperties _props)
    {
        string particle = _props.GetString("particle");
        goToInstantiate = DataLoader.LoadAsset<GameObject>(particle);
        if (goToInstantiate == null)
        {
            goToInstantiate = new GameObject(particle);
            goToInstantiate.AddComponent<ParticleSystem>();
        }
    }

    // The particle is attached once to the entity's mesh, as "Ptl_" and its name.
    public override void Execute(MinEventParams _params)
    {
        if (_params?.Self == null || goToInstantiate == null) return;
        attachedTo.Add(_params.Self);
        Transform parent = _params.Self.emodel?.meshTransform ?? _params.Self.transform;
        string name = "Ptl_" + goToInstantiate.name;
        if (parent.Find(name) == null)
        {
            UnityEngine.Object.Instantiate(goToInstantiate, parent).name = name;
        }
    }
}

// Takes the attached particle of that name off the entity's mesh.
public partial class MinEventActionRemoveParticleEffectFromEntity : MinEventActionBase
{
    public string particle;

    public override void ReadFrom(DynamicProperties _props)
    {
        particle = _props.GetString("particle");
    }

    public override void Execute(MinEventParams _params)
    {
        Transform parent = _params?.Self?.emodel?.meshTransform ?? _params?.Self?.transform;
        Transform attached = parent?.Find("Ptl_" + particle);
        if (attached != null) UnityEngine.Object.Destroy(attached.gameObject);
    }
}

public enum PassiveEffects
{
    None,
    HealthOverTimePercent,
    LootDropProb,
    StaminaChangeOT,
    HealthChangeOT,
    EntityDamage
}

public partial class TagGroup
{
    public class Global
    {
    }
}

// A set of tags (case-insensitive names).
public partial struct FastTags<T>
{
    private HashSet<string> tags;

    public static FastTags<T> Parse(string _tags)
    {
        FastTags<T> t = new FastTags<T> { tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase) };
        if (_tags == null) return t;
        foreach (string s in _tags.Split(','))
        {
            string name = s.Trim();
            if (name.Length > 0) t.tags.Add(name);
        }
        return t;
    }

    public bool Test_AnySet(FastTags<T> _other)
    {
        if (tags == null || _other.tags == null) return false;
        return tags.Overlaps(_other.tags);
    }

    public override string ToString() => tags == null ? "" : string.Join(",", tags);
}
