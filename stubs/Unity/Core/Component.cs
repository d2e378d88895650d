// Stand-in for Unity's Component and Behaviour (the real Unity cannot be had here); only what src/ uses.
namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject m_GameObject;

        // A component made with `new` (not AddComponent) gets its own GameObject when first asked for one.
        public GameObject gameObject
        {
            get
            {
                if (ReferenceEquals(m_GameObject, null))
                {
                    if (this is Transform t) new GameObject(GetType().Name, t);
                    else new GameObject(GetType().Name).AttachComponent(this);
                }
                return m_GameObject;
            }
        }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public string tag
        {
            get { return gameObject.tag; }
            set { gameObject.tag = value; }
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        public void DestroyComponent()
        {
            if (!ReferenceEquals(m_GameObject, null)) m_GameObject.components.Remove(this);
            MarkDestroyed();
        }

        public virtual void MarkDestroyed()
        {
            wasDestroyed = true;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this runs no OnEnable or OnDisable in this stub, unlike Unity, which calls them
        /// on a change.
        /// </summary>
        public bool enabled { get; set; } = true;
    }
}
