/*
 * Lets the local player leave his body where it stands and drive a zombie or one of his own pets.
 * Begin stores the shared state in static fields, hands the body to PossessionPowers, puts a chunk
 * observer on the body and shrinks the player's own one, and Exit undoes each of these steps
 * before it resets every field. OnUnityUpdate checks the end conditions every frame, then Steer
 * turns the input into yaw, pitch, MoveDir, Ladder, Crouching and strikes. FlyTick, PlaceCamera,
 * the HUD and the patches read that state. A Harmony postfix keeps zombies off the possessed body
 * unless the bear's roar allowed them.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// The player leaves his body standing where it is and drives a zombie (pif-paf gesture) or his own pet
    /// (second action of its summon book). While Active, the vanilla movement, camera input and the body's AI are off
    /// (Patch_PossessionInput.cs); this class reads the input each frame and runs the body and its powers.
    /// Reload, the death of the body or of the player and the end of the world end it.
    /// </summary>
    public static class Possession
    {
        /// <summary>
        /// Closed in Begin when the body is a pet.
        /// </summary>
        public const string ToolbeltWindow = "toolbelt";
        /// <summary>
        /// PlaceCamera's third-person eye sits this far back along the look direction and
        /// CameraAbove higher than the head.
        /// </summary>
        public const float CameraBehind = 2.5f;
        public const float CameraAbove = 0.5f;
        /// <summary>
        /// ZoomFov takes this value while the right button zooms; Possession itself only saves and
        /// restores the camera's previous field of view.
        /// </summary>
        public const float ZoomFovDeg = 30f;
        /// <summary>
        /// Motion per tick in FlyTick: a full stick gives a MoveDir of length 1, so 0.25
        /// horizontally, and Jump alone adds 0.25 upwards.
        /// </summary>
        public const float FlySpeed = 0.25f;
        /// <summary>
        /// ToggleCarry compares squared distances, so the reach is tested as 6.25.
        /// </summary>
        public const float CarryReach = 2.5f;
        public const float CarryGap = 0.05f;
        /// <summary>
        /// Layer mask given to Voxel.Raycast in AimPoint.
        /// </summary>
        public const int AimLayerMask = -555528221;

        /// <summary>
        /// One HUD entry filled by Cooldowns: Left is clamped to zero or more, Total is the full
        /// length, Active marks an effect still running (the rancher's invisibility), Rmb marks a
        /// right-mouse power.
        /// </summary>
        public struct Cooldown
        {
            public float Left;
            public float Total;
            public bool Active;
            public bool Rmb;
        }

        /// <summary>
        /// Public state that other code reads; it means something only while Active is true, and
        /// Exit resets all of it.
        /// </summary>
        public static bool Active;
        public static EntityAlive Body;
        public static EntityPlayerLocal Player;
        public static bool IsPet;
        public static bool Striking;
        public static bool Flying;
        /// <summary>
        /// Zero means no zoom; Zoom keys off this value, so it also serves as the zoom flag.
        /// </summary>
        public static float ZoomFov;
        /// <summary>
        /// Set by Steer only inside an elevator: 1 climb (Jump held), -1 down (Crouch held), 2
        /// forward stick, otherwise 0.
        /// </summary>
        public static int Ladder;
        public static Vector3 MoveDir;
        public static bool Crouching;
        public static bool BodyDanger;
        public static bool FirstPerson;
        /// <summary>
        /// Toggled between 0 and 1 by the scroll wheel in first person; 1 is the zombie's bag.
        /// </summary>
        public static int BeltSlot;
        /// <summary>
        /// Raised by FpImpact; in this class it is only cleared by Exit.
        /// </summary>
        public static bool ForceImpact;
        public static Vector3 ThrowAim;

        /// <summary>
        /// The player's own observer view size from before Begin cut it to 3, or -1 when it was not
        /// cut.
        /// </summary>
        public static int FullViewDim
        {
            get { return _bodyViewDim; }
        }

        private static int _bodyViewDim = -1;
        /// <summary>
        /// Observer placed on the body so chunks around it load; OnUnityUpdate moves it with the
        /// body every frame.
        /// </summary>
        private static ChunkManager.ChunkObserver _observer;
        private static NecroMapMarker.Marker _mapNav;
        /// <summary>
        /// Entity ids of zombies that may target the possessed body; emptied on Begin and on Exit.
        /// </summary>
        private static readonly HashSet<int> _allowed = new HashSet<int>();
        private static EntityAlive _carried;
        /// <summary>
        /// Yaw and pitch are summed from mouse input in Look; pitch stays within -85 to 85 degrees.
        /// </summary>
        private static float _yaw;
        private static float _pitch;
        /// <summary>
        /// Held states of Jump and Crouch from the last Steer, read by FlyTick.
        /// </summary>
        private static bool _climb;
        private static bool _sink;
        private static float _fovBefore;
        /// <summary>
        /// Seconds left until CheckBody scans again.
        /// </summary>
        private static float _bodyCheck;
        /// <summary>
        /// Time.time at which the roar and the rear-up cooldowns end.
        /// </summary>
        private static float _roarReady;
        private static float _rearReady;

        /// <summary>
        /// Call once: it hooks the per-frame handler and creates a HUD object that survives scene
        /// loads.
        /// </summary>
        public static void Init()
        {
            ModEvents.UnityUpdate.RegisterHandler(OnUnityUpdate);
            GameObject hud = new GameObject("NecroPossessionHud");
            UnityEngine.Object.DontDestroyOnLoad(hud);
            hud.AddComponent<PossessionHud>();
        }

        public static bool IsPossessed(Entity _e)
        {
            return Active && _e != null && _e == Body;
        }

        public static bool IsCarried(EntityAlive _e)
        {
            return Active && _e != null && _e == _carried;
        }

        /// <summary>A living humanoid zombie (not one of the mod's own creatures).</summary>
        public static bool CanPossess(EntityAlive _e)
        {
            // Pets go through EnterPet instead, which skips this check.
            return _e is EntityZombie && !_e.IsDead() && !SnakeControl.IsNecroEntity(_e) && !IsPossessed(_e);
        }

        public static bool Enter(EntityPlayerLocal _player, EntityAlive _zombie)
        {
            return CanPossess(_zombie) && Begin(_player, _zombie, false);
        }

        public static bool EnterPet(EntityPlayerLocal _player, EntityAlive _pet)
        {
            return Begin(_player, _pet, true);
        }

        private static bool Begin(EntityPlayerLocal _player, EntityAlive _body, bool _pet)
        {
            // Only one mode runs at a time: it refuses while snake mode, the mind palace or
            // another possession is on, and when the player is dead or riding something.
            if (Active || SnakeMode.Active || MindPalace.Active || _player == null || _player.IsDead()
                || _player.AttachedToEntity != null || _body == null || _body.IsDead())
            {
                return false;
            }
            Active = true;
            Player = _player;
            Body = _body;
            IsPet = _pet;
            // A zombie is driven from its eyes, a pet from behind.
            FirstPerson = !_pet;
            // Flying is decided once here; every vulture body flies through FlyTick instead of
            // walking.
            Flying = _body is EntityVulture;
            BeltSlot = 0;
            // The view starts along the body's heading, so entering does not turn the body.
            _yaw = _body.rotation.y;
            _pitch = 0f;
            _bodyCheck = 0f;
            _allowed.Clear();

            // the own body stays behind and is seen from outside
            _player.SetFirstPersonView(false, true);
            if (_pet)
            {
                _player.PlayerUI?.windowManager.Close(ToolbeltWindow);
            }
            // The body gets an observer at the normal view distance, while the player's own is cut
            // to 3 below; for example a viewDim of 8 becomes 3 and Exit puts 8 back.
            _observer = GameManager.Instance.AddChunkObserver(_body.position, true, GameUtils.GetViewDistance(), -1);
            ChunkManager.ChunkObserver own = _player.ChunkObserver;
            if (own != null && own.viewDim > 3)
            {
                _bodyViewDim = own.viewDim;
                own.viewDim = 3;
            }

            PossessionPowers.Begin(_body, _pet);
            if (FirstPerson && FpArms.Allows(_body))
            {
                FpArms.Show(_player, _body);
            }
            if (RatModel.Is(_body))
            {
                RatModel.Apply(_body.emodel);
                RatModel.SetGhost(_body, true);
            }
            // Any marker still held is hidden first, so only one possessed marker ever shows.
            NecroMapMarker.Hide(ref _mapNav);
            _mapNav = NecroMapMarker.Show(_body, NecroMapMarker.PossessedClass);
            NecroChallenges.Award(_pet ? NecroChallenges.PossessPet : NecroChallenges.PossessZombie);
            Debug.Log("[NecromancerTome] Possession: вселение в " + _body.EntityName + " (" + _body.entityId + ")"
                + (_pet ? ", питомец" : "") + ", способность " + PossessionPowers.Current + (Flying ? ", летает" : ""));
            return true;
        }

        public static void Exit(string _why)
        {
            if (!Active)
            {
                return;
            }
            // When the world is gone (Exit from an unload), every step that would touch it is
            // skipped or replaced by a plain clear.
            World world = GameManager.Instance?.World;
            EntityPlayerLocal player = Player;
            EntityAlive body = Body;

            FpArms.Hide(player);
            if (world != null)
            {
                PossessionPowers.End(body);
            }
            else
            {
                PossessionPowers.Clear();
            }
            if (_carried != null && world != null)
            {
                CarryVisual.End(_carried);
            }
            CarryVisual.Clear();
            _carried = null;
            VultureNeck.Reset();
            RatLoot.CloseIfViewing();
            if (RatModel.Is(body))
            {
                RatModel.SetGhost(body, false);
            }
            WolfBag.CloseWindow();
            ZombieBag.CloseWindow();
            // With no world the bags are only forgotten; otherwise a left zombie drops its bag as
            // a sack at its position, while a pet keeps its bag.
            if (world == null)
            {
                WolfBag.Forget();
                ZombieBag.Forget();
            }
            else if (!IsPet && body != null)
            {
                ZombieBag.Drop(body.position);
            }

            // Gives the player's observer back the view size saved in Begin.
            if (_bodyViewDim > 0 && player?.ChunkObserver != null)
            {
                player.ChunkObserver.viewDim = _bodyViewDim;
            }
            _bodyViewDim = -1;
            if (_observer != null && world != null)
            {
                GameManager.Instance.RemoveChunkObserver(_observer);
            }
            _observer = null;
            NecroMapMarker.Hide(ref _mapNav);

            // Stops the body from walking on with the last stick input.
            if (body != null)
            {
                body.moveDirection = Vector3.zero;
            }
            // The saved field of view is restored only if a zoom was running.
            if (ZoomFov > 0f && player?.playerCamera != null)
            {
                player.playerCamera.fieldOfView = _fovBefore;
            }
            // First person comes back only for a living player.
            if (player != null && !player.IsDead())
            {
                player.SetFirstPersonView(true, true);
            }
            PossessionHud.Forget();
            _allowed.Clear();
            // Fields are reset last; the cleanup above works on the local copies taken at the
            // start.
            Active = false;
            Body = null;
            Player = null;
            IsPet = false;
            Striking = false;
            Flying = false;
            ZoomFov = 0f;
            Ladder = 0;
            MoveDir = Vector3.zero;
            Crouching = false;
            BodyDanger = false;
            FirstPerson = false;
            BeltSlot = 0;
            ForceImpact = false;
            Debug.Log("[NecromancerTome] Possession: выход - " + _why);
        }

        /// <summary>BearControl's roar: this zombie may go for the possessed body.</summary>
        public static void AllowZombieTarget(EntityAlive _zombie, EntityAlive _target)
        {
            // Recorded only when the target is the possessed body; the EAITarget postfix reads
            // this set.
            if (_zombie != null && IsPossessed(_target))
            {
                _allowed.Add(_zombie.entityId);
            }
        }

        /// <summary>The FP arms reached the hit moment: the body's swing lands now.</summary>
        public static void FpImpact()
        {
            ForceImpact = true;
        }

        private static void OnUnityUpdate(ref ModEvents.SUnityUpdateData _data)
        {
            // An unloaded world ends any possession (Exit does nothing when none is running) and
            // clears the powers as well.
            World world = GameManager.Instance?.World;
            if (world == null)
            {
                Exit("мир выгружен");
                PossessionPowers.Clear();
                return;
            }
            // Runs every frame, whether or not a body is possessed.
            PossessionPowers.SpawnTick(world);
            if (!Active)
            {
                return;
            }
            EntityPlayerLocal player = Player;
            EntityAlive body = Body;
            if (player == null || player.IsDead())
            {
                Exit("игрок погиб");
                return;
            }
            // A body removed from the world counts as dead.
            if (body == null || body.IsDead() || world.GetEntity(body.entityId) == null)
            {
                Exit("тело погибло");
                return;
            }
            PlayerActionsLocal input = player.playerInput;
            // Reload is the way out of a possession.
            if (input != null && (input.Reload.WasPressed || input.PermanentActions.Reload.WasPressed))
            {
                Exit("перезарядка");
                return;
            }
            // While a modal window is open Steer gets no input, so the body stops and every held
            // button is let go.
            bool ui = player.PlayerUI != null && player.PlayerUI.windowManager.IsModalWindowOpen();
            Steer(world, player, body, ui ? null : input);
            // Keeps chunks loaded around the body as it moves.
            _observer?.SetPosition(body.position);
            PossessionPowers.Tick(world, body);
            if (FpArms.Active)
            {
                FpArms.Tick(player.playerCamera);
            }
            if (Flying)
            {
                VultureNeck.Apply(body, SnakeControl.Ground(body.position + Vector3.up * 0.3f, 0.6f, out float _), true);
            }
            if (_carried != null)
            {
                Carry(world, body);
            }
            // Uses the frame time, so the scan runs about twice a second.
            CheckBody(world, player, body, Time.deltaTime);
        }

        // One frame of input; with no input (a window is open) everything is let go.
        private static void Steer(World _world, EntityPlayerLocal _player, EntityAlive _body, PlayerActionsLocal _input)
        {
            Vector2 stick = Vector2.zero;
            bool free = _input != null;
            if (free)
            {
                Look();
                stick = new Vector2(_input.Move.X, _input.Move.Y);
            }
            bool jump = free && _input.Jump.WasPressed;
            _climb = free && _input.Jump.IsPressed;
            _sink = free && (_input.Crouch.IsPressed || _input.ToggleCrouch.IsPressed);
            // The stick is turned by the camera yaw into a world direction; a diagonal (1, 1) of
            // length 1.41 is cut to length 1.
            Vector3 wish = Quaternion.Euler(0f, _yaw, 0f) * new Vector3(stick.x, 0f, stick.y);
            if (wish.sqrMagnitude > 1f)
            {
                wish.Normalize();
            }
            MoveDir = wish;
            // The body always faces the camera yaw.
            _body.SetRotation(new Vector3(0f, _yaw, 0f));
            if (!Flying)
            {
                bool elevator = _body.IsInElevator();
                // A walking body gets the raw stick, while MoveDir keeps the world-space direction
                // used for flying.
                _body.moveDirection = new Vector3(stick.x, 0f, stick.y);
                Crouching = _sink && !elevator;
                // For example inside an elevator with Crouch held and the stick forward, Ladder is
                // -1, because Jump and Crouch are tested before the stick.
                Ladder = !elevator ? 0 : _climb ? 1 : _sink ? -1 : stick.y > 0f ? 2 : 0;
                if (jump && !elevator && !_body.Jumping)
                {
                    _body.Jumping = true;
                }
            }

            // belt: slot 1 the hands, slot 2 the zombie's bag
            if (free && FirstPerson && Input.GetAxis("Mouse ScrollWheel") != 0f)
            {
                BeltSlot = 1 - BeltSlot;
            }
            bool primary = free && _input.Primary.IsPressed;
            bool primaryPressed = free && _input.Primary.WasPressed;
            // With the bag slot chosen, a running strike is released, and a click first tries a
            // pickup and only opens the bag window when nothing was picked up and the window is
            // not already open.
            if (FirstPerson && BeltSlot == 1)
            {
                if (Striking)
                {
                    Striking = false;
                    _body.Attack(true);
                }
                if (primaryPressed && !WolfBag.TryPickup(_world, _player, _body) && !ZombieBag.WindowOpen)
                {
                    ZombieBag.OpenWindow(_player, _body);
                }
            }
            else if (primaryPressed)
            {
                // Press starts a strike with Attack(false); the strike is released with
                // Attack(true) once the button is up.
                Strike(_world, _player, _body);
            }
            else if (Striking && !primary)
            {
                Striking = false;
                _body.Attack(true);
            }

            // The right button zooms only for bodies without a second power.
            if (!RightPower(_world, _player, _body, free && _input.Secondary.WasPressed))
            {
                Zoom(_player, free && _input.Secondary.IsPressed);
            }
            UsePower(_world, _player, _body, free && (_input.Activate.WasPressed || _input.PermanentActions.Activate.WasPressed));
        }

        private static void Look()
        {
            // Mouse sensitivity falls back to 5 on both axes without a PlayerMoveController; a
            // zero invertMouse counts as not inverted.
            PlayerMoveController pm = PlayerMoveController.Instance;
            Vector2 sens = pm != null ? pm.mouseLookSensitivity : Vector2.one * 5f;
            int invert = (pm != null && pm.invertMouse != 0) ? pm.invertMouse : 1;
            _yaw += Input.GetAxis("Mouse X") * sens.x;
            _pitch = Mathf.Clamp(_pitch + Input.GetAxis("Mouse Y") * sens.y * invert, -85f, 85f);
        }

        private static void Strike(World _world, EntityPlayerLocal _player, EntityAlive _body)
        {
            Striking = true;
            _body.Attack(false);
            if (FpArms.Active)
            {
                FpArms.Punch();
            }
            if (BearControl.Is(_body))
            {
                BearControl.Smash(_world, _player, _body);
            }
        }

        // Right mouse: the body's own second power; false when it has none (then the button zooms).
        private static bool RightPower(World _world, EntityPlayerLocal _player, EntityAlive _body, bool _pressed)
        {
            if (BearControl.Is(_body))
            {
                if (_pressed)
                {
                    // The ready time moves on only once the previous wait has run out; Cooldowns
                    // shows the remainder.
                    if (Time.time >= _rearReady)
                    {
                        _rearReady = Time.time + BearControl.RearCooldown;
                    }
                    BearControl.RearUp(_world, _body);
                }
                return true;
            }
            if (WolfControl.Is(_body))
            {
                if (_pressed)
                {
                    WolfBag.OpenWindow(_player, _body);
                }
                return true;
            }
            switch (PossessionPowers.Current)
            {
                case PossessionPowers.Kind.Thrower:
                    if (_pressed)
                    {
                        // ThrowAim is the unit direction from the body's head to the throw target
                        // under the crosshair.
                        ThrowAim = (PossessionPowers.ThrowTarget(_world, _body, AimPoint(_world)) - _body.getHeadPosition()).normalized;
                        UseSecond(_body);
                    }
                    return true;
                case PossessionPowers.Kind.Mutant:
                    if (_pressed)
                    {
                        UseSecond(_body);
                    }
                    return true;
                case PossessionPowers.Kind.Rancher:
                    if (_pressed)
                    {
                        Swarm(_body);
                    }
                    return true;
            }
            return false;
        }

        private static void Swarm(EntityAlive _body)
        {
            // A swarm on cooldown does nothing but log the seconds left.
            if (Time.time < PossessionPowers.SwarmReadyAt)
            {
                Debug.Log("[NecromancerTome] Possession: рой не готов - откат " + (PossessionPowers.SwarmReadyAt - Time.time).ToString("F1") + " с");
                return;
            }
            // The cooldown starts only if UseSecond reports a spawn through SwarmSpawned, so a
            // failed spawn can be tried again at once.
            PossessionPowers.SwarmSpawned = false;
            UseSecond(_body);
            if (PossessionPowers.SwarmSpawned)
            {
                PossessionPowers.SwarmReadyAt = Time.time + PossessionPowers.SwarmCooldown;
            }
        }

        // The second action of the body's hand item: its vomit, spit or spawn.
        private static void UseSecond(EntityAlive _body)
        {
            // Needs a second action on the held item and its action data; both are run as a press
            // and then a release.
            ItemInventoryData data = _body.inventory?.holdingItemData;
            ItemAction action = data?.item?.Actions != null && data.item.Actions.Length > 1 ? data.item.Actions[1] : null;
            if (action == null || data.actionData.Count < 2)
            {
                Debug.Log("[NecromancerTome] Possession: у " + _body.EntityName + " нет второго действия");
                return;
            }
            action.ExecuteAction(data.actionData[1], false);
            action.ExecuteAction(data.actionData[1], true);
        }

        private static void Zoom(EntityPlayerLocal _player, bool _on)
        {
            Camera cam = _player.playerCamera;
            // Nothing happens when the requested state is already on; starting saves the field of
            // view to restore later.
            if (cam == null || _on == ZoomFov > 0f)
            {
                return;
            }
            if (_on)
            {
                _fovBefore = cam.fieldOfView;
                ZoomFov = ZoomFovDeg;
                return;
            }
            ZoomFov = 0f;
            cam.fieldOfView = _fovBefore;
        }

        // E: the rat and the wolf search containers (the wolf takes into its bag, picks up, unloads at the own body),
        // the flyer grabs or drops, the bear roars, the rancher fades, the screamer calls her horde.
        private static void UsePower(World _world, EntityPlayerLocal _player, EntityAlive _body, bool _pressed)
        {
            bool wolf = WolfControl.Is(_body);
            if (wolf || RatModel.Is(_body))
            {
                // RatLoot.Tick runs every frame, pressed or not; a press it did not use is denied
                // for the rat, while the wolf tries a pickup and then unloading at the player's
                // body.
                if (RatLoot.Tick(_world, _player, _body, _pressed, wolf) || !_pressed)
                {
                    return;
                }
                if (!wolf)
                {
                    RatLoot.Deny();
                }
                else if (!WolfBag.TryPickup(_world, _player, _body))
                {
                    WolfBag.TryUnload(_player, _body);
                }
                return;
            }
            if (!_pressed)
            {
                return;
            }
            if (Flying)
            {
                // For a flying body E grabs or lets go.
                ToggleCarry(_world, _body);
                return;
            }
            if (BearControl.Is(_body))
            {
                // Same rule as the rear-up: the roar's ready time moves on only after the previous
                // wait.
                if (Time.time >= _roarReady)
                {
                    _roarReady = Time.time + BearControl.RoarCooldown;
                }
                BearControl.Roar(_world, _body);
                return;
            }
            if (PossessionPowers.Current == PossessionPowers.Kind.Rancher)
            {
                PossessionPowers.StartInvis(_body);
            }
            else if (PossessionPowers.Current == PossessionPowers.Kind.Screamer)
            {
                PossessionPowers.Scream(_player, _body);
            }
        }

        private static void ToggleCarry(World _world, EntityAlive _body)
        {
            // A second press lets the carried creature go.
            if (_carried != null)
            {
                Debug.Log("[NecromancerTome] Possession: " + _carried.EntityName + " отпущен");
                CarryVisual.End(_carried);
                _carried = null;
                return;
            }
            EntityAlive best = null;
            float bestSq = CarryReach * CarryReach;
            // Picks the nearest living non-player creature strictly inside the reach; one at 2 m
            // (4 < 6.25) is taken, one at exactly 2.5 m is not.
            for (int i = 0; i < _world.EntityAlives.Count; i++)
            {
                EntityAlive e = _world.EntityAlives[i];
                if (e == null || e == _body || e.IsDead() || e is EntityPlayer)
                {
                    continue;
                }
                float sq = (e.position - _body.position).sqrMagnitude;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    best = e;
                }
            }
            if (best == null)
            {
                return;
            }
            _carried = best;
            CarryVisual.Begin(best);
            Debug.Log("[NecromancerTome] Possession: " + _body.EntityName + " несёт " + best.EntityName + " (" + best.entityId + ")");
        }

        private static void Carry(World _world, EntityAlive _body)
        {
            // A carried creature that died or left the world is let go.
            if (_carried.IsDead() || _world.GetEntity(_carried.entityId) == null)
            {
                CarryVisual.End(_carried);
                _carried = null;
                return;
            }
            CarryVisual.Place(_body, _carried, CarryGap);
        }

        /// <summary>Flies the possessed vulture instead of its AI: the move keys, Jump up, Crouch down.</summary>
        public static void FlyTick(EntityVulture _v)
        {
            // Acts only on the possessed vulture; its AI flight is replaced by this motion.
            if (!IsPossessed(_v))
            {
                return;
            }
            Vector3 motion = MoveDir * FlySpeed;
            // Jump and Crouch held together cancel to no vertical motion.
            motion.y = ((_climb ? 1f : 0f) - (_sink ? 1f : 0f)) * FlySpeed;
            _v.motion = motion;
        }

        /// <summary>In the body's eyes, or behind a pet's head, looking where the mouse turned.</summary>
        public static void PlaceCamera(Transform _camera)
        {
            EntityAlive body = Body;
            if (!Active || body == null)
            {
                return;
            }
            Quaternion look = Quaternion.Euler(-_pitch, _yaw, 0f);
            Transform headBone = body.emodel != null ? body.emodel.GetHeadTransform() : null;
            // The head bone is in scene space; the fallback subtracts Origin.position to shift the
            // world head position into the same space.
            Vector3 head = headBone != null ? headBone.position : body.getHeadPosition() - Origin.position;
            if (FirstPerson)
            {
                _camera.SetPositionAndRotation(head, look);
                return;
            }
            // A ray from the head to the third-person eye pulls the camera in front of any wall,
            // 0.15 m short of it: a wall at 1 m puts the camera 0.85 m from the head.
            Vector3 eye = head + Vector3.up * CameraAbove - look * Vector3.forward * CameraBehind;
            Vector3 probe = eye - head;
            if (Physics.Raycast(head, probe.normalized, out RaycastHit hit, probe.magnitude + 0.15f, SnakeControl.WallMask))
            {
                eye = head + probe.normalized * Mathf.Max(0f, hit.distance - 0.15f);
            }
            _camera.SetPositionAndRotation(eye, look);
        }

        // Where the crosshair points: the block hit along the view, else a point far along it.
        private static Vector3 AimPoint(World _world)
        {
            Transform cam = Player != null ? Player.cameraTransform : null;
            // Without a camera the aim goes straight ahead from the body's head at full throw
            // range.
            if (cam == null)
            {
                return Body.getHeadPosition() + Body.GetForwardVector() * PossessionPowers.ThrowAimRange;
            }
            // Adds Origin.position to turn the camera's scene position into the world position
            // Voxel.Raycast works in.
            Vector3 from = cam.position + Origin.position;
            if (Voxel.Raycast(_world, new Ray(from, cam.forward), PossessionPowers.ThrowAimRange, AimLayerMask, 69, 0f))
            {
                return Voxel.voxelRayHitInfo.hit.pos;
            }
            return from + cam.forward * PossessionPowers.ThrowAimRange;
        }

        /// <summary>The world point the mutant's spit from _start should reach.</summary>
        public static Vector3 SpitTarget(Vector3 _start)
        {
            World world = GameManager.Instance?.World;
            // Without a world or a body the spit target is its own start point.
            if (world == null || Body == null)
            {
                return _start;
            }
            return PossessionPowers.ThrowTarget(world, Body, AimPoint(world));
        }

        /// <summary>
        /// Fills _into from index 0 and returns how many entries were written: two for the bear and
        /// the rancher, one for the screamer, none for other bodies.
        /// </summary>
        public static int Cooldowns(Cooldown[] _into)
        {
            EntityAlive body = Body;
            if (!Active || body == null || _into == null)
            {
                return 0;
            }
            int n = 0;
            float now = Time.time;
            if (BearControl.Is(body))
            {
                n = Put(_into, n, _roarReady - now, BearControl.RoarCooldown, false, false);
                n = Put(_into, n, _rearReady - now, BearControl.RearCooldown, false, true);
            }
            else if (PossessionPowers.Current == PossessionPowers.Kind.Rancher)
            {
                // The rancher's first entry shows the invisibility time left while it runs,
                // otherwise its cooldown.
                bool invisible = PossessionPowers.Invisible;
                n = Put(_into, n, invisible ? PossessionPowers.InvisLeft : PossessionPowers.InvisCooldownLeft,
                    invisible ? PossessionPowers.InvisTime : PossessionPowers.InvisCooldown, invisible, false);
                n = Put(_into, n, PossessionPowers.SwarmReadyAt - now, PossessionPowers.SwarmCooldown, false, true);
            }
            else if (PossessionPowers.Current == PossessionPowers.Kind.Screamer)
            {
                n = Put(_into, n, PossessionPowers.HordeCooldownLeft, PossessionPowers.HordeCooldown, false, false);
            }
            return n;
        }

        private static int Put(Cooldown[] _into, int _n, float _left, float _total, bool _active, bool _rmb)
        {
            // Entries past the array's length are dropped, so a short array shows only the first
            // powers.
            if (_n >= _into.Length)
            {
                return _n;
            }
            _into[_n] = new Cooldown { Left = Mathf.Max(0f, _left), Total = _total, Active = _active, Rmb = _rmb };
            return _n + 1;
        }

        // A foe near the player's own body, checked twice a second (as SnakeControl does for the snake).
        private static void CheckBody(World _world, EntityPlayerLocal _player, EntityAlive _body, float _dt)
        {
            // Foes are judged against the possessed body, but distance is measured from the
            // player's own left-behind body.
            _bodyCheck -= _dt;
            if (_bodyCheck > 0f)
            {
                return;
            }
            _bodyCheck = 0.5f;
            bool danger = false;
            for (int i = 0; i < _world.EntityAlives.Count; i++)
            {
                EntityAlive e = _world.EntityAlives[i];
                if (SnakeControl.IsFoe(e, _body)
                    && (e.position - _player.position).sqrMagnitude < SnakeControl.BodyDangerRange * SnakeControl.BodyDangerRange)
                {
                    danger = true;
                    break;
                }
            }
            // Only a change of danger is logged, not every scan.
            if (danger != BodyDanger)
            {
                BodyDanger = danger;
                Debug.Log("[NecromancerTome] Possession: " + (danger ? "враг у тела" : "у тела чисто"));
            }
        }

        /// <summary>
        /// Zombies do not take the possessed body as a target unless AllowZombieTarget let them (the bear's roar).
        /// </summary>
        [HarmonyPatch(typeof(EAITarget), "check")]
        public static class Patch_EAITarget_check_Possession
        {
            /// <summary>
            /// Turns a true check false when a zombie would take the possessed body, unless its id
            /// is in _allowed; other targets and other attackers keep the vanilla result.
            /// </summary>
            public static void Postfix(EAITarget __instance, EntityAlive _e, ref bool __result)
            {
                if (__result && __instance.theEntity is EntityZombie && IsPossessed(_e) && !_allowed.Contains(__instance.theEntity.entityId))
                {
                    __result = false;
                }
            }
        }
    }
}
