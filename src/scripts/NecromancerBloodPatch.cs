/*
 * Makes crafting resourceNecromancerBlood need a knife and cost health. A prefix on SetRecipe
 * keeps the blood recipe from being set, and shows a tooltip, when neither toolbelt nor backpack
 * holds a knife-type item. A prefix and postfix pair on outputStack hands the crafting player from
 * one to the other through __state. After a successful output, that player loses 90 % of current
 * health and hears a hurt sound.
 */
using HarmonyLib;

namespace NecromancerTome
{
    public static class NecromancerBloodPatch
    {
        public const string BloodItemName = "resourceNecromancerBlood";
        /// <summary>
        /// Applied to current health, not maximum, so the cost shrinks as health drops.
        /// </summary>
        public const float HealthCostFraction = 0.9f;

        /// <summary>
        /// Damage above which the loud hurt sound is played instead of the small one.
        /// </summary>
        public const int PainSoundBigDamage = 15;

        /// <summary>
        /// Plays the player's hurt sound for the damage taken: loud for big damage, small otherwise;
        /// falls back to the loud one when the small one is missing.
        /// </summary>
        public static void PlayPainSound(EntityPlayerLocal _player, int _damage)
        {
            if (_player == null)
                return;
            // Strictly greater than: damage 15 gives the small sound, 16 the loud one.
            string sound = _damage > PainSoundBigDamage
                ? _player.GetSoundHurt() : _player.GetSoundHurtSmall();
            // A player without a small hurt sound falls back to the loud one. If both are missing,
            // nothing plays.
            if (string.IsNullOrEmpty(sound))
                sound = _player.GetSoundHurt();
            if (string.IsNullOrEmpty(sound))
                return;
            _player.PlayOneShot(sound);
        }

        /// <summary>
        /// Knife in the toolbelt or the backpack.
        /// </summary>
        public static bool HasAnyKnife(EntityPlayerLocal player)
        {
            // A missing inventory or bag counts as holding no knife.
            return ContainsKnife(player.inventory?.ItemGrid) || ContainsKnife(player.bag?.ItemGrid);
        }

        private static bool ContainsKnife(ItemStackGrid grid)
        {
            if (grid == null)
                return false;
            for (int i = 0; i < grid.Length; i++)
            {
                var stack = grid.GetItem(i);
                // Any item whose class DisplayType is "meleeKnife" counts, whatever its name.
                if (stack != null && !stack.IsEmpty() && stack.itemValue?.ItemClass?.DisplayType == "meleeKnife")
                    return true;
            }
            return false;
        }
    }

    /// <summary>Blocks crafting the blood when there is no knife.</summary>
    [HarmonyPatch(typeof(XUiC_RecipeStack), nameof(XUiC_RecipeStack.SetRecipe))]
    public static class Patch_XUiC_RecipeStack_SetRecipe_NecromancerBlood
    {
        public static bool Prefix(XUiC_RecipeStack __instance, Recipe _recipe, bool recipeModification)
        {
            // Returning true lets the original SetRecipe run. Recipe modification calls and all
            // other recipes pass through unchanged.
            if (recipeModification || _recipe == null || _recipe.GetName() != NecromancerBloodPatch.BloodItemName)
                return true;

            var owner = __instance.xui?.playerUI?.entityPlayer;
            if (owner == null)
                return true;

            if (!NecromancerBloodPatch.HasAnyKnife(owner))
            {
                GameManager.ShowTooltip(owner, "resourceNecromancerBloodNeedsKnife");
                UnityEngine.Debug.Log($"[NecromancerTome] NecromancerBloodPatch: blocked craft (no knife present) for owner={owner.entityId}");
                // Returning false skips the original SetRecipe, so the blood recipe is never set
                // on this stack.
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(XUiC_RecipeStack), nameof(XUiC_RecipeStack.outputStack))]
    public static class Patch_XUiC_RecipeStack_outputStack_NecromancerBlood
    {
        public static void Prefix(XUiC_RecipeStack __instance, out EntityPlayerLocal __state)
        {
            // __state stays null for any other recipe, which makes the postfix do nothing.
            __state = null;
            if (__instance.recipe != null && __instance.recipe.GetName() == NecromancerBloodPatch.BloodItemName)
                __state = __instance.xui?.playerUI?.entityPlayer;
        }

        public static void Postfix(bool __result, EntityPlayerLocal __state)
        {
            // A false __result means no output happened, so no health is taken.
            if (!__result || __state == null)
                return;
            // 90% of the current health.
            int damage = UnityEngine.Mathf.RoundToInt(__state.Health * NecromancerBloodPatch.HealthCostFraction);
            // Example: health 100 gives damage 90, and health 10 gives 9, which plays the small
            // sound. RoundToInt rounds .5 to even, so health 5 gives 4. Health 0 gives 0 and
            // returns here.
            if (damage <= 0)
                return;
            __state.AddHealth(-damage);
            NecromancerBloodPatch.PlayPainSound(__state, damage);
            UnityEngine.Debug.Log($"[NecromancerTome] NecromancerBloodPatch: crafted blood, deducted {damage} HP from owner={__state.entityId}");
        }
    }
}
