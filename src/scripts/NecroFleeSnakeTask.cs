using GamePath;
using System;
using System.Diagnostics;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// AI task that makes a scared zombie run away - from the snake position or from a given threat -
    /// until the fear time runs out or, with a threat, until it is far enough away.
    /// </summary>
    public class NecroFleeSnakeTask : EAIBase
    {
        /// <summary>
        /// Passed to AddTask when Scare or ScareFrom first attaches the task to a zombie.
        /// </summary>
        public const int Priority = 1;
        /// <summary>
        /// Distance from the zombie to the chosen flee point, for both the generated point and the
        /// straight-line fallback.
        /// </summary>
        public const float FleeDistance = 20f;
        /// <summary>
        /// Scare and Refresh set the end to now plus 4 s, so repeated calls restart the window
        /// rather than add to it.
        /// </summary>
        public const float FearSeconds = 4f;
        /// <summary>
        /// Update picks a new flee point and path once every 40 Update calls.
        /// </summary>
        public const int RetargetTicks = 40;
        /// <summary>
        /// Default speed; Scare restores it because an earlier ScareFrom may have replaced it.
        /// </summary>
        public const float FleeSpeed = 1.5f;

        /// <summary>
        /// Shared by every flee task and used whenever HasThreat is false.
        /// </summary>
        public static Vector3 SnakePos;
        /// <summary>
        /// 0 ends the flight: CanExecute and Continue both need Time.time below this.
        /// </summary>
        public float Until;                 // конец бегства по Time.time
        public bool HasThreat;
        public Vector3 Threat;
        public float Speed = FleeSpeed;

        /// <summary>
        /// The one the zombie flees from; it is dropped as attack/revenge target when the task resets.
        /// </summary>
        public EntityAlive FleeFrom;
        /// <summary>
        /// Set by FindFleePos and used both as the path goal and as the look point.
        /// </summary>
        private Vector3 targetPos;
        /// <summary>
        /// Counts down once per Update; a path is recomputed when it is no longer above zero.
        /// </summary>
        private int retargetTicks;

        public override void Init(EntityAlive _theEntity)
        {
            base.Init(_theEntity);
            MutexBits = 3;
            executeDelay = 0.1f;
        }

        public override bool CanExecute()
        {
            // FindFleePos always returns true, so it is called here only to set targetPos.
            // Short-circuiting skips it once fear has ended or the zombie is already far enough
            // away.
            return Time.time < Until && !FarEnough() && FindFleePos();
        }

        /// <summary>
        /// Alert sounds are limited: at most <see cref="MaxAlertsPerFrame"/> per frame.
        /// </summary>
        private static int _alertFrame = -1;
        /// <summary>
        /// Shared by all flee tasks; the first Start in a new frame resets it.
        /// </summary>
        private static int _alertCount;
        public const int MaxAlertsPerFrame = 2;

        public override void Start()
        {
            // A random start staggers path recalculation among zombies scared on the same frame. A
            // start of 0 or 1 makes the first Update recalculate at once.
            retargetTicks = theEntity.rand.RandomRange(0, 30);
            // A pending path calculation would overwrite our flee route - remove it.
            PathFinderThread.Instance.RemovePathsFor(theEntity.entityId);
            if (_alertFrame != Time.frameCount)
            {
                _alertFrame = Time.frameCount;
                _alertCount = 0;
            }
            var sound = theEntity.GetSoundAlert();
            // The count only rises when there is a sound, so zombies without an alert sound do not
            // use up the per-frame budget.
            if (sound != null && ++_alertCount <= MaxAlertsPerFrame)
                theEntity.PlayOneShot(sound, false, false, false, null, 1f);
        }

        public override void Reset()
        {
            if (FleeFrom != null)
            {
                // This must be checked before FleeFrom is cleared. Once FleeFrom is null,
                // FarEnough is false, so CanExecute would restart the flight until Until runs out.
                if (FarEnough())
                    Until = 0;
                // The threat may have been picked up again as a target during the flight.
                ForgetNow(theEntity, FleeFrom);
                FleeFrom = null;
            }
            theEntity.moveHelper.Stop();
            theEntity.SetLookPosition(Vector3.zero);
        }

        public override bool Continue()
        {
            // The flee point is not recomputed here; Update does that on its own countdown.
            return Time.time < Until && !theEntity.IsDead() && !FarEnough();
        }

        /// <summary>
        /// Per-task log throttle: at most one diagnostic line every 3 s.
        /// </summary>
        private float _diagTime;

        public override void Update()
        {
            var path = theEntity.navigator.getPath();
            // Only checked while a path exists.
            if (path != null)
                theEntity.moveHelper.CalcIfUnreachablePos();
            theEntity.SetLookPosition(targetPos + Vector3.up * 0.8f);

            if (Time.time > _diagTime)
            {
                _diagTime = Time.time + 3f;
                string msg = $"[NecromancerTome] NecroFleeSnakeTask: {theEntity.entityId} " +
                             $"поз {theEntity.position.ToString("F0")} цель {targetPos.ToString("F0")} " +
                             $"путь {(path != null ? path.NodeCountRemaining() + " узл." : "нет")} " +
                             $"считается {PathFinderThread.Instance.IsCalculatingPath(theEntity.entityId)} " +
                             $"скор {Speed.ToString("F2")}";
                UnityEngine.Debug.Log(msg);
            }
            // The countdown keeps falling while a path for this zombie is still being calculated.
            // Once that finishes, the next Update recalculates.
            if (--retargetTicks > 0 || PathFinderThread.Instance.IsCalculatingPath(theEntity.entityId))
                return;

            // Reset before recomputing, so a slow or failed search still waits a full interval.
            retargetTicks = RetargetTicks;
            var sw = Stopwatch.StartNew();
            // Refreshes targetPos, which FindPath then uses.
            FindFleePos();
            theEntity.FindPath(targetPos, Speed, true, this);
            if (sw.Elapsed.TotalMilliseconds > 3)
                UnityEngine.Debug.Log($"[NecromancerTome] NecroFleeSnakeTask: долгий перерасчёт у {theEntity.entityId} - {sw.Elapsed.TotalMilliseconds.ToString("F1")} мс");
        }

        /// <summary>
        /// Picks a point <see cref="FleeDistance"/> away from the threat; if none is found, the point
        /// straight along the flee direction is used.
        /// </summary>
        private bool FindFleePos()
        {
            // Fleeing until far enough - run from where the threat is now.
            if (FleeFrom != null && FarDistance > 0)
                Threat = FleeFrom.position;
            // Points from the threat to the zombie; only the horizontal part is kept.
            var awayDir = theEntity.position - (HasThreat ? Threat : SnakePos);
            awayDir.y = 0;
            // When the zombie stands within 0.1 m of the threat, there is no usable direction, so
            // a random horizontal one is used.
            if (awayDir.sqrMagnitude < 0.01f)
            {
                awayDir = UnityEngine.Random.insideUnitSphere;
                awayDir.y = 0;
            }
            Vector3 pos = RandomPositionGenerator.CalcPositionInDirection(theEntity, theEntity.position, awayDir, FleeDistance, 60);
            // A y of 0 counts as "no point found". Example: zombie at (0,0,0), threat at (3,0,4),
            // direction (-3,0,-4); the fallback is (-12,0,-16), 20 m away.
            targetPos = pos.y != 0 ? pos : theEntity.position + awayDir.normalized * FleeDistance;
            // Moves the goal onto a block that can support it.
            targetPos = theEntity.world.FindSupportingBlockPos(targetPos);
            return true;
        }

        /// <summary>
        /// Extends the fear of a zombie that already has the flee task; false if it has none.
        /// </summary>
        public static bool Refresh(EntityAlive _e)
        {
            // An entity without an AI manager counts as having no task.
            var t = _e.aiManager?.tasks.GetTask<NecroFleeSnakeTask>();
            if (t == null)
                return false;
            // Only the end time changes; threat, speed and FleeFrom keep their current values.
            t.Until = Time.time + FearSeconds;
            return true;
        }

        public static void Scare(EntityAlive _e)
        {
            if (_e.aiManager == null)
                return;
            // Wake a sleeper first so the flight can take effect.
            _e.ConditionalTriggerSleeperWakeUp();
            var task = _e.aiManager.tasks.GetTask<NecroFleeSnakeTask>();
            if (task == null)
            {
                // Created once per zombie; later calls reuse and reconfigure the same task.
                task = new NecroFleeSnakeTask();
                task.Init(_e);
                _e.aiManager.tasks.AddTask(Priority, task);
                UnityEngine.Debug.Log($"[NecromancerTome] NecroFleeSnakeTask: зомби {_e.entityId} в ужасе");
            }
            // These fields clear any earlier ScareFrom setup, so the zombie flees from SnakePos on
            // a plain timer.
            task.HasThreat = false;
            task.Speed = FleeSpeed;
            task.FleeFrom = null;
            task.FarDistance = 0;
            task.Until = Time.time + FearSeconds;
        }

        private bool FarEnough()
        {
            // Squared distances avoid a square root. Example: FarDistance 10 is reached once the
            // squared distance exceeds 100.
            if (FarDistance > 0 && FleeFrom != null)
                return (theEntity.position - FleeFrom.position).sqrMagnitude > FarDistance * FarDistance;
            // Without a far distance or a threat entity, only the timer ends the flight.
            return false;
        }

        /// <summary>
        /// Flee from a given threat with the given speed, for at most the given time or,
        /// with a positive far distance, until that far from the threat.
        /// </summary>
        public float FarDistance;
        public static void ScareFrom(EntityAlive _e, EntityAlive _threat, float _seconds,
            float _speed, float _farDistance = 0)
        {
            if (_e.aiManager == null)
                return;
            _e.ConditionalTriggerSleeperWakeUp();
            var task = _e.aiManager.tasks.GetTask<NecroFleeSnakeTask>();
            if (task == null)
            {
                task = new NecroFleeSnakeTask();
                task.Init(_e);
                _e.aiManager.tasks.AddTask(Priority, task);
            }
            task.HasThreat = true;
            // A snapshot. FindFleePos updates it from FleeFrom only when FarDistance is positive;
            // otherwise the zombie flees from where the threat stood at this call.
            task.Threat = _threat.position;
            task.Speed = _speed;
            task.FleeFrom = _threat;
            task.FarDistance = _farDistance;
            task.Until = Time.time + _seconds;
            // Drop the threat as a target right away.
            ForgetNow(_e, _threat);
            AstarManager.Instance?.AddLocation(_e.position, RetargetTicks);
            UnityEngine.Debug.Log($"[NecromancerTome] NecroFleeSnakeTask: зомби {_e.entityId} отрицание - бежит до {_farDistance} м (не дольше {_seconds} с), скор {_speed}");
        }

        /// <summary>Drops the given entity as attack and revenge target.</summary>
        public static void ForgetNow(EntityAlive _e, EntityAlive _who)
        {
            // Targets are cleared only when they are this entity; other targets stay.
            if (_e.GetAttackTarget() == _who)
                _e.SetAttackTarget(null, 0);
            if (_e.GetRevengeTarget() == _who)
                _e.SetRevengeTarget(null);
        }

        public override string ToString()
        {
            // The remaining time goes negative once the fear has run out.
            return $"{base.ToString()}, flee to {targetPos}, {(Until - Time.time).ToString("F1")} s";
        }
    }
}
