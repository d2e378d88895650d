/*
 * Decides once per session whether the running game version matches the one the mod targets. When
 * it does not, it opens a message box from the main menu whose single button quits the
 * application. Debug files in the mod folder can force the unsupported path or set a vault flag.
 * The main menu patch also clears SpatialVaultPersistence.UnreadableByEntity on every open.
 */
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Мод собран под одну версию игры (3.3). На другой версии в главном меню
    /// показывается окно, из которого можно только выйти из игры.
    /// </summary>
    public static class GameVersionGuard
    {
        /// <summary>Поддерживаемая версия: старшая 3, десятки младшей 3</summary>
        public const int SupportedMajor = 3;
        public const int SupportedMinorTens = 3;
        public const string SupportedText = "3.3"; // в тексте окна и в логе

        /// <summary>
        /// Cached result. It stays null until the first IsSupported read runs Check, and later
        /// reads reuse it, so adding or removing the debug file only matters before that first
        /// check.
        /// </summary>
        private static bool? supported;
        public static bool IsSupported
        {
            get
            {
                if (supported == null) supported = Check();
                return supported.Value;
            }
        }

        /// <summary>Текущая версия игры для надписей</summary>
        public static string GameVersionText
        {
            get
            {
                VersionInformation v = Constants.cVersionInformation;
                return v != null ? v.LongStringNoBuild : "?";
            }
        }

        private static bool Check()
        {
            if (ForcedByFile())
            {
                Debug.LogWarning("[NecromancerTome] GameVersionGuard: FORCE_VERSION_GUARD file present - acting as if the game version were unsupported");
                return false;
            }
            VersionInformation v = Constants.cVersionInformation;
            // Minor divided by 10 with integer division must equal 3. Minor values 30 to 39 pass
            // (35/10 = 3), while 40/10 = 4 fails. A missing version also fails.
            bool ok = v != null && v.Major == SupportedMajor && v.Minor / 10 == SupportedMinorTens;
            Debug.Log("[NecromancerTome] GameVersionGuard: game " + GameVersionText + " (Major " + (v != null ? v.Major : -1)
                + ", Minor " + (v != null ? v.Minor : -1) + "), mod built for " + SupportedText + " -> " + (ok ? "supported" : "NOT SUPPORTED"));
            return ok;
        }

        /// <summary>Файл в папке мода: вести себя так, будто версия игры не поддерживается</summary>
        private static bool ForcedByFile()
        {
            return DebugFileExists("FORCE_VERSION_GUARD");
        }

        /// <summary>Отладочный файл FORCE_VAULT_UNREAD в папке мода</summary>
        public static bool ForceVaultUnread
        {
            // Checked on every read rather than cached.
            get { return DebugFileExists("FORCE_VAULT_UNREAD"); }
        }

        private static bool DebugFileExists(string _name)
        {
            // Without a loaded mod path, or if the file check throws, the file counts as absent.
            try
            {
                string folder = ModEntry.Instance != null ? ModEntry.Instance.Path : null;
                return folder != null && File.Exists(Path.Combine(folder, _name));
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>Окно о несовместимой версии игры с кнопкой выхода</summary>
        public static void ShowIncompatibleWindow(XUi _xui)
        {
            string modVer = ModEntry.Instance != null ? ModEntry.Instance.VersionString : "?";
            // The format arguments are the mod version, the supported version and the current game
            // version, in that order.
            string text = string.Format(Localization.Get("necroVersionGuardText"), modVer, SupportedText, GameVersionText);
            XUiC_MessageBoxWindowGroup.ShowCustom(_xui, Localization.Get("necroVersionGuardTitle"), text, "",
                delegate(XUiC_MessageBoxWindowGroup _box)
                {
                    // The only button is bound to Application.Quit.
                    _box.buttons[0].DefaultConfirm("necroVersionGuardQuit", delegate
                    {
                        Debug.Log("[NecromancerTome] GameVersionGuard: player pressed Quit");
                        Application.Quit();
                    }, true, 0f, 0f, false);
                }, false, true, -1, 0);
            Debug.LogWarning("[NecromancerTome] GameVersionGuard: incompatible game version, quit window shown");
        }
    }

    /// <summary>
    /// Runs after the main menu opens.
    /// </summary>
    [HarmonyPatch(typeof(XUiC_MainMenu), "OnOpen")]
    public static class Patch_XUiC_MainMenu_OnOpen_VersionGuard
    {
        public static void Postfix(XUiC_MainMenu __instance)
        {
            try
            {
                // Cleared on every main menu open, before the version check. Any exception is
                // logged, so the menu still opens.
                SpatialVaultPersistence.UnreadableByEntity.Clear();
                if (!GameVersionGuard.IsSupported) GameVersionGuard.ShowIncompatibleWindow(__instance.xui);
            }
            catch (System.Exception e)
            {
                Debug.LogError("[NecromancerTome] GameVersionGuard: main menu postfix failed: " + e);
            }
        }
    }
}
