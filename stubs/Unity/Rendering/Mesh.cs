// Stand-in for Unity's Mesh and MeshFilter (the real Unity cannot be had here); only what src/ uses.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private List<int[]> m_SubMeshes = new List<int[]> { new int[0] };

        public Vector2[] uv = new Vector2[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public Bounds bounds;
        public bool isReadable = true;

        public override void OnCloned() => CopyFrom(this);

        // Setting the vertices recalculates the bounds, as in Unity.
        public Vector3[] vertices
        {
            get { return (Vector3[])m_Vertices.Clone(); }
            set
            {
                m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
                RecalculateBounds();
            }
        }

        public int vertexCount => m_Vertices.Length;

        public int subMeshCount => m_SubMeshes.Count;

        public int[] triangles
        {
            get { return GetTriangles(0); }
            set
            {
                // Indices are not checked against the vertex count here, unlike Unity, which
                // refuses triangles that point past the last vertex.
                m_SubMeshes = new List<int[]> { value != null ? (int[])value.Clone() : new int[0] };
            }
        }

        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = new Bounds();
                return;
            }
            Bounds b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void CopyFrom(Mesh source)
        {
            m_Vertices = (Vector3[])source.m_Vertices.Clone();
            List<int[]> subs = new List<int[]>();
            foreach (int[] s in source.m_SubMeshes) subs.Add((int[])s.Clone());
            m_SubMeshes = subs;
            uv = (Vector2[])source.uv.Clone();
            bindposes = (Matrix4x4[])source.bindposes.Clone();
            bounds = source.bounds;
            isReadable = source.isReadable;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }
}
