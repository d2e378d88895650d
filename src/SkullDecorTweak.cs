/*
 * Holds per-kind offset, rotation and scale for the two skull decoration prefabs and applies them
 * to every scene "skull" transform under a root named after that prefab. The first time a skull is
 * touched its local pose is stored by instance ID, and each later Apply starts from that stored
 * pose, so repeated calls do not compound. After each pose change the parent's BoxCollider is
 * refit to the skull mesh, and Box reports whether that collider fits the block cell.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace NecromancerTome
{
    // Подгонка черепа-декорации (локально, на время отладки).
    // Меняется только копия на месте;
    // базу запоминаем по инстанс-ID трансформа, при повторе отсчет от базы, а не от текущей позы.
    public static class SkullDecorTweak
    {
        public const string CenterPrefab = "necroSkullDecorCenterPrefab";
        public const string BackPrefab = "necroSkullDecorBackPrefab";

        public class State
        {
            public Vector3 Pos;
            public Vector3 Rot;
            public float Scale = 1f;
        }

        /// <summary>
        /// Shared with the console command; only these two keys exist, so indexing with any other
        /// kind throws.
        /// </summary>
        public static readonly Dictionary<string, State> States = new Dictionary<string, State>
        {
            { CenterPrefab, new State() },
            { BackPrefab, new State() }
        };

        /// <summary>
        /// Base local pose per skull transform instance ID, filled on first Apply and never
        /// cleared.
        /// </summary>
        private static readonly Dictionary<int, (Vector3 pos, Quaternion rot, Vector3 scale)> _base = new Dictionary<int, (Vector3, Quaternion, Vector3)>();

        private static string KindOf(Transform _root)
        {
            string n = _root.name;
            // Prefix match, so a root name with text appended after the prefab name still counts.
            if (n.StartsWith(CenterPrefab)) return CenterPrefab;
            if (n.StartsWith(BackPrefab)) return BackPrefab;
            return null;
        }

        // сдвиг/поворот/масштаб к черепу данного вида (ребенок корневого "skull")
        public static int Apply(string _kind)
        {
            State s = States[_kind];
            int n = 0;
            // FindObjectsOfTypeAll also returns asset transforms; the scene validity check below
            // skips those so prefab assets are not altered.
            foreach (Transform skull in Resources.FindObjectsOfTypeAll<Transform>())
            {
                if (skull == null || skull.name != "skull" || skull.parent == null || !skull.gameObject.scene.IsValid()) continue;
                if (KindOf(skull.parent) != _kind) continue;

                int id = skull.GetInstanceID();
                if (!_base.TryGetValue(id, out var b))
                {
                    b = (skull.localPosition, skull.localRotation, skull.localScale);
                    _base[id] = b;
                }
                // Offset is added in the parent's space; the Euler rotation is applied on top of
                // the base rotation, and scale multiplies the base scale uniformly.
                skull.localPosition = b.pos + s.Pos;
                skull.localRotation = Quaternion.Euler(s.Rot) * b.rot;
                skull.localScale = b.scale * s.Scale;
                FitCollider(skull);
                n++;
            }
            return n;
        }

        // центр и габарит коллайдера - ровно по габариту черепа с учетом поворота и масштаба
        private static void FitCollider(Transform _skull)
        {
            BoxCollider box = _skull.parent.GetComponent<BoxCollider>();
            MeshFilter mf = _skull.GetComponent<MeshFilter>();
            if (box == null || mf == null || mf.sharedMesh == null) return;

            Bounds m = mf.sharedMesh.bounds;
            // The eight corners of the mesh bounds are carried into parent space through the
            // skull's local transform, and their axis-aligned box becomes the collider, which
            // lives on the parent.
            Matrix4x4 lcl = Matrix4x4.TRS(_skull.localPosition, _skull.localRotation, _skull.localScale);
            // Starting from the transformed center with zero size keeps the parent origin out of
            // the box, which a default Bounds would include.
            Bounds b = new Bounds(lcl.MultiplyPoint3x4(m.center), Vector3.zero);
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sy = -1; sy <= 1; sy += 2)
                    for (int sz = -1; sz <= 1; sz += 2)
                        b.Encapsulate(lcl.MultiplyPoint3x4(m.center + Vector3.Scale(m.extents, new Vector3(sx, sy, sz))));
            box.center = b.center;
            box.size = b.size;
        }

        // фактический габарит (локальные м, как в игре) и попал ли в клетку
        public static string Box(string _kind)
        {
            foreach (Transform skull in Resources.FindObjectsOfTypeAll<Transform>())
            {
                if (skull == null || skull.name != "skull" || skull.parent == null || !skull.gameObject.scene.IsValid()) continue;
                if (KindOf(skull.parent) != _kind) continue;

                BoxCollider box = skull.parent.GetComponent<BoxCollider>();
                if (box == null) continue;

                Vector3 mn = box.center - box.size / 2f;
                Vector3 mx = box.center + box.size / 2f;
                // The cell spans -0.5 to 0.5 on x and z and 0 to 1 on y, with 0.0001 slack; a
                // center (0, 0.5, 0) and size (1, 1, 1) gives exactly those limits and fits. Only
                // the first skull found is reported.
                bool ok = mn.x >= -0.5f - 0.0001f && mx.x <= 0.5f + 0.0001f
                       && mn.y >= -0.0f - 0.0001f && mx.y <= 1f + 0.0001f
                       && mn.z >= -0.5f - 0.0001f && mx.z <= 0.5f + 0.0001f;
                return "габарит (м) от " + F(mn) + " до " + F(mx) + (ok ? " - в клетке" : " - ВЫЛЕЗАЕТ ИЗ КЛЕТКИ");
            }
            return "черепов этого вида не найдено";
        }

        /// <summary>
        /// Up to three decimals with a dot: 1.23456 gives "1.235", 0.05 gives "0.05".
        /// </summary>
        public static string F(float _v) { return _v.ToString("0.###", CultureInfo.InvariantCulture); }
        public static string F(Vector3 _v) { return F(_v.x) + " " + F(_v.y) + " " + F(_v.z); }
    }
}
