/*
 * Harmony patches on VPEngine tie a bone steed's engine to the blood its fuel cells report.
 * Starting is refused while fuel is zero. Each Update stops a running engine once blood runs out,
 * and restarts it when blood returns with a driver aboard and the engine not broken. The engine
 * sound methods are skipped. Every patch checks BoneSteedEngine.Is first, so other vehicles keep
 * stock behaviour.
 */
using HarmonyLib;

namespace NecromancerTome
{
    // Мотор костяного скакуна работает, только пока в ячейках есть кровь; звуки мотора заглушены.
    public static class BoneSteedEngine
    {
        public static bool Is(VehiclePart part) => part?.vehicle != null && BoneSteed.Is(part.vehicle.entity);

        public static bool HasBlood(Vehicle v) => BoneSteedFuel.FuelOf(v) > 0f;
    }

    [HarmonyPatch(typeof(VPEngine), "startEngine")]
    public static class Patch_VPEngine_startEngine_BoneSteed
    {
        /// <summary>
        /// Returning false skips the original startEngine. Other vehicles always get true.
        /// </summary>
        public static bool Prefix(VPEngine __instance) => !BoneSteedEngine.Is(__instance) || BoneSteedEngine.HasBlood(__instance.vehicle);
    }

    [HarmonyPatch(typeof(VPEngine), "Update")]
    public static class Patch_VPEngine_Update_BoneSteed
    {
        public static void Postfix(VPEngine __instance, float _dt)
        {
            if (!BoneSteedEngine.Is(__instance)) return;
            var v = __instance.vehicle;
            bool has = BoneSteedEngine.HasBlood(v);
            if (__instance.isRunning && !has) { __instance.stopEngine(true); return; }
            if (!__instance.isRunning && has && v.entity.HasDriver && !__instance.IsBroken()) __instance.startEngine();
        }
    }

    [HarmonyPatch(typeof(VPEngine), "playSound")]
    public static class Patch_VPEngine_playSound_BoneSteed
    {
        public static bool Prefix(VPEngine __instance) => !BoneSteedEngine.Is(__instance);
    }

    [HarmonyPatch(typeof(VPEngine), "updateEngineSounds")]
    public static class Patch_VPEngine_updateEngineSounds_BoneSteed
    {
        public static bool Prefix(VPEngine __instance) => !BoneSteedEngine.Is(__instance);
    }
}
