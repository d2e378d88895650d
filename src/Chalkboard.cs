/*
 * Handles two sign blocks, necroChalkboard and necroChalkboardPlayer. When such a sign's block
 * entity gets a transform, each active TextMesh material is given its font's atlas texture, and a
 * Font.textureRebuilt handler registered once keeps that texture current. For necroChalkboard
 * only, the edit command and activation text are removed unless CanWrite holds. CanWrite holds
 * when the game is in edit mode, the creative menu is enabled, or the DebugStopEnemiesMovement
 * pref is set.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Доски с надписью: материалу текста ставится атлас шрифта, а основную доску
    /// могут редактировать только те, кому разрешено писать.
    /// </summary>
    public static class Chalkboard
    {
        public const string BlockName = "necroChalkboard";
        public const string PlayerBlockName = "necroChalkboardPlayer";

        /// <summary>
        /// Only the last bound material and font are kept; each BindText overwrites them, so the
        /// rebuild handler updates only that pair.
        /// </summary>
        private static Material _mat;
        private static Font _font;
        /// <summary>
        /// Makes the handler subscribe once; it is never removed.
        /// </summary>
        private static bool _hooked;

        private static string NameOf(TEFeatureSignable _sign)
        {
            // Any null link in the chain gives null, so Is and IsLocked return false.
            return _sign?.Parent?.TeData?.Block?.GetBlockName();
        }

        public static bool Is(TEFeatureSignable _sign)
        {
            string name = NameOf(_sign);
            return name == BlockName || name == PlayerBlockName;
        }

        /// <summary>
        /// Основная доска заперта для всех, кто не может писать на ней.
        /// </summary>
        public static bool IsLocked(TEFeatureSignable _sign)
        {
            // The player board is never locked.
            return NameOf(_sign) == BlockName && !CanWrite();
        }

        public static bool CanWrite()
        {
            return (GameManager.Instance != null && GameManager.Instance.IsEditMode())
                || GameStats.GetBool(EnumGameStats.IsCreativeMenuEnabled)
                || GamePrefs.GetBool(EnumGamePrefs.DebugStopEnemiesMovement);
        }

        /// <summary>
        /// Материалу надписи ставится текстура атласа шрифта; при перестройке атласа
        /// текстура обновляется.
        /// </summary>
        public static void BindText(TextMesh _tm, MeshRenderer _r)
        {
            _mat = _r.sharedMaterial;
            _font = _tm.font;
            if (_mat == null || _font == null)
            {
                return;
            }
            // The atlas is assigned at once and may be replaced later when the font rebuilds it.
            _mat.mainTexture = _font.material.mainTexture;
            if (!_hooked)
            {
                _hooked = true;
                Font.textureRebuilt += _f =>
                {
                    // Rebuilds of other fonts are ignored.
                    if (_mat != null && _f == _font)
                    {
                        _mat.mainTexture = _f.material.mainTexture;
                    }
                };
            }
        }
    }

    [HarmonyPatch(typeof(TEFeatureSignable), "SetBlockEntityData")]
    public static class Patch_TEFeatureSignable_SetBlockEntityData_Chalkboard
    {
        public static void Postfix(TEFeatureSignable __instance, BlockEntityData _blockEntityData)
        {
            // Only boards that have a spawned transform get their text bound.
            if (_blockEntityData == null || !_blockEntityData.bHasTransform || !Chalkboard.Is(__instance))
            {
                return;
            }
            // Without the true argument, only active TextMeshes are found.
            foreach (TextMesh tm in _blockEntityData.transform.GetComponentsInChildren<TextMesh>())
            {
                MeshRenderer r = tm.GetComponent<MeshRenderer>();
                if (r != null && tm.font != null)
                {
                    Chalkboard.BindText(tm, r);
                }
            }
        }
    }

    // На запертой доске команды "edit" нет.
    [HarmonyPatch(typeof(TEFeatureSignable), "AllowBlockActivationCommand")]
    public static class Patch_TEFeatureSignable_AllowBlockActivationCommand_Chalkboard
    {
        public static void Postfix(TEFeatureSignable __instance, ITileEntityFeature _module, ReadOnlySpan<char> _commandName, ref bool __result)
        {
            // Only the edit command on this feature itself is checked, and the result only goes
            // from allowed to refused, never the other way.
            if (__result && __instance.Equals(_module) && MemoryExtensions.SequenceEqual(_commandName, "edit".AsSpan()) && Chalkboard.IsLocked(__instance))
            {
                __result = false;
            }
        }
    }

    // На запертой доске подсказки нет.
    [HarmonyPatch(typeof(TEFeatureSignable), "GetActivationText")]
    public static class Patch_TEFeatureSignable_GetActivationText_Chalkboard
    {
        public static void Postfix(TEFeatureSignable __instance, ref string __result)
        {
            if (Chalkboard.IsLocked(__instance))
            {
                // A null result leaves the locked board with no prompt.
                __result = null;
            }
        }
    }
}
