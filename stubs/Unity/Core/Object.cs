// Stand-in for Unity's Object (the real Unity cannot be had here); only what src/ uses.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int nextInstanceId;

        private string m_Name = "";
        private int m_InstanceId = ++nextInstanceId;

        // Set by Destroy: a destroyed Object compares equal to null, as in Unity.
        public bool wasDestroyed;

        public virtual string name
        {
            get { return m_Name; }
            set { m_Name = value ?? ""; }
        }

        public int GetInstanceID() => m_InstanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && wasDestroyed;
        public override int GetHashCode() => m_InstanceId;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.wasDestroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsNull(exists);

        /// <summary>
        /// Destroys at once here, unlike Unity, which delays the destruction until after the
        /// current Update loop.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            // A Transform takes its whole GameObject down with it here, whereas Unity refuses to
            // destroy a Transform and logs an error.
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Transform tr) tr.gameObject.DestroyHierarchy();
            else if (obj is Component c) c.DestroyComponent();
            else obj.wasDestroyed = true;
        }

        // Scenes are not loaded or unloaded here: nothing to keep.
        public static void DontDestroyOnLoad(Object target) {}

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (IsNull(original)) return null;
            if (original is GameObject go)
            {
                GameObject copy = go.CloneHierarchy(parent);
                return copy as T;
            }
            if (original is Component comp)
            {
                GameObject src = comp.gameObject;
                GameObject copy = src.CloneHierarchy(parent);
                return copy.components[src.components.IndexOf(comp)] as T;
            }
            T clone = (T)original.MemberwiseClone();
            clone.m_InstanceId = ++nextInstanceId;
            clone.name = original.name + "(Clone)";
            clone.OnCloned();
            return clone;
        }

        // A copy made by Instantiate takes its own copies of its collections here.
        public virtual void OnCloned() {}

        public Object CloneShallow()
        {
            Object clone = (Object)MemberwiseClone();
            clone.m_InstanceId = ++nextInstanceId;
            return clone;
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.all.ToArray())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (Component c in go.components)
                {
                    if (c is T t && !c.wasDestroyed) found.Add(t);
                }
            }
            return found.ToArray();
        }
    }
}
