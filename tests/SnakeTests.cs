/*
 * Tests the snake-spirit mode by driving the game one frame at a time: each test sets up state,
 * feeds input through Press or raw action flags, advances frames, then checks the world, the
 * player, the UI and the logs. The constructor starts the game, saves the clock and the player's
 * health and sets the night, and Dispose restores them, leaves the mode and removes every entity
 * made through Spawn. EnterSnake builds the knife's radial through KnifeRadial and picks its
 * second entry, so most tests start from a live snake. Frame counts follow the file's own timing,
 * where 15 frames are half a second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using InControl;
using NecromancerTome;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    // Snake-spirit mode: the knife's radial, the snake's steering, its dash, sense and fear, its view, and the world
    // counting the player where the snake is. Each test starts at night and leaves the mode at its end.
    public class SnakeTests : IDisposable
    {
        /// <summary>
        /// BloodMoon is the Night hour plus six spans of 24000, 167000 in all, while Day and Night
        /// fall inside the first span.
        /// </summary>
        private const ulong Night = 23000, Day = 12000, BloodMoon = 6 * 24000 + 23000;
        /// <summary>
        /// The world clock as it was before the test, put back in Dispose.
        /// </summary>
        private readonly ulong _clock;
        /// <summary>
        /// The player's health before the test, written back twice in Dispose.
        /// </summary>
        private readonly int _health;
        /// <summary>
        /// Every entity made through Spawn, so Dispose can remove it even when an assertion failed
        /// first.
        /// </summary>
        private readonly List<Entity> _spawned = new List<Entity>();

        public SnakeTests()
        {
            // Game.Start must run before the clock and health are read, since both come from the
            // started world and player.
            Game.Start();
            _clock = Host.World.worldTime;
            _health = Game.Player.Health;
            Host.World.worldTime = Night;
            Game.Player.PlayerUI.windowManager.CloseAllOpenModalWindows(); // the snake takes no input under a window
        }

        /// <summary>
        /// Restores health first and leaves the mode, then clears spawned entities and the clock,
        /// and waits two frames before setting the view and rotation, so the body is back before
        /// the camera is reset.
        /// </summary>
        public void Dispose()
        {
            Game.Player.Health = _health;
            if (SnakeMode.Active) SnakeMode.Exit(Game.Player);
            // Only entities from Spawn are removed; the snake itself goes away through
            // SnakeMode.Exit.
            _spawned.ForEach(e => Host.World.RemoveEntity(e.entityId, EnumRemoveEntityReason.Unloaded));
            Host.World.worldTime = _clock;
            Frames(2);
            // Sets the ragdoll time to its duration value on the player's model.
            Game.Player.emodel.ragdollTime = Game.Player.emodel.ragdollDuration;
            Game.Player.SetFirstPersonView(true);
            Game.Player.SetRotation(Vector3.zero);
            // Health is written again because the frames run above may have changed it.
            Game.Player.Health = _health;
        }

        /// <summary>
        /// Advances the host by _n frames; zero or fewer runs none.
        /// </summary>
        private static void Frames(int _n)
        {
            for (int i = 0; i < _n; i++) Host.Frame();
        }

        // Presses (or holds) an action for some frames, as the player does.
        private static void Press(PlayerAction _action, int _frames = 1, bool _hold = false)
        {
            _action.WasPressed = true;
            _action.IsPressed = _hold;
            Host.Frame();
            _action.WasPressed = false;
            Frames(_frames - 1);
            _action.IsPressed = false;
        }

        /// <summary>
        /// Builds a fresh radial bound to the player's UI and fills it from the knife's first
        /// action only when that action offers one, so in snake mode an empty radial comes back.
        /// </summary>
        private static XUiC_Radial KnifeRadial()
        {
            ItemAction knife = ItemClass.GetItemClass(SnakeMode.KnifeName).Actions[0];
            XUiC_Radial radial = new XUiC_Radial { xui = Game.Player.PlayerUI.xui };
            if (knife.HasRadial()) knife.SetupRadial(radial, Game.Player);
            return radial;
        }

        // Chooses the snake in the knife's radial and lets the body fall.
        private static EntityAlive EnterSnake()
        {
            XUiC_Radial radial = KnifeRadial();
            // Index 1 is the "Snake spirit" entry, between "Human" and "Mind palace".
            radial.CommandHandler(radial, 1, radial.Context);
            // Twelve frames give the dropped body time to fall before the snake is looked up.
            Frames(12);
            return SnakeMode.Snake(Host.World);
        }

        /// <summary>
        /// Creates, spawns and records an entity of the named class at a point, with zero rotation.
        /// </summary>
        private EntityAlive Spawn(string _class, Vector3 _at)
        {
            EntityAlive e = (EntityAlive)EntityFactory.CreateEntity(EntityClass.FromString(_class), _at, Vector3.zero);
            Host.World.SpawnEntityInWorld(e);
            _spawned.Add(e);
            return e;
        }

        /// <summary>
        /// Counts snakes by entity class, so strays and the steered snake are both counted.
        /// </summary>
        private static int Snakes() => Host.World.Entities.list.Count(e => e.entityClass == EntityClass.FromString(SnakeMode.SnakeClassName));

        [Fact]
        public void TheKnifeRadialOffersTheSnakeAndThePalaceOnlyAtNight()
        {
            // By day the snake and palace entries show DayIcon, and picking the snake leaves the
            // mode off.
            Host.World.worldTime = Day;
            XUiC_Radial radial = KnifeRadial();
            Assert.Equal(new[] { "ui_game_symbol_player", SnakeMode.DayIcon, SnakeMode.DayIcon }, radial.Entries.Select(e => e.Icon));
            Assert.Equal("Only at night", radial.Entries[1].SelectionText);
            radial.CommandHandler(radial, 1, radial.Context);
            Assert.False(SnakeMode.Active);

            Host.World.worldTime = Night;
            radial = KnifeRadial();
            Assert.Equal(new[] { "Human", "Snake spirit", "Mind palace" }, radial.Entries.Select(e => e.SelectionText));
            Assert.Equal("ui_game_symbol_tracking_snake", radial.Entries[1].Icon);
            Assert.Equal("R", radial.CommonIcon);
            // Picking entry 0, the human, is checked first to show it does not enter the mode.
            radial.CommandHandler(radial, 0, radial.Context);
            Assert.False(SnakeMode.Active);
            radial.CommandHandler(radial, 1, radial.Context);
            Assert.True(SnakeMode.Active);
            // in the mode the knife offers no radial
            Assert.False(ItemClass.GetItemClass(SnakeMode.KnifeName).Actions[0].HasRadial());
        }

        [Fact]
        public void EnteringSnakeModeCostsHealthSpawnsTheSnakeAndDropsTheBody()
        {
            // From 100 the body is left at 5 once the snake is out.
            Game.Player.Health = 100;
            EntityAlive snake = EnterSnake();
            Assert.Equal(5, Game.Player.Health);
            Assert.NotNull(snake);
            float away = (snake.position - Game.Player.position).magnitude;
            // The snake appears between 1 and 3.5 metres from the body.
            Assert.InRange(away, 1f, 3.5f);
            Assert.False(Game.Player.bFirstPersonView);
            Assert.True(Game.Player.emodel.IsRagdollActive);
            Assert.True(SnakeControl.Controlling);
        }

        [Fact]
        public void SnakeModeIsRefusedByDayInTheBloodMoonWhenBusyOrDead()
        {
            Game.Player.Health = 100;
            // The snake count and tooltip count are baselines, so the end of the test can show
            // that no refusal spawned a snake and only one hint was added.
            Frames(61); // the blood tide hint was not shown in the last 2 s
            int snakes = Snakes(), tooltips = GameManager.Tooltips.Count;

            Host.World.worldTime = Day;
            SnakeMode.Enter(Game.Player);
            Assert.Contains("днём дух змеи недоступен", Debug.Logged.Last());

            Host.World.worldTime = BloodMoon;
            // Two entries in a row under the blood moon give a single tooltip, as the hint is not
            // repeated within 2 s.
            SnakeMode.Enter(Game.Player);
            SnakeMode.Enter(Game.Player);
            Assert.Equal(new[] { "The blood tide holds the spirit in the body" }, GameManager.Tooltips.Skip(tooltips));

            Host.World.worldTime = Night;
            // The mind palace being open is one of the busy states that refuse entry.
            MindPalace.Active = true;
            SnakeMode.Enter(Game.Player);
            MindPalace.Active = false;
            // E on the bone steed seats the player; riding, the spirit stays; E again gets off
            EntityAlive steed = Spawn("necroBoneSteed", Game.Player.position + Vector3.right * 3f);
            Game.LookAt(steed.getChestPosition());
            Press(Game.Player.playerInput.Activate);
            Assert.Same(steed, Game.Player.AttachedToEntity);
            SnakeMode.Enter(Game.Player);
            Press(Game.Player.playerInput.Activate);
            Assert.Null(Game.Player.AttachedToEntity);
            // A dead body refuses entry; health is restored at once so the rest of the test and
            // Dispose see a live player.
            Game.Player.Health = 0;
            SnakeMode.Enter(Game.Player);
            Game.Player.Health = 100;

            Assert.False(SnakeMode.Active);
            Assert.Equal(snakes, Snakes());
        }

        [Fact]
        public void ReloadReturnsTheSpiritToTheBody()
        {
            EntityAlive snake = EnterSnake();
            // Reload leaves the mode, removes the snake and ends the ragdoll at once, while
            // first-person view only returns one frame later.
            Press(Game.Player.playerInput.Reload);
            Assert.False(SnakeMode.Active);
            Assert.False(SnakeControl.Controlling);
            Assert.Null(Host.World.GetEntity(snake.entityId));
            Assert.False(Game.Player.emodel.IsRagdollActive);
            Frames(1);
            Assert.True(Game.Player.bFirstPersonView);
        }

        [Fact]
        public void TheSpiritReturnsAtDaybreakInTheBloodMoonInRadiationAndWhenTheSnakeOrTheBodyIsLost()
        {
            BiomeProvider biomes = (BiomeProvider)Host.World.ChunkCache.ChunkProvider.GetBiomeProvider();
            // Each case pairs the log text expected on exit with a cause applied to the live snake
            // and an undo that makes the next round possible. The radiation cause writes 5 into
            // the cell at the snake's whole-number x and z, and killing the snake needs no undo.
            var ends = new (string log, Action<EntityAlive> cause, Action undo)[]
            {
                ("наступило утро", s => Host.World.worldTime = Day, () => Host.World.worldTime = Night),
                ("дух выброшен в тело", s => Host.World.worldTime = BloodMoon, () => Host.World.worldTime = Night),
                ("развеялась в радиации", s => biomes.radiation[new Vector2i((int)s.position.x, (int)s.position.z)] = 5f, () => biomes.radiation.Clear()),
                ("SnakeMode: выход", s => Host.World.RemoveEntity(s.entityId, EnumRemoveEntityReason.Killed), () => { }),
                ("тело убито", s => Game.Player.Health = 0, () => Game.Player.Health = 100),
            };
            foreach (var end in ends)
            {
                // Each round enters afresh, so a case that fails to end the mode shows up on its
                // own label.
                EntityAlive snake = EnterSnake();
                Assert.True(SnakeMode.Active, end.log);
                // Log lines are counted here so only lines written after the cause are searched.
                int log = Debug.Logged.Count;
                end.cause(snake);
                // Runs at most 61 frames and stops as soon as the mode ends, which covers the
                // radiation check that comes every 2 s.
                for (int i = 0; i < 61 && SnakeMode.Active; i++) Host.Frame(); // radiation is looked at every 2 s
                end.undo();
                Assert.False(SnakeMode.Active, end.log);
                Assert.Null(Host.World.GetEntity(snake.entityId));
                Assert.Contains(Debug.Logged.Skip(log), l => l.Contains(end.log));
                // Two frames between rounds let the body recover before the next entry.
                Frames(2);
            }
        }

        [Fact]
        public void StraySnakesAndTheirSightAreSweptOutsideSnakeMode()
        {
            // A snake and a zombie carrying the snake sight buff are made while the mode is off,
            // so both count as leftovers.
            EntityAlive stray = Spawn(SnakeMode.SnakeClassName, Game.Player.position + Vector3.right * -3f);
            EntityAlive zombie = Spawn("zombieArlene", Game.Player.position + Vector3.right * 40f);
            zombie.Buffs.AddBuff("buffNecroSnakeSight");
            // while another player is in the world, the snake and its sight may be that player's: they stay
            EntityPlayer other = new EntityPlayer();
            Host.World.SpawnEntityInWorld(other);
            // With the other player present, 61 frames pass and both leftovers stay.
            Frames(61);
            Assert.NotNull(Host.World.GetEntity(stray.entityId));
            Assert.True(zombie.Buffs.HasBuff("buffNecroSnakeSight"));
            Host.World.RemoveEntity(other.entityId, EnumRemoveEntityReason.Unloaded);
            // Once the other player is gone, another 61 frames remove the stray snake and strip
            // the buff.
            Frames(61);
            Assert.Null(Host.World.GetEntity(stray.entityId));
            Assert.False(zombie.Buffs.HasBuff("buffNecroSnakeSight"));
        }

        [Fact]
        public void TheSnakeWalksRunsJumpsFliesAndUnsticksWithTheCameraAtItsEyes()
        {
            EntityAlive snake = EnterSnake();
            PlayerActionsLocal input = Game.Player.playerInput;
            Vector3 start = snake.position;

            input.Move.Y = 1f;
            Frames(15);
            // At 30 frames a second, 15 frames are 0.5 s, so 6 m/s gives 3 m, inside 2.5 to 3.5.
            Assert.InRange(snake.position.z - start.z, 2.5f, 3.5f); // 6 m/s for half a second
            AvatarAnimalController avatar = (AvatarAnimalController)snake.emodel.avatarController;
            Assert.Equal(SnakeControl.AnimWalk, avatar.animForward);
            Assert.False(avatar.animFlying);
            // The snake moves in fly mode even while walking, and the avatar plays the walk
            // animation, not flying.
            Assert.True(snake.IsFlyMode.Value);
            start = snake.position;
            input.Run.IsPressed = true;
            Frames(15);
            input.Run.IsPressed = false;
            input.Move.Y = 0f;
            // Running for the same half second covers 7.5 to 9 m, which is 15 to 18 m/s.
            Assert.InRange(snake.position.z - start.z, 7.5f, 9f);

            float y = snake.position.y;
            // A jump held for 6 frames lifts the snake over a metre, and 30 frames later it is
            // back at its height to two decimals.
            Press(input.Jump, 6);
            Assert.True(snake.position.y > y + 1f);
            Frames(30);
            Assert.Equal(y, snake.position.y, 2);
            input.Secondary.IsPressed = true;
            // With Secondary held, jump held for 30 frames is one second of climb, so 1.1 m/s
            // gives about 1.1 m.
            Press(input.Jump, 30, true);
            input.Secondary.IsPressed = false;
            Assert.InRange(snake.position.y - y, 0.9f, 1.2f); // 1.1 m/s up
            Frames(30);

            Vector3 stuck = snake.position;
            // Activate is the unstick action and moves the snake at least half a metre.
            Press(input.Activate);
            Assert.True((snake.position - stuck).magnitude >= 0.5f);
            // under a window the snake takes no input
            Game.Player.PlayerUI.windowManager.Open("backpack", true);
            stuck = snake.position;
            input.Move.Y = 1f;
            Frames(5);
            input.Move.Y = 0f;
            Game.Player.PlayerUI.windowManager.Close("backpack");
            Assert.Equal(stuck, snake.position);

            // the camera sits behind the snake's head
            Assert.True((Game.Player.cameraTransform.position - snake.position).magnitude < 1.5f);
        }

        /// <summary>
        /// The zombie stands 5 m ahead; the loot containers, kill XP, sounds played and snake-kill
        /// credits are counted first so each can be compared after the dash.
        /// </summary>
        [Fact]
        public void TheDashKillsAZombieWithoutLootOrXpInABlackBurst()
        {
            EntityAlive snake = EnterSnake();
            EntityAlive zombie = Spawn("zombieJoe", snake.position + Vector3.forward * 5f);
            int xp = Game.Player.killXP, sounds = Audio.Manager.Played.Count, sacks = Host.World.Entities.list.OfType<EntityLootContainer>().Count();
            // If no credit is stored yet, kills stays 0 and the check expects 1.
            QuestEventManager.Current.challengeCredits.TryGetValue(NecroChallenges.SnakeKill, out int kills);
            // The axis is divided by the sensitivity so the look change comes out at 15 whatever
            // the sensitivity is, which levels the view so the zombie ahead becomes the target.
            Input.axes["Mouse Y"] = 15f / PlayerMoveController.Instance.mouseLookSensitivity.y; // level the view
            Frames(1);
            // The axis is removed after one frame so the view does not keep turning.
            Input.axes.Remove("Mouse Y");
            Frames(1);
            Assert.Same(zombie, SnakeControl.Target);

            Press(Game.Player.playerInput.Primary, 5);
            Assert.True(zombie.IsDead());
            Assert.Null(Host.World.GetEntity(zombie.entityId));
            Assert.Equal(sacks, Host.World.Entities.list.OfType<EntityLootContainer>().Count());
            Assert.Equal(xp, Game.Player.killXP);
            // Exactly these two sounds, in this order, play during the dash.
            Assert.Equal(new[] { "snakeattack", "gore_head" }, Audio.Manager.Played.Skip(sounds));
            Assert.Equal(kills + 1, QuestEventManager.Current.challengeCredits[NecroChallenges.SnakeKill]);
            // The dash stops the snake between 0.5 and 0.7 m from where the zombie died.
            Assert.InRange((snake.position - zombie.position).magnitude, 0.5f, 0.7f);
        }

        [Fact]
        public void ADashThatDoesNotKillTakesItsMarksBack()
        {
            EntityAlive snake = EnterSnake();
            int log = Debug.Logged.Count;
            // The zombie is placed 3 m ahead and one metre down, with 200000 health so the dash
            // cannot kill it.
            EntityAlive tough = Spawn("zombieArlene", snake.position + Vector3.forward * 3f + Vector3.down);
            tough.Stats.Health.BaseMax = tough.Health = 200000;
            Frames(1);
            Assert.Same(tough, SnakeControl.Target);
            Press(Game.Player.playerInput.Primary, 5);
            Assert.False(tough.IsDead());
            // After a dash that does not kill, the zombie is in none of the no-loot, no-XP or
            // pending-burst sets, and the survival line is logged.
            Assert.DoesNotContain(tough.entityId, SnakeControl.NoLoot);
            Assert.DoesNotContain(tough.entityId, SnakeControl.NoXp);
            Assert.DoesNotContain(tough.entityId, NecroBurst.Pending);
            Assert.Contains(Debug.Logged.Skip(log), l => l.Contains("ВЫЖИЛ"));
        }

        [Fact]
        public void TheSnakeSensesTheUndeadAndTheyFleeFromIt()
        {
            EntityAlive snake = EnterSnake();
            EntityAlive zombie = Spawn("zombieArlene", snake.position + Vector3.forward * 10f);
            // The zombie stands 10 m ahead; 80 frames cover the random start delay of the flee
            // task.
            Frames(80); // the flee task starts its route after a random 0-29 ticks
            Assert.Contains(SnakeControl.SenseNavObject, zombie.navObjects);
            NecroFleeSnakeTask flee = zombie.aiManager.tasks.GetTask<NecroFleeSnakeTask>();
            Assert.NotNull(flee);
            // The flee route ends more than 25 m beyond the snake along z, on the far side from
            // it.
            Assert.True(zombie.navigator.path.Target.z > snake.position.z + 25f); // away from the snake
            Assert.Equal(NecroFleeSnakeTask.FleeSpeed, zombie.navigator.speed);

            // At 70 m the sense marker is gone within 31 frames; back at 10 m, Exit clears the
            // marker.
            zombie.SetPosition(snake.position + Vector3.forward * 70f);
            Frames(31);
            Assert.DoesNotContain(SnakeControl.SenseNavObject, zombie.navObjects);
            zombie.SetPosition(snake.position + Vector3.forward * 10f);
            Frames(31);
            SnakeMode.Exit(Game.Player);
            Assert.DoesNotContain(SnakeControl.SenseNavObject, zombie.navObjects);
        }

        [Fact]
        public void AZombieScaredFromSomeoneForgetsThemAndFleesUntilFarEnough()
        {
            EntityAlive zombie = Spawn("zombieArlene", Game.Player.position + Vector3.forward * 5f);
            EntityAlive other = Spawn("zombieArlene", Game.Player.position + Vector3.forward * -5f);
            // Before any scare, Refresh reports false.
            Assert.False(NecroFleeSnakeTask.Refresh(zombie));
            zombie.SetAttackTarget(Game.Player, 100);
            zombie.SetRevengeTarget(other);
            // The scare drops the attack target but keeps the revenge target, and 2.2 comes back
            // as the navigator speed.
            NecroFleeSnakeTask.ScareFrom(zombie, Game.Player, 10f, 2.2f, 40f);
            Assert.Null(zombie.GetAttackTarget());
            Assert.Same(other, zombie.GetRevengeTarget());
            Frames(31);
            // After 31 frames the route ends more than 20 m beyond the player along z.
            Assert.True(zombie.navigator.path.Target.z > Game.Player.position.z + 20f); // away from the player
            Assert.Equal(2.2f, zombie.navigator.speed);
            Assert.True(NecroFleeSnakeTask.Refresh(zombie));

            // far enough: the flight ends and does not start again from where the player was
            zombie.SetPosition(Game.Player.position + Vector3.forward * 45f);
            Frames(1);
            Assert.False(zombie.aiManager.tasks.Tasks.Single(t => t.action is NecroFleeSnakeTask).isExecuting);
            Frames(20);
            Assert.False(zombie.aiManager.tasks.Tasks.Single(t => t.action is NecroFleeSnakeTask).isExecuting);
        }

        [Fact]
        public void TheSnakeTouchesSleeperVolumesAndWarnsWhenTheBodyIsInDanger()
        {
            EntityAlive snake = EnterSnake();
            Vector3 body = Game.Player.position;
            // A 2 m sleeper volume half a metre ahead of the snake, inside a 3 m trigger volume
            // with the same centre.
            Bounds volume = new Bounds(snake.position + Vector3.forward * 0.5f, Vector3.one * 2f);
            Bounds trigger = new Bounds(volume.center, Vector3.one * 3f);
            Host.World.sleeperVolumes.Add(volume);
            Host.World.triggerVolumes.Add(trigger);
            try
            {
                Frames(8);
                // The two most recently touched volumes are the sleeper volume and then the
                // trigger, and the body has not moved.
                Assert.Equal(new[] { volume, trigger }, Host.World.touchedVolumes.Skip(Host.World.touchedVolumes.Count - 2));
                Assert.Equal(body, Game.Player.position);
                Assert.False(SnakeControl.BodyDanger);
                Assert.DoesNotContain("Your body is in danger!", GUI.Drawn);
                Assert.NotEmpty(GUI.DrawnTextures); // the crosshair

                // A zombie 5 m behind the body raises the danger flag and the warning text within
                // 16 frames.
                Spawn("zombieArlene", body + Vector3.forward * -5f);
                Frames(16);
                Assert.True(SnakeControl.BodyDanger);
                Assert.Contains("Your body is in danger!", GUI.Drawn);
            }
            finally
            {
                Host.World.sleeperVolumes.Remove(volume);
                Host.World.triggerVolumes.Remove(trigger);
                Host.World.touchedVolumes.RemoveAll(v => v.Equals(volume) || v.Equals(trigger));
            }
        }

        [Fact]
        public void SnakeModeTintsTheViewAndPutsItBackOnExit()
        {
            // The reset gives known settings, and the colour is saved so the exit can be checked
            // against it.
            Game.Run("necrovision reset");
            ScreenEffects fx = Game.Player.ScreenEffectManager;
            Material grade = fx.loadedEffects.First(e => e.Name == "Vibrant").Material;
            Color was = grade.GetColor("_color");
            EnterSnake();
            Assert.Equal(0.5f, fx.GetScreenEffect("Vibrant"));
            Assert.Equal(0.5f, fx.GetScreenEffect("Bright"));
            Assert.Equal(new Color(0.8f, 0.55f, 1f, 1f), grade.GetColor("_color"));
            SnakeMode.Exit(Game.Player);
            Assert.Equal(0f, fx.GetScreenEffect("Vibrant"));
            Assert.Equal(0f, fx.GetScreenEffect("Bright"));
            Assert.Equal(was, grade.GetColor("_color"));
        }

        [Fact]
        public void NecrovisionRefusesUnknownSettingsAndBadNumbers()
        {
            // An unknown setting, a word where a number goes and a missing value each give their
            // own error text.
            Assert.Contains("unknown 'glow'", Game.Run("necrovision glow 1"));
            Assert.Contains("bad arguments", Game.Run("necrovision strength much"));
            Assert.Contains("bad arguments", Game.Run("necrovision posterize"));
        }

        [Fact]
        public void WhileSteeringTheWorldCountsThePlayerWhereTheSnakeIs()
        {
            // The view distance is saved so the exit can be checked against it.
            int view = Game.Player.ChunkObserver.viewDim;
            EntityAlive snake = EnterSnake();
            Assert.Equal(3, Game.Player.ChunkObserver.viewDim);
            Game.Player.playerInput.Move.Y = 1f;
            Game.Player.playerInput.Run.IsPressed = true;
            // One second of running moves the snake away from the body.
            Frames(30);
            Game.Player.playerInput.Move.Y = 0f;
            Game.Player.playerInput.Run.IsPressed = false;
            Vector3 body = Game.Player.position;

            // Level-of-detail, environment, dynamic mesh, chunk objects and biome spawning all use
            // the snake's position, while the body stays put and the view distance stays 3.
            Assert.All(new[] { Host.PrefabLODManager.viewerPosition, Host.WorldEnvironment.viewerPosition, Host.DynamicMeshManager.viewerPosition,
                Host.ChunkGameObject.viewerPosition, Host.SpawnManagerBiomes.spawnCenter }, p => Assert.Equal(snake.position, p));
            Assert.Equal(body, Game.Player.position);
            Assert.Equal(3, Game.Player.ChunkObserver.viewDim);

            // a zombie near the snake, far from the body, stays; the toolbelt does not open
            EntityAlive zombie = Spawn("zombieArlene", body + Vector3.forward * 90f);
            Frames(120);
            Assert.NotNull(Host.World.GetEntity(zombie.entityId));
            Assert.False(Game.Player.PlayerUI.windowManager.IsWindowOpen("toolbelt"));

            SnakeMode.Exit(Game.Player);
            Assert.Equal(view, Game.Player.ChunkObserver.viewDim);
            // The viewer position comes back to the body only after one frame past Exit, while the
            // view distance returns at once.
            Host.Frame();
            Assert.Equal(body, Host.PrefabLODManager.viewerPosition);
            Assert.True(Game.Player.PlayerUI.windowManager.IsWindowOpen("toolbelt"));
        }
    }
}
