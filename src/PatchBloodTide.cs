using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    // Удвоение регенерации: Prefix отмечает нужный стат, Stat.Tick удваивает реген ровно на один тик этого стата.
    // Здоровье - только если оно не полное и пассивка регенерации здоровья больше нуля.
    [HarmonyPatch(typeof(PlayerEntityStats), "UpdatePlayerHealthOT")]
    public static class Patch_PlayerEntityStats_UpdatePlayerHealthOT_BloodTide
    {
        public static void Prefix(PlayerEntityStats __instance)
        {
            Patch_Stat_Tick_BloodTide.Next = null;
            if (!BloodTide.Armed) return;
            if (!(__instance.m_entity is EntityPlayerLocal p)) return;
            if (__instance.Health.ValuePercent >= 1f) return;
            if (EffectManager.GetValue(PassiveEffects.HealthOverTimePercent, null, 0f, p) > 0f)
                Patch_Stat_Tick_BloodTide.Next = __instance.Health;
        }
    }

    [HarmonyPatch(typeof(PlayerEntityStats), "UpdatePlayerStaminaOT")]
    public static class Patch_PlayerEntityStats_UpdatePlayerStaminaOT_BloodTide
    {
        public static void Prefix(PlayerEntityStats __instance)
        {
            Patch_Stat_Tick_BloodTide.Next = BloodTide.Armed && __instance.m_entity is EntityPlayerLocal
                ? __instance.Stamina : null;
        }
    }

    [HarmonyPatch(typeof(Stat), "Tick")]
    public static class Patch_Stat_Tick_BloodTide
    {
        public static Stat Next;
        public static void Prefix(Stat __instance)
        {
            if (Next == null || Next != __instance) return;
            Next = null;
            if (__instance.regenAmount > 0f) __instance.regenAmount *= 2f; // нулевой реген не трогаем
        }
    }

    // Крит ножом в прилив: если удар ещё не крит и не скользящий, с шансом CritChance урон умножается и удар становится критом.
    // Только удары основного игрока по сущностям (тег «E_»).
    [HarmonyPatch(typeof(ItemActionAttack), "Hit")]
    public static class Patch_ItemActionAttack_Hit_BloodTideCrit
    {
        public const float CritChance = 0.25f;
        public const float CritMultiplier = 2f;

        public static void Prefix(WorldRayHitInfo hitInfo, int _attackerEntityId, ref float _entityDamage, ItemActionAttack.AttackHitInfo _attackDetails, ItemValue damagingItemValue, bool _isGrazingHit)
        {
            if (!BloodTide.Armed || _isGrazingHit || _attackDetails == null || _attackDetails.isCriticalHit) return;
            if (_entityDamage <= 0f) return;
            if (hitInfo == null || hitInfo.tag == null || !hitInfo.tag.StartsWith("E_")) return; // урон по блокам крита не даёт
            if (damagingItemValue?.ItemClass?.Name != "necroWpnBladeNecroKnife") return;
            var world = GameManager.Instance?.World;
            if (world == null || world.GetPrimaryPlayer()?.entityId != _attackerEntityId) return;
            if (Random.value >= CritChance) return;
            _entityDamage *= CritMultiplier;
            _attackDetails.isCriticalHit = true;
        }
    }
}
