// Stand-in for Unity's Resources (the real Unity cannot be had here); only what src/ uses.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        // Components of every GameObject not destroyed, active or not.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.all.ToArray())
            {
                foreach (Component c in go.components)
                {
                    if (c is T t && !c.wasDestroyed) found.Add(t);
                }
            }
            return found.ToArray();
        }
    }
}
