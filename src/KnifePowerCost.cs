using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    // Силовая атака некро-ножа требует здоровья: если его не больше платы (20, с модом «шторма» 40,
    // на кровавом приливе вдвое меньше), вместо силовой идёт обычный удар.
    [HarmonyPatch(typeof(ItemClass), nameof(ItemClass.ExecuteAction))]
    public static class Patch_ItemClass_ExecuteAction_KnifePowerCost
    {
        public const string KnifeName = "necroWpnBladeNecroKnife";
        public const string StormMod = "necroModKnifeDeadStorm";
        public const int Cost = 20;
        public const int StormCost = 40;

        public static void Prefix(ItemClass __instance, ref int _actionIdx, ItemInventoryData _data, bool _bReleased)
        {
            // Only action 1, the power attack, of this knife held by the local player is taxed.
            if (_actionIdx != 1 || __instance.Name != KnifeName || !(_data?.holdingEntity is EntityPlayerLocal player))
                return;

            int cost = HasStorm(_data.itemValue) ? StormCost : Cost;
            // На кровавом приливе плата вдвое меньше.
            if (BloodTide.Active)
                cost /= 2;
            // Health equal to the cost also falls back to the normal strike.
            if (player.Health > cost)
                return;

            // The original method then runs the normal strike.
            _actionIdx = 0;
            // Feedback only on the press call, not on the release.
            if (!_bReleased)
            {
                Audio.Manager.PlayInsidePlayerHead("itembreak", -1, 0f, false, false);
                GameManager.ShowTooltip(player, Localization.Get("necroKnifeNoHealth"), true, false);
                Debug.Log("[NecromancerTome] KnifePowerCost: здоровья " + player.Health + ", плата " + cost + " - вместо силовой обычный удар");
            }
        }

        // Стоит ли на ноже мод «шторма».
        static bool HasStorm(ItemValue _iv)
        {
            if (_iv?.modifications == null) return false;
            foreach (var m in _iv.modifications)
                if (m != null && !m.IsEmpty() && m.ItemClass?.Name == StormMod) return true;
            return false;
        }
    }
}
