// Stand-in for 7 Days to Die's EntityClass, EntityFactory and EntityGroups (the real game cannot be had here); only what src/ uses.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EntityClass
{
    // Loaded classes by FromString(name); a missing key reads as null.
    public static ClassList list = new ClassList();

    public string entityClassName;
    public DynamicProperties Properties;

    public EntityClass() { }

    public EntityClass(string _name, DynamicProperties _properties = null)
    {
        entityClassName = _name;
        Properties = _properties;
    }

    // A stable id for a class name (FNV-1a over the characters), the same in every run.
    public static int FromString(string _name)
    {
        if (_name == null) return 0;
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in _name)
            {
                h ^= c;
                h *= 16777619;
            }
            return (int)h;
        }
    }

    public static int GetId(string _name)
    {
        int id = FromString(_name);
        return _name != null && list.ContainsKey(id) ? id : -1;
    }

    public static string GetEntityClassName(int _entityClass) => list[_entityClass]?.entityClassName;


    public static void Add(EntityClass _class) => list[FromString(_class.entityClassName)] = _class;

    // Property of the class as text, or null.
    public string GetString(string _name)
    {
        if (Properties == null) return null;
        string s = Properties.GetString(_name);
        return string.IsNullOrEmpty(s) ? null : s;
    }

    public class ClassList : Dictionary<int, EntityClass>
    {
        public new EntityClass this[int _key]
        {
            get => TryGetValue(_key, out EntityClass c) ? c : null;
            set => base[_key] = value;
        }
    }
}

public static partial class EntityFactory
{
    public static int nextEntityId = 171;

    // Makes the entity of the class: the type its "Class" property names (EntityZombie, EntityVulture,
    // EntityAnimal...).
    public static Entity CreateEntity(int _et, Vector3 _transformPos, Vector3 _rotation)
    {
        EntityClass ec = EntityClass.list[_et];
        if (ec == null) return null;
        Type type = typeof(Entity).Assembly.GetType(ec.GetString("Class"));
        Entity e = (Entity)new GameObject(ec.entityClassName).AddComponent(type);
        e.entityId = nextEntityId++;
        e.entityClass = _et;
        if (e is EntityAlive alive) alive.InitFromClass(ec);
        e.SetPosition(_transformPos);
        e.SetRotation(_rotation);
        return e;
    }
}

public partial struct SEntityClassAndProb
{
    public int entityClassId;
    public float prob;
}

public static partial class EntityGroups
{
    public static Dictionary<string, List<SEntityClassAndProb>> list = new Dictionary<string, List<SEntityClassAndProb>>();
    private static readonly GameRandom random = new GameRandom(1);

    // A class of the group, by the entries' chances; the last pick is avoided when the group has others.
    public static int GetRandomFromGroup(string _sEntityGroupName, ref int lastClassId, GameRandom _random = null)
    {
        if (_sEntityGroupName == null || !list.TryGetValue(_sEntityGroupName, out List<SEntityClassAndProb> group) || group.Count == 0) return -1;
        GameRandom r = _random ?? random;
        int pick = Pick(group, r);
        if (pick == lastClassId && group.Count > 1) pick = Pick(group, r);
        lastClassId = pick;
        return pick;
    }

    private static int Pick(List<SEntityClassAndProb> _group, GameRandom _random)
    {
        float total = 0f;
        foreach (SEntityClassAndProb e in _group) total += e.prob;
        float roll = _random.RandomFloat * total;
        foreach (SEntityClassAndProb e in _group)
        {
            roll -= e.prob;
            if (roll < 0f) return e.entityClassId;
        }
        return _group[_group.Count - 1].entityClassId;
    }
}
