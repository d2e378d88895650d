// Stand-in for 7 Days to Die's voxel raycast and its hit info (the real game cannot be had here); only what src/ uses.
using UnityEngine;

public partial class WorldRayHitInfo
{
    public bool bHitValid;
    public string tag;
    public Transform transform;
    public HitInfoDetails hit;

    public void Clear()
    {
        bHitValid = false;
        tag = null;
        transform = null;
        hit = default(HitInfoDetails);
    }

    // Takes what a cast hit: a body (its transform), else the solid block just behind the hit point.
    public void Set(RaycastHit _hit, World _world)
    {
        Vector3 point = _hit.point + Origin.position;
        Entity entity = _hit.transform.GetComponent<Entity>();
        bHitValid = true;
        tag = entity != null ? "E_BP_Body" : "B_Mesh";
        transform = entity != null ? _hit.transform : null;
        Vector3i blockPos = World.worldToBlockPos(entity != null ? point : point - _hit.normal * 0.01f);
        hit = new HitInfoDetails { pos = point, blockPos = blockPos, blockValue = _world?.GetBlock(blockPos) ?? BlockValue.Air, distanceSq = _hit.distance * _hit.distance };
    }
}

public struct HitInfoDetails
{
    public Vector3 pos;
    public Vector3i blockPos;
    public BlockValue blockValue;
    public float distanceSq;
}

public static class Voxel
{
    public const float Step = 0.02f;

    public static WorldRayHitInfo voxelRayHitInfo = new WorldRayHitInfo();

    // Walks the ray and stops at the first block that is not air; only blocks are hit here (no entity colliders).
    public static bool Raycast(World _world, Ray _ray, float _distance, int _layerMask, int _hitMask, float _sphereRadius)
    {
        voxelRayHitInfo.Clear();
        Vector3 dir = _ray.direction.normalized;
        for (float t = 0f; t <= _distance; t += Step)
        {
            Vector3 p = _ray.origin + dir * t;
            Vector3i bp = World.worldToBlockPos(p);
            BlockValue bv = _world.GetBlock(bp);
            if (!bv.isair)
            {
                voxelRayHitInfo.bHitValid = true;
                voxelRayHitInfo.tag = "B_Mesh";
                voxelRayHitInfo.hit = new HitInfoDetails { pos = p, blockPos = bp, blockValue = bv, distanceSq = t * t };
                return true;
            }
        }
        return false;
    }
}
