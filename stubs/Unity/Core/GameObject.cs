// Stand-in for Unity's GameObject and the Scene it is in (the real Unity cannot be had here); only what src/ uses.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        // Every GameObject not yet destroyed (active or not), for FindObjectsOfType and Resources.
        public static readonly List<GameObject> all = new List<GameObject>();

        public readonly List<Component> components = new List<Component>();
        private bool m_Active = true;

        public int layer;
        public string tag = "Untagged";

        public GameObject(string name) : this(name, null) {}

        // A Transform made with `new` gets its GameObject through here.
        public GameObject(string name, Transform transform)
        {
            this.name = name;
            all.Add(this);
            AttachComponent(transform ?? new Transform());
        }

        public Transform transform => (Transform)components[0];

        // The scene it is in: none (not valid) for a loaded asset, one the game's DataLoader holds, and what hangs under it.
        public SceneManagement.Scene scene => new SceneManagement.Scene(!global::DataLoader.assets.ContainsValue(transform.root.gameObject));

        public bool activeSelf => m_Active;

        public bool activeInHierarchy
        {
            get
            {
                if (!m_Active) return false;
                Transform parent = transform.parent;
                return ReferenceEquals(parent, null) || parent.gameObject.activeInHierarchy;
            }
        }

        /// <summary>
        /// Only stores the flag. Unity's SetActive also sends OnEnable or OnDisable to the object's
        /// behaviours, and Awake on a first activation, but no behaviour hears of the change here.
        /// </summary>
        public void SetActive(bool value) { m_Active = value; }

        public void AttachComponent(Component c)
        {
            c.m_GameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb) UnityHost.Register(mb);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component c = (Component)Activator.CreateInstance(componentType, true);
            AttachComponent(c);
            // a TextMesh comes with the MeshRenderer it requires, as in Unity
            if (c is TextMesh && GetComponent<MeshRenderer>() == null) AddComponent(typeof(MeshRenderer));
            if (c is MonoBehaviour mb && activeInHierarchy) UnityHost.Wake(mb);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t && !c.wasDestroyed) return t;
            }
            return default(T);
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in components)
            {
                if (c is T t && !c.wasDestroyed) found.Add(t);
            }
            return found.ToArray();
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components)
            {
                if (c is T t && !c.wasDestroyed) found.Add(t);
            }
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; !ReferenceEquals(t, null); t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        public void DestroyHierarchy()
        {
            if (wasDestroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyHierarchy();
            transform.SetParent(null, false);
            foreach (Component c in components.ToArray()) c.MarkDestroyed();
            wasDestroyed = true;
            all.Remove(this);
        }

        // A plain copy of this object and its children for Instantiate: each component is copied field by field.
        public GameObject CloneHierarchy(Transform parent)
        {
            GameObject copy = CopyTree(this, name + "(Clone)");
            if (!ReferenceEquals(parent, null)) copy.transform.SetParent(parent, false);
            foreach (MonoBehaviour mb in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb.gameObject.activeInHierarchy) UnityHost.Wake(mb);
            }
            return copy;
        }

        private static GameObject CopyTree(GameObject src, string name)
        {
            GameObject copy = new GameObject(name) { layer = src.layer, tag = src.tag, m_Active = src.m_Active };
            Transform st = src.transform, ct = copy.transform;
            ct.localPosition = st.localPosition;
            ct.localRotation = st.localRotation;
            ct.localScale = st.localScale;
            // Unity's Instantiate repoints references that lead inside the copied hierarchy at
            // their copies. This loop does no such remapping, so what each copied field refers to
            // is left to CloneShallow and OnCloned.
            for (int i = 1; i < src.components.Count; i++)
            {
                Component c = (Component)src.components[i].CloneShallow();
                if (c is MonoBehaviour mb) mb.ResetMessages();
                c.OnCloned();
                copy.AttachComponent(c);
            }
            foreach (Transform child in st.children)
            {
                GameObject cc = CopyTree(child.gameObject, child.name);
                cc.transform.SetParent(ct, false);
            }
            return copy;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly bool m_Valid;

        internal Scene(bool valid) { m_Valid = valid; }

        public bool IsValid() => m_Valid;
    }
}
