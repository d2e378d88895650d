// Stand-in for 7 Days to Die's buffs (EntityBuffs, BuffValue, BuffClass, BuffManager) (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;

public partial class EntityBuffs
{
    public EntityAlive parent;
    public List<BuffValue> ActiveBuffs = new List<BuffValue>();
    public Dictionary<string, float> CVars = new Dictionary<string, float>();

    public EntityBuffs(EntityAlive _parent)
    {
        parent = _parent;
    }

    public BuffStatus AddBuff(string _name, int _instigatorId = -1, bool _isLocal = true, bool _isNetworkUpdate = false, float _buffDuration = -1f)
    {
        return AddBuff(_name, default(Vector3i), _instigatorId, _isLocal, _isNetworkUpdate, _buffDuration);
    }

    public virtual BuffStatus AddBuff(string _name, Vector3i _instigatorPos, int _instigatorId, bool _isLocal, bool _isNetworkUpdate, float _buffDuration)
    {
        BuffClass buffClass = BuffManager.GetBuff(_name);
        if (buffClass == null) return BuffStatus.FailedInvalidName;
        BuffValue existing = GetBuff(_name);
        float duration = _buffDuration >= 0f ? _buffDuration : buffClass.DurationMax;
        if (existing != null)
        {
            existing.DurationInSeconds = 0f;
            existing.MaxDuration = duration;
            existing.InstigatorId = _instigatorId;
            return BuffStatus.Added;
        }
        ActiveBuffs.Add(new BuffValue(buffClass, _instigatorId, duration));
        MinEventActionBase.Fire(buffClass.TriggeredEffects, MinEventTypes.onSelfBuffStart, parent);
        return BuffStatus.Added;
    }

    public void RemoveBuff(string _name, int _instigatorId = -1, bool _netSync = true)
    {
        BuffValue b = GetBuff(_name);
        if (b == null) return;
        ActiveBuffs.Remove(b);
        MinEventActionBase.Fire(b.BuffClass.TriggeredEffects, MinEventTypes.onSelfBuffRemove, parent);
    }

    public bool HasBuff(string _name) => GetBuff(_name) != null;

    public BuffValue GetBuff(string _name) => ActiveBuffs.Find(b => b.BuffName == _name);

    public float GetCustomVar(string _name, float _defaultValue = 0f) => CVars.TryGetValue(_name, out float v) ? v : _defaultValue;

    public void SetCustomVar(string _name, float _value, bool _netSync = true)
    {
        CVars[_name] = _value;
    }


    // Buff time runs; a buff with a duration ends when it is over.
    public void Update(float _deltaTime)
    {
        for (int i = ActiveBuffs.Count - 1; i >= 0; i--)
        {
            BuffValue b = ActiveBuffs[i];
            b.DurationInSeconds += _deltaTime;
            if (b.MaxDuration > 0f && b.DurationInSeconds >= b.MaxDuration) RemoveBuff(b.BuffName);
        }
    }
}

public partial class BuffValue
{
    public BuffClass BuffClass;
    public int InstigatorId;
    public float DurationInSeconds;
    public float MaxDuration;

    public BuffValue(BuffClass _class, int _instigatorId, float _maxDuration)
    {
        BuffClass = _class;
        InstigatorId = _instigatorId;
        MaxDuration = _maxDuration;
    }

    public string BuffName => BuffClass.Name;
}

public partial class BuffClass
{
    public string Name;
    // Seconds; 0 lasts until removed.
    public float DurationMax;
    // Its data's triggered effects: run when the buff starts and when it goes.
    public readonly List<MinEventActionBase> TriggeredEffects = new List<MinEventActionBase>();

    public BuffClass(string _name, float _durationMax = 0f)
    {
        Name = _name;
        DurationMax = _durationMax;
    }
}

// The loaded buff classes, by name.
public static partial class BuffManager
{
    public static Dictionary<string, BuffClass> Buffs = new Dictionary<string, BuffClass>();

    public static BuffClass GetBuff(string _name) => _name != null && Buffs.TryGetValue(_name, out BuffClass c) ? c : null;

    public static void AddBuffClass(BuffClass _class) => Buffs[_class.Name] = _class;
}

public partial class EntityBuffs
{
    public enum BuffStatus { Added, FailedInvalidName, FailedImmune, FailedFriendlyFire, FailedEditor, FailedGameStat }
}
