// Stand-in for Unity's renderers (the real Unity cannot be had here); only what src/ uses.
// Nothing is drawn.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public Material[] m_Materials = new Material[0];
        private bool m_Instanced;
        public MaterialPropertyBlock m_PropertyBlock = new MaterialPropertyBlock();

        public bool enabled = true;
        public bool forceRenderingOff;
        public bool receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;

        public override void OnCloned()
        {
            m_Materials = (Material[])m_Materials.Clone();
            m_Instanced = false;
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            block.CopyFrom(m_PropertyBlock);
            m_PropertyBlock = block;
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        // This renderer's own copies of its materials, made on first use, as in Unity.
        public Material[] materials
        {
            get
            {
                if (!m_Instanced)
                {
                    m_Instanced = true;
                    for (int i = 0; i < m_Materials.Length; i++)
                    {
                        Material src = m_Materials[i];
                        if (src != null) m_Materials[i] = new Material(src) { name = src.name + " (Instance)" };
                    }
                }
                return sharedMaterials;
            }
            set
            {
                sharedMaterials = value;
                m_Instanced = true;
            }
        }

        // Drawn, if anything were drawn here.
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(m_PropertyBlock);

        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_PropertyBlock.CopyFrom(properties);

        public Bounds m_LocalBounds;
        public bool m_HasLocalBounds;

        // Set bounds, or else those of the mesh drawn.
        public Bounds localBounds
        {
            get { return m_HasLocalBounds ? m_LocalBounds : MeshBounds(); }
            set
            {
                m_LocalBounds = value;
                m_HasLocalBounds = true;
            }
        }

        public virtual Bounds MeshBounds() => new Bounds();

        // The local bounds carried to world space (the box around the moved corners).
        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Bounds world = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                Vector3 e = local.extents;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
                    world.Encapsulate(m.MultiplyPoint3x4(corner));
                }
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        // The mesh of its filter, or of the text it draws.
        public override Bounds MeshBounds()
        {
            TextMesh text = GetComponent<TextMesh>();
            if (text != null) return text.TextBounds();
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds();
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];

        public override Bounds MeshBounds() => sharedMesh != null ? sharedMesh.bounds : new Bounds();

        // The mesh as it stands: there is no skinning here, so the shared mesh's data is copied.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (sharedMesh == null) return;
            mesh.CopyFrom(sharedMesh);
        }
    }

    /// <summary>
    /// This renderer's bounds are always the empty box at its own origin here, since no particles
    /// exist, unlike Unity, where they cover the emitted particles.
    /// </summary>
    public class ParticleSystemRenderer : Renderer {}

    public class LineRenderer : Renderer
    {
        public Vector3[] m_Positions = new Vector3[0];

        public bool useWorldSpace = true;
        public bool loop;
        public float widthMultiplier = 1f;
        public Color startColor = Color.white;
        public Color endColor = Color.white;

        public override void OnCloned()
        {
            base.OnCloned();
            m_Positions = (Vector3[])m_Positions.Clone();
        }

        public int positionCount
        {
            get { return m_Positions.Length; }
            set { System.Array.Resize(ref m_Positions, value); }
        }

        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;

        public Vector3 GetPosition(int index) => m_Positions[index];
    }
}
