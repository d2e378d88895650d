using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    // On the server, a victim carrying the necromancer's buff skips the stock death drop:
    // it rolls the ordinary loot bag itself and leaves its corpse marked for the victim's loot.
    [HarmonyPatch(typeof(EntityAlive), "dropItemOnDeath")]
    public static class Patch_EntityAlive_dropItemOnDeath_VictimBag
    {
        public const string VictimBuffName = "buffNecroVictim";

        /// <summary>
        /// Returning true lets the stock drop run and false replaces it. Only an AI-driven victim
        /// carrying the buff, on the server, is taken over here.
        /// </summary>
        public static bool Prefix(EntityAlive __instance)
        {
            if (__instance.Buffs == null || !__instance.Buffs.HasBuff(VictimBuffName))
            {
                return true;
            }
            if (!__instance.hasAI)
            {
                return true;
            }
            if (!SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer)
            {
                return true;
            }

            // Stock chance: the base drop chance, raised by the killer's held item,
            // times the world's bag chance.
            float dropChance = __instance.lootDropProb;
            if (__instance.entityThatKilledMe)
            {
                dropChance = EffectManager.GetValue(PassiveEffects.LootDropProb, __instance.entityThatKilledMe.inventory.holdingItemItemValue, dropChance, __instance.entityThatKilledMe, null, default(FastTags<TagGroup.Global>), _calcEquipment: true, _useMods: true, _useMutations: true, _useProgression: true, _useBuff: true);
            }
            // Example: a base of 0.2, turned into 0.3 by the killer's held item, times a world bag
            // chance of 0.5 gives 0.15, so the bag drops on rolls below 0.15.
            dropChance *= LootContainer.LootBagChance;

            // With bags off in world settings, the stock drop is still skipped and the corpse is
            // left unmarked.
            if (LootContainer.NoLoot)
            {
                Debug.Log("[NecromancerTome] VictimPatch: " + __instance.entityId + " - мешки выключены настройками мира, «Жертва» не падает");
                return false;
            }

            float roll = __instance.rand.RandomFloat;
            Debug.Log("[NecromancerTome] VictimPatch: " + __instance.entityId + " - бросок на обычный мешок: шанс " + dropChance.ToCultureInvariantString("0.000") + " против " + roll.ToCultureInvariantString("0.000") + " -> " + ((dropChance > roll) ? "ВЫПАЛ" : "не выпал"));
            if (dropChance > roll)
            {
                __instance.lootDropProb = dropChance;
                __instance.DropBagServer();
                Debug.Log("[NecromancerTome] VictimPatch: " + __instance.entityId + " - обычный мешок выпал по ролу; «Жертва» ждёт в трупе");
            }
            // The corpse is marked whether or not the ordinary bag dropped.
            CorpseLoot.MarkCorpse(__instance);

            return false;
        }
    }
}
