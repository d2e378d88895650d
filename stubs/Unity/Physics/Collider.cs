// Stand-in for Unity's colliders, Rigidbody and HingeJoint (the real Unity cannot be had here); only what src/ uses.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        // World-space box a cast can hit; a plain Collider has none.
        public virtual bool TryGetWorldBounds(out Bounds bounds)
        {
            bounds = default(Bounds);
            return false;
        }

        public Bounds bounds => TryGetWorldBounds(out Bounds b) ? b : new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        public override bool TryGetWorldBounds(out Bounds bounds)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 e = size * 0.5f;
            bounds = new Bounds(m.MultiplyPoint3x4(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
                bounds.Encapsulate(m.MultiplyPoint3x4(corner));
            }
            return true;
        }
    }

    public class Rigidbody : Component {}

    public class HingeJoint : Component
    {
        public Rigidbody connectedBody;
    }
}
