// Stand-in for 7 Days to Die's ConnectionManager and net packages (the real game cannot be had here); only what src/ uses.
// This is a single player game that is its own server: packages to clients are recorded, packages to the server are processed at once.
using System.Collections.Generic;
using UnityEngine;

public class ConnectionManager : SingletonMonoBehaviour<ConnectionManager>
{
    public bool IsServer = true;
    public readonly List<NetPackage> sentPackages = new List<NetPackage>();

    public void SendPackage(NetPackage _package, bool _onlyClientsAttachedToAnEntity = false, int _attachedToEntityId = -1, int _allButAttachedToEntityId = -1,
        int _entitiesInRangeOfEntity = -1, Vector3? _entitiesInRangeOfWorldPos = null, int _range = 192, bool _onlyClientsNotAttachedToAnEntity = false)
    {
        sentPackages.Add(_package);
    }
}

public abstract class NetPackage
{
    public abstract void ProcessPackage(World _world, GameManager _callbacks);
}

public static class NetPackageManager
{
    public static T GetPackage<T>() where T : NetPackage, new() => new T();
}

public class NetPackageTeleportPlayer : NetPackage
{
    public Vector3 pos;
    public Vector3? viewDirection;
    public bool onlyIfNotFlying;

    public NetPackageTeleportPlayer Setup(Vector3 _pos, Vector3? _viewDirection = null, bool _onlyIfNotFlying = false)
    {
        pos = _pos;
        viewDirection = _viewDirection;
        onlyIfNotFlying = _onlyIfNotFlying;
        return this;
    }

    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        _world?.GetPrimaryPlayer()?.Teleport(pos);
    }
}

public class NetPackageParticleEffect : NetPackage
{
    public ParticleEffect pe;
    public int entityThatCausedIt;
    public bool forceCreation;
    public bool worldSpawn;

    public NetPackageParticleEffect Setup(ParticleEffect _pe, int _entityThatCausedIt, bool _forceCreation = false, bool _worldSpawn = false)
    {
        pe = _pe;
        entityThatCausedIt = _entityThatCausedIt;
        forceCreation = _forceCreation;
        worldSpawn = _worldSpawn;
        return this;
    }

    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        ParticleEffect.SpawnParticleEffect(pe, entityThatCausedIt, forceCreation, worldSpawn);
    }
}
