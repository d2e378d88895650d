/*
 * Lights a bone steed's eyes by setting emission on every renderer named "frontFork_LOD…",
 * including inactive ones, through a property block so the shared materials stay untouched. The
 * headlight's UpdateOn postfix mirrors the light state onto the eyes. The PostInit postfix sets
 * the initial state from the vehicle's headlight part.
 */
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    public static class BoneSteedEye
    {
        /// <summary>
        /// One block is reused for each renderer. GetPropertyBlock refills it with that renderer's
        /// own values first, so nothing leaks between renderers.
        /// </summary>
        private static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        public static void Apply(EntityVehicle e, bool on)
        {
            if (e == null) return;
            // Свечение глаз - на всех LOD-мешах «frontFork_LOD*».
            foreach (var r in e.transform.GetComponentsInChildren<Renderer>(true))
                if (r.name.StartsWith("frontFork_LOD"))
                {
                    r.GetPropertyBlock(block);
                    block.SetColor("_EmissionColor", on ? Color.white : Color.black);
                    block.SetFloat("_EmissionMultiply", on ? 1f : 0f);
                    r.SetPropertyBlock(block);
                }
        }
    }

    [HarmonyPatch(typeof(VPHeadlight), "UpdateOn")]
    public static class Patch_VPHeadlight_UpdateOn_BoneSteedEye
    {
        public static void Postfix(VPHeadlight __instance)
        {
            if (BoneSteedEngine.Is(__instance))
                BoneSteedEye.Apply(__instance.vehicle.entity, __instance.IsOn());
        }
    }

    [HarmonyPatch(typeof(EntityVehicle), "PostInit")]
    public static class Patch_EntityVehicle_PostInit_BoneSteedEye
    {
        public static void Postfix(EntityVehicle __instance)
        {
            if (BoneSteed.Is(__instance))
            {
                VPHeadlight h = null;
                // With several headlights, the last one found decides. With none, the eyes stay
                // dark.
                foreach (var item in __instance.GetVehicle().vehicleParts)
                    if (item is VPHeadlight hl) h = hl;
                BoneSteedEye.Apply(__instance, h != null && h.IsOn());
            }
        }
    }
}
