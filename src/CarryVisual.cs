/*
 * Shows a carried creature as a static copy hanging under its carrier. Begin disables the
 * creature's enabled colliders, bends its wing, neck and head bones downward, and bakes each
 * visible renderer into a part under one holder object. It then measures the copy's height and
 * hides the live creature's renderers. Place moves holder and creature under the carrier's leg
 * bones, held above ground by a raycast. End puts the creature where the holder was and reverses
 * the hiding and collider changes. All state is static, so only one carry is tracked at a time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Несомое существо прячется, его коллайдеры выключаются, а под носителем
    /// показывается запечённый слепок его модели без костей.
    /// </summary>
    public static class CarryVisual
    {
        /// <summary>
        /// Root of the copy; every part is its child, so destroying it removes the whole copy.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// Holds only meshes baked here; shared MeshFilter meshes are not listed, so Clear never
        /// destroys them.
        /// </summary>
        private static readonly List<Mesh> _meshes = new List<Mesh>();
        /// <summary>
        /// Only renderers that were visible before Begin, so End re-shows exactly those.
        /// </summary>
        private static readonly List<Renderer> _hidden = new List<Renderer>();
        /// <summary>
        /// Only colliders that were enabled before Begin, so End re-enables exactly those.
        /// </summary>
        private static readonly List<Collider> _off = new List<Collider>();
        /// <summary>
        /// Highest and lowest vertex heights relative to the holder's origin; defaults are 0.3 and
        /// 0 when nothing was baked.
        /// </summary>
        private static float _top;
        private static float _bottom;

        public static void Begin(EntityAlive _c)
        {
            // Discards any earlier copy and its baked meshes first.
            Clear();
            Transform model = _c.emodel != null ? _c.emodel.GetModelTransform() : null;
            if (model == null)
            {
                Debug.LogWarning($"[NecromancerTome] CarryVisual: у {_c.EntityName} нет модели - несём как есть");
                return;
            }

            // коллайдеры несомого выключаем на время переноски
            foreach (Transform root in new[] { _c.transform, _c.PhysicsTransform, _c.physicsRBT })
            {
                // A collider under more than one root is seen again, but it is already disabled by
                // then, so it is listed once.
                if (root == null)
                {
                    continue;
                }
                foreach (Collider col in root.GetComponentsInChildren<Collider>(true))
                {
                    if (col != null && col.enabled)
                    {
                        col.enabled = false;
                        _off.Add(col);
                    }
                }
            }
            // Bones are posed before baking, so the copy keeps the drooped pose.
            Limp(_c, model);

            _holder = new GameObject("necroCarry_" + _c.entityId);
            // Only yaw is kept, so the copy stays upright whatever the creature's tilt.
            _holder.transform.SetPositionAndRotation(_c.transform.position, Quaternion.Euler(0f, _c.transform.eulerAngles.y, 0f));

            bool found = false;
            _top = float.MinValue;
            _bottom = float.MaxValue;
            // Only active objects, and disabled or force-hidden renderers are skipped as well.
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || !r.enabled || r.forceRenderingOff)
                {
                    continue;
                }
                Mesh mesh;
                if (r is SkinnedMeshRenderer smr)
                {
                    if (smr.sharedMesh == null)
                    {
                        continue;
                    }
                    mesh = new Mesh();
                    // The baked mesh is a snapshot of the current pose and is owned by this class
                    // until Clear.
                    smr.BakeMesh(mesh, true);
                    _meshes.Add(mesh);
                }
                else if (r is MeshRenderer mr && mr.TryGetComponent(out MeshFilter mf) && mf.sharedMesh != null)
                {
                    mesh = mf.sharedMesh;
                }
                else
                {
                    continue;
                }

                GameObject part = new GameObject(r.name);
                // World pose is set first and kept by SetParent with worldPositionStays true.
                part.transform.SetPositionAndRotation(r.transform.position, r.transform.rotation);
                part.transform.SetParent(_holder.transform, true);
                // With BakeMesh's scale argument set to true the scale is already in the vertices,
                // so only plain meshes get lossyScale.
                if (!(r is SkinnedMeshRenderer))
                {
                    part.transform.localScale = r.transform.lossyScale;
                }
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer copy = part.AddComponent<MeshRenderer>();
                // Materials are shared, not copied, so the copy renders like the original.
                copy.sharedMaterials = r.sharedMaterials;
                copy.shadowCastingMode = r.shadowCastingMode;

                // верх и низ слепка относительно его основания
                foreach (Vector3 v in mesh.vertices)
                {
                    // Every vertex is taken to world space and measured from the holder's base,
                    // e.g. holder at y 10 and a vertex at world y 11.2 give 1.2.
                    float y = part.transform.TransformPoint(v).y - _holder.transform.position.y;
                    _top = Mathf.Max(_top, y);
                    _bottom = Mathf.Min(_bottom, y);
                }
                found = true;
            }

            if (!found)
            {
                _top = 0.3f;
                _bottom = 0f;
            }

            // живую модель прячем, пока несём слепок
            foreach (Renderer r in _c.GetComponentsInChildren<Renderer>(true))
            {
                if (r != null && !r.forceRenderingOff)
                {
                    r.forceRenderingOff = true;
                    _hidden.Add(r);
                }
            }
            Debug.Log($"[NecromancerTome] CarryVisual: слепок {_c.EntityName} - частей {_holder.transform.childCount}, высота {(_top - _bottom):F2} м, выключено коллайдеров {_off.Count}");
        }

        /// <summary>
        /// Слепок висит под лапами носителя, но не опускается ниже земли.
        /// </summary>
        public static void Place(EntityAlive _v, EntityAlive _c, float _gap)
        {
            // The average horizontal position of the carrier's leg bones, at the height of the
            // lowest one.
            Vector3 claws = Claws(_v);
            Quaternion rot = Quaternion.Euler(0f, _v.transform.eulerAngles.y, 0f);

            // низ слепка поднимаем на землю, если она выше
            float lowY = claws.y - _top - _gap;
            // The ray starts 0.1 above the claws and reaches the copy's full height plus gap; if
            // ground is hit above the copy's bottom, the copy is lifted to rest on it, e.g.
            // _bottom 0 and hit y 4.0 raise lowY from 3.7 to 4.0.
            if (Physics.Raycast(claws + Vector3.up * 0.1f, Vector3.down, out RaycastHit hit,
                _top - _bottom + _gap + 0.1f, SnakeControl.WallMask, QueryTriggerInteraction.Ignore))
            {
                if (hit.point.y > lowY + _bottom)
                {
                    lowY = hit.point.y - _bottom;
                }
            }

            Vector3 place = new Vector3(claws.x, lowY, claws.z);
            if (_holder != null)
            {
                _holder.transform.SetPositionAndRotation(place, rot);
            }
            // The entity position is given with Origin.position added, unlike the holder's
            // transform.
            _c.SetPosition(place + global::Origin.position, true);
        }

        // Кости лап носителя ищутся один раз на носителя.
        private static int _clawsOf = -1;
        private static readonly List<Transform> _claws = new List<Transform>();

        private static Vector3 Claws(EntityAlive _v)
        {
            if (_clawsOf != _v.entityId)
            {
                _clawsOf = _v.entityId;
                _claws.Clear();
                Transform model = _v.emodel != null ? _v.emodel.GetModelTransform() : null;
                if (model != null)
                {
                    // приоритет: "toe", затем "foot", иначе "leg" без "up" и "thigh"
                    List<string> all = new List<string>();
                    // Patterns are tried in order and the loop stops at the first that matches any
                    // bone, e.g. "L_Foot", "R_Foot" and "LegUpper" yield the two feet; leg matches
                    // drop names containing up or thigh.
                    foreach (string pat in new[] { "toe", "foot", "leg" })
                    {
                        foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
                        {
                            string nm = t.name.ToLowerInvariant();
                            if ((pat == "toe" || pat == "foot" ? nm.Contains(pat) : nm.Contains(pat) && !nm.Contains("up") && !nm.Contains("thigh")))
                            {
                                _claws.Add(t);
                            }
                        }
                        if (_claws.Count > 0)
                        {
                            break;
                        }
                    }
                    // The full bone list is collected only for the log line.
                    foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
                    {
                        all.Add(t.name);
                    }
                    Debug.Log($"[NecromancerTome] CarryVisual: лапы {_v.EntityName}: " + (_claws.Count > 0 ? string.Join(", ", _claws.ConvertAll(t => t.name)) : "не найдены") + $"; все кости: {string.Join(", ", all)}");
                }
            }
            if (_claws.Count == 0)
            {
                return _v.transform.position;   // лапы не нашлись - берём позицию носителя
            }
            // x and z are averaged but y is the minimum, e.g. feet at y 1.0 and 1.4 give c.y 1.0.
            Vector3 avg = Vector3.zero;
            float min = float.MaxValue;
            foreach (Transform t in _claws)
            {
                avg += t.position;
                min = Mathf.Min(min, t.position.y);
            }
            Vector3 c = avg / _claws.Count;
            c.y = min;
            return c;
        }

        public static void End(EntityAlive _c)
        {
            // A dead creature is not moved; a live one gets both the entity position and the
            // transform set from the holder.
            if (_c != null && _holder != null && !_c.IsDead())
            {
                Vector3 place = _holder.transform.position;
                _c.SetPosition(place + global::Origin.position, true);
                _c.transform.position = place;
            }
            foreach (Renderer r in _hidden)
            {
                if (r != null)
                {
                    r.forceRenderingOff = false;
                }
            }
            foreach (Collider c in _off)
            {
                if (c != null)
                {
                    c.enabled = true;
                }
            }
            // Lists are cleared only after restoring; Clear then destroys the holder and baked
            // meshes.
            _hidden.Clear();
            _off.Clear();
            Clear();
        }

        public static void Clear()
        {
            if (_holder != null)
            {
                UnityEngine.Object.Destroy(_holder);
            }
            _holder = null;
            foreach (Mesh m in _meshes)
            {
                if (m != null)
                {
                    UnityEngine.Object.Destroy(m);
                }
            }
            _meshes.Clear();
        }

        /// <summary>
        /// Кости скина с "wing" в имени опускаются вниз и наружу, кости с "neck" и "head" -
        /// вниз и вперёд; остальные кости не трогаются.
        /// </summary>
        private static void Limp(EntityAlive _c, Transform _model)
        {
            // Only bones referenced by a skinned renderer are bent, and the same set decides which
            // child gives a bone's direction.
            HashSet<Transform> bound = new HashSet<Transform>();
            foreach (SkinnedMeshRenderer smr in _model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.bones != null)
                {
                    foreach (Transform b in smr.bones)
                    {
                        if (b != null)
                        {
                            bound.Add(b);
                        }
                    }
                }
            }

            int wings = 0;
            int necks = 0;
            List<Transform> order = new List<Transform>(bound);
            // Sorted by depth so parents rotate before children; a child's direction is then read
            // after its parent has moved it.
            order.Sort((a, b) => Depth(a).CompareTo(Depth(b)));
            // The bone list is logged once for the whole session, not once per creature.
            if (!_loggedBones)
            {
                List<string> names = new List<string>();
                foreach (Transform b in order)
                {
                    names.Add(b.name);
                }
                _loggedBones = true;
                Debug.Log($"[NecromancerTome] CarryVisual: кости {_c.EntityName}: " + string.Join(", ", names));
            }

            Vector3 forward = _c.transform.forward;
            Vector3 wingOut = _c.transform.right;
            Vector3 root = _c.transform.position;
            foreach (Transform b in order)
            {
                string nm = b.name.ToLowerInvariant();
                Vector3 outDir;
                int kind;
                if (nm.Contains("wing"))
                {
                    // сторону наружу берём по положению кости относительно тела
                    float sign = Mathf.Sign(Vector3.Dot(b.position - root, wingOut));
                    // With WingOut 0.35 the target is down plus 0.35 of right, normalized to about
                    // 0.33 right and 0.94 down.
                    outDir = (Vector3.down + wingOut * sign * WingOut).normalized;
                    wings++;
                }
                else if (nm.Contains("neck") || nm.Contains("head"))
                {
                    outDir = (Vector3.down + forward * NeckForward).normalized;
                    necks++;
                }
                else
                {
                    continue;
                }

                // направление кости - к первому дочернему узлу скина
                Transform child = null;
                // Bones with no skinned child, such as chain tips, are skipped below.
                for (int i = 0; i < b.childCount; i++)
                {
                    if (bound.Contains(b.GetChild(i)))
                    {
                        child = b.GetChild(i);
                        break;
                    }
                }
                if (child == null)
                {
                    continue;
                }
                Vector3 boneDir = child.position - b.position;
                // A zero-length direction gives no usable rotation, so such bones are left alone.
                if (boneDir.sqrMagnitude < 1e-6f)
                {
                    continue;
                }
                // поворот по кратчайшей дуге
                b.rotation = Quaternion.FromToRotation(boneDir, outDir) * b.rotation;
            }
            Debug.Log($"[NecromancerTome] CarryVisual: обвисли костей крыльев {wings}, шеи/головы {necks}");
        }

        /// <summary>
        /// Sideways lean of wings and forward lean of neck and head, relative to straight down.
        /// </summary>
        private const float WingOut = 0.35f;
        private const float NeckForward = 0.35f;
        private static bool _loggedBones;

        /// <summary>
        /// Counts ancestors, so a root transform has depth 0.
        /// </summary>
        private static int Depth(Transform _t)
        {
            int d = 0;
            for (Transform t = _t.parent; t != null; t = t.parent)
            {
                d++;
            }
            return d;
        }
    }
}
