/*
 * Turns a zombie's AI against other zombies when the charm buff is added. A postfix on AddBuff
 * logs calls for the charm and victim buffs. When the charm buff was actually added to an
 * EntityZombie with an AI manager, it calls CharmZombie. CharmZombie makes EntityZombie the only
 * target class of the zombie's approach-and-attack and nearest-target tasks, then clears its
 * current attack target; IsCharmed reports whether the buff is present.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Зачарованный зомби перестаёт выбирать целью игроков и нападает на других зомби.
    /// </summary>
    [HarmonyPatch(typeof(EntityBuffs), "AddBuff", new Type[] { typeof(string), typeof(Vector3i), typeof(int), typeof(bool), typeof(bool), typeof(float) })]
    public static class Patch_EntityBuffs_AddBuff_DeviatorCharm
    {
        public const string CharmBuffName = "buffNecroDeviatorCharm";
        public const string VictimBuffName = "buffNecroVictim";

        // Runs after the vanilla AddBuff and reads its returned status.
        public static void Postfix(EntityBuffs __instance, string _name, EntityBuffs.BuffStatus __result)
        {
            if (_name == CharmBuffName || _name == VictimBuffName)
            {
                Debug.Log($"[NecromancerTome] AddBuff({_name}) result={__result} parent={(__instance.parent != null ? __instance.parent.GetType().Name : "null")} id={(__instance.parent != null ? __instance.parent.entityId.ToString() : "?")}");
            }
            // Any status other than Added ends here, so charming runs only for an add that
            // succeeded.
            if (__result != EntityBuffs.BuffStatus.Added)   // бафф не добавлен
            {
                return;
            }
            if (_name != CharmBuffName)
            {
                return;
            }
            if (!(__instance.parent is EntityZombie zombie) || zombie.aiManager == null)
            {
                Debug.Log($"[NecromancerTome] charm buff added but parent is not a charmable EntityZombie (aiManager null or wrong type)");
                return;
            }
            CharmZombie(zombie);
        }

        public static void CharmZombie(EntityZombie zombie)
        {
            List<EAIApproachAndAttackTarget> approachTasks = zombie.aiManager.GetTasks<EAIApproachAndAttackTarget>();
            Debug.Log($"[NecromancerTome] CharmZombie: approachTasks=" + (approachTasks != null ? approachTasks.Count.ToString() : "null"));
            if (approachTasks != null)
            {
                foreach (EAIApproachAndAttackTarget eai in approachTasks)
                {
                    // Cleared first, so EntityZombie becomes the only class the approach task
                    // accepts.
                    eai.targetClasses.Clear();
                    eai.targetClasses.Add(new EAIApproachAndAttackTarget.TargetClass()
                    {
                        type = typeof(EntityZombie),
                        chaseTimeMax = 0f,
                    });
                }
            }
            List<EAISetNearestEntityAsTarget> targetTasks = zombie.aiManager.GetTargetTasks<EAISetNearestEntityAsTarget>();
            Debug.Log($"[NecromancerTome] CharmZombie: targetTasks=" + (targetTasks != null ? targetTasks.Count.ToString() : "null"));
            if (targetTasks != null)
            {
                foreach (EAISetNearestEntityAsTarget eai in targetTasks)
                {
                    // The single remaining entry targets EntityZombie with hearDistMax 50 and
                    // seeDistMax 0.
                    eai.targetClasses.Clear();
                    eai.targetClasses.Add(new EAISetNearestEntityAsTarget.TargetClass()
                    {
                        type = typeof(EntityZombie),
                        hearDistMax = 50f,
                        seeDistMax = 0f,
                    });
                    // players are no longer picked as targets
                    eai.playerTargetClassIndex = -1;
                }
            }
            // Dropping the current target means a target picked before the charm is not kept.
            zombie.SetAttackTarget(null, 0);
            Debug.Log($"[NecromancerTome] CharmZombie: done, attack target cleared for {zombie.EntityName}");
        }
    }

    public static class NecroCharmSide
    {
        public static bool IsCharmed(EntityAlive _entity)
        {
            // False for a null entity or missing buffs, so callers need no null check of their
            // own.
            return _entity != null && _entity.Buffs != null && _entity.Buffs.HasBuff(Patch_EntityBuffs_AddBuff_DeviatorCharm.CharmBuffName);
        }
    }
}
