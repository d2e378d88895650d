/*
 * Decides which power the currently possessed zombie grants, and runs the timers behind those
 * powers. KindOf maps an entity class name prefix to a Kind. Begin sets Current, and End and Clear
 * reset it. The three Harmony patches below read Current together with Possession.IsPossessed to
 * redirect a thrower's throw, swap a rancher's spawned entity for the swarm, and steer a mutant's
 * spit. Invisibility upkeep and horde spawning advance only when Tick and SpawnTick are called,
 * and each call compares Time.time with its own stored deadline.
 */
using System.Collections.Generic;
using Audio;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    // Способности владения - крикунья, мутант, метатель, ранчер.

    public static class PossessionPowers
    {
        /// <summary>
        /// None means no power. Begin also uses it for pets and for any class name that KindOf does
        /// not recognise.
        /// </summary>
        public enum Kind { None, Thrower, Rancher, Screamer, Mutant }

        /// <summary>
        /// Set by Begin and reset by End and Clear. Every patch below also checks
        /// Possession.IsPossessed, so a power applies only when both agree.
        /// </summary>
        public static Kind Current = Kind.None;

        // Невидимость ранчера: ИИ сам не прицельный, а ближний зомби целит по зрению.
        public const float InvisTime = 15f;
        /// <summary>
        /// Measured from the end of invisibility. StartInvis sets _invisNext to _invisUntil + 30,
        /// so a full use allows a new start 45 s after the previous one. An early stop through
        /// BreakInvis or End restarts the 30 s from that moment.
        /// </summary>
        public const float InvisCooldown = 30f;
        /// <summary>
        /// Render fade used while invisible; 1 restores full opacity.
        /// </summary>
        public const float InvisFade = 0.25f;
        /// <summary>
        /// Minimum gap between Tick's scans that strip other entities' targets.
        /// </summary>
        public const float InvisClearPeriod = 0.25f;
        /// <summary>
        /// Time.time at which invisibility ends; 0 means not active, which Tick uses as its fast
        /// exit.
        /// </summary>
        private static float _invisUntil;
        private static float _invisNext;
        private static float _invisClear;

        public const float SwarmCooldown = 30f;
        /// <summary>
        /// Entity class name the spawn patch puts in place of the rancher's own spawn.
        /// </summary>
        public const string SwarmEntity = "necroInsectSwarm";
        /// <summary>
        /// Set true by the spawn patch when it swaps the entity; reset by Begin and Clear.
        /// </summary>
        public static bool SwarmSpawned;
        public static float SwarmReadyAt;

        // Крикунья: крик зовёт её орду.
        public const float HordeCooldown = 60f;
        /// <summary>
        /// Name of the game stage definition whose spawn groups fill the horde.
        /// </summary>
        public const string HordeSpawner = "ScoutGSList";
        /// <summary>
        /// Caps the whole queue, including entities still waiting from an earlier scream.
        /// </summary>
        public const int HordeMax = 40;
        public const float HordeSpawnStep = 0.2f;
        /// <summary>
        /// Minimum and maximum distance passed to GetMobRandomSpawnPosWithWater around the scream
        /// position.
        /// </summary>
        public const int HordeMinRange = 4;
        public const int HordeMaxRange = 14;
        /// <summary>
        /// Entity class ids waiting to spawn. SpawnTick takes them from the end, so the last one
        /// queued appears first.
        /// </summary>
        private static readonly List<int> _hordeQueue = new List<int>();
        private static float _hordeNext;
        private static float _hordeStep;
        private static Vector3 _hordeAt;
        /// <summary>
        /// Counts failed placement attempts. Only Scream resets it; a successful spawn does not.
        /// </summary>
        private static int _hordeFails;

        // Метатель: брошенный зомби летит туда, куда смотрит ведущий.
        public const float ThrowAimRange = 100f;
        public const float ThrowAimRadius = 1.5f;

        /// <summary>
        /// Requires Current to be Rancher as well as an unexpired timer, so it turns false as soon
        /// as End clears Current, even if time remained.
        /// </summary>
        public static bool Invisible
        {
            get { return Current == Kind.Rancher && Time.time < _invisUntil; }
        }

        /// <summary>
        /// Prefix match on the class name, for example a name starting with "zombieFrostclaw" gives
        /// Thrower. A null entity or an unknown class id gives None.
        /// </summary>
        public static Kind KindOf(EntityAlive _z)
        {
            EntityClass ec;
            if (_z == null || !EntityClass.list.TryGetValue(_z.entityClass, out ec))
            {
                return Kind.None;
            }
            string n = ec.entityClassName;
            if (n.StartsWith("zombieChuck") || n.StartsWith("zombieFrostclaw"))
            {
                return Kind.Thrower;
            }
            if (n.StartsWith("zombieRancher") || n.StartsWith("zombiePlagueSpitter"))
            {
                return Kind.Rancher;
            }
            if (n.StartsWith("zombieScreamer"))
            {
                return Kind.Screamer;
            }
            if (n.StartsWith("zombieMutated"))
            {
                return Kind.Mutant;
            }
            return Kind.None;
        }

        public static void Begin(EntityAlive _z, bool _pet)
        {
            // Pets get no power. Zeroing _invisUntil drops any leftover invisibility but keeps the
            // _invisNext cooldown.
            Current = _pet ? Kind.None : KindOf(_z);
            _invisUntil = 0f;
            SwarmSpawned = false;
        }

        public static void End(EntityAlive _z)
        {
            // Checked before Current is cleared below, because Invisible is false once Current is
            // None and the fade would then stay low.
            if (Invisible)
            {
                SetFade(_z, 1f);
                _invisNext = Time.time + InvisCooldown;
            }
            _invisUntil = 0f;
            Current = Kind.None;
        }

        // Полный сброс состояния способностей.
        public static void Clear()
        {
            Current = Kind.None;
            // Zeroes every timer, so all cooldowns are ready at once. It does not touch any
            // entity's fade.
            SwarmReadyAt = _hordeNext = _invisNext = _invisUntil = 0f;
            _hordeQueue.Clear();
            SwarmSpawned = false;
        }

        /// <summary>
        /// Does nothing while already invisible or cooling down. Example: a start at t=100 ends at
        /// 115, and the next start is allowed at 145.
        /// </summary>
        public static void StartInvis(EntityAlive _z)
        {
            if (Invisible)
            {
                return;
            }
            if (Time.time < _invisNext)
            {
                Debug.Log("[NecromancerTome] Possession: невидимость не готова - откат " +
                          (_invisNext - Time.time).ToString("F1") + " с");
                return;
            }
            _invisUntil = Time.time + InvisTime;
            _invisNext = _invisUntil + InvisCooldown;
            // A zero deadline makes the next Tick strip targets immediately instead of waiting a
            // period.
            _invisClear = 0f;
            SetFade(_z, InvisFade);
            Manager.BroadcastPlay(_z, "plaguesense", false);
            Debug.Log("[NecromancerTome] Possession: невидимость ранчера на " + InvisTime + " с");
        }

        /// <summary>
        /// No-op unless invisible. The cooldown restarts from now, so a break at t=105 makes
        /// invisibility ready again at 135.
        /// </summary>
        public static void BreakInvis(EntityAlive _z, string _why)
        {
            if (!Invisible)
            {
                return;
            }
            _invisUntil = 0f;
            _invisNext = Time.time + InvisCooldown;
            SetFade(_z, 1f);
            Debug.Log("[NecromancerTome] Possession: невидимость снята - " + _why);
        }

        // Полупрозрачность одержимого зомби.
        private static void SetFade(EntityAlive _z, float _fade)
        {
            if (_z == null)
            {
                return;
            }
            // Both the cap and the target are set, so the fade moves to the value and is held
            // there.
            _z.renderFadeMax = _fade;
            _z.renderFadeTarget = _fade;
        }

        public static void Tick(World _world, EntityAlive _z)
        {
            // Only a rancher with a running timer does any work here.
            if (Current != Kind.Rancher || _invisUntil <= 0f)
            {
                return;
            }
            // Natural expiry leaves _invisNext as StartInvis set it, unlike BreakInvis and End,
            // which restart the cooldown.
            if (Time.time >= _invisUntil)
            {
                _invisUntil = 0f;
                SetFade(_z, 1f);
                Debug.Log("[NecromancerTome] Possession: невидимость кончилась");
                return;
            }
            // Если движок сбросит полупрозрачность, ранчера опять будет видно - поддерживаем.
            _z.renderFadeMax = InvisFade;
            // Target stripping is throttled to once per InvisClearPeriod.
            if (Time.time < _invisClear)
            {
                return;
            }
            _invisClear = Time.time + InvisClearPeriod;
            // Scans every living entity in the world, not only nearby ones, and drops both attack
            // and revenge targets that point at the possessed zombie.
            for (int i = 0; i < _world.EntityAlives.Count; i++)
            {
                EntityAlive e = _world.EntityAlives[i];
                if (e == null || e == _z || e.IsDead())
                {
                    continue;
                }
                if (e.GetAttackTarget() == _z)
                {
                    e.SetAttackTarget(null, 0);
                }
                if (e.GetRevengeTarget() == _z)
                {
                    e.SetRevengeTarget(null);
                }
            }
        }

        public static float InvisLeft
        {
            get { return Invisible ? _invisUntil - Time.time : 0f; }
        }

        public static float InvisCooldownLeft
        {
            // Reports 0 while invisibility is active, because the cooldown only matters after it
            // ends.
            get { return Invisible ? 0f : Mathf.Max(0f, _invisNext - Time.time); }
        }

        public static float HordeCooldownLeft
        {
            get { return Mathf.Max(0f, _hordeNext - Time.time); }
        }

        // Крик крикуньи: её звук тревоги, потом орда из спавнера разведчиков.
        public static void Scream(EntityPlayerLocal _player, EntityAlive _z)
        {
            // The cooldown is taken before the spawner lookup, so a scream that finds no spawner
            // still costs 60 s.
            if (Time.time < _hordeNext)
            {
                Debug.Log("[NecromancerTome] Possession: крик не готов - откат " +
                          (_hordeNext - Time.time).ToString("F1") + " с");
                return;
            }
            _hordeNext = Time.time + HordeCooldown;
            string alert = _z.GetSoundAlert();
            if (!string.IsNullOrEmpty(alert))
            {
                Manager.BroadcastPlay(_z, alert, false);
            }
            GameStageDefinition def;
            if (!GameStageDefinition.TryGetGameStage(HordeSpawner, out def) || def.stages.Count == 0)
            {
                Debug.Log("[NecromancerTome] Possession: орды нет - нет спавнера " + HordeSpawner);
                return;
            }
            int stage = GameStageDefinition.CalcGameStageAround(_player);
            // Stage is computed around the player; the code falls back to the first stage when
            // GetStage returns null.
            GameStageDefinition.Stage st = def.GetStage(stage) ?? def.stages[0];
            int before = _hordeQueue.Count;
            int prev = -1;
            for (int i = 0; i < st.Count; i++)
            {
                GameStageDefinition.SpawnGroup g = st.GetSpawnGroup(i);
                // Each group makes at least 2 draws. A spawnCount of 0.7 truncates to 0 and
                // becomes 2, while 5 stays 5. Drawing stops once the queue holds HordeMax entries.
                int count = Mathf.Max(2, (int)g.spawnCount);
                for (int k = 0; k < count && _hordeQueue.Count < HordeMax; k++)
                {
                    // prev is carried by ref across all draws of this scream. Results of -1 or 0
                    // are not queued.
                    int c = EntityGroups.GetRandomFromGroup(g.groupName, ref prev);
                    if (c != -1 && c != 0)
                    {
                        _hordeQueue.Add(c);
                    }
                }
            }
            // A new scream moves the spawn centre and resets the step and fail count for
            // everything still queued, including leftovers from an earlier scream.
            _hordeAt = _z.position;
            _hordeStep = 0f;
            _hordeFails = 0;
            // Logs only the number added by this scream.
            Debug.Log("[NecromancerTome] Possession: крик крикуньи - орда " + (_hordeQueue.Count - before) +
                      " (стадия " + stage + ", ступень " + st.stageNum + ")");
        }

        // Орда появляется по одному зомби за шаг вокруг места крика.
        public static void SpawnTick(World _world)
        {
            if (_hordeQueue.Count == 0 || Time.time < _hordeStep)
            {
                return;
            }
            // The step advances before the placement attempt, so failures are also spaced 0.2 s
            // apart. The 21st failure, about 4 s in, drops the rest of the queue.
            _hordeStep = Time.time + HordeSpawnStep;
            Vector3 pos = Vector3.zero;
            if (!_world.GetMobRandomSpawnPosWithWater(_hordeAt, HordeMinRange, HordeMaxRange, 0, false, out pos))
            {
                if (++_hordeFails > 20)
                {
                    Debug.Log("[NecromancerTome] Possession: орде негде появиться, осталось " +
                              _hordeQueue.Count + " - отбой");
                    _hordeQueue.Clear();
                }
                return;
            }
            // Pops from the end of the list.
            int classId = _hordeQueue[_hordeQueue.Count - 1];
            _hordeQueue.RemoveAt(_hordeQueue.Count - 1);
            Entity e = EntityFactory.CreateEntity(classId, pos, new Vector3(0f, Random.Range(0f, 360f), 0f));
            e.SetSpawnerSource(EnumSpawnerSource.Dynamic);
            _world.SpawnEntityInWorld(e);
            EntityAlive a = e as EntityAlive;
            if (a != null && a.Buffs != null)
            {
                // Every horde member that is an EntityAlive with buffs gets the charm buff right
                // after spawning.
                a.Buffs.AddBuff("buffNecroDeviatorCharm");
            }
            if (_hordeQueue.Count == 0)
            {
                Debug.Log("[NecromancerTome] Possession: орда крикуньи вся на месте");
            }
        }

        // Метательная цель для направленного броска: враг, чьи габариты пересекает луч взгляда ведущего.
        // Если луч в никуда - остаётся переданная точка прицела.
        public static Vector3 ThrowTarget(World _world, EntityAlive _z, Vector3 _aimPoint)
        {
            // Without a camera the caller's aim point is returned unchanged.
            Transform cam = Possession.Player != null ? Possession.Player.cameraTransform : null;
            if (cam == null)
            {
                return _aimPoint;
            }
            Vector3 origin = cam.position + Origin.position;
            Vector3 dir = cam.forward;
            EntityAlive hit = null;
            float bestAlong = ThrowAimRange;
            // Keeps the nearest living entity whose chest lies within ThrowAimRadius of the view
            // ray and between 3.1 and bestAlong along it. Example: with dir (0,0,1) and to
            // (1,0,20), along is 20 and the squared offset is 1 ≤ 2.25, so it hits. bestAlong then
            // drops to 20, so farther entities are skipped.
            for (int i = 0; i < _world.EntityAlives.Count; i++)
            {
                EntityAlive e = _world.EntityAlives[i];
                if (e == null || e == _z || e.IsDead() || e == Possession.Player)
                {
                    continue;
                }
                Vector3 to = e.getChestPosition() - origin;
                float along = Vector3.Dot(to, dir);
                // Entities behind the camera or closer than 3.1 along the ray are ignored.
                if (along < 3.1f || along > bestAlong)
                {
                    continue;
                }
                if ((to - dir * along).sqrMagnitude <= ThrowAimRadius * ThrowAimRadius)
                {
                    bestAlong = along;
                    hit = e;
                }
            }
            return hit != null ? hit.getChestPosition() : _aimPoint;
        }
    }

    // Бросок метателя под владением идёт туда, куда смотрит прицел ведущего.
    [HarmonyPatch(typeof(ItemActionVomit), "GetActionEffectsValues")]
    public static class Patch_ItemActionVomit_GetActionEffectsValues_Possession
    {
        /// <summary>
        /// For a possessed thrower only, replaces the effect direction with Possession.ThrowAim and
        /// forces the result to 1.
        /// </summary>
        public static void Postfix(ItemActionData _actionData, ref Vector3 _direction, ref int __result)
        {
            if (!Possession.IsPossessed(_actionData != null ? _actionData.invData?.holdingEntity : null) ||
                PossessionPowers.Current != PossessionPowers.Kind.Thrower)
            {
                return;
            }
            _direction = Possession.ThrowAim;
            __result = 1;
        }
    }

    // Ранчер под владением вместо плевка выпускает рой насекомых.
    [HarmonyPatch(typeof(ItemActionSpawnEntity), "Spawn")]
    public static class Patch_ItemActionSpawnEntity_Spawn_Possession
    {
        /// <summary>
        /// __state keeps the original entity name only when the swap happens; otherwise it stays
        /// null and the Finalizer does nothing.
        /// </summary>
        public static void Prefix(ItemActionSpawnEntity __instance, ItemActionData _actionData, ref string __state)
        {
            if (!Possession.IsPossessed(_actionData != null ? _actionData.invData?.holdingEntity : null) ||
                PossessionPowers.Current != PossessionPowers.Kind.Rancher)
            {
                return;
            }
            __state = __instance.entityToSpawn;
            __instance.entityToSpawn = PossessionPowers.SwarmEntity;
            PossessionPowers.SwarmSpawned = true;
            Debug.Log("[NecromancerTome] Possession: ранчер выплюнул Рой фараона");
        }

        /// <summary>
        /// Runs even if Spawn throws, so the shared action never keeps the swarm name after the
        /// call.
        /// </summary>
        public static void Finalizer(ItemActionSpawnEntity __instance, string __state)
        {
            if (__state != null)
            {
                __instance.entityToSpawn = __state;
            }
        }
    }

    // Плевок мутанта летит туда, куда смотрит ведущий, по настоящей траектории снаряда.
    [HarmonyPatch(typeof(ProjectileMoveScript), "Fire")]
    public static class Patch_ProjectileMoveScript_Fire_PossessedSpit
    {
        /// <summary>
        /// Replaces the velocity the game computed for a possessed mutant's spit. Projectiles with
        /// a negative FlyTime are left alone.
        /// </summary>
        public static void Postfix(ProjectileMoveScript __instance, Vector3 _idealStartPos, Entity _firingEntity)
        {
            if (!Possession.IsPossessed(_firingEntity) ||
                PossessionPowers.Current != PossessionPowers.Kind.Mutant ||
                __instance.itemActionProjectile == null || __instance.itemActionProjectile.FlyTime < 0f)
            {
                return;
            }
            // A start y of exactly 0 is treated as no ideal start, and the projectile's own
            // position is used instead.
            Vector3 start = _idealStartPos.y != 0f
                ? _idealStartPos
                : __instance.transform.position + Origin.position;
            // Adds up to 0.4 of random scatter around the target.
            Vector3 need = Possession.SpitTarget(start) + Random.insideUnitSphere * 0.4f - start;
            // Flight time is distance / 12, clamped to 0.2 to 1.2. A 6 m shot takes 0.5; a 24 m
            // shot would take 2, so it is clamped to 1.2 and flies faster than 12 per second.
            float t = Mathf.Clamp(need.magnitude / 12f, 0.2f, 1.2f);
            __instance.velocity = need / t;
            // Shifts vertical speed by half of gravity times flight time. This is the term that
            // lets a constant-gravity arc from start reach the target after time t, and its
            // direction follows the sign of gravity.
            __instance.velocity.y -= __instance.gravity * 0.5f * t;
            __instance.flyDirection = __instance.velocity.normalized;
        }
    }
}
