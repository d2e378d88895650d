/*
 * Lets the local player steer a snake entity in place of their own body. Begin saves and resets
 * shared static state, adds a chunk observer at the snake and shrinks the player's own view
 * distance; End undoes these. Update runs per frame: it reads input, moves the world-space
 * position _pos in collision-checked sub-steps or dashes at Target, then writes _pos to the entity
 * and runs timed checks. Every physics query subtracts Origin.position to get from world space to
 * Unity space. PlaceCamera sets the camera at the snake's eyes and recomputes Target, which Update
 * uses when the primary action is pressed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace NecromancerTome
{
    public static class SnakeControl
    {
        /// <summary>
        /// World units per second on foot; Update multiplies it by frame time, so 60 fps moves 0.1
        /// per frame.
        /// </summary>
        public const float WalkSpeed = 6f;

        public const float RunSpeed = 16.5f;

        public const float Gravity = 20f;

        public const float JumpSpeed = 10f;

        /// <summary>
        /// Speed while the secondary action is held, far below walking speed.
        /// </summary>
        public const float FlySpeed = 1.1f;

        /// <summary>
        /// Longest sub-step handed to TryStep. A run frame of 16.5 × 0.05 s = 0.825 becomes
        /// CeilToInt(3.3) = 4 parts of about 0.206 each.
        /// </summary>
        public const float MaxStep = 0.25f;

        /// <summary>
        /// Written into AnimForward while walking. It is static rather than const, so other code
        /// may assign it.
        /// </summary>
        public static float AnimWalk = 0.25f;

        public static float AnimRun = 0.6f;

        public const float EyeUp = 0.5f;

        /// <summary>
        /// Negative, so the eye sits behind the head along the facing. With a head 0.5 forward, the
        /// eye ends 0.7 behind the snake's origin.
        /// </summary>
        public const float EyeForward = -1.2f;

        public const float RadiationCheckPeriod = 2f;

        /// <summary>
        /// Radiation reports only when the biome value at the snake is strictly above this.
        /// </summary>
        public const float RadiationThreshold = 2.5f;

        /// <summary>
        /// FindTarget keeps foes whose chest is within this distance of the snake.
        /// </summary>
        public const float TargetRange = 30f;

        /// <summary>
        /// Largest distance a chest may lie from the camera ray and still be picked.
        /// </summary>
        public const float TargetRadius = 0.9f;

        /// <summary>
        /// Mask for terrain-only casts: Ground, Fall, the camera clamp and the ground-only Inside
        /// tests.
        /// </summary>
        public const int TerrainMask = 65536;

        /// <summary>
        /// Mask for body collision: Blocked, and Inside while walking.
        /// </summary>
        public const int WallMask = 1073807360;

        /// <summary>
        /// Sphere radius used by Blocked.
        /// </summary>
        public const float BodyRadius = 0.25f;

        /// <summary>
        /// Height above _pos where Inside is probed.
        /// </summary>
        public const float BodyUp = 0.35f;

        /// <summary>
        /// Longest upward ray Inside casts while looking for a surface above the point.
        /// </summary>
        public const float InsideProbe = 32f;

        /// <summary>
        /// IsUndead matches entities that carry this tag.
        /// </summary>
        private static readonly FastTags<TagGroup.Global> UndeadTag = FastTags<TagGroup.Global>.Parse("zombie");

        public const string ToolbeltWindow = "toolbelt";

        /// <summary>
        /// True from Begin until End. Update returns false at once when it is unset, and OnBurst
        /// ignores events.
        /// </summary>
        public static bool Controlling;

        /// <summary>
        /// Set on every Update: 0 when idle, AnimWalk or AnimRun when moving, and AnimRun
        /// throughout a dash.
        /// </summary>
        public static float AnimForward;

        private static float _radiationCheck;

        private static bool _flying;

        /// <summary>
        /// Seconds KeepOut still waits after an Eject failed, so the 975-candidate search is not
        /// repeated every frame.
        /// </summary>
        private static float _ejectWait;

        /// <summary>
        /// Built on first use and kept sorted by EjectCost, so Eject takes the cheapest free spot.
        /// </summary>
        private static Vector3[] _ejectOffsets;

        public const float BodyDangerRange = 10f;

        /// <summary>
        /// True when a foe is within BodyDangerRange of the player's own body. CheckBody refreshes
        /// it every 0.5 s.
        /// </summary>
        public static bool BodyDanger;

        private static float _bodyCheck;

        public const float DashSpeed = 60f;

        /// <summary>
        /// Distance short of the target at which a dash stops and strikes.
        /// </summary>
        public const float DashStop = 0.6f;

        public const string AttackSound = "snakeattack";

        /// <summary>
        /// Non-null while a dash runs. While set, flight is refused and the activate action does
        /// not eject.
        /// </summary>
        private static EntityAlive _dashTarget;

        /// <summary>
        /// Seconds that movement input is ignored after a strike. Look still runs during this time.
        /// </summary>
        public const float KillFreeze = 0.35f;

        /// <summary>
        /// Seconds a burst effect stays pinned to the snake.
        /// </summary>
        public const float BurstFollow = 1f;

        private static float _freeze;

        /// <summary>
        /// Entity id of the last struck target, or -1. OnBurst accepts an effect only for this id.
        /// </summary>
        private static int _killId = -1;

        /// <summary>
        /// Extra velocity that Update pushes through TryStep and damps each frame. Begin clears it,
        /// as does a blocked push step.
        /// </summary>
        private static Vector3 _kick;

        public const float KickSpeed = 14f;

        public const float KickUp = 8f;

        public const float KickDamping = 3f;

        /// <summary>
        /// Ids of dash victims. They are added before the damage is applied and removed again if
        /// the victim survives.
        /// </summary>
        public static readonly HashSet<int> NoLoot = [];

        public static readonly HashSet<int> NoXp = [];

        private static Transform _burst;

        /// <summary>
        /// Offset of the effect from the snake in Unity space, taken when OnBurst accepts it.
        /// </summary>
        private static Vector3 _burstOffset;

        private static float _burstFollow;

        /// <summary>
        /// Countdown that Update passes to Sleepers by ref.
        /// </summary>
        private static float _sleeperCheck;

        public const float SenseRange = 30f;

        /// <summary>
        /// Beyond SenseRange but within this range, a marker that is already placed stays. This gap
        /// keeps markers from flickering at the 30 mark.
        /// </summary>
        public const float SenseDropRange = 60f;

        public const string SenseNavObject = "zombie";

        private static float _senseCheck;

        /// <summary>
        /// Ids that currently carry the SenseNavObject marker.
        /// </summary>
        private static readonly HashSet<int> _sensed = [];

        private static readonly Queue<int> _fearQueue = new Queue<int>();

        /// <summary>
        /// Mirrors _fearQueue so that Sense never queues an id twice.
        /// </summary>
        private static readonly HashSet<int> _fearQueued = [];

        private static float _fearCheck;

        private static NecroMapMarker.Marker _mapNav;

        /// <summary>
        /// FearQueue scares at most one foe per interval.
        /// </summary>
        public const float FearInterval = 0.25f;

        /// <summary>
        /// View distance of the player's own observer saved by Begin, or -1 when none was saved.
        /// </summary>
        public static int FullViewDim
        {
            get { return _bodyViewDim; }
        }

        /// <summary>
        /// Observer that keeps chunks loaded around the snake. Update moves it to _pos each frame.
        /// </summary>
        private static global::ChunkManager.ChunkObserver _observer;

        private static int _bodyViewDim = -1;

        /// <summary>
        /// Foe under the crosshair, recomputed by PlaceCamera. It may be null.
        /// </summary>
        public static EntityAlive Target;

        /// <summary>
        /// Snake position in world space, not in Unity space.
        /// </summary>
        private static Vector3 _pos;

        private static float _vy;

        private static bool _airborne;

        /// <summary>
        /// Camera yaw follows the mouse, while _snakeYaw eases toward it so the body turns
        /// smoothly.
        /// </summary>
        private static float _yaw;

        private static float _pitch;

        private static float _snakeYaw;

        private static bool _loggedCamera;

        /// <summary>
        /// -1 means the head offset has not been measured yet. Begin resets it so PlaceCamera
        /// measures again.
        /// </summary>
        private static float _headForward = -1f;

        private static float _headUp;

        private static bool _screenEffectsLogged;

        /// <summary>
        /// Must run before Update. It resets every piece of per-session state, so a snake that is
        /// taken over again does not inherit a dash, a freeze or queued ids.
        /// </summary>
        public static void Begin(EntityPlayerLocal _player, EntityAlive _snake)
        {
            _pos = _snake.position;
            _vy = 0f;
            _airborne = false;
            _yaw = _player.rotation.y;
            // Euler(-_pitch, …) turns -15 into +15 about X, which tilts the view 15 degrees down.
            _pitch = -15f;
            _snakeYaw = _snake.rotation.y;
            // Fly and no-collision modes are set because Update places the entity directly each
            // frame with its motion zeroed.
            _snake.IsFlyMode.Value = true;
            _snake.IsNoCollisionMode.Value = true;
            _loggedCamera = false;
            _headForward = -1f;
            _dashTarget = null;
            _freeze = 0f;
            _kick = Vector3.zero;
            _flying = false;
            _ejectWait = 0f;
            _killId = -1;
            _burst = null;
            _sleeperCheck = 0f;
            _senseCheck = 0f;
            _fearQueue.Clear();
            _fearQueued.Clear();
            _fearCheck = 0f;
            // Hides any marker left from an earlier session before a new one is shown.
            NecroMapMarker.Hide(ref _mapNav);
            _mapNav = NecroMapMarker.Show(_snake, "necroSnakeSpirit");
            Target = null;
            _radiationCheck = 0f;
            BodyDanger = false;
            _bodyCheck = 0f;
            _observer = GameManager.Instance.AddChunkObserver(_pos, true, GameUtils.GetViewDistance(), -1);
            ChunkManager.ChunkObserver own = _player.ChunkObserver;
            // Shrinks the player's own observer to 3 only when it is larger, and saves the old
            // value for End. A value of 3 or less is left as is and nothing is saved.
            if (own != null && own.viewDim > 3)
            {
                _bodyViewDim = own.viewDim;
                own.viewDim = 3;
            }
            Controlling = true;
            _player.PlayerUI?.windowManager.Close(ToolbeltWindow);
            LogScreenEffectsOnce(_player);
            SnakeVision.On(_player);
            UnityEngine.Debug.Log("[NecromancerTome] SnakeControl: управление на змее, наблюдатель чанков " + _observer.id + ", дальность " + _observer.viewDim);
        }

        /// <summary>
        /// Logs the shader properties of each loaded screen effect once. The flag is never reset,
        /// so this happens only once per run. Colours use two decimals, floats up to three,
        /// textures print as "tex", and other property types are skipped.
        /// </summary>
        private static void LogScreenEffectsOnce(EntityPlayerLocal _player)
        {
            if (_screenEffectsLogged || _player.ScreenEffectManager == null)
            {
                return;
            }
            _screenEffectsLogged = true;
            foreach (global::ScreenEffects.ScreenEffect effect in _player.ScreenEffectManager.loadedEffects)
            {
                Material material = effect != null ? effect.Material : null;
                if (material == null || material.shader == null)
                {
                    continue;
                }
                System.Text.StringBuilder props = new System.Text.StringBuilder();
                Shader shader = material.shader;
                for (int i = 0; i < shader.GetPropertyCount(); i++)
                {
                    string name = shader.GetPropertyName(i);
                    switch (shader.GetPropertyType(i))
                    {
                        case ShaderPropertyType.Color:
                            props.Append(' ').Append(name).Append('=').Append(material.GetColor(name).ToString("F2"));
                            break;
                        case ShaderPropertyType.Float:
                        case ShaderPropertyType.Range:
                            props.Append(' ').Append(name).Append('=').Append(material.GetFloat(name).ToString("0.###"));
                            break;
                        case ShaderPropertyType.Texture:
                            props.Append(' ').Append(name).Append("=tex");
                            break;
                    }
                }
                UnityEngine.Debug.Log("[NecromancerTome] ScreenEffect '" + effect.Name + "' shader '" + shader.name + "':" + props);
            }
        }

        /// <summary>
        /// Clears sensed markers while the world still exists, restores the saved view distance
        /// only if one was saved, and removes the observer only when a world exists. Otherwise the
        /// observer reference is just dropped.
        /// </summary>
        public static void End()
        {
            ClearSense();
            NecroMapMarker.Hide(ref _mapNav);
            _fearQueue.Clear();
            _fearQueued.Clear();
            Controlling = false;
            EntityPlayerLocal player = GameManager.Instance?.World?.GetPrimaryPlayer();
            SnakeVision.Off(player);
            if (_bodyViewDim > 0)
            {
                if (player?.ChunkObserver != null)
                {
                    player.ChunkObserver.viewDim = _bodyViewDim;
                }
            }
            _bodyViewDim = -1;
            _dashTarget = null;
            Target = null;
            BodyDanger = false;
            if (_observer != null)
            {
                if (GameManager.Instance != null && GameManager.Instance.World != null)
                {
                    GameManager.Instance.RemoveChunkObserver(_observer);
                }
                _observer = null;
            }
        }

        /// <summary>
        /// Returns true when the snake has stood in radiation above the threshold. A modal window
        /// blocks both look and movement input. A kill freeze blocks only movement.
        /// </summary>
        public static bool Update(EntityPlayerLocal _player, EntityAlive _snake)
        {
            if (!Controlling)
            {
                return false;
            }
            global::World world = GameManager.Instance.World;
            float dt = Time.deltaTime;
            bool ui = _player.PlayerUI != null && _player.PlayerUI.windowManager.IsModalWindowOpen();
            PlayerActionsLocal input = _player.playerInput;
            Vector2 stick = Vector2.zero;
            bool run = false;
            bool jump = false;
            bool jumping = false;
            bool down = false;
            bool dashPressed = false;
            if (_freeze > 0f)
            {
                _freeze -= dt;
            }
            FollowBurst(dt);
            if (!ui && input != null)
            {
                Look();
            }
            if (!ui && input != null && _freeze <= 0f)
            {
                stick = new Vector2(input.Move.X, input.Move.Y);
                run = input.Run.IsPressed;
                jump = input.Jump.WasPressed;
                jumping = input.Jump.IsPressed;
                down = input.Crouch.IsPressed || input.ToggleCrouch.IsPressed;
                dashPressed = input.Primary.WasPressed;
                // Activate ejects the snake to a free walking spot at least 0.5 away, unless a
                // dash is running.
                if (input.Activate.WasPressed || input.PermanentActions.Activate.WasPressed)
                {
                    if (_dashTarget == null)
                    {
                        Eject(world, false, 0.5f);
                    }
                }
            }
            bool wantFly = !ui && input != null && input.Secondary.IsPressed && _dashTarget == null;
            // Switching flight on or off zeroes vertical speed. Leaving flight marks the snake
            // airborne, so Fall starts from rest.
            if (wantFly != _flying)
            {
                _flying = wantFly;
                _vy = 0f;
                _airborne = !wantFly;
                UnityEngine.Debug.Log("[NecromancerTome] SnakeControl: полёт " + (wantFly ? "вкл" : "выкл"));
            }
            // A dash starts only on the primary action's press frame, and only if PlaceCamera
            // found a Target.
            if (_dashTarget == null && dashPressed && Target != null)
            {
                _dashTarget = Target;
                _vy = 0f;
                _airborne = false;
                Audio.Manager.BroadcastPlay(_snake, _snake.position, AttackSound);
                UnityEngine.Debug.Log("[NecromancerTome] SnakeControl: рывок к " + _dashTarget.EntityName + " (" + _dashTarget.entityId + "), " + (_dashTarget.position - _pos).magnitude.ToString("F1") + " м");
            }
            // While dashing, normal movement, Fall, Sleepers, Sense and FearQueue are skipped.
            // KeepOut runs only on the frame the dash ends.
            if (_dashTarget != null)
            {
                Dash(_player);
                if (_dashTarget == null)
                {
                    KeepOut(world, dt);
                }
                _observer?.SetPosition(_pos);
                _snake.SetPosition(_pos, true);
                _snake.SetRotation(new Vector3(0f, _snakeYaw, 0f));
                _snake.motion = Vector3.zero;
                _snake.moveDirection = Vector3.zero;
                AnimForward = AnimRun;
                CheckBody(world, _player, _snake, dt);
                return Radiation(world, dt);
            }
            Quaternion facing = Quaternion.Euler(0f, _yaw, 0f);
            Vector3 wish = facing * Vector3.forward * stick.y + facing * Vector3.right * stick.x;
            // In flight, forward follows the camera pitch, and jump and crouch add vertical input
            // of +1 and -1.
            if (_flying)
            {
                wish = Quaternion.Euler(-_pitch, _yaw, 0f) * Vector3.forward * stick.y
                    + facing * Vector3.right * stick.x
                    + Vector3.up * ((jumping ? 1f : 0f) - (down ? 1f : 0f));
            }
            // Only input longer than 1 is normalised, so a half-pressed stick keeps half speed. A
            // diagonal (1, 1) of length 1.414 drops to 1.
            if (wish.sqrMagnitude > 1f)
            {
                wish.Normalize();
            }
            bool moving = wish.sqrMagnitude > 0.01f;
            if (moving)
            {
                float speed = _flying ? FlySpeed : (run ? RunSpeed : WalkSpeed);
                Vector3 step = wish * speed * dt;
                // Splits the frame's move into parts no longer than MaxStep.
                int parts = Mathf.Max(1, Mathf.CeilToInt(step.magnitude / MaxStep));
                Vector3 part = step / parts;
                for (int i = 0; i < parts; i++)
                {
                    // Tries the full part, then X alone, then Z alone, then Y alone in flight, so
                    // the snake slides along walls. When all of them fail, the remaining parts are
                    // dropped.
                    if (!TryStep(world, part) && !TryStep(world, new Vector3(part.x, 0f, 0f)) && !TryStep(world, new Vector3(0f, 0f, part.z)) && (!_flying || !TryStep(world, new Vector3(0f, part.y, 0f))))
                    {
                        break;
                    }
                }
            }
            if (_kick.sqrMagnitude > 0.01f)
            {
                Vector3 push = _kick * dt;
                int parts = Mathf.Max(1, Mathf.CeilToInt(push.magnitude / MaxStep));
                for (int i = 0; i < parts; i++)
                {
                    if (!TryStep(world, push / parts))
                    {
                        _kick = Vector3.zero;
                        break;
                    }
                }
                // At 60 fps this keeps exp(-0.05) ≈ 0.951 of the kick each frame.
                _kick *= Mathf.Exp(-KickDamping * dt);
            }
            // At 60 fps, t = 0.2, so the body closes a fifth of the remaining angle each frame.
            _snakeYaw = Mathf.LerpAngle(_snakeYaw, _yaw, dt * 12f);
            if (!_flying)
            {
                Fall(world, dt, jump);
            }
            // Runs after the move so that a step ending inside geometry is corrected before the
            // entity is placed.
            KeepOut(world, dt);
            _observer?.SetPosition(_pos);
            _snake.SetPosition(_pos, true);
            _snake.SetRotation(new Vector3(0f, _snakeYaw, 0f));
            _snake.motion = Vector3.zero;
            _snake.moveDirection = Vector3.zero;
            AnimForward = moving ? (run ? AnimRun : AnimWalk) : 0f;
            CheckBody(world, _player, _snake, dt);
            Sleepers(world, _player, _pos, ref _sleeperCheck, dt);
            Sense(world, _snake, dt);
            FearQueue(world, _snake, dt);
            return Radiation(world, dt);
        }

        /// <summary>
        /// Each FearInterval, dequeues ids until one foe is still eligible and within SenseRange,
        /// scares it and stops. Ids that fail are discarded. Removing an id from _fearQueued lets
        /// Sense queue it again later.
        /// </summary>
        private static void FearQueue(global::World _world, EntityAlive _snake, float _dt)
        {
            _fearCheck -= _dt;
            if (_fearCheck > 0f || _fearQueue.Count == 0)
            {
                return;
            }
            _fearCheck = FearInterval;
            bool bloodmoon =
                _world.aiDirector?.BloodMoonComponent?.BloodMoonActive == true;
            while (_fearQueue.Count > 0)
            {
                int id = _fearQueue.Dequeue();
                _fearQueued.Remove(id);
                EntityAlive foe = _world.GetEntity(id) as EntityAlive;
                if (foe == null || bloodmoon
                    || _world.IsRemote()
                    || !IsFoe(foe, _snake) || !IsUndead(foe))
                {
                    continue;
                }
                if ((foe.position - _pos).sqrMagnitude > SenseRange * SenseRange)
                {
                    continue;
                }
                NecroFleeSnakeTask.Scare(foe);
                return;
            }
        }

        /// <summary>
        /// Moves _pos toward the target at DashSpeed. Once the remaining distance minus DashStop
        /// fits in one step, it snaps to DashStop short of the target horizontally, at the target's
        /// height, and strikes. At 60 fps a step is 1, so a target 10 away takes about 10 frames.
        /// </summary>
        private static void Dash(EntityPlayerLocal _player)
        {
            EntityAlive target = _dashTarget;
            if (target == null || target.IsDead() || target.IsMarkedForUnload())
            {
                _dashTarget = null;
                return;
            }
            Vector3 to = target.position - _pos;
            float dist = to.magnitude;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            if (flat.sqrMagnitude > 0.0001f)
            {
                _snakeYaw = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
            }
            float step = DashSpeed * Time.deltaTime;
            if (dist - DashStop > step)
            {
                _pos += to / dist * step;
                return;
            }
            _pos = target.position - (flat.sqrMagnitude > 0.0001f ? flat.normalized * DashStop : Vector3.zero);
            _dashTarget = null;
            _freeze = KillFreeze;
            _killId = target.entityId;
            // The id is marked before DamageEntity, so whatever handles the death during that call
            // already sees the mark.
            NoLoot.Add(target.entityId);
            NoXp.Add(target.entityId);
            NecroBurst.Pending.Add(target.entityId);
            target.DamageEntity(
                new DamageSourceEntity(EnumDamageSource.External, EnumDamageTypes.Piercing, _player.entityId),
                99999, false, 1f);
            if (target.IsDead())
            {
                NecroChallenges.Award("necroStatSnakeKill", 1);
            }
            else
            {
                NecroBurst.Pending.Remove(target.entityId);
                NoLoot.Remove(target.entityId);
                NoXp.Remove(target.entityId);
            }
            UnityEngine.Debug.Log("[NecromancerTome] SnakeControl: удар по " + target.EntityName + ", " + (target.IsDead() ? "убит" : "ВЫЖИЛ"));
        }

        /// <summary>
        /// Accepts only the first effect for the last struck entity, because _killId is cleared
        /// here. The offset is kept in Unity space relative to the snake.
        /// </summary>
        public static void OnBurst(EntityAlive _victim, Transform _effect)
        {
            if (!Controlling || _victim == null || _victim.entityId != _killId || _effect == null)
            {
                return;
            }
            _killId = -1;
            _burst = _effect;
            _burstOffset = _effect.position - (_pos - Origin.position);
            _burstFollow = BurstFollow;
        }

        /// <summary>
        /// Re-derives the Unity-space position from world _pos every frame, so the effect follows
        /// the snake even if Origin shifts. It lets go after BurstFollow seconds.
        /// </summary>
        private static void FollowBurst(float _dt)
        {
            if (_burst == null)
            {
                return;
            }
            _burstFollow -= _dt;
            if (_burstFollow <= 0f)
            {
                _burst = null;
                return;
            }
            _burst.position = _pos - Origin.position + _burstOffset;
        }

        /// <summary>
        /// Every 0.25 s, and never on a remote world, moves the player to _at for the world's
        /// sleeper-volume and trigger checks, so they fire as if the player stood there. The
        /// finally block restores the real position even if a check throws.
        /// </summary>
        public static void Sleepers(global::World _world, EntityPlayerLocal _player, Vector3 _at, ref float _timer, float _dt)
        {
            _timer -= _dt;
            if (_timer > 0f || _world.IsRemote())
            {
                return;
            }
            _timer = 0.25f;
            Vector3 real = _player.position;
            _player.position = _at;
            try
            {
                _world.CheckSleeperVolumeTouching(_player);
                _world.CheckTriggerVolumeTrigger(_player);
            }
            finally
            {
                _player.position = real;
            }
        }

        /// <summary>
        /// Runs once per second. It publishes the snake position, marks undead foes within 30 and
        /// may queue them for fear. It drops markers for entities that are no longer foes, such as
        /// dead ones, or that are beyond 60. Finally it prunes ids whose entity no longer exists,
        /// and logs when a pass takes over 3 ms.
        /// </summary>
        private static void Sense(global::World _world, EntityAlive _snake, float _dt)
        {
            _senseCheck -= _dt;
            if (_senseCheck > 0f)
            {
                return;
            }
            _senseCheck = 1f;
            Stopwatch timer = Stopwatch.StartNew();
            // Fear is turned off on a remote world and during a blood moon. Markers are still
            // placed.
            bool fear = !_world.IsRemote()
                && _world.aiDirector?.BloodMoonComponent?.BloodMoonActive != true;
            NecroFleeSnakeTask.SnakePos = _pos;
            if (!_world.IsRemote())
            {
                AstarManager.Instance?.AddLocation(_pos, 76);
            }
            for (int i = 0; i < _world.EntityAlives.Count; i++)
            {
                EntityAlive e = _world.EntityAlives[i];
                if (e == null)
                {
                    continue;
                }
                float dist = (e.position - _pos).sqrMagnitude;
                bool foe = IsFoe(e, _snake) && IsUndead(e);
                if (foe && dist < SenseRange * SenseRange)
                {
                    // An id is queued only for zombies and enemy animals, only when Refresh
                    // returns false, and only if it is not already queued.
                    if (fear && (e is EntityZombie || e is EntityEnemyAnimal)
                        && !NecroFleeSnakeTask.Refresh(e)
                        && _fearQueued.Add(e.entityId))
                    {
                        _fearQueue.Enqueue(e.entityId);
                    }
                    if (_sensed.Add(e.entityId))
                    {
                        e.AddNavObject(SenseNavObject, null, null);
                    }
                }
                else if (_sensed.Contains(e.entityId)
                    && (!foe || dist > SenseDropRange * SenseDropRange))
                {
                    e.RemoveNavObject(SenseNavObject);
                    e.Buffs?.RemoveBuff("buffNecroSnakeSight");
                    _sensed.Remove(e.entityId);
                }
            }
            _sensed.RemoveWhere(id => _world.GetEntity(id) == null);
            if (timer.Elapsed.TotalMilliseconds > 3f)
            {
                UnityEngine.Debug.Log("[NecromancerTome] SnakeControl: долгое чутьё/ужас - " + timer.Elapsed.TotalMilliseconds.ToString("F1") + " мс");
            }
        }

        /// <summary>
        /// Removes the marker and buff from each sensed entity that still exists. The set is
        /// cleared even when there is no world.
        /// </summary>
        private static void ClearSense()
        {
            global::World world = GameManager.Instance?.World;
            if (world != null)
            {
                foreach (int id in _sensed)
                {
                    EntityAlive e = world.GetEntity(id) as EntityAlive;
                    e?.RemoveNavObject(SenseNavObject);
                    e?.Buffs?.RemoveBuff("buffNecroSnakeSight");
                }
            }
            _sensed.Clear();
        }

        /// <summary>
        /// A foe is a living EntityEnemy other than the snake that is not a necro class, possessed,
        /// shown as a ghost or charmed. A null entity is never a foe.
        /// </summary>
        public static bool IsFoe(EntityAlive _e, EntityAlive _snake)
        {
            return _e != null && _e != _snake && _e is EntityEnemy && !_e.IsDead()
                && !IsNecroEntity(_e) && !Possession.IsPossessed(_e)
                && !GhostTraderPatch.ShouldBeGhost(_e) && !NecroCharmSide.IsCharmed(_e);
        }

        public static bool IsUndead(EntityAlive _e)
        {
            return _e != null && _e.HasAnyTags(UndeadTag);
        }

        /// <summary>
        /// Matches by the "necro" class-name prefix. An entity whose class is missing from the list
        /// does not count. _e must not be null.
        /// </summary>
        public static bool IsNecroEntity(EntityAlive _e)
        {
            EntityClass ec;
            return EntityClass.list.TryGetValue(_e.entityClass, out ec) && ec != null
                && ec.entityClassName != null
                && ec.entityClassName.StartsWith("necro");
        }

        /// <summary>
        /// Every 0.5 s, scans from the player's body position, which stays behind while the snake
        /// moves. It logs only when the result changes.
        /// </summary>
        private static void CheckBody(global::World _world, EntityPlayerLocal _player, EntityAlive _snake, float _dt)
        {
            _bodyCheck -= _dt;
            if (_bodyCheck > 0f)
            {
                return;
            }
            _bodyCheck = 0.5f;
            bool danger = false;
            Vector3 body = _player.position;
            for (int i = 0; i < _world.EntityAlives.Count; i++)
            {
                EntityAlive e = _world.EntityAlives[i];
                if (IsFoe(e, _snake) && (e.position - body).sqrMagnitude < BodyDangerRange * BodyDangerRange)
                {
                    danger = true;
                    break;
                }
            }
            if (danger != BodyDanger)
            {
                BodyDanger = danger;
                UnityEngine.Debug.Log("[NecromancerTome] SnakeControl: " + (danger ? "враг у тела" : "у тела чисто"));
            }
        }

        /// <summary>
        /// Checks every RadiationCheckPeriod seconds and returns false in between. Casting to int
        /// truncates toward zero, so -0.7 and 0.7 both sample column 0.
        /// </summary>
        private static bool Radiation(global::World _world, float _dt)
        {
            _radiationCheck -= _dt;
            if (_radiationCheck > 0f)
            {
                return false;
            }
            _radiationCheck = RadiationCheckPeriod;
            IBiomeProvider provider = _world.ChunkCache?.ChunkProvider?.GetBiomeProvider();
            if (provider == null || provider.GetRadiationAt((int)_pos.x, (int)_pos.z) <= RadiationThreshold)
            {
                return false;
            }
            UnityEngine.Debug.Log("[NecromancerTome] SnakeControl: змея развеялась в радиации");
            return true;
        }

        /// <summary>
        /// Reads raw mouse axes. Without a move controller it uses a sensitivity of 5. A nonzero
        /// invertMouse is used as the multiplier, otherwise 1. Pitch stays within -70 to 60.
        /// </summary>
        private static void Look()
        {
            PlayerMoveController pm = PlayerMoveController.Instance;
            Vector2 sens = pm != null ? pm.mouseLookSensitivity : Vector2.one * 5f;
            int invert = (pm != null && pm.invertMouse != 0) ? pm.invertMouse : 1;
            _yaw += Input.GetAxis("Mouse X") * sens.x;
            _pitch = Mathf.Clamp(_pitch + Input.GetAxis("Mouse Y") * sens.y * invert, -70f, 60f);
        }

        /// <summary>
        /// Moves _pos by _d and returns true when the spot is acceptable. Moves under 1 mm and
        /// areas whose colliders are not loaded are refused. In flight only terrain counts as an
        /// obstacle.
        /// </summary>
        private static bool TryStep(global::World _world, Vector3 _d)
        {
            if (_d.sqrMagnitude < 1e-6f)
            {
                return false;
            }
            Vector3 target = _pos + _d;
            if (!_world.IsChunkAreaCollidersLoaded(target))
            {
                return false;
            }
            float ground;
            bool gnd;
            if (_flying)
            {
                if (Inside(_world, target + Vector3.up * BodyUp, TerrainMask, out gnd) && gnd)
                {
                    return false;
                }
                _pos = target;
                return true;
            }
            // A wall blocks only when both the 0.4 and the 1.35 spheres hit. A low obstacle hit
            // only at 0.4 is stepped over by the ground snap below.
            if (Blocked(target + Vector3.up * 0.4f) && Blocked(target + Vector3.up * 1.35f))
            {
                return false;
            }
            // The ray starts 1.6 above the target and reaches 0.8 below it, so the snake climbs up
            // to 1.6 and steps down up to 0.8. While airborne it snaps only to ground above the
            // target, and it lands only when falling.
            if (Ground(target + Vector3.up * 1.6f, 2.4f, out ground))
            {
                if (!_airborne || ground > target.y)
                {
                    target.y = ground;
                    if (_airborne && _vy <= 0f)
                    {
                        _airborne = false;
                        _vy = 0f;
                    }
                }
            }
            if (Inside(_world, target + Vector3.up * BodyUp, WallMask, out _))
            {
                return false;
            }
            _pos = target;
            return true;
        }

        /// <summary>
        /// Applies gravity and jumping to a walking snake. With no terrain within 300 below, it
        /// stays put with zero speed. A jump of 10 against a gravity of 20 peaks after 0.5 s at 100
        /// / 40 = 2.5 above the takeoff point.
        /// </summary>
        private static void Fall(global::World _world, float _dt, bool _jump)
        {
            float ground;
            if (!Ground(_pos + Vector3.up * 0.3f, 300f, out ground))
            {
                _vy = 0f;
                _airborne = false;
                return;
            }
            // The non-short-circuit & gives the same result as && here. A jump needs ground within
            // 0.05 below.
            if (!_airborne & _jump && ground >= _pos.y - 0.05f)
            {
                _vy = JumpSpeed;
                _airborne = true;
            }
            // Keeps a standing snake glued to ground up to 0.02 below, instead of starting a fall.
            if (!_airborne && ground >= _pos.y - 0.02f)
            {
                _pos.y = ground;
                _vy = 0f;
                return;
            }
            _airborne = true;
            _vy -= Gravity * _dt;
            float dy = _vy * _dt;
            // Rising motion stops at a terrain ceiling or when the head would end up inside walls.
            if (dy > 0f && Physics.Raycast(_pos + Vector3.up * 0.3f - Origin.position, Vector3.up, dy + 0.3f, TerrainMask))
            {
                _vy = 0f;
                dy = 0f;
            }
            bool gnd;
            if (dy > 0f && Inside(_world, _pos + Vector3.up * (dy + BodyUp), WallMask, out gnd))
            {
                _vy = 0f;
                dy = 0f;
            }
            _pos.y += dy;
            if (_pos.y <= ground)
            {
                _pos.y = ground;
                _vy = 0f;
                _airborne = false;
            }
        }

        private static bool Blocked(Vector3 _p)
        {
            return Physics.CheckSphere(_p - Origin.position, BodyRadius, WallMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Pushes the snake out of geometry it has ended up inside. In flight only terrain counts,
        /// matching TryStep. When Eject finds no spot, the check pauses for 1 s.
        /// </summary>
        private static void KeepOut(global::World _world, float _dt)
        {
            if (_ejectWait > 0f)
            {
                _ejectWait -= _dt;
                return;
            }
            Vector3 head = _pos + Vector3.up * BodyUp;
            if (!_world.IsChunkAreaCollidersLoaded(head))
            {
                return;
            }
            bool gnd;
            bool inside = _flying
                ? (Inside(_world, head, TerrainMask, out gnd) && gnd)
                : Inside(_world, head, WallMask, out gnd);
            if (inside && !Eject(_world, _flying, 0f))
            {
                _ejectWait = 1f;
            }
        }

        /// <summary>
        /// Tries 975 offsets: radii 0 to 4 in steps of 0.5, eight directions 45° apart, and heights
        /// -1 to 6 in steps of 0.5. The first free one that moves at least _minShift is taken. A
        /// walking snake is then left airborne, so Fall settles it on the ground.
        /// </summary>
        private static bool Eject(global::World _world, bool _groundOnly, float _minShift)
        {
            if (_ejectOffsets == null)
            {
                List<Vector3> offsets = new List<Vector3>();
                for (float r = 0f; r <= 4f; r += 0.5f)
                {
                    int dirs = r == 0f ? 1 : 8;
                    for (float h = -1f; h <= 6f; h += 0.5f)
                    {
                        for (int i = 0; i < dirs; i++)
                        {
                            offsets.Add(Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * r + Vector3.up * h);
                        }
                    }
                }
                offsets.Sort((x, y) => EjectCost(x).CompareTo(EjectCost(y)));
                _ejectOffsets = offsets.ToArray();
            }
            for (int i = 0; i < _ejectOffsets.Length; i++)
            {
                Vector3 off = _ejectOffsets[i];
                if (off.magnitude < _minShift)
                {
                    continue;
                }
                Vector3 cand = _pos + off;
                if (!Free(_world, cand, _groundOnly))
                {
                    continue;
                }
                UnityEngine.Debug.Log("[NecromancerTome] SnakeControl: выброшена из текстур" + (_groundOnly ? " (грунт)" : "") + ", сдвиг " + off.magnitude.ToString("F1") + " м");
                _pos = cand;
                _vy = 0f;
                _airborne = !_flying;
                return true;
            }
            UnityEngine.Debug.Log("[NecromancerTome] SnakeControl: выбраться некуда");
            return false;
        }

        /// <summary>
        /// Counts depth below the snake twice. (0, -1, 0) costs 2 while (0, 1, 0) costs 1, so
        /// upward escapes are tried first.
        /// </summary>
        private static float EjectCost(Vector3 _o)
        {
            return _o.magnitude + (_o.y < 0f ? -_o.y : 0f);
        }

        /// <summary>
        /// A ground-only check rejects only terrain at body height. The full check also needs clear
        /// spheres at 0.4 and 1.0.
        /// </summary>
        public static bool Free(global::World _world, Vector3 _p, bool _groundOnly)
        {
            if (!_world.IsChunkAreaCollidersLoaded(_p))
            {
                return false;
            }
            bool gnd;
            if (_groundOnly)
            {
                return !(Inside(_world, _p + Vector3.up * BodyUp, TerrainMask, out gnd) && gnd);
            }
            return !Inside(_world, _p + Vector3.up * BodyUp, WallMask, out gnd)
                && !Blocked(_p + Vector3.up * 0.4f)
                && !Blocked(_p + Vector3.up * 1f);
        }

        /// <summary>
        /// Finds the first surface above the point, or goes 32 up if there is none. A downward ray
        /// from just under it then returns true if it strikes anything before reaching the point.
        /// Under open sky or a clear ceiling nothing is struck. A surface within 5 cm above counts
        /// as outside. _ground tells whether the struck block or the point's own block is terrain.
        /// </summary>
        public static bool Inside(global::World _world, Vector3 _p, int _mask, out bool _ground)
        {
            _ground = false;
            Vector3 local = _p - Origin.position;
            float end = InsideProbe;
            RaycastHit up;
            if (Physics.Raycast(local, Vector3.up, out up, InsideProbe, _mask, QueryTriggerInteraction.Ignore))
            {
                end = up.distance;
            }
            RaycastHit down;
            if (end < 0.05f || !Physics.Raycast(local + Vector3.up * (end - 0.02f), Vector3.down, out down, end - 0.02f, _mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            _ground = IsGround(_world, down.point + Origin.position + Vector3.down * 0.05f) || IsGround(_world, _p);
            return true;
        }

        private static bool IsGround(global::World _world, Vector3 _p)
        {
            BlockValue block = _world.GetBlock(global::World.worldToBlockPos(_p));
            return !block.isair && block.Block.shape.IsTerrain();
        }

        private static bool Solid(global::World _world, Vector3 _p)
        {
            return _world.GetBlock(global::World.worldToBlockPos(_p)).Block.IsCollideMovement;
        }

        /// <summary>
        /// Returns the world-space height of the first terrain hit below _from within _dist.
        /// </summary>
        public static bool Ground(Vector3 _from, float _dist, out float _y)
        {
            RaycastHit hit;
            if (Physics.Raycast(_from - Origin.position, Vector3.down, out hit, _dist, TerrainMask))
            {
                _y = hit.point.y + Origin.position.y;
                return true;
            }
            _y = 0f;
            return false;
        }

        /// <summary>
        /// Needs the snake from SnakeMode and does nothing without it. It measures the head offset
        /// once per session, clamped to 0–1.5 forward and 0–1 up, or falls back to 0.5 and 0.3. It
        /// then places the eye, keeps it clear of terrain, and refreshes Target from the final
        /// camera ray.
        /// </summary>
        public static void PlaceCamera(Transform _camera)
        {
            global::World world = GameManager.Instance?.World;
            EntityAlive snake = SnakeMode.Snake(world);
            if (snake == null)
            {
                return;
            }
            Quaternion look = Quaternion.Euler(-_pitch, _yaw, 0f);
            Quaternion facing = Quaternion.Euler(0f, _yaw, 0f);
            Vector3 snakeLocal = _pos - Origin.position;
            Transform head = snake.emodel != null ? snake.emodel.GetHeadTransform() : null;
            if (_headForward < 0f)
            {
                if (head != null)
                {
                    // head.position is in Unity space, so the snake position is converted before
                    // the offset is taken along the facing.
                    Vector3 rel = head.position - (snake.position - Origin.position);
                    Vector3 forward = Quaternion.Euler(0f, snake.rotation.y, 0f) * Vector3.forward;
                    _headForward = Mathf.Clamp(Vector3.Dot(rel, forward), 0f, 1.5f);
                    _headUp = Mathf.Clamp(rel.y, 0f, 1f);
                }
                else
                {
                    _headForward = 0.5f;
                    _headUp = 0.3f;
                }
            }
            Vector3 eye = snakeLocal + Vector3.up * (_headUp + EyeUp) + facing * Vector3.forward * (_headForward + EyeForward);
            Vector3 anchor = snake.position - Origin.position + Vector3.up * EyeUp;
            Vector3 probe = eye - anchor;
            RaycastHit hit;
            // Pulls the eye back to 0.15 short of any terrain between the snake and the eye.
            if (Physics.Raycast(anchor, probe.normalized, out hit, probe.magnitude + 0.15f, TerrainMask))
            {
                eye = anchor + probe.normalized * Mathf.Max(0f, hit.distance - 0.15f);
            }
            // Keeps the eye at least 0.2 above terrain found within 1.5 above and 0.2 below it.
            if (Physics.Raycast(eye + Vector3.up * 1.5f, Vector3.down, out hit, 1.7f, TerrainMask) && hit.point.y + 0.2f > eye.y)
            {
                eye.y = hit.point.y + 0.2f;
            }
            _camera.SetPositionAndRotation(eye, look);
            if (!_loggedCamera)
            {
                _loggedCamera = true;
                UnityEngine.Debug.Log("[NecromancerTome] SnakeControl: камера в глазах змеи" + (head != null ? " (голова " + head.name + ")" : " (головы нет)") + ", голова впереди " + _headForward.ToString("F2") + " м, выше " + _headUp.ToString("F2") + " м");
            }
            Target = FindTarget(world, snake, _camera.position, _camera.forward);
        }

        /// <summary>
        /// Picks the undead foe whose chest is nearest along the ray and within 30 of the snake. It
        /// skips chests behind the camera or more than TargetRadius off the ray, using the cross
        /// product with the unit forward as that distance. A chest 10 ahead and 0.5 to the side is
        /// accepted unless a closer one was already found.
        /// </summary>
        private static EntityAlive FindTarget(global::World _world, EntityAlive _snake, Vector3 _from, Vector3 _dir)
        {
            EntityAlive best = null;
            float bestT = float.MaxValue;
            Vector3 snakeNow = _snake.position - Origin.position;
            for (int i = 0; i < _world.EntityAlives.Count; i++)
            {
                EntityAlive e = _world.EntityAlives[i];
                if (!IsFoe(e, _snake) || !IsUndead(e))
                {
                    continue;
                }
                Vector3 chest = e.GetChestTransformPosition();
                if ((chest - snakeNow).sqrMagnitude > TargetRange * TargetRange)
                {
                    continue;
                }
                float t = Vector3.Dot(chest - _from, _dir);
                if (t <= 0f || t >= bestT)
                {
                    continue;
                }
                if (Vector3.Cross(chest - _from, _dir).magnitude > TargetRadius)
                {
                    continue;
                }
                best = e;
                bestT = t;
            }
            return best;
        }
    }
}
