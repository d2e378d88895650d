using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Состояние атаки на аниматоре рук (у него нет AnimationEventBridge) не запускает
    /// игровую логику, а только отмечает начало и конец взмаха для рук
    /// </summary>
    [HarmonyPatch(typeof(AnimatorMeleeAttackState))]
    public static class Patch_AnimatorMeleeAttackState_FpArms
    {
        private static bool Ours(Animator _a)
        {
            // The arms animator is recognised by having no AnimationEventBridge. Any animator that
            // has one keeps the game's normal state logic.
            return _a != null && _a.GetComponent<AnimationEventBridge>() == null;
        }

        [HarmonyPrefix]
        [HarmonyPatch("OnStateEnter")]
        public static bool Enter(AnimatorMeleeAttackState __instance, Animator animator)
        {
            if (!Ours(animator)) return true;
            FpArms.OnSwingEnter(__instance.RaycastTime);
            // Returning false skips the original OnStateEnter, so no game attack logic runs for
            // the arms.
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch("OnStateUpdate")]
        public static bool Update(Animator animator) { return !Ours(animator); }

        [HarmonyPrefix]
        [HarmonyPatch("OnStateExit")]
        public static bool Exit(Animator animator)
        {
            if (!Ours(animator)) return true;
            FpArms.OnSwingExit();
            return false;
        }
    }

    /// <summary>
    /// Когда атака одержимого в ближнем бою закончилась, принудительное попадание снимается
    /// </summary>
    [HarmonyPatch(typeof(ItemActionMelee), "OnHoldingUpdate")]
    public static class Patch_ItemActionMelee_OnHoldingUpdate_FpArms
    {
        public static void Prefix(ItemActionData _actionData, out bool __state)
        {
            ItemActionMelee.InventoryDataMelee d = _actionData as ItemActionMelee.InventoryDataMelee;
            // Records whether a possessed entity's melee attack was in progress before the
            // original update, for Postfix to compare.
            __state = d != null && d.bAttackStarted && Possession.IsPossessed(_actionData.invData?.holdingEntity);
        }

        public static void Postfix(ItemActionData _actionData, bool __state)
        {
            if (!__state) return;
            ItemActionMelee.InventoryDataMelee d = _actionData as ItemActionMelee.InventoryDataMelee;
            // The attack counts as finished when the original update cleared it: true before and
            // false after calls OnZombieHit once.
            if (d != null && !d.bAttackStarted) FpArms.OnZombieHit();
        }
    }

    /// <summary>
    /// Пока взведён ForceImpact, атака одержимого считается пришедшей в момент удара
    /// </summary>
    [HarmonyPatch(typeof(EntityAlive), "IsAttackImpact")]
    public static class Patch_EntityAlive_IsAttackImpact_FpArms
    {
        public static void Postfix(EntityAlive __instance, ref bool __result)
        {
            // Only the possessed entity is affected; every other entity keeps the original result.
            if (Possession.ForceImpact && Possession.IsPossessed(__instance))
            {
                __result = true;
            }
        }
    }
}
