// Stand-in for 7 Days to Die's entity AI (EAIManager, tasks, path finding) (the real game cannot be had here); only what src/ uses.
using System;
using System.Collections.Generic;
using GamePath;
using UnityEngine;

public abstract partial class EAIBase
{
    public EntityAlive theEntity;
    // Tasks sharing a bit do not run together; the earlier (higher priority) one wins.
    public int MutexBits;
    public float executeDelay;

    public virtual void Init(EntityAlive _theEntity)
    {
        theEntity = _theEntity;
    }

    public abstract bool CanExecute();

    public virtual bool Continue() => CanExecute();

    public virtual void Start() { }

    public virtual void Update() { }

    public virtual void Reset() { }

    // The task's data line (data="class=EntityZombie,0"), its parameters by name.
    public virtual void SetData(Dictionary<string, string> _data) { }

    // The entity types a data list names, each followed by _numbers values.
    protected static List<(Type type, float[] values)> TypesFromData(Dictionary<string, string> _data, int _numbers)
    {
        List<(Type, float[])> found = new List<(Type, float[])>();
        if (!_data.TryGetValue("class", out string list)) return found;
        string[] parts = list.Split(',');
        for (int i = 0; i + _numbers < parts.Length; i += _numbers + 1)
        {
            float[] values = new float[_numbers];
            for (int n = 0; n < _numbers; n++) values[n] = float.Parse(parts[i + 1 + n], System.Globalization.CultureInfo.InvariantCulture);
            found.Add((typeof(EAIBase).Assembly.GetType(parts[i].Trim()), values));
        }
        return found;
    }

    // Entities of the world near the task's entity, nearest first.
    protected List<EntityAlive> EntitiesAround(float _range)
    {
        List<EntityAlive> found = new List<EntityAlive>();
        if (theEntity?.world == null) return found;
        foreach (EntityAlive e in theEntity.world.EntityAlives)
        {
            if (e == null || e == theEntity || e.IsDead()) continue;
            if (theEntity.GetDistanceSq(e) <= _range * _range) found.Add(e);
        }
        found.Sort((a, b) => theEntity.GetDistanceSq(a).CompareTo(theEntity.GetDistanceSq(b)));
        return found;
    }
}

public partial class EAITaskEntry
{
    public int priority;
    public EAIBase action;
    public bool isExecuting;

    public EAITaskEntry(int _priority, EAIBase _action)
    {
        priority = _priority;
        action = _action;
    }
}

public partial class EAITaskList
{
    public List<EAITaskEntry> Tasks = new List<EAITaskEntry>();

    public void AddTask(int _priority, EAIBase _task)
    {
        int i = 0;
        while (i < Tasks.Count && Tasks[i].priority <= _priority) i++;
        Tasks.Insert(i, new EAITaskEntry(_priority, _task));
    }

    public T GetTask<T>() where T : class
    {
        foreach (EAITaskEntry t in Tasks)
        {
            if (t.action is T found) return found;
        }
        return null;
    }

    public List<T> GetTasks<T>() where T : class
    {
        List<T> list = new List<T>();
        foreach (EAITaskEntry t in Tasks)
        {
            if (t.action is T found) list.Add(found);
        }
        return list;
    }

    // One AI tick: running tasks go on while they may, free ones start when they can.
    public void OnUpdateTasks()
    {
        int used = 0;
        foreach (EAITaskEntry t in Tasks.ToArray())
        {
            if (t.isExecuting)
            {
                if ((used & t.action.MutexBits) != 0 || !t.action.Continue())
                {
                    t.isExecuting = false;
                    t.action.Reset();
                    continue;
                }
                used |= t.action.MutexBits;
                t.action.Update();
            }
            else if ((used & t.action.MutexBits) == 0 && t.action.CanExecute())
            {
                t.isExecuting = true;
                used |= t.action.MutexBits;
                t.action.Start();
                t.action.Update();
            }
        }
    }
}

public partial class EAIManager
{
    public EntityAlive entity;
    public EAITaskList tasks = new EAITaskList();
    public EAITaskList targetTasks = new EAITaskList();

    public EAIManager(EntityAlive _entity)
    {
        entity = _entity;
    }

    // The class's AI lines ("AITask-1" = "ApproachAndAttackTarget", "AITarget-1" = "SetNearestEntityAsTarget"...).
    public void CopyPropertiesFromEntityClass(EntityClass _class)
    {
        for (int i = 1; i <= 20; i++)
        {
            AddFromClass(tasks, _class, "AITask-" + i, i);
            AddFromClass(targetTasks, _class, "AITarget-" + i, i);
        }
    }

    private void AddFromClass(EAITaskList _list, EntityClass _class, string _key, int _priority)
    {
        string line = _class.GetString(_key);
        if (string.IsNullOrEmpty(line)) return;
        string name = line.Split(' ', '|')[0];
        Type t = typeof(EAIBase).Assembly.GetType("EAI" + name);
        if (t == null || !typeof(EAIBase).IsAssignableFrom(t) || t.IsAbstract) return;
        EAIBase task = (EAIBase)Activator.CreateInstance(t);
        task.Init(entity);
        if (_class.Properties.Data.TryGetValue(_key, out string data))
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            foreach (string p in data.Split(';'))
            {
                string[] kv = p.Split('=');
                if (kv.Length == 2) parameters[kv[0].Trim()] = kv[1].Trim();
            }
            task.SetData(parameters);
        }
        _list.AddTask(_priority, task);
    }

    public List<T> GetTasks<T>() where T : class => tasks.GetTasks<T>();

    public List<T> GetTargetTasks<T>() where T : class => targetTasks.GetTasks<T>();

    public void Update()
    {
        // a dead target is dropped
        if (entity.GetAttackTarget() != null && entity.GetAttackTarget().IsDead()) entity.SetAttackTarget(null, 0);
        targetTasks.OnUpdateTasks();
        tasks.OnUpdateTasks();
    }
}

// Target tasks: a target is valid when alive, not the entity itself and within sight.
public abstract partial class EAITarget : EAIBase
{
    public float seeDistance = 30f;

    public virtual bool check(EntityAlive _e)
    {
        if (_e == null || _e == theEntity || _e.IsDead()) return false;
        return theEntity.GetDistanceSq(_e) <= seeDistance * seeDistance;
    }
}

public partial class EAISetNearestEntityAsTarget : EAITarget
{
    public class TargetClass
    {
        public Type type;
        public float hearDistMax;
        public float seeDistMax;
    }

    // The classes it goes after: its data line's.
    public List<TargetClass> targetClasses = new List<TargetClass>();
    public int playerTargetClassIndex;
    public EntityAlive targetEntity;

    // class=Type,hearDistMax,seeDistMax,...
    public override void SetData(Dictionary<string, string> _data)
    {
        targetClasses.Clear();
        foreach ((Type type, float[] v) in TypesFromData(_data, 2)) targetClasses.Add(new TargetClass { type = type, hearDistMax = v[0], seeDistMax = v[1] });
    }

    public override bool CanExecute()
    {
        targetEntity = null;
        // it looks for a target while it has none alive
        if (theEntity.GetAttackTarget() != null && !theEntity.GetAttackTarget().IsDead()) return false;
        foreach (EntityAlive e in EntitiesAround(50f))
        {
            foreach (TargetClass tc in targetClasses)
            {
                float range = Math.Max(tc.hearDistMax, tc.seeDistMax);
                if (tc.type != null && tc.type.IsInstanceOfType(e) && theEntity.GetDistanceSq(e) <= range * range && check(e))
                {
                    targetEntity = e;
                    return true;
                }
            }
        }
        return false;
    }

    public override void Start()
    {
        theEntity.SetAttackTarget(targetEntity, 200);
    }

    public override bool Continue() => false;
}

// A creature hurt by another turns on it.
public partial class EAISetAsTargetIfHurt : EAITarget
{
    public override bool CanExecute()
    {
        EntityAlive hurtBy = theEntity.GetRevengeTarget();
        return hurtBy != theEntity.GetAttackTarget() && check(hurtBy);
    }

    public override void Start()
    {
        theEntity.SetAttackTarget(theEntity.GetRevengeTarget(), 200);
    }

    public override bool Continue() => false;
}

public partial class EAIApproachAndAttackTarget : EAIBase
{
    public class TargetClass
    {
        public Type type;
        public float chaseTimeMax;
    }

    // The classes it goes after: its data line's.
    public List<TargetClass> targetClasses = new List<TargetClass>();
    public EntityAlive entityTarget;
    // How near it swings at its target.
    public float attackReach = 1.5f;

    // class=Type,chaseTimeMax,...
    public override void SetData(Dictionary<string, string> _data)
    {
        targetClasses.Clear();
        foreach ((Type type, float[] v) in TypesFromData(_data, 1)) targetClasses.Add(new TargetClass { type = type, chaseTimeMax = v[0] });
    }

    // It walks the entity: a task that also moves it with a higher priority keeps it from running.
    public override void Init(EntityAlive _theEntity)
    {
        base.Init(_theEntity);
        MutexBits = 1;
    }

    public override bool CanExecute()
    {
        EntityAlive target = theEntity.GetAttackTarget();
        if (target == null || target.IsDead()) return false;
        foreach (TargetClass tc in targetClasses)
        {
            if (tc.type != null && tc.type.IsInstanceOfType(target))
            {
                entityTarget = target;
                return true;
            }
        }
        return false;
    }

    public override void Update()
    {
        if (entityTarget == null) return;
        theEntity.FindPath(entityTarget.position, 1f, true, this);
        // within reach it turns to the target and swings
        Vector3 to = entityTarget.position - theEntity.position;
        if (to.sqrMagnitude > attackReach * attackReach) return;
        theEntity.SetRotation(new Vector3(0f, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 0f));
        if (theEntity.Attack(false)) theEntity.Attack(true);
    }

    public override void Reset()
    {
        entityTarget = null;
        theEntity.moveHelper.Stop();
    }
}

// Animals flee from players and enemies that come too close.
public partial class EAIRunawayFromEntity : EAIBase
{
    public EntityAlive enemy;
    public float safeDistance = 20f;

    public virtual void FindEnemy()
    {
        enemy = null;
        float range = Math.Min(theEntity.GetSeeDistance(), safeDistance);
        foreach (EntityAlive e in EntitiesAround(range))
        {
            if ((e is EntityPlayer || e is EntityEnemy) && theEntity.CanSee(e))
            {
                enemy = e;
                return;
            }
        }
    }

    public override bool CanExecute()
    {
        FindEnemy();
        return enemy != null;
    }

    public override void Update()
    {
        if (enemy == null) return;
        Vector3 away = new Vector3(theEntity.position.x - enemy.position.x, 0f, theEntity.position.z - enemy.position.z);
        theEntity.FindPath(RandomPositionGenerator.CalcPositionInDirection(theEntity, theEntity.position, away, safeDistance, 90), 1f, false, this);
    }
}


public partial class PathEntity
{
    public List<Vector3> points = new List<Vector3>();
    public int currentIndex;

    /// <summary>
    /// This path holds only its two ends, so the entity walks a straight line between them; the
    /// game's path finder lays a path of many points through the block grid.
    /// </summary>
    public PathEntity(Vector3 _from, Vector3 _to)
    {
        points.Add(_from);
        points.Add(_to);
        currentIndex = 1;
    }

    public int NodeCountRemaining() => points.Count - currentIndex;

    public Vector3 Target => points[points.Count - 1];
}

public partial class PathNavigate
{
    public EntityAlive entity;
    public PathEntity path;
    public float speed;

    public PathNavigate(EntityAlive _entity)
    {
        entity = _entity;
    }

    public PathEntity getPath() => path;

    public void SetPath(PathEntity _path, float _speed)
    {
        path = _path;
        speed = _speed;
    }

    public void clearPath() => path = null;

    // The level way to the path's next point from _pos; a point within reach is passed, and past the last one the
    // path is over.
    public Vector3 NextStep(Vector3 _pos)
    {
        while (path != null)
        {
            Vector3 to = path.points[path.currentIndex] - _pos;
            to.y = 0f;
            if (to.sqrMagnitude > 0.25f) return to.normalized;
            if (++path.currentIndex >= path.points.Count) path = null;
        }
        return Vector3.zero;
    }
}

public partial class EntityMoveHelper
{
    public EntityAlive entity;
    public bool IsActive;
    public bool IsUnreachable;

    public EntityMoveHelper(EntityAlive _entity)
    {
        entity = _entity;
    }

    public void Stop()
    {
        IsActive = false;
        entity.navigator.clearPath();
    }

    // A path with no nodes left to walk cannot reach its end.
    public void CalcIfUnreachablePos()
    {
        PathEntity p = entity.navigator.getPath();
        IsUnreachable = p != null && p.NodeCountRemaining() <= 0;
    }
}

namespace GamePath
{
    public partial class PathFinderThread
    {
        public static PathFinderThread Instance = new PathFinderThread();

        public HashSet<int> calculating = new HashSet<int>();

        public void RemovePathsFor(int _entityId)
        {
            calculating.Remove(_entityId);
        }

        public bool IsCalculatingPath(int _entityId) => calculating.Contains(_entityId);
    }
}

public partial class AstarManager
{
    public static AstarManager Instance = new AstarManager();

    // Areas the path grid is asked to cover (position, ticks).
    public List<KeyValuePair<Vector3, int>> locations = new List<KeyValuePair<Vector3, int>>();

    public void AddLocation(Vector3 _pos, int _size)
    {
        locations.Add(new KeyValuePair<Vector3, int>(_pos, _size));
    }
}
