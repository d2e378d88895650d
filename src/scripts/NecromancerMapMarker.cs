/*
 * Puts a map marker on an entity by registering a nav object of the given class for the entity's
 * transform. It returns a Marker holding both. Hide later removes the nav object only if the
 * manager still lists it and it still tracks that same transform.
 */
using UnityEngine;

namespace NecromancerTome
{
    public static class NecroMapMarker
    {
        /// <summary>
        /// Nav class names that callers pass to Show as _navClass.
        /// </summary>
        public const string SnakeClass = "necroSnakeSpirit";
        public const string PossessedClass = "necroPossessed";

        /// <summary>A map marker and the transform it tracks.</summary>
        public class Marker
        {
            public NavObject Nav;
            public Transform Tracked;
        }

        public static Marker Show(EntityAlive _e, string _navClass)
        {
            // Returns null instead of a Marker when the entity, its transform or the manager is
            // missing, so callers must accept null.
            if (_e == null || _e.transform == null || NavObjectManager.Instance == null)
                return null;
            var nav = NavObjectManager.Instance.RegisterNavObject(_navClass, _e.transform, "");
            UnityEngine.Debug.Log($"[NecromancerTome] NecroMapMarker: метка на карте для {_e.EntityName} ({_e.entityId}) - {nav}");
            // The transform is stored so that Hide can tell whether the nav object still follows
            // this entity.
            return new Marker { Nav = nav, Tracked = _e.transform };
        }

        public static void Hide(ref Marker _m)
        {
            // Unregister only while the marker is still listed and still tracks this transform.
            var mgr = NavObjectManager.Instance;
            if (_m != null && _m.Nav != null && mgr != null && _m.Tracked != null && mgr.NavObjectList.Contains(_m.Nav)
                && _m.Nav.IsTrackedTransform(_m.Tracked))
                mgr.UnRegisterNavObject(_m.Nav);
            // Cleared in every case, so the caller's reference is dropped even when nothing was
            // unregistered.
            _m = null;
        }
    }
}
