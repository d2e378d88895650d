// Stand-in for 7 Days to Die's per-frame world managers (the real game cannot be had here); only what src/ uses.
// Each update is computed from where the primary player stands; here the update only notes that position.
using UnityEngine;

public static class PlayerViewpoint
{
    public static bool Read(ref Vector3 _viewerPosition)
    {
        EntityPlayerLocal player = GameManager.Instance?.World?.GetPrimaryPlayer();
        if (player == null)
        {
            return false;
        }
        _viewerPosition = player.position;
        return true;
    }
}

public partial class PrefabLODManager
{
    public Vector3 viewerPosition;

    public virtual void FrameUpdate() => PlayerViewpoint.Read(ref viewerPosition);
}

public partial class WorldEnvironment
{
    public Vector3 viewerPosition;

    public virtual void Update() => PlayerViewpoint.Read(ref viewerPosition);
}

public partial class DynamicMeshManager
{
    public Vector3 viewerPosition;

    public virtual void Update() => PlayerViewpoint.Read(ref viewerPosition);
}

// Biome spawning picks its spots around the player; here it notes where it would spawn around.
public partial class SpawnManagerBiomes
{
    public Vector3 spawnCenter;

    public virtual void SpawnUpdate()
    {
        PlayerViewpoint.Read(ref spawnCenter);
    }
}
