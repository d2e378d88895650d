/*
 * Gives a possessed bear three player-triggered abilities and a damage reduction. Roar pulls
 * unowned zombies within range onto the bear, RearUp shoves nearby foes and drops them into a
 * kneel stun, and Smash damages the block the player's camera aims at if that block is within the
 * bear's reach. Roar and RearUp each keep a static Time.time deadline that every bear shares. Both
 * report cooldowns and results as a tooltip to Possession.Player. The Harmony prefix at the end
 * halves incoming damage only when an entity is both possessed and recognized by Is.
 */
using UnityEngine;

namespace NecromancerTome
{
    public static class BearControl
    {
        /// <summary>
        /// Is compares the entity class name with this exact string.
        /// </summary>
        public const string BearClass = "necroZombieBear";

        // --- Рёв: вали на медведя всех мертвяков в радиусе ---

        public const float RoarRange = 15f;
        /// <summary>
        /// Seconds between roars; while this cooldown runs, Roar only shows the time left.
        /// </summary>
        public const float RoarCooldown = 8f;
        /// <summary>
        /// Passed to SetAttackTarget as how long each called zombie keeps the bear as its target.
        /// </summary>
        public const int RoarTicks = 400;
        public const string RoarSound = "bearalert";

        // --- Удар лапой по блоку ---

        public const int SmashDamage = 300;
        /// <summary>
        /// Reach from the bear's head to the aimed hit point; Smash also lengthens its raycast by
        /// this amount.
        /// </summary>
        public const float SmashReach = 2.6f;

        /// <summary>Доля урона, которую принимает одержимый медведь.</summary>
        public const float SkinFactor = 0.5f;

        // --- На дыбы: всех возле загнать в стан ---

        public const float RearRange = 3.5f;
        /// <summary>
        /// Written into bodyDamage.StunDuration of each target that gets stunned.
        /// </summary>
        public const float RearStun = 2f;
        public const float RearCooldown = 6f;
        /// <summary>
        /// Scales the horizontal shove added to a target's motion; a fixed upward lift of 0.15 is
        /// added on top.
        /// </summary>
        public const float RearPush = 0.5f;
        public const string RearSound = "bearattack";

        /// <summary>
        /// Time.time before which Roar is refused; it is static, so one cooldown covers every bear.
        /// </summary>
        private static float _nextRoar;

        /// <summary>Медведь среди остальных - по имени класса, а не по типу.</summary>
        public static bool Is(EntityAlive _e)
        {
            // Looks the class up by the entity's class id, so a null entity or an unknown id gives
            // false instead of throwing.
            return _e != null && EntityClass.list.TryGetValue(_e.entityClass, out EntityClass cls)
                && cls != null && cls.entityClassName == BearClass;
        }

        /// <summary>
        /// Рёв выкликает на медведя всех ничьих мертвяков в радиусе, сколько бы их ни было.
        /// </summary>
        public static void Roar(World _world, EntityAlive _bear)
        {
            // A refused roar does not restart the cooldown; the tooltip rounds the time left up,
            // so 2.3 s shows as 3.
            if (Time.time < _nextRoar)
            {
                Tip(string.Format(Localization.Get("necroBearRoarCooldown"), Mathf.CeilToInt(_nextRoar - Time.time)));
                return;
            }
            // The cooldown starts as soon as the roar fires, even if no zombie answers.
            _nextRoar = Time.time + RoarCooldown;

            _bear.PlayOneShot(RoarSound, _is2D: false);

            _bear.emodel?.avatarController?.StartAnimationAttack();

            int called = 0;
            for (int i = 0; i < _world.EntityAlives.Count; i++)
            {
                EntityAlive e = _world.EntityAlives[i];
                // A zombie is called only if it is alive, is not the bear, is an EntityZombie with
                // an AI manager and no pet owner, and is within RoarRange. Distances are compared
                // squared, so the limit of 15 becomes 225.
                if (e == null || e == _bear || e.IsDead())
                {
                    continue;
                }
                if (!(e is EntityZombie))
                {
                    continue;
                }
                if (e.aiManager == null || PetFollowPatch.FindOwnerOfPet(e.entityId) != null)
                {
                    continue;
                }
                if ((e.position - _bear.position).sqrMagnitude > RoarRange * RoarRange)
                {
                    continue;
                }

                // Sleeping zombies are woken before they get the target.
                if (e.IsSleeping)
                {
                    e.ConditionalTriggerSleeperWakeUp();
                }
                // For each zombie, the bear is registered through Possession.AllowZombieTarget
                // before SetAttackTarget is called.
                Possession.AllowZombieTarget(e, _bear);
                e.SetAttackTarget(_bear, RoarTicks);
                called++;
            }

            Debug.Log("[NecromancerTome] BearControl: рёв - на медведя идут " + called);
            Tip(string.Format(Localization.Get("necroBearRoarResult"), called));
        }

        /// <summary>
        /// Does nothing when no possessing player is set.
        /// </summary>
        private static void Tip(string _text)
        {
            if (Possession.Player != null)
            {
                GameManager.ShowTooltip(Possession.Player, _text, true, false, 0f);
            }
        }

        /// <summary>
        /// Медведь вскидывает лапы - и всех чужих, кто к нему слишком близко, отталкивает и роняет в стан.
        /// </summary>
        public static void RearUp(World _world, EntityAlive _bear)
        {
            if (Time.time < _nextRear)
            {
                Tip(string.Format(Localization.Get("necroBearRearCooldown"), Mathf.CeilToInt(_nextRear - Time.time)));
                return;
            }
            // Uses the same cooldown scheme as Roar, but with its own _nextRear deadline.
            _nextRear = Time.time + RearCooldown;

            _bear.PlayOneShot(RearSound, _is2D: false);
            _bear.emodel?.avatarController?.StartAnimationAttack();

            int struck = 0;
            for (int i = 0; i < _world.EntityAlives.Count; i++)
            {
                EntityAlive e = _world.EntityAlives[i];
                // Who counts as a target is decided by SnakeControl.IsFoe plus the RearRange
                // distance (3.5, or 12.25 squared).
                if (!SnakeControl.IsFoe(e, _bear))
                {
                    continue;
                }
                if ((e.position - _bear.position).sqrMagnitude > RearRange * RearRange)
                {
                    continue;
                }

                // The shove is horizontal because y is zeroed. A target closer than 0.1
                // horizontally (0.01 squared) is pushed along the bear's forward vector instead,
                // so a near-zero vector is never normalized.
                Vector3 push = e.position - _bear.position;
                push.y = 0f;
                push = push.sqrMagnitude > 0.01f ? push.normalized : _bear.GetForwardVector();
                e.motion += push * RearPush + Vector3.up * 0.15f;

                // Targets that are already stunned, or have no avatar controller, are only pushed,
                // but they still count in struck.
                if (e.bodyDamage.CurrentStun == EnumEntityStunType.None && e.emodel?.avatarController != null)
                {
                    e.emodel.avatarController.BeginStun(EnumEntityStunType.Kneel, EnumBodyPartHit.Torso, Utils.EnumHitDirection.Back, false, 0.5f);
                    e.SetStun(EnumEntityStunType.Kneel);
                    e.bodyDamage.StunDuration = RearStun;
                }
                struck++;
            }

            Tip(string.Format(Localization.Get("necroBearRearResult"), struck));
            Debug.Log("[NecromancerTome] BearControl: на дыбы - сбиты с ног " + struck);
        }

        /// <summary>
        /// RearUp's cooldown deadline, shared by every bear like _nextRoar.
        /// </summary>
        private static float _nextRear;

        /// <summary>
        /// Удар по блоку, в который целится игрок, если блок в пределах лапы медведя.
        /// </summary>
        public static void Smash(World _world, EntityPlayerLocal _player, EntityAlive _bear)
        {
            Camera cam = _player.playerCamera;
            if (cam == null)
            {
                return;
            }

            // The ray starts at the player's camera, not at the bear. Its length is therefore the
            // camera-to-head distance plus SmashReach plus one, and the real reach test against
            // the bear's head comes after the hit.
            Vector3 eye = _bear.getHeadPosition();
            // Origin.position is added so the ray start is in the same coordinates as entity
            // positions such as eye.
            Vector3 from = cam.transform.position + Origin.position;
            Ray ray = new Ray(from, cam.transform.forward);
            if (!Voxel.Raycast(_world, ray, Vector3.Distance(from, eye) + SmashReach + 1f, Possession.AimLayerMask, 69, 0f))
            {
                return;
            }

            // Попадание в сущность - не блок.
            WorldRayHitInfo hitInfo = Voxel.voxelRayHitInfo;
            // If the root of the hit transform carries an Entity, the ray hit a creature and
            // nothing is damaged.
            if (hitInfo.transform != null && GameUtils.GetHitRootTransform(hitInfo.tag, hitInfo.transform)?.GetComponent<Entity>() != null)
            {
                return;
            }
            // Reach is measured from the bear's head: a hit 3 units away fails, because 9 exceeds
            // 2.6 squared, which is 6.76.
            if ((hitInfo.hit.pos - eye).sqrMagnitude > SmashReach * SmashReach)
            {
                return;
            }

            Vector3i blockPos = hitInfo.hit.blockPos;
            BlockValue blockValue = _world.GetBlock(blockPos);
            // Air and blocks without a Block class are skipped.
            if (blockValue.isair || blockValue.Block == null)
            {
                return;
            }

            // The damage is credited to the bear's entity id, with both the harvest-tool flag and
            // the max-damage bypass flag passed as false.
            blockValue.Block.DamageBlock(_world, new BlockValueRef(blockPos), blockValue, SmashDamage,
                _bear.entityId, null, bUseHarvestTool: false, bBypassMaxDamage: false);
            Debug.Log("[NecromancerTome] BearControl: лапой по " + blockValue.Block.GetBlockName() + " " + blockPos + " - " + SmashDamage + " (прочность " + (blockValue.Block.MaxDamage - blockValue.damage) + " из " + blockValue.Block.MaxDamage + ")");
        }
    }

    // Шкура одержимого медведя: любой удар по нему половинится.
    [HarmonyLib.HarmonyPatch(typeof(EntityAlive), "DamageEntity")]
    public static class Patch_EntityAlive_DamageEntity_BearSkin
    {
        /// <summary>
        /// Hits of strength 1 or less pass unchanged. Others are scaled by SkinFactor and rounded,
        /// with a floor of 1: 10 becomes 5, and 2 becomes 1.
        /// </summary>
        public static void Prefix(EntityAlive __instance, ref int _strength)
        {
            if (_strength <= 1 || !Possession.IsPossessed(__instance) || !BearControl.Is(__instance))
            {
                return;
            }

            _strength = Mathf.Max(1, Mathf.RoundToInt(_strength * BearControl.SkinFactor));
        }
    }
}
