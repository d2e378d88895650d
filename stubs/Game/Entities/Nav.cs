// Stand-in for 7 Days to Die's map markers (NavObject, NavObjectManager, Waypoint) (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;
using UnityEngine;

public partial class NavObject
{
    public string NavObjectClassName;
    public Transform TrackedTransform;
    public Vector3 TrackedPosition;
    public string name;
    public string spriteName;
    public bool IsActive = true;
    public bool usingLocalizationId;
    public Entity OwnerEntity;

    public bool IsTrackedTransform(Transform _transform) => TrackedTransform != null && TrackedTransform == _transform;
}

public partial class NavObjectManager
{
    private static NavObjectManager instance;

    public static NavObjectManager Instance => instance ?? (instance = new NavObjectManager());

    public List<NavObject> NavObjectList = new List<NavObject>();

    public NavObject RegisterNavObject(string _className, Transform _trackedTransform, string _overrideSprite = "")
    {
        NavObject nav = new NavObject { NavObjectClassName = _className, TrackedTransform = _trackedTransform, spriteName = _overrideSprite };
        NavObjectList.Add(nav);
        return nav;
    }

    public NavObject RegisterNavObject(string _className, Vector3 _trackedPosition, string _overrideSprite, bool _hiddenOnCompass, int _entityId, Entity _ownerEntity)
    {
        NavObject nav = new NavObject { NavObjectClassName = _className, TrackedPosition = _trackedPosition, spriteName = _overrideSprite, OwnerEntity = _ownerEntity };
        NavObjectList.Add(nav);
        return nav;
    }

    public void UnRegisterNavObject(NavObject _navObject)
    {
        NavObjectList.Remove(_navObject);
    }
}

public partial class Waypoint
{
    public Vector3i pos;
    public string icon;
    public object ownerId;
    public WaypointName name = new WaypointName();
    public bool bUsingLocalizationId;
    public NavObject navObject;

    // A waypoint's name and who wrote it.
    public partial class WaypointName
    {
        public string Text;
        public object Author;

        public void Update(string _text, object _author)
        {
            Text = _text;
            Author = _author;
        }
    }
}

public partial class WaypointCollection
{
    public WaypointList Collection = new WaypointList();

    public partial class WaypointList
    {
        public List<Waypoint> list = new List<Waypoint>();

        public void Add(Waypoint _waypoint) => list.Add(_waypoint);

        public bool Remove(Waypoint _waypoint) => list.Remove(_waypoint);
    }
}
