// Stand-in for 7 Days to Die's EffectManager, LootContainer, GameStageDefinition and ParticleEffect (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;
using UnityEngine;

// Passive effects, worked out from the data that carries them, starting from the value passed in: the item's and its
// mods' effects, the entity's buffs' and those of its progressions it has a level in. base_set sets the value,
// base_add adds to it, perc_add adds a share of it.
public static class EffectManager
{
    // The <passive_effect>s of each item, mod, buff and progression, by its name.
    public static readonly Dictionary<string, List<PassiveEffect>> passiveEffects = new Dictionary<string, List<PassiveEffect>>();

    public static float GetValue(PassiveEffects _passiveEffect, ItemValue _originalItemValue = null, float _originalValue = 0f, EntityAlive _entity = null,
        Recipe _recipe = null, FastTags<TagGroup.Global> _tags = default(FastTags<TagGroup.Global>), bool _calcEquipment = true,
        bool _useMods = true, bool _useMutations = true, bool _useProgression = true, bool _useBuff = true)
    {
        float value = _originalValue, perc = 0f;
        void Apply(string _carrier)
        {
            if (_carrier == null || !passiveEffects.TryGetValue(_carrier, out List<PassiveEffect> effects)) return;
            foreach (PassiveEffect e in effects)
            {
                if (e.type != _passiveEffect) continue;
                if (e.operation == "base_set") value = e.value;
                else if (e.operation == "base_add") value += e.value;
                else if (e.operation == "perc_add") perc += e.value;
            }
        }
        if (_originalItemValue != null && !_originalItemValue.IsEmpty())
        {
            Apply(_originalItemValue.ItemClass?.Name);
            for (int i = 0; _useMods && i < _originalItemValue.ModificationCount; i++)
            {
                Apply(_originalItemValue.modifications[i]?.ItemClass?.Name);
            }
        }
        for (int i = 0; _useBuff && _entity != null && i < _entity.Buffs.ActiveBuffs.Count; i++)
        {
            Apply(_entity.Buffs.ActiveBuffs[i].BuffName);
        }
        if (_useProgression && _entity != null)
        {
            foreach (ProgressionValue p in _entity.Progression.values.Values)
            {
                if (p.Level > 0) Apply(p.Name);
            }
        }
        return value * (1f + perc);
    }
}

// One <passive_effect> of the data: the effect, how it works on the value (its operation) and by how much.
public class PassiveEffect
{
    public PassiveEffects type;
    public string operation;
    public float value;
}


public class GameStageDefinition
{
    public static readonly Dictionary<string, GameStageDefinition> gameStages = new Dictionary<string, GameStageDefinition>();

    public string name;
    public readonly List<Stage> stages = new List<Stage>();

    public GameStageDefinition(string _name)
    {
        name = _name;
    }

    public static bool TryGetGameStage(string _name, out GameStageDefinition _definition) => gameStages.TryGetValue(_name, out _definition);

    // The game stage here is the number of days the player's world has run.
    public static int CalcGameStageAround(EntityPlayer _player) =>
        _player?.world != null ? GameUtils.WorldTimeToDays(_player.world.worldTime) : 1;

    // The highest stage not above the game stage, null when all are above it.
    public Stage GetStage(int _gamestage)
    {
        Stage best = null;
        foreach (Stage stage in stages)
        {
            if (stage.stageNum <= _gamestage && (best == null || stage.stageNum > best.stageNum))
            {
                best = stage;
            }
        }
        return best;
    }

    public class Stage
    {
        public int stageNum;
        public readonly List<SpawnGroup> spawnGroups = new List<SpawnGroup>();

        public int Count => spawnGroups.Count;

        public SpawnGroup GetSpawnGroup(int _index) => spawnGroups[_index];
    }

    public class SpawnGroup
    {
        public string groupName;
        public int spawnCount;
    }
}

// Particle effects are not drawn here: the spawns are recorded.
public partial class ParticleEffect
{
    public static string prefix = "p_";
    public static readonly Dictionary<int, Transform> loadedTs = new Dictionary<int, Transform>();
    public static readonly List<ParticleEffect> spawned = new List<ParticleEffect>();

    public string debugName;
    public int ParticleId;
    public Vector3 pos;
    public float lightValue;
    public Color color;
    public string soundName;
    public Transform parent;
    public float scale;

    public ParticleEffect(string _name, Vector3 _pos, float _lightValue, Color _color, string _soundName, Transform _parentTransform, bool _OLDCreateColliders, float _scale = 1f, string _debugName = null)
    {
        ParticleId = ToId(_name);
        pos = _pos;
        lightValue = _lightValue;
        color = _color;
        soundName = _soundName;
        parent = _parentTransform;
        scale = _scale;
        debugName = string.IsNullOrEmpty(_debugName) ? _name : _debugName;
    }

    public static int ToId(string _name) => _name == null ? 0 : StableHash(_name);

    private static int StableHash(string _s)
    {
        unchecked
        {
            int h = 23;
            foreach (char c in _s)
            {
                h = h * 31 + c;
            }
            return h;
        }
    }

    // The loaded particle prefab for an id, null when none was loaded.
    public static Transform GetDynamicTransform(int _particleId) => loadedTs.TryGetValue(_particleId, out Transform t) ? t : null;

    public static Transform SpawnParticleEffect(ParticleEffect _pe, int _entityThatCausedIt, bool _forceCreation = false, bool _worldSpawn = false)
    {
        spawned.Add(_pe);
        return GetDynamicTransform(_pe.ParticleId);
    }
}
