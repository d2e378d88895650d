/*
 * Two console commands for inspecting game assets. necromodel loads the model of a named block,
 * logs its transform tree with meshes, colliders and other components, then samples the end of
 * every animator clip on a temporary instance and logs each transform's pose. necroobj
 * instantiates a prefab at the origin, gathers the renderers of its first LOD level or all mesh
 * renderers, and writes their meshes as a Wavefront OBJ file into NecroMailbox/obj under the user
 * game data folder. Both destroy their temporary instance in a finally block.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Scripting;

namespace NecromancerTome
{
    [Preserve]
    public class ConsoleCmdNecroModel : global::ConsoleCmdAbstract
    {
        public override string[] getCommands()
        {
            return new string[] { "necromodel" };
        }

        public override string getDescription()
        {
            return "NecromancerTome: устройство модели блока в лог (necromodel <имя блока>)";
        }

        public override void Execute(List<string> _params, global::CommandSenderInfo _senderInfo)
        {
            var console = global::SingletonMonoBehaviour<global::SdtdConsole>.Instance;
            if (_params.Count < 1)
            {
                console.Output("necromodel <имя блока>");
                return;
            }
            global::Block block = global::Block.GetBlockByName(_params[0], false);
            // A missing block leaves model null, which takes the same exit as a block without a
            // Model property.
            string model = block?.Properties.GetString("Model");
            if (string.IsNullOrEmpty(model))
            {
                console.Output("Нет блока или у него нет Model: " + _params[0]);
                return;
            }
            // Paths without an @ or # prefix get @: added, so Foo/Bar.prefab is loaded as
            // @:Foo/Bar.prefab.
            if (!model.StartsWith("@") && !model.StartsWith("#"))
            {
                model = "@:" + model;
            }
            GameObject prefab = global::DataLoader.LoadAsset<GameObject>(model, false);
            if (prefab == null)
            {
                console.Output("Модель не загрузилась: " + model);
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine("[NecromancerTome] necromodel " + _params[0] + " = " + model + ", ModelOffset " + block.Properties.GetString("ModelOffset") + ", MultiBlockDim " + block.Properties.GetString("MultiBlockDim"));
            // The tree is dumped from the asset itself, before any animation is sampled.
            Dump(prefab.transform, 0, sb);

            // Clips are sampled on a copy so the loaded asset keeps its pose.
            GameObject instance = Object.Instantiate(prefab);
            try
            {
                foreach (Animator animator in instance.GetComponentsInChildren<Animator>(true))
                {
                    RuntimeAnimatorController controller = animator.runtimeAnimatorController;
                    sb.AppendLine("Animator на " + animator.name + ": " + (controller != null ? controller.name : "нет контроллера"));
                    foreach (AnimatorControllerParameter parameter in animator.parameters)
                    {
                        sb.AppendLine("  параметр " + parameter.name + " " + parameter.type.ToString());
                    }
                    if (controller == null)
                    {
                        continue;
                    }
                    foreach (AnimationClip clip in controller.animationClips)
                    {
                        sb.AppendLine("  клип " + clip.name + ", " + clip.length.ToString("F2") + " с");
                        // Poses the copy at the clip's last frame; clips are applied one after
                        // another, so transforms a clip does not animate keep the pose left by
                        // earlier clips.
                        clip.SampleAnimation(instance, clip.length);
                        foreach (Transform part in instance.GetComponentsInChildren<Transform>(true))
                        {
                            sb.AppendLine("    в конце: " + Path(part, instance.transform) + " pos " + part.localPosition.ToString("F3") + " rot " + part.localEulerAngles.ToString("F1"));
                        }
                    }
                }
            }
            finally
            {
                // Runs even when sampling throws, so the copy is not left in the scene.
                Object.Destroy(instance);
            }
            Debug.Log(sb.ToString());
            console.Output("necromodel: выписано в лог");
        }

        /// <summary>
        /// Writes one line per transform, depth-first with the parent before its children, indented
        /// two spaces per level, so a grandchild of the root starts with four spaces.
        /// </summary>
        private static void Dump(Transform _t, int _depth, StringBuilder _sb)
        {
            var line = new StringBuilder(new string(' ', _depth * 2));
            line.Append(_t.name)
                .Append(" pos ").Append(_t.localPosition.ToString("F3"))
                .Append(" rot ").Append(_t.localEulerAngles.ToString("F1"))
                .Append(" scale ").Append(_t.localScale.ToString("F2"))
                .Append(" tag ").Append(_t.tag)
                .Append(" layer ").Append(_t.gameObject.layer);

            MeshFilter filter = _t.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null)
            {
                line.Append(" mesh ").Append(filter.sharedMesh.name)
                    .Append(" bounds c").Append(filter.sharedMesh.bounds.center.ToString("F3"))
                    .Append(" size").Append(filter.sharedMesh.bounds.size.ToString("F3"));
            }

            // Each collider is named by type with a trigger mark; only box colliders add their
            // center and size.
            foreach (Collider collider in _t.GetComponents<Collider>())
            {
                line.Append(" | ").Append(collider.GetType().Name).Append(collider.isTrigger ? "(trigger)" : "");
                BoxCollider box = collider as BoxCollider;
                if (box != null)
                {
                    line.Append(" c").Append(box.center.ToString("F3"))
                        .Append(" s").Append(box.size.ToString("F3"));
                }
            }

            // Every other component is listed by type name; entries that compare equal to null are
            // written as null.
            foreach (Component component in _t.GetComponents<Component>())
            {
                if (component is Transform || component is MeshFilter || component is MeshRenderer || component is Collider)
                {
                    continue;
                }
                line.Append(" [").Append(component != null ? component.GetType().Name : "null").Append("]");
            }

            _sb.AppendLine(line.ToString());
            foreach (Transform child in _t)
            {
                Dump(child, _depth + 1, _sb);
            }
        }

        /// <summary>
        /// Builds a slash path by walking parents up to the root or the top of the hierarchy; a
        /// part Hand under Arm under the root Model gives Model/Arm/Hand, and the root alone gives
        /// Model.
        /// </summary>
        private static string Path(Transform _t, Transform _root)
        {
            string path = _t.name;
            while (_t.parent != null && _t != _root)
            {
                _t = _t.parent;
                path = _t.name + "/" + path;
            }
            return path;
        }
    }

    [Preserve]
    public class ConsoleCmdNecroObj : global::ConsoleCmdAbstract
    {
        public override string[] getCommands()
        {
            return new string[] { "necroobj" };
        }

        public override string getDescription()
        {
            return "NecromancerTome: модель префаба в OBJ (necroobj <префаб> <имя>)";
        }

        public override void Execute(List<string> _params, global::CommandSenderInfo _senderInfo)
        {
            var console = global::SingletonMonoBehaviour<global::SdtdConsole>.Instance;
            if (_params.Count < 2)
            {
                console.Output("necroobj <префаб, например @:Entities/Animals/Bear/animalBearZombiePrefab.prefab> <имя>");
                return;
            }
            // Unlike necromodel, the path is used exactly as typed, with no prefix added.
            GameObject prefab = global::DataLoader.LoadAsset<GameObject>(_params[0], false);
            if (prefab == null)
            {
                console.Output("Префаб не загрузился: " + _params[0]);
                return;
            }

            GameObject instance = Object.Instantiate(prefab);
            instance.transform.position = Vector3.zero;
            instance.transform.rotation = Quaternion.identity;
            try
            {
                // The first LOD level when there is one, otherwise every mesh renderer.
                var renderers = new List<Renderer>();
                // Only the first LODGroup found is used; if it has no levels or its level 0 lists
                // no renderers, the fallback below collects all skinned and plain mesh renderers.
                LODGroup lodGroup = instance.GetComponentInChildren<LODGroup>(true);
                if (lodGroup != null && lodGroup.GetLODs().Length != 0)
                {
                    renderers.AddRange(lodGroup.GetLODs()[0].renderers);
                }
                if (renderers.Count == 0)
                {
                    foreach (Renderer renderer in instance.GetComponentsInChildren<Renderer>(true))
                    {
                        if (renderer is SkinnedMeshRenderer || renderer is MeshRenderer)
                        {
                            renderers.Add(renderer);
                        }
                    }
                }

                var obj = new StringBuilder();
                CultureInfo invariant = CultureInfo.InvariantCulture;
                // OBJ indices start at 1; both bases grow by each mesh's vertex count so faces of
                // later objects point at their own vertices.
                int vertexBase = 1;
                int uvBase = 1;
                int triangles = 0;
                // Every vertex is expressed relative to the instance root.
                Matrix4x4 toRoot = instance.transform.worldToLocalMatrix;

                foreach (Renderer renderer in renderers)
                {
                    if (renderer == null)
                    {
                        continue;
                    }
                    Mesh mesh;
                    Matrix4x4 toObj;
                    SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                    if (skinned != null)
                    {
                        mesh = new Mesh();
                        // The baked mesh holds the current pose with scale already applied, so the
                        // matrix below uses position and rotation with unit scale to avoid scaling
                        // twice.
                        skinned.BakeMesh(mesh, true);
                        toObj = toRoot * Matrix4x4.TRS(skinned.transform.position, skinned.transform.rotation, Vector3.one);
                    }
                    else
                    {
                        MeshFilter filter = renderer.GetComponent<MeshFilter>();
                        // Meshes whose data is not readable on the CPU are skipped, since their
                        // vertices cannot be read.
                        if (filter == null || filter.sharedMesh == null || !filter.sharedMesh.isReadable)
                        {
                            continue;
                        }
                        mesh = filter.sharedMesh;
                        toObj = toRoot * renderer.transform.localToWorldMatrix;
                    }
                    if (!mesh.isReadable && !(renderer is SkinnedMeshRenderer))
                    {
                        continue;
                    }

                    Vector3[] vertices = mesh.vertices;
                    Vector2[] uvs = mesh.uv;
                    obj.Append("o ").Append(renderer.name).Append('\n');
                    foreach (Vector3 vertex in vertices)
                    {
                        // Numbers use the invariant culture with five decimals, so the separator
                        // is a dot whatever the system locale; X is negated, which mirrors the
                        // mesh.
                        Vector3 p = toObj.MultiplyPoint3x4(vertex);
                        obj.Append("v ").Append((-p.x).ToString("F5", invariant)).Append(' ')
                            .Append(p.y.ToString("F5", invariant)).Append(' ')
                            .Append(p.z.ToString("F5", invariant)).Append('\n');
                    }
                    // UVs are written only when there is exactly one per vertex; otherwise the
                    // faces carry positions only.
                    bool hasUv = uvs != null && uvs.Length == vertices.Length;
                    if (hasUv)
                    {
                        foreach (Vector2 uv in uvs)
                        {
                            obj.Append("vt ").Append(uv.x.ToString("F5", invariant)).Append(' ')
                                .Append(uv.y.ToString("F5", invariant)).Append('\n');
                        }
                    }
                    Material[] materials = renderer.sharedMaterials;
                    for (int sub = 0; sub < mesh.subMeshCount; sub++)
                    {
                        // Spaces in material names become underscores, since OBJ separates fields
                        // by spaces; a submesh without a material gets none.
                        obj.Append("usemtl ").Append(sub < materials.Length && materials[sub] != null ? materials[sub].name.Replace(' ', '_') : "none").Append('\n');
                        int[] indices = mesh.GetTriangles(sub);
                        // The k + 2 bound ignores a trailing incomplete triple.
                        for (int k = 0; k + 2 < indices.Length; k += 3)
                        {
                            // X is mirrored above, so the winding is flipped.
                            int a = indices[k] + vertexBase;
                            int b = indices[k + 2] + vertexBase;
                            int c = indices[k + 1] + vertexBase;
                            if (hasUv)
                            {
                                // uvBase advances only for meshes with UVs, so the offset can
                                // differ from zero: after a first mesh of 100 vertices without
                                // UVs, vertexBase is 101 and uvBase 1, so vertex 0 of the next
                                // mesh is written as 101/1.
                                int uv = uvBase - vertexBase;
                                obj.Append("f ").Append(a).Append('/').Append(a + uv).Append(' ')
                                    .Append(b).Append('/').Append(b + uv).Append(' ')
                                    .Append(c).Append('/').Append(c + uv).Append('\n');
                            }
                            else
                            {
                                obj.Append("f ").Append(a).Append(' ').Append(b).Append(' ').Append(c).Append('\n');
                            }
                            triangles++;
                        }
                    }
                    vertexBase += vertices.Length;
                    if (hasUv)
                    {
                        uvBase += vertices.Length;
                    }
                    // Only the baked mesh is owned here; shared meshes belong to the asset and are
                    // left alone.
                    if (skinned != null)
                    {
                        Object.Destroy(mesh);
                    }
                }

                string folder = Path.Combine(global::GameIO.GetUserGameDataDir(), "NecroMailbox", "obj");
                Directory.CreateDirectory(folder);
                // The second argument is the file name; an existing file of that name is
                // overwritten.
                string file = Path.Combine(folder, _params[1] + ".obj");
                File.WriteAllText(file, obj.ToString());
                string summary = "necroobj: " + _params[1] + " - рендереров " + renderers.Count.ToString()
                    + ", вершин " + (vertexBase - 1).ToString() + ", треуг. " + triangles.ToString() + " -> " + file;
                Debug.Log("[NecromancerTome] " + summary);
                console.Output(summary);
            }
            finally
            {
                Object.Destroy(instance);
            }
        }
    }
}
