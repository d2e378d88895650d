// Stand-in for 7 Days to Die's World (the real game cannot be had here); only what src/ uses.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class WorldBase {}

// A list and a dictionary over the same values, as the game's entity collections.
public class DictionaryList<TKey, TValue>
{
    public readonly List<TValue> list = new List<TValue>();
    public readonly Dictionary<TKey, TValue> dict = new Dictionary<TKey, TValue>();

    public void Add(TKey _key, TValue _value)
    {
        Remove(_key);
        dict[_key] = _value;
        list.Add(_value);
    }

    public bool Remove(TKey _key)
    {
        if (!dict.TryGetValue(_key, out TValue value))
        {
            return false;
        }
        dict.Remove(_key);
        list.Remove(value);
        return true;
    }
}

// Blocks, densities, textures and tile entities by position; entities by id; the clock.
public partial class World : WorldBase
{
    public static TraderAreaStates SandboxUseTraderArea = TraderAreaStates.Vanilla;

    public readonly Dictionary<Vector3i, BlockValue> blocks = new Dictionary<Vector3i, BlockValue>();
    public readonly Dictionary<Vector3i, sbyte> densities = new Dictionary<Vector3i, sbyte>();
    public readonly Dictionary<Vector3i, long> textures = new Dictionary<Vector3i, long>();
    public readonly Dictionary<Vector3i, TileEntity> tileEntities = new Dictionary<Vector3i, TileEntity>();
    public readonly Dictionary<Vector3i, BlockEntityData> blockEntities = new Dictionary<Vector3i, BlockEntityData>();
    public readonly List<Vector3i> fallingBlocks = new List<Vector3i>();
    public readonly List<TraderArea> TraderAreas = new List<TraderArea>();

    public readonly DictionaryList<int, Entity> Entities = new DictionaryList<int, Entity>();
    public readonly List<EntityAlive> EntityAlives = new List<EntityAlive>();
    public readonly DictionaryList<int, EntityPlayer> Players = new DictionaryList<int, EntityPlayer>();

    public ulong worldTime;
    public int DuskHour = 22;
    public int DawnHour = 4;
    public Vector3i worldMin = new Vector3i(-2048, 0, -2048);
    public Vector3i worldMax = new Vector3i(2048, 255, 2048);

    public AIDirector aiDirector;
    public ChunkCluster ChunkCache;
    public System.Random random = new System.Random(0);

    public World()
    {
        aiDirector = new AIDirector(this);
        ChunkCache = new ChunkCluster(this);
        // the chunks' colliders: every block that collides with movement
        Physics.solidBlockAt = _p => GetBlock(worldToBlockPos(_p + Origin.position)).Block?.IsCollideMovement == true;
    }

    // ---- positions

    public static Vector3i worldToBlockPos(Vector3 _worldPos) =>
        new Vector3i(Mathf.FloorToInt(_worldPos.x), Mathf.FloorToInt(_worldPos.y), Mathf.FloorToInt(_worldPos.z));

    public static Vector3 blockToTransformPos(Vector3i _blockPos) => new Vector3(_blockPos.x + 0.5f, _blockPos.y, _blockPos.z + 0.5f);

    public static int toChunkXZ(int _v) => _v >> 4;

    public void GetWorldExtent(out Vector3i _minSize, out Vector3i _maxSize)
    {
        _minSize = worldMin;
        _maxSize = worldMax;
    }

    // ---- blocks

    public BlockValue GetBlock(Vector3i _pos) => blocks.TryGetValue(_pos, out BlockValue bv) ? bv : BlockValue.Air;

    public BlockValue GetBlock(int _x, int _y, int _z) => GetBlock(new Vector3i(_x, _y, _z));

    public sbyte GetDensity(int _x, int _y, int _z)
    {
        Vector3i pos = new Vector3i(_x, _y, _z);
        if (densities.TryGetValue(pos, out sbyte density))
        {
            return density;
        }
        BlockValue bv = GetBlock(pos);
        return !bv.isair && bv.Block != null && bv.Block.shape.IsTerrain() ? MarchingCubes.DensityTerrain : MarchingCubes.DensityAir;
    }

    public long GetTextureFullArray(int _x, int _y, int _z) => textures.TryGetValue(new Vector3i(_x, _y, _z), out long tex) ? tex : 0L;

    // Sets the block; a block of another type drops the tile entity and the model that were there, gets its own model
    // (the asset its "Model" names, or a blank one when its art is not here; the block is told when the model is there)
    // and is told it was added.
    // A block whose data gives it no support of its own (StabilitySupport false, as gravel) falls when air is under it.
    public void SetBlock(Vector3i _pos, BlockValue _blockValue)
    {
        BlockValue old = GetBlock(_pos);
        if (old.type != _blockValue.type && tileEntities.TryGetValue(_pos, out TileEntity te))
        {
            tileEntities.Remove(_pos);
            te.OnRemove(this);
        }
        if (old.type != _blockValue.type && blockEntities.TryGetValue(_pos, out BlockEntityData model))
        {
            blockEntities.Remove(_pos);
            if (model.transform != null) UnityEngine.Object.Destroy(model.transform.gameObject);
        }
        if (_blockValue.isair)
        {
            blocks.Remove(_pos);
        }
        else
        {
            blocks[_pos] = _blockValue;
            if (old.type != _blockValue.type && !_blockValue.ischild)
            {
                GameObject asset = DataLoader.LoadAsset<GameObject>(_blockValue.Block?.Properties.GetString("Model"));
                Transform t = asset != null ? UnityEngine.Object.Instantiate(asset).transform : BlankModel(_blockValue.Block);
                if (t != null)
                {
                    t.position = blockToTransformPos(_pos) - Origin.position;
                    blockEntities[_pos] = new BlockEntityData { bHasTransform = true, transform = t, blockValue = _blockValue, pos = _pos };
                    _blockValue.Block.OnBlockEntityTransformAfterActivated(this, _pos, _blockValue, blockEntities[_pos]);
                }
                _blockValue.Block?.OnBlockAdded(this, GetChunkFromWorldPos(_pos), _pos, _blockValue);
                // a sign's tile entity gets the model that shows its text
                if (blockEntities.TryGetValue(_pos, out BlockEntityData shown)) (GetTileEntity(_pos) as TileEntityComposite)?.GetFeature<TEFeatureSignable>()?.SetBlockEntityData(shown);
            }
        }
        // the block set, or the one above what became air
        Vector3i at = _blockValue.isair ? _pos + Vector3i.up : _pos;
        if (GetBlock(at).Block?.Properties.GetString("StabilitySupport") == "false" && GetBlock(at - Vector3i.up).isair)
        {
            AddFallingBlock(at);
        }
    }

    // The model a block's data names when its art is not here: a blank object of that name; a sign's carries a text
    // mesh in the built-in font, which shows its text.
    private static Transform BlankModel(Block _block)
    {
        string model = _block?.Properties.GetString("Model");
        if (string.IsNullOrEmpty(model)) return null;
        GameObject go = new GameObject(model.Substring(model.LastIndexOf('?') + 1));
        if (_block.Properties.GetString("CompositeFeatures")?.Contains("TEFeatureSignable") == true)
        {
            Material text = new Material(Shader.Find("GUI/Text Shader"));
            go.AddComponent<TextMesh>().font = new Font { material = new Material(text) { mainTexture = new Texture2D(8, 8) } };
            go.GetComponent<MeshRenderer>().sharedMaterial = text;
        }
        return go.transform;
    }

    public void SetBlockRPC(Vector3i _blockPos, BlockValue _blockValue) => SetBlock(_blockPos, _blockValue);

    public void SetBlockRPC(Vector3i _blockPos, BlockValue _blockValue, sbyte _density)
    {
        SetBlock(_blockPos, _blockValue);
        densities[_blockPos] = _density;
    }

    public void SetBlocksRPC(List<BlockChangeInfo> _blocksToChange)
    {
        foreach (BlockChangeInfo change in _blocksToChange)
        {
            SetBlockRPC(change.pos, change.blockValue, change.density);
            if (change.bChangeTexture)
            {
                textures[change.pos] = change.textureFull;
            }
        }
    }

    // A block that lost its support falls: it leaves its place.
    public void AddFallingBlock(Vector3i _blockPos)
    {
        fallingBlocks.Add(_blockPos);
        SetBlock(_blockPos, BlockValue.Air);
    }

    // Height of the highest terrain block of the column, 0 when there is none.
    public int GetTerrainHeight(int _x, int _z)
    {
        int height = 0;
        foreach (KeyValuePair<Vector3i, BlockValue> kv in blocks)
        {
            if (kv.Key.x == _x && kv.Key.z == _z && kv.Key.y > height && kv.Value.Block != null && kv.Value.Block.shape.IsTerrain())
            {
                height = kv.Key.y;
            }
        }
        return height;
    }

    // The position lowered onto the first block below it that one can stand on (unchanged when there is none).
    public Vector3 FindSupportingBlockPos(Vector3 _pos)
    {
        Vector3i bp = worldToBlockPos(_pos);
        for (int y = bp.y; y > worldMin.y; y--)
        {
            Block below = GetBlock(new Vector3i(bp.x, y - 1, bp.z)).Block;
            if (below != null && below.IsCollideMovement)
            {
                return new Vector3(_pos.x, y, _pos.z);
            }
        }
        return _pos;
    }

    public TileEntity GetTileEntity(Vector3i _blockPos) => tileEntities.TryGetValue(_blockPos, out TileEntity te) ? te : null;

    // Adds a tile entity at its position; a composite one learns its block and tells its features.
    public void AddTileEntity(TileEntity _te)
    {
        Vector3i pos = _te.ToWorldPos();
        tileEntities[pos] = _te;
        (_te as TileEntityComposite)?.OnAdded(pos, GetBlock(pos));
    }

    public bool IsWithinTraderArea(Vector3i _worldBlockPos)
    {
        foreach (TraderArea area in TraderAreas)
        {
            if (area.IsWithinArea(_worldBlockPos))
            {
                return true;
            }
        }
        return false;
    }

    public bool CanPickupBlockAt(Vector3i _blockPos, PersistentPlayerData _lpRelative) => !IsWithinTraderArea(_blockPos);

    public float GetLightBrightness(Vector3i _blockPos) => IsDaytime() ? 1f : 0f;

    // ---- chunks

    public Chunk GetChunkSync(int _chunkX, int _chunkZ) => ChunkCache.GetChunk(_chunkX, _chunkZ);

    public Chunk GetChunkFromWorldPos(Vector3i _blockPos) => GetChunkSync(toChunkXZ(_blockPos.x), toChunkXZ(_blockPos.z));

    public bool IsChunkAreaCollidersLoaded(Vector3 _pos) => true;

    // Sleeper and trigger volumes as boxes; a player standing inside one touches it (wakes or triggers it).
    public readonly List<Bounds> sleeperVolumes = new List<Bounds>();
    public readonly List<Bounds> triggerVolumes = new List<Bounds>();
    public readonly List<Bounds> touchedVolumes = new List<Bounds>();

    public void CheckSleeperVolumeTouching(EntityPlayer _player) => TouchVolumes(sleeperVolumes, _player);

    public void CheckTriggerVolumeTrigger(EntityPlayer _player) => TouchVolumes(triggerVolumes, _player);

    private void TouchVolumes(List<Bounds> _volumes, EntityPlayer _player)
    {
        foreach (Bounds volume in _volumes)
        {
            if (volume.Contains(_player.position) && !touchedVolumes.Contains(volume))
            {
                touchedVolumes.Add(volume);
            }
        }
    }

    // ---- entities

    // Adds the entity, giving it a free id when it has none.
    public void SpawnEntityInWorld(Entity _entity)
    {
        if (GetEntity(_entity.entityId) == _entity)
        {
            return;
        }
        if (_entity.entityId <= 0 || Entities.dict.ContainsKey(_entity.entityId))
        {
            _entity.entityId = EntityFactory.nextEntityId;
        }
        // one id counter with the entity factory
        EntityFactory.nextEntityId = Math.Max(EntityFactory.nextEntityId, _entity.entityId + 1);
        _entity.world = this;
        Entities.Add(_entity.entityId, _entity);
        if (_entity is EntityAlive alive)
        {
            EntityAlives.Add(alive);
        }
        if (_entity is EntityPlayer player)
        {
            Players.Add(player.entityId, player);
        }
    }

    public Entity RemoveEntity(int _entityId, EnumRemoveEntityReason _reason)
    {
        if (!Entities.dict.TryGetValue(_entityId, out Entity entity))
        {
            return null;
        }
        Entities.Remove(_entityId);
        if (entity is EntityAlive alive)
        {
            EntityAlives.Remove(alive);
        }
        Players.Remove(_entityId);
        // a creature that leaves the world is off its owner's list
        foreach (EntityPlayer player in Players.list)
        {
            player.RemoveOwnedEntity(_entityId);
        }
        entity.MarkToUnload();
        // its map markers and its object go with it
        NavObjectManager.Instance.NavObjectList.RemoveAll(n => n.TrackedTransform == entity.transform || n.OwnerEntity == entity);
        UnityEngine.Object.Destroy(entity.gameObject);
        return entity;
    }

    public Entity GetEntity(int _entityId) => Entities.dict.TryGetValue(_entityId, out Entity entity) ? entity : null;

    public List<EntityPlayerLocal> GetLocalPlayers()
    {
        List<EntityPlayerLocal> locals = new List<EntityPlayerLocal>();
        foreach (EntityPlayer player in Players.list)
        {
            if (player is EntityPlayerLocal local)
            {
                locals.Add(local);
            }
        }
        return locals;
    }

    public EntityPlayerLocal GetPrimaryPlayer()
    {
        List<EntityPlayerLocal> locals = GetLocalPlayers();
        return locals.Count > 0 ? locals[0] : null;
    }

    public List<Entity> GetEntitiesInBounds(Type _type, Bounds _bb, List<Entity> _list)
    {
        Vector3 min = _bb.min;
        Vector3 max = _bb.max;
        foreach (Entity entity in Entities.list)
        {
            Vector3 p = entity.position;
            if (_type.IsInstanceOfType(entity) && p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z)
            {
                _list.Add(entity);
            }
        }
        return _list;
    }

    // A random spot _minRange.._maxRange blocks around the target, on top of the ground of its column (at the target's
    // height where the column is empty), no player nearer than _minPlayerRange. Water is not modelled.
    public bool GetMobRandomSpawnPosWithWater(Vector3 _targetPos, int _minRange, int _maxRange, int _minPlayerRange, bool _checkBedrolls, out Vector3 _position)
    {
        for (int attempt = 0; attempt < 20; attempt++)
        {
            double angle = random.NextDouble() * Math.PI * 2.0;
            double dist = _minRange + random.NextDouble() * Math.Max(0, _maxRange - _minRange);
            int x = Mathf.FloorToInt(_targetPos.x + (float)(Math.Cos(angle) * dist));
            int z = Mathf.FloorToInt(_targetPos.z + (float)(Math.Sin(angle) * dist));
            Vector3 pos = FindSupportingBlockPos(new Vector3(x + 0.5f, _targetPos.y + _maxRange, z + 0.5f));
            if (pos.y == _targetPos.y + _maxRange)
            {
                pos = new Vector3(x + 0.5f, _targetPos.y, z + 0.5f);
            }
            bool playerNear = false;
            foreach (EntityPlayer player in Players.list)
            {
                Vector3 d = player.position - pos;
                playerNear |= d.sqrMagnitude < _minPlayerRange * _minPlayerRange;
            }
            if (!playerNear)
            {
                _position = pos;
                return true;
            }
        }
        _position = Vector3.zero;
        return false;
    }

    // ---- time and network

    public bool IsRemote() => false;

    public bool IsDaytime()
    {
        int hour = GameUtils.WorldTimeToHours(worldTime);
        return hour >= DawnHour && hour < DuskHour;
    }

    public bool IsDark() => !IsDaytime();
}

public class AIDirector
{
    public AIDirectorBloodMoonComponent BloodMoonComponent;

    public AIDirector(World _world)
    {
        BloodMoonComponent = new AIDirectorBloodMoonComponent { world = _world };
    }
}

public class AIDirectorBloodMoonComponent
{
    public World world;

    public bool BloodMoonActive => world != null && GameUtils.IsBloodMoonTime(world.worldTime, (world.DuskHour, world.DawnHour), GameStats.GetInt(EnumGameStats.BloodMoonDay));
}

public enum TraderAreaStates { Vanilla }

public class TraderArea
{
    public Vector3i Position;
    public Vector3i PrefabSize;

    public TraderArea(Vector3i _position, Vector3i _prefabSize)
    {
        Position = _position;
        PrefabSize = _prefabSize;
    }

    public bool IsWithinArea(Vector3i _pos) =>
        _pos.x >= Position.x && _pos.x < Position.x + PrefabSize.x &&
        _pos.y >= Position.y && _pos.y < Position.y + PrefabSize.y &&
        _pos.z >= Position.z && _pos.z < Position.z + PrefabSize.z;
}
