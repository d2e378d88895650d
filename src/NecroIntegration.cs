/*
 * Mod entry point that installs Harmony patches and starts the mod's subsystems. On an unsupported
 * game version it applies only five listed safety patches, each on its own, and returns. Otherwise
 * it applies every patch in the assembly, calls each subsystem's Init in a fixed order and logs
 * how many patches ended up attached to two game methods.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    public class ModEntry : global::IModApi
    {
        /// <summary>
        /// Set at the start of InitMod, before any patching.
        /// </summary>
        public static global::Mod Instance;

        public void InitMod(global::Mod _modInstance)
        {
            Instance = _modInstance;
            var harmony = new Harmony("necromancertome.harmony");
            if (!GameVersionGuard.IsSupported)
            {
                // On an unsupported game version only the safety patches are applied.
                var safetyPatches = new Type[]
                {
                    typeof(Patch_XUiC_MainMenu_OnOpen_VersionGuard),
                    typeof(Patch_PlayerDataFile_Read_SpatialVault),
                    typeof(Patch_PlayerDataFile_ToPlayer_SpatialVault),
                    typeof(Patch_PlayerDataFile_FromPlayer_SpatialVault),
                    typeof(Patch_PlayerDataFile_Write_SpatialVault)
                };
                // Each class is patched separately inside its own try, so one failing patch is
                // logged and the rest are still applied.
                foreach (Type patchType in safetyPatches)
                {
                    try
                    {
                        harmony.CreateClassProcessor(patchType).Patch();
                        Debug.Log("[NecromancerTome] ModEntry: unsupported game version - safety patch " + patchType.Name + " applied");
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError("[NecromancerTome] ModEntry: safety patch " + patchType.Name + " failed: " + ex);
                    }
                }
                // Returning here skips PatchAll and every Init call below.
                return;
            }

            // PatchAll applies every HarmonyPatch class in the assembly, the safety patches
            // included, before the subsystems initialise.
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            PetFollowPatch.Init();
            GhostTraderPatch.Init();
            SnakeMode.Init();
            MindPalace.Init();
            HandPose.Init();
            NecroMailbox.Init();
            Possession.Init();
            BloodTide.Init();
            RemainsDecay.Init();
            VerifyPrefixAttached(typeof(global::EntityAlive), "dropItemOnDeath");
            VerifyPatchAttached(typeof(global::EAITarget), "check");
        }

        /// <summary>
        /// Only logs; a missing method gives a warning, and a method with no patches reports zero
        /// prefixes and postfixes, since null patch info counts as none.
        /// </summary>
        public static void VerifyPatchAttached(Type type, string methodName)
        {
            MethodBase method = AccessTools.Method(type, methodName);
            if (method == null)
            {
                Debug.LogWarning("[NecromancerTome] ModEntry: could not resolve " + type.Name + "." + methodName + " via AccessTools - method not found");
                return;
            }
            Patches info = Harmony.GetPatchInfo(method);
            int prefixes = info != null && info.Prefixes != null ? info.Prefixes.Count : 0;
            int postfixes = info != null && info.Postfixes != null ? info.Postfixes.Count : 0;
            Debug.Log("[NecromancerTome] ModEntry: " + type.Name + "." + methodName + " resolved, has " + prefixes.ToString() + " prefix and " + postfixes.ToString() + " postfix patch(es) attached after PatchAll");
        }

        /// <summary>
        /// Same lookup as VerifyPatchAttached, but reports the prefix count only.
        /// </summary>
        public static void VerifyPrefixAttached(Type type, string methodName)
        {
            MethodBase method = AccessTools.Method(type, methodName);
            if (method == null)
            {
                Debug.LogWarning("[NecromancerTome] ModEntry: could not resolve " + type.Name + "." + methodName + " via AccessTools - method not found");
                return;
            }
            Patches info = Harmony.GetPatchInfo(method);
            int prefixes = info != null && info.Prefixes != null ? info.Prefixes.Count : 0;
            Debug.Log("[NecromancerTome] ModEntry: " + type.Name + "." + methodName + " resolved, has " + prefixes.ToString() + " prefix patch(es) attached after PatchAll");
        }
    }
}
