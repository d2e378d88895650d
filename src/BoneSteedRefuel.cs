/*
 * Stops the bone steed from taking fuel out of the inventory and swaps the refuel label in the
 * vehicle window for a localized not-allowed text; both patches leave other vehicles unchanged.
 */
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    [HarmonyPatch(typeof(XUiC_VehicleFrameWindow), "GetBindingValueInternal")]
    public static class Patch_XUiC_VehicleFrameWindow_Binding_BoneSteed
    {
        // У кости в окне транспорта вместо заправки - текст о том, что заправка недоступна
        public static void Postfix(XUiC_VehicleFrameWindow __instance, ref string value, string bindingName)
        {
            // Only the refueltext binding is replaced; the window's other bindings keep their
            // vanilla values.
            if (bindingName == "refueltext" && __instance.Vehicle != null && BoneSteed.Is(__instance.Vehicle))
            {
                value = Localization.Get("xuiRefuelNotAllowed", false, null);
            }
        }
    }

    [HarmonyPatch(typeof(EntityVehicle), "AddFuelFromInventory")]
    public static class Patch_EntityVehicle_AddFuelFromInventory_BoneSteed
    {
        /// <summary>
        /// Returning false skips the vanilla method, so callers receive the false set in __result;
        /// returning true lets vanilla run for other vehicles.
        /// </summary>
        public static bool Prefix(EntityVehicle __instance, ref bool __result)
        {
            if (!BoneSteed.Is(__instance))
            {
                return true;
            }
            // кость не заправляется топливом из рюкзака
            __result = false;
            return false;
        }
    }
}
