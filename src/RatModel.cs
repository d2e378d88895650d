/*
 * Replaces the DireWolf skinned mesh of an entity model with a rat mesh and materials from an
 * asset bundle in the mod folder, and can swap those materials for semi-transparent copies. Load
 * tries the bundle once and caches the mesh and materials, which Apply and SetGhost then use;
 * SetGhost does nothing until a Load has opened the bundle. A Harmony postfix on Entity.SetScale
 * narrows the collision capsule of rat-class entities scaled below 1.
 */
using HarmonyLib;
using System.IO;
using UnityEngine;

namespace NecromancerTome
{
    public static class RatModel
    {
        /// <summary>
        /// Entity class name by which Is recognises the rat.
        /// </summary>
        public const string ClassName = "necroRatSpirit";

        const string BundleFile = "Resources/necrorat";
        /// <summary>
        /// SetGhost matches the eye material by its index in this array.
        /// </summary>
        static readonly string[] MatNames = { "necroRat_body", "necroRat_jaw", "necroRat_eye", "necroRat_incisor", "necroRat_claw" };
        /// <summary>
        /// Set on the first attempt, so a missing bundle is not tried again; later calls only
        /// report whether the mesh loaded.
        /// </summary>
        static bool _tried;
        static Mesh _mesh;
        static Material[] _mats;

        public static bool Is(Entity _e)
        {
            EntityClass rec;
            // False for null, an unknown class id, or any other class name.
            return _e != null && EntityClass.list.TryGetValue(_e.entityClass, out rec) && rec != null && rec.entityClassName == ClassName;
        }

        static bool Load()
        {
            if (_tried) return _mesh != null;
            _tried = true;
            // With no mod instance this fails for good, since _tried is already set.
            if (ModEntry.Instance == null) return false;
            string path = Path.Combine(ModEntry.Instance.Path, BundleFile);
            AssetBundle bundle = File.Exists(path) ? AssetBundle.LoadFromFile(path) : null;
            if (bundle == null) { Debug.LogWarning("[NecromancerTome] RatModel: бандл не загружен: " + path); return false; }
            _mesh = bundle.LoadAsset<Mesh>("necroRatMesh");
            _mats = new Material[MatNames.Length];
            // If Standard is not found, the bundle's own shaders are kept.
            Shader std = Shader.Find("Standard");
            for (int i = 0; i < MatNames.Length; i++)
            {
                _mats[i] = bundle.LoadAsset<Material>(MatNames[i]);
                // шейдер материала из бандла заменяется на Standard
                if (_mats[i] != null && std != null && _mats[i].shader != std) _mats[i].shader = std;
            }
            Debug.Log("[NecromancerTome] RatModel: сетка " + (_mesh != null ? _mesh.vertexCount + " вершин, костей " + _mesh.bindposes.Length : "НЕТ")
                + ", шейдер " + (std != null ? std.name : "нет Standard"));
            return _mesh != null;
        }

        // -------- призрак: прозрачные копии материалов, глаза остаются как есть --------
        public const float GhostAlpha = 0.35f;
        /// <summary>
        /// Built on the first ghost request and then shared by every rat.
        /// </summary>
        static Material[] _ghostMats;

        public static void SetGhost(EntityAlive _rat, bool _ghost)
        {
            if (_rat?.emodel == null || _mats == null) return;
            if (_ghost && _ghostMats == null)
            {
                _ghostMats = new Material[_mats.Length];
                for (int i = 0; i < _mats.Length; i++)
                {
                    Material src = _mats[i];
                    // Missing entries and the eye stay as the originals, so the eyes stay opaque.
                    if (src == null || MatNames[i] == "necroRat_eye") { _ghostMats[i] = src; continue; }
                    Material m = new Material(src);
                    m.name = src.name + "_ghost";
                    // Setting _Mode alone does not reconfigure the Standard shader from script, so
                    // the blend factors, depth writes, keywords and render queue below are set by
                    // hand for alpha blending.
                    m.SetFloat("_Mode", 2); // Transparent
                    m.SetOverrideTag("RenderType", "Transparent");
                    m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    m.SetInt("_ZWrite", 0);
                    m.DisableKeyword("_ALPHATEST_ON");
                    m.EnableKeyword("_ALPHABLEND_ON");
                    m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                    // Alpha becomes 0.35 only on materials that have a _Color property.
                    if (m.HasProperty("_Color")) { Color c = m.color; c.a = GhostAlpha; m.color = c; }
                    _ghostMats[i] = m;
                }
            }
            // Only renderers that already carry the rat mesh are switched, so a model Apply did
            // not convert is left alone.
            foreach (SkinnedMeshRenderer smr in _rat.emodel.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (smr.name == "DireWolf" && smr.sharedMesh == _mesh) smr.sharedMaterials = _ghost ? _ghostMats : _mats;
        }

        public static void Apply(EModelBase _model)
        {
            // Without a loaded mesh the model is left untouched.
            if (!Load()) return;
            bool done = false;
            // DireWolf получает сетку крысы, шерсть DireWolfHair скрывается
            foreach (SkinnedMeshRenderer smr in _model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.name == "DireWolf")
                {
                    // сетка ставится только при совпадении числа костей
                    if (smr.bones == null || smr.bones.Length != _mesh.bindposes.Length)
                    {
                        // The mesh would not fit the wolf skeleton, so nothing is replaced and any
                        // DireWolfHair hidden earlier in this loop is shown again.
                        Debug.LogWarning("[NecromancerTome] RatModel: у волка " + (smr.bones?.Length ?? 0) + " костей, у крысы " + _mesh.bindposes.Length + " - модель не поставлена");
                        // шерсть, уже скрытая раньше в иерархии, остаётся у волка
                        foreach (SkinnedMeshRenderer hair in _model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                            if (hair.name == "DireWolfHair") { hair.enabled = true; hair.forceRenderingOff = false; }
                        return;
                    }
                    // Bounds follow the rat mesh, so culling uses the rat's size.
                    smr.sharedMesh = _mesh;
                    smr.sharedMaterials = _mats;
                    smr.localBounds = _mesh.bounds;
                    done = true;
                }
                else if (smr.name == "DireWolfHair")
                {
                    // Hair is hidden both by disabling the renderer and by forcing rendering off.
                    smr.enabled = false;
                    smr.forceRenderingOff = true;
                }
            }
            // done stays false when no DireWolf renderer exists.
            Debug.Log("[NecromancerTome] RatModel: " + (done ? "модель крысы поставлена на " : "рендерер DireWolf не найден у ") + _model.entity?.entityId);
        }
    }

    // уменьшенной крысе радиус капсулы уменьшается по масштабу, центр - на половине высоты
    [HarmonyPatch(typeof(Entity), "SetScale")]
    public static class Patch_Entity_SetScale_RatModel
    {
        /// <summary>
        /// Acts only on shrinking (scale &lt; 1) of a rat with a character controller; height is
        /// kept. With height 1.0, radius 0.4 and scale 0.5: radius min(0.2, 0.5) = 0.2, centre y
        /// 0.5.
        /// </summary>
        public static void Postfix(Entity __instance, float scale)
        {
            CharacterControllerAbstract cca = __instance.m_characterController;
            if (cca == null || scale >= 1f || !RatModel.Is(__instance)) return;
            float h = cca.GetHeight();
            // Radius is capped at half the height so the capsule stays valid.
            float r = Mathf.Min(cca.GetRadius() * scale, h * 0.5f);
            Vector3 c = cca.GetCenter();
            c.y = h * 0.5f;
            cca.SetSize(c, h, r);
            Debug.Log("[NecromancerTome] RatModel: капсула крысы " + __instance.entityId + " - высота " + h.ToString("F2")
                + ", радиус " + r.ToString("F2") + ", центр " + c.y.ToString("F2"));
        }
    }
}
