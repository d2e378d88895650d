/*
 * Replaces the death of a marked zombie with a black particle burst, a gore sound and immediate
 * removal of the body. An entity id is put into Pending before the zombie is damaged; the
 * ClientKill postfix consumes that mark and calls Burst, which does its work only on the server.
 * Burst registers a tinted clone of the vanilla confetti effect on first use, spawns it locally,
 * sends it to clients, invokes OnBurst, plays the sound and despawns the victim. The
 * GetDynamicTransform prefix registers the same clone whenever the game looks up this effect id.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Scripting;

namespace NecromancerTome
{
    /// <summary>
    /// A black-tinted copy of the vanilla confetti effect, played with a gore sound when a
    /// marked zombie dies; the body is removed at once.
    /// </summary>
    public static class NecroBurst
    {
        public const string ParticleName = "necroblackburst";
        public const string SourceParticleName = "confetti";
        public const string SoundName = "gore_head";

        public static readonly Color Tint = new Color(0.04f, 0.035f, 0.045f, 1f);
        /// <summary>
        /// Entity ids waiting for a burst; ClientKill removes an id the first time it runs for that
        /// entity, so each mark triggers at most one burst.
        /// </summary>
        public static readonly HashSet<int> Pending = new HashSet<int>();

        /// <summary>
        /// Receives the victim and the spawned effect transform, which is null when the confetti
        /// source could not be found.
        /// </summary>
        public static Action<global::EntityAlive, Transform> OnBurst;

        /// <summary>
        /// Inactive, scene-persistent parent for the clone, so the registered template itself never
        /// plays and survives scene loads.
        /// </summary>
        private static GameObject _holder;

        public static int ParticleId => global::ParticleEffect.ToId(ParticleName);

        /// <summary>
        /// Idempotent: once the id is in loadedTs it returns true at once; otherwise it clones
        /// confetti, recolours it and stores the clone under this id. It returns false and
        /// registers nothing when confetti is not loaded yet, so a later call can try again.
        /// </summary>
        public static bool EnsureRegistered()
        {
            int id = ParticleId;
            if (global::ParticleEffect.loadedTs.ContainsKey(id))
            {
                return true;
            }
            if (!global::ParticleEffect.loadedTs.TryGetValue(global::ParticleEffect.ToId(SourceParticleName), out Transform source) || source == null)
            {
                Debug.LogWarning("[NecromancerTome] NecroBurst: ванильный эффект 'confetti' не найден");
                return false;
            }
            if (_holder == null)
            {
                _holder = new GameObject("NecroBurstPrefabs");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }

            Transform copy = UnityEngine.Object.Instantiate(source, _holder.transform);
            copy.name = global::ParticleEffect.prefix + ParticleName;
            // Inactive children must be included, because the holder is inactive and without true
            // no particle system would be found.
            foreach (ParticleSystem system in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                // The module structs write through to the particle system, so assigning startColor
                // here changes the clone.
                ParticleSystem.MainModule main = system.main;
                main.startColor = new ParticleSystem.MinMaxGradient(Tint);

                ParticleSystem.ColorOverLifetimeModule overLifetime = system.colorOverLifetime;
                // The colour keys become the tint at both ends while the existing alpha keys are
                // kept, so any fade-out survives; without a gradient the alpha stays fully opaque
                // from start to end.
                if (overLifetime.enabled)
                {
                    var gradient = new Gradient();
                    GradientAlphaKey[] alphaKeys = overLifetime.color.gradient != null
                        ? overLifetime.color.gradient.alphaKeys
                        : new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
                    gradient.SetKeys(new GradientColorKey[] { new GradientColorKey(Tint, 0f), new GradientColorKey(Tint, 1f) }, alphaKeys);
                    overLifetime.color = new ParticleSystem.MinMaxGradient(gradient);
                }

                ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
                if (renderer != null && renderer.sharedMaterial != null)
                {
                    Debug.Log("[NecromancerTome] NecroBurst: система '" + system.name + "', шейдер '" + renderer.sharedMaterial.shader.name + "', материал '" + renderer.sharedMaterial.name + "'");
                }
            }
            global::ParticleEffect.loadedTs[id] = copy;
            Debug.Log("[NecromancerTome] NecroBurst: зарегистрирован эффект 'necroblackburst'");
            return true;
        }

        public static void Burst(global::EntityAlive _victim, global::Entity _soundSource)
        {
            // Clients do nothing here; the server spawns the effect and sends it to the other
            // players.
            if (!global::SingletonMonoBehaviour<global::ConnectionManager>.Instance.IsServer)
            {
                return;
            }
            global::World world = global::GameManager.Instance.World;
            Vector3 position = _victim.position;
            Transform effect = null;
            if (EnsureRegistered())
            {
                float brightness = world.GetLightBrightness(_victim.GetBlockPosition());
                var particle = new global::ParticleEffect(ParticleName, position, brightness, Color.white, null, null, false, 1f, "");
                effect = global::ParticleEffect.SpawnParticleEffect(particle, _victim.entityId, false, true);
                global::SingletonMonoBehaviour<global::ConnectionManager>.Instance.SendPackage(
                    global::NetPackageManager.GetPackage<global::NetPackageParticleEffect>().Setup(particle, _victim.entityId, false, true),
                    false, -1, _victim.entityId, -1, null, 192, false);
            }
            // Invoked even when registration failed, in which case effect is null.
            OnBurst?.Invoke(_victim, effect);
            Audio.Manager.BroadcastPlay(_soundSource, position, SoundName);
            // Removing the entity as despawned takes the body away at once.
            world.RemoveEntity(_victim.entityId, global::EnumRemoveEntityReason.Despawned);
        }
    }

    [HarmonyPatch(typeof(global::ParticleEffect), "GetDynamicTransform")]
    public static class Patch_ParticleEffect_GetDynamicTransform_NecroBurst
    {
        public static void Prefix(int _particleId)
        {
            if (_particleId == NecroBurst.ParticleId)
            {
                NecroBurst.EnsureRegistered();
            }
        }
    }

    [HarmonyPatch(typeof(global::EntityAlive), "ClientKill")]
    public static class Patch_EntityAlive_ClientKill_NecroBurst
    {
        public static void Postfix(global::EntityAlive __instance)
        {
            // Remove runs first, so a pending mark is consumed even when the entity is not dead;
            // unmarked entities stop here without the IsDead check.
            if (!NecroBurst.Pending.Remove(__instance.entityId) || !__instance.IsDead())
            {
                return;
            }
            // The killer is the sound source when known, otherwise the victim itself.
            NecroBurst.Burst(__instance, __instance.entityThatKilledMe != null ? __instance.entityThatKilledMe : __instance);
        }
    }

    [Preserve]
    public class ConsoleCmdNecroBurst : global::ConsoleCmdAbstract
    {
        public override bool IsExecuteOnClient => true;

        public override bool AllowedInMainMenu => false;

        public override string[] getCommands()
        {
            return new string[] { "necroburst" };
        }

        public override string getDescription()
        {
            return "Necromancer's Tome: kill the zombie you look at with the black burst (effect test).";
        }

        public override void Execute(List<string> _params, global::CommandSenderInfo _senderInfo)
        {
            global::World world = global::GameManager.Instance.World;
            global::EntityPlayerLocal player = world != null ? world.GetPrimaryPlayer() : null;
            if (player == null)
            {
                return;
            }

            // The living zombie closest to the view direction, within 15 degrees and 30 m.
            Ray look = player.GetLookRay();
            global::EntityAlive target = null;
            // Starting at 15 caps the cone; a smaller angle replaces the pick, so with zombies at
            // 10 and 4 degrees the one at 4 degrees wins.
            float bestAngle = 15f;
            foreach (global::Entity entity in world.Entities.list)
            {
                global::EntityZombie zombie = entity as global::EntityZombie;
                if (zombie == null || zombie.IsDead())
                {
                    continue;
                }
                Vector3 toZombie = zombie.getChestPosition() - look.origin - global::Origin.position;
                if (toZombie.magnitude > 30f)
                {
                    continue;
                }
                float angle = Vector3.Angle(look.direction, toZombie);
                if (angle < bestAngle)
                {
                    bestAngle = angle;
                    target = zombie;
                }
            }

            var console = global::SingletonMonoBehaviour<global::SdtdConsole>.Instance;
            if (target == null)
            {
                console.Output("necroburst: не вижу зомби перед собой (до 30 м)");
                return;
            }
            // Marked before the damage so the ClientKill postfix finds the id; if the hit does not
            // kill, the mark stays in Pending.
            NecroBurst.Pending.Add(target.entityId);
            target.DamageEntity(new global::DamageSourceEntity(global::EnumDamageSource.Internal, global::EnumDamageTypes.Piercing, player.entityId), 99999, false, 1f);
            console.Output("necroburst: " + target.EntityName + " (" + target.entityId.ToString() + ")");
        }
    }
}
