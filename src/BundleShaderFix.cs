/*
 * Moves materials whose shader is named Standard, but is not the object Shader.Find returns, onto
 * that found shader while keeping their render queue. Postfixes call Fix on the model of
 * necroRemains entities after createModel, and on cloned models of the items necroSkull and
 * necroWpnBladeNecroKnife. A shared set of material instance ids keeps each material from being
 * handled twice until Forget empties it.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using XMLData.Item;

namespace NecromancerTome
{
    /// <summary>
    /// Материалы из бандлов с шейдером "Standard", который не совпадает со встроенным,
    /// переводятся на встроенный Standard с прежней очередью рендера.
    /// </summary>
    public static class BundleShaderFix
    {
        /// <summary>
        /// Looked up on the first Fix; if Find returns null, Fix does nothing and tries again on
        /// the next call.
        /// </summary>
        private static Shader _std;
        /// <summary>
        /// Add returning false means the material was seen before and is skipped.
        /// </summary>
        private static readonly HashSet<int> _done = new HashSet<int>();

        public static void Forget()
        {
            _done.Clear();
        }

        public static void Fix(Transform _root)
        {
            if (_root == null)
            {
                return;
            }
            if (_std == null)
            {
                _std = Shader.Find("Standard");
                if (_std == null)
                {
                    return;
                }
            }
            foreach (Renderer rd in _root.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in rd.sharedMaterials)
                {
                    // Materials already on the found shader are skipped before their id is
                    // recorded.
                    if (m == null || m.shader == null || m.shader == _std)
                    {
                        continue;
                    }
                    if (m.shader.name != "Standard" || !_done.Add(m.GetInstanceID()))
                    {
                        continue;
                    }
                    // The queue is saved before the shader assignment and written back after it,
                    // so the material keeps its old render order.
                    int rq = m.renderQueue;
                    m.shader = _std;
                    m.renderQueue = rq;
                    Debug.Log($"[NecromancerTome] BundleShaderFix: материал '{m.name}' - встроенный Standard (очередь {rq})");
                }
            }
        }
    }

    [HarmonyPatch(typeof(EModelBase), "createModel")]
    public static class Patch_EModelBase_createModel_BundleShaderFix
    {
        /// <summary>
        /// int.MinValue marks the id as not yet looked up; it is resolved on the first createModel
        /// call and reused after.
        /// </summary>
        private static int _cls = int.MinValue;

        public static void Postfix(EModelBase __instance)
        {
            if (_cls == int.MinValue)
            {
                _cls = EntityClass.FromString("necroRemains");
            }
            Entity e = __instance.entity;
            if (e != null && e.entityClass == _cls)
            {
                BundleShaderFix.Fix(__instance.GetModelTransform());
            }
        }
    }

    [HarmonyPatch(typeof(ItemClass), "CloneModel")]
    public static class Patch_ItemClass_CloneModel_BundleShaderFix
    {
        public static void Postfix(ItemClass __instance, AssetManagement.InstanceHandle<GameObject> __result)
        {
            // A null instance yields a null name, which fails both comparisons and returns early.
            string itemName = ((ItemData)__instance)?.Name;
            if (itemName != "necroSkull" && itemName != "necroWpnBladeNecroKnife")
            {
                return;
            }
            GameObject go = __result.Instance;
            if (go != null)
            {
                BundleShaderFix.Fix(go.transform);
            }
        }
    }
}
