// Stand-in for 7 Days to Die's effect system bits (MinEventParams, MinEventAction*, PassiveEffects, FastTags, TagGroup) (the real game cannot be had here); only what src/ uses.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MinEventParams
{
    public EntityAlive Self;
    public EntityAlive Other;
}

public partial class MinEventActionAttachParticleEffectToEntity
{
    public GameObject goToInstantiate;
    // Entities the particle effect was attached to.
    public List<EntityAlive> attachedTo = new List<EntityAlive>();

    // The particle is attached once to the entity's mesh, as "Ptl_" and its name.
    public virtual void Execute(MinEventParams _params)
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
