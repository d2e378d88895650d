/*
 * Makes vehicles of class necroBoneSteed match the stock motorcycle prefab and gives them their
 * own fuel item. After each vehicle's PostInit a Harmony postfix checks the class and calls
 * FixModel. On its first successful run FixModel loads and caches the motorcycle prefab, along
 * with the shader of the first material there that has the _RMOM property. It then copies tag and
 * layer onto every steed transform whose path under the root matches a motorcycle transform, and
 * puts that shader on the steed's matching materials. A second postfix replaces the fuel item name
 * returned for this vehicle.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Кость: транспорт на основе ванильного мотоцикла со своим топливом.
    /// </summary>
    public static class BoneSteed
    {
        /// <summary>
        /// Class name compared by Is; every patch in this file and in the refuel patches keys off
        /// it.
        /// </summary>
        public const string EntityClassName = "necroBoneSteed";
        public const string FuelItem = "resourceBloodSphere";
        public const string ItemName = "necroBoneSteedPlaceable";

        // Теги, слои и шейдер модели сверяем с ванильным мотоциклом по пути в дереве.
        private const string VanillaPrefab = "@:Entities/Vehicles/VMotorcycle/VMotorcycleP.prefab";
        /// <summary>
        /// Cached across calls and still null if loading failed, so the next FixModel tries the
        /// load again.
        /// </summary>
        private static Transform vanilla;
        /// <summary>
        /// Null when no prefab material has _RMOM; then the shader pass is skipped while tags and
        /// layers are still fixed.
        /// </summary>
        private static Shader vanillaShader;

        /// <summary>
        /// True only for a non-null entity whose class id is registered and whose class name equals
        /// EntityClassName; an unknown id gives false instead of throwing.
        /// </summary>
        public static bool Is(Entity e)
        {
            return e != null && EntityClass.list.TryGetValue(e.entityClass, out EntityClass cls)
                && cls != null && cls.entityClassName == EntityClassName;
        }

        public static void FixModel(EntityVehicle ev)
        {
            if (vanilla == null)
            {
                vanilla = DataLoader.LoadAsset<Transform>(VanillaPrefab, false);
                if (vanilla == null)
                {
                    Debug.LogWarning($"[NecromancerTome] BoneSteed: ванильный мотоцикл не найден - теги и шейдер не поправлены");
                    return;
                }
                // Inactive children are included; the loop stops at the first qualifying material,
                // so renderer order decides which shader is taken.
                foreach (Renderer r in vanilla.GetComponentsInChildren<Renderer>(true))
                {
                    if (r.sharedMaterial != null && r.sharedMaterial.HasProperty("_RMOM"))
                    {
                        vanillaShader = r.sharedMaterial.shader;
                        break;
                    }
                }
            }

            // Rebuilt on every call. Keys come from PathOf, so a later transform with the same
            // path overwrites an earlier one, and the prefab root sits under the empty key,
            // matching the steed's own root.
            Dictionary<string, Transform> vbones = new Dictionary<string, Transform>();
            foreach (Transform t in vanilla.GetComponentsInChildren<Transform>(true))
            {
                vbones[PathOf(t, vanilla)] = t;
            }

            int tagged = 0;
            int shaded = 0;
            foreach (Transform bone in ev.transform.GetComponentsInChildren<Transform>(true))
            {
                // Steed transforms with no motorcycle counterpart at the same path are left alone.
                if (!vbones.TryGetValue(PathOf(bone, ev.transform), out Transform v))
                {
                    continue;
                }
                // Tag and layer are copied together when either differs, so the counter counts
                // objects, not fields.
                if (bone.tag != v.tag || bone.gameObject.layer != v.gameObject.layer)
                {
                    bone.tag = v.tag;
                    bone.gameObject.layer = v.gameObject.layer;
                    tagged++;
                }
            }
            if (vanillaShader != null)
            {
                foreach (Renderer rd in ev.transform.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material m in rd.sharedMaterials)
                    {
                        // After the swap a material's shader equals vanillaShader, so later calls
                        // skip it; since sharedMaterials are edited, the change reaches every
                        // renderer using that material.
                        if (m != null && m.HasProperty("_RMOM") && m.shader != vanillaShader)
                        {
                            m.shader = vanillaShader;
                            m.enableInstancing = true;
                            shaded++;
                        }
                    }
                }
            }
            Debug.Log($"[NecromancerTome] BoneSteed: теги поправлены у {tagged} объектов, шейдер '{(vanillaShader != null ? vanillaShader.name : "-")}' поставлен {shaded} материалам");
        }

        /// <summary>
        /// Joins names from just below root down to t with slashes, e.g. "Wheel" under "Body" under
        /// root gives "Body/Wheel"; root itself gives an empty string.
        /// </summary>
        private static string PathOf(Transform t, Transform root)
        {
            if (t == root)
            {
                return "";
            }
            string p = t.name;
            for (Transform u = t.parent; u != null && u != root; u = u.parent)
            {
                p = u.name + "/" + p;
            }
            return p;
        }
    }

    [HarmonyPatch(typeof(EntityVehicle), "PostInit")]
    public static class Patch_EntityVehicle_PostInit_BoneSteed
    {
        /// <summary>
        /// Runs after vanilla PostInit has finished; other vehicles pass through untouched.
        /// </summary>
        public static void Postfix(EntityVehicle __instance)
        {
            if (BoneSteed.Is(__instance))
            {
                BoneSteed.FixModel(__instance);
            }
        }
    }

    // Для кости топливом считается другой предмет.
    [HarmonyPatch(typeof(Vehicle), "GetFuelItem")]
    public static class Patch_Vehicle_GetFuelItem_BoneSteed
    {
        /// <summary>
        /// Overrides whatever the vanilla method returned, but only when the vehicle's entity is
        /// the steed.
        /// </summary>
        public static void Postfix(Vehicle __instance, ref string __result)
        {
            if (BoneSteed.Is(__instance.entity))
            {
                __result = BoneSteed.FuelItem;
            }
        }
    }
}
