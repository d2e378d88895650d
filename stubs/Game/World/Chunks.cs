// Stand-in for 7 Days to Die's chunks, chunk observers and biome provider (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;
using UnityEngine;

// A 16x16 column of the world; its data lives in the World.
public class Chunk
{
    public World world;
    public int X;
    public int Z;
    public bool IsInitialized = true;
    public bool NeedsDecoration;

    public BlockEntityData GetBlockEntity(Vector3i _worldPos) =>
        world.blockEntities.TryGetValue(_worldPos, out BlockEntityData data) ? data : null;
}

public class ChunkCluster
{
    public World world;
    public ChunkProvider ChunkProvider = new ChunkProvider();
    public readonly Dictionary<(int, int), Chunk> chunks = new Dictionary<(int, int), Chunk>();

    public ChunkCluster(World _world)
    {
        world = _world;
    }

    public Chunk GetChunk(int _x, int _z)
    {
        if (!chunks.TryGetValue((_x, _z), out Chunk chunk))
        {
            chunk = new Chunk { world = world, X = _x, Z = _z };
            chunks[(_x, _z)] = chunk;
        }
        return chunk;
    }
}

public class ChunkProvider
{
    public IBiomeProvider biomeProvider = new BiomeProvider();

    public IBiomeProvider GetBiomeProvider() => biomeProvider;
}

public interface IBiomeProvider
{
    float GetRadiationAt(int _x, int _z);
}

// Radiation by column; the columns not set have none.
public class BiomeProvider : IBiomeProvider
{
    public readonly Dictionary<Vector2i, float> radiation = new Dictionary<Vector2i, float>();

    public float GetRadiationAt(int _x, int _z) => radiation.TryGetValue(new Vector2i(_x, _z), out float r) ? r : 0f;
}

public partial class ChunkManager
{
    public partial class ChunkObserver
    {
        public int id;
        public Vector3 position;
        public bool bBuildVisualMeshAround;
        public int viewDim;
        public int entityIdThatAdded;

        public void SetPosition(Vector3 _position) => position = _position;
    }
}

// Picks the level of detail of a chunk's meshes from where the player stands; here it only notes that position.
public partial class ChunkGameObject
{
    public Vector3 viewerPosition;

    public virtual void CheckLODs() => PlayerViewpoint.Read(ref viewerPosition);
}
