// Stand-in for 7 Days to Die's EffectManager, LootContainer, GameStageDefinition and ParticleEffect (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;
using UnityEngine;

// Passive effects: the value passed in plus what is added for the entity and effect.
public static class EffectManager
{
    public static readonly Dictionary<(int entityId, PassiveEffects effect), float> entityModifiers = new Dictionary<(int, PassiveEffects), float>();

    public static float GetValue(PassiveEffects _passiveEffect, ItemValue _originalItemValue = null, float _originalValue = 0f, EntityAlive _entity = null,
        Recipe _recipe = null, FastTags<TagGroup.Global> _tags = default(FastTags<TagGroup.Global>), bool _calcEquipment = true,
        bool _useMods = true, bool _useMutations = true, bool _useProgression = true, bool _useBuff = true)
    {
        if (_entity != null && entityModifiers.TryGetValue((_entity.entityId, _passiveEffect), out float add))
        {
            return _originalValue + add;
        }
        return _originalValue;
    }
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
