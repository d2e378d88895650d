/*
 * Summons a group of zombies around whoever consumes the bookBanshee item, by running after
 * ItemActionEat.consume through Harmony. Once the item name matches, it plays an alert sound at
 * the caster. It then makes HordeSize spawn attempts, each using a random class from ZombiePool
 * and a random position found near the caster.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    [HarmonyPatch(typeof(ItemActionEat))]
    [HarmonyPatch("consume")]
    public static class Patch_ItemActionEat_Consume_Banshee
    {
        public const string ItemName = "bookBanshee";

        public const int HordeSize = 5;

        public static readonly string[] ZombiePool = new string[]
        {
            "zombieArlene",
            "zombieBoe",
            "zombieYo",
            "zombieJoe",
        };

        /// <summary>
        /// One shared static generator; a class may be picked more than once in a cast.
        /// </summary>
        public static readonly System.Random Rand = new System.Random();

        public static void Postfix(ItemActionData _actionData)
        {
            // The postfix runs after every eat action, so anything other than bookBanshee returns
            // at once; a null anywhere in the chain also fails this check.
            if (_actionData?.invData?.itemValue?.ItemClass?.Name != ItemName)
            {
                return;
            }

            EntityAlive caster = _actionData.invData.holdingEntity;
            World world = caster?.world;
            if (caster == null || world == null)
            {
                return;
            }

            Debug.Log("[NecromancerTome] BansheePatch: casting near owner=" + caster.entityId);

            caster.PlayOneShot("zombiefemalescoutalert", _is2D: false);

            Vector3 casterPos = caster.GetPosition();

            // Each attempt can fail on its own, through an unknown class or no spawn position, so
            // fewer than HordeSize zombies may appear.
            for (int i = 0; i < HordeSize; i++)
            {
                string name = ZombiePool[Rand.Next(ZombiePool.Length)];
                int id = EntityClass.GetId(name);
                if (id == -1)
                {
                    Debug.LogWarning("[NecromancerTome] BansheePatch: entity class '" + name + "' not found");
                    continue;
                }

                if (!world.GetMobRandomSpawnPosWithWater(casterPos, 15, 30, 15, true, out Vector3 spawnPos))
                {
                    Debug.LogWarning("[NecromancerTome] BansheePatch: no valid spawn position found for " + name);
                    continue;
                }

                // New zombies take the caster's yaw as their facing.
                Entity entity = EntityFactory.CreateEntity(id, spawnPos, new Vector3(0f, caster.rotation.y, 0f));

                entity.SetSpawnerSource(EnumSpawnerSource.StaticSpawner);

                world.SpawnEntityInWorld(entity);
                Debug.Log("[NecromancerTome] BansheePatch: spawned " + name + " (" + entity.entityId + ") at " + spawnPos);
            }
        }
    }
}
