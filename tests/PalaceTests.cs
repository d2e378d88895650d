/*
 * Runs xUnit tests against a hosted game, advancing it one frame at a time with Host.Frame, to
 * check the mod's mind palace, the necroburst kill, the model export commands and the pyramid
 * ward. Every test calls Game.Start and then works on the same static world and player. A test
 * that changes world time, health, position, blocks, assets or the save directory puts them back
 * in a finally block, so the next test starts from the same state. Walk enters the palace through
 * the knife's radial and waits for MindControl to take over, and Leave brings the spirit back.
 * Logged collects the Debug lines written during one action so a test can match them.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using InControl;
using NecromancerTome;
using UnityEngine;
using Xunit;
using Debug = UnityEngine.Debug;

namespace Tests
{
    public class PalaceTests
    {
        // 23:00 of day 2 and of day 5; day 7 is the blood moon.
        private const ulong Night = 47000UL, Night5 = 119000UL, BloodMoon = 167000UL;

        /// <summary>
        /// This getter is read on every use, so the helpers always use whatever Host.World holds at
        /// that moment.
        /// </summary>
        private static World W => Host.World;
        private static EntityPlayerLocal P => Game.Player;

        /// <summary>
        /// The check runs before each frame and stops the loop as soon as it returns true. A
        /// timeout is silent, so callers assert afterwards. With a null _until, exactly _n frames
        /// run.
        /// </summary>
        private static void Frames(int _n, Func<bool> _until = null)
        {
            for (int i = 0; i < _n && (_until == null || !_until()); i++)
            {
                Host.Frame();
            }
        }

        /// <summary>
        /// Only the lines added after the saved count are returned. If _action throws, the
        /// exception propagates and nothing is returned.
        /// </summary>
        private static string[] Logged(Action _action)
        {
            int from = Debug.Logged.Count;
            _action();
            return Debug.Logged.Skip(from).ToArray();
        }

        // The palace's place, got as the necropalace command gets it.
        private static Vector3i Slot() => Traverse.Create(typeof(MindPalace)).Method("GetSlot", new object[] { W, P }).GetValue<Vector3i>();

        // The player picks the mind palace (entry 2) on the knife's radial.
        private static XUiC_Radial KnifeRadial()
        {
            // Gives the radial the player's UI before the knife's action fills it.
            XUiC_Radial radial = new XUiC_Radial { xui = P.PlayerUI.xui };
            ItemClass.GetItemClass(SnakeMode.KnifeName).Actions[0].SetupRadial(radial, P);
            // Calls the handler with command index 2, as a click on that entry would, so selecting
            // the entry itself starts the visit.
            radial.CommandHandler(radial, 2, radial.Context);
            return radial;
        }

        // In by the knife at _time (any open window closed first), until the spirit walks; the palace's place.
        private static Vector3i Walk(ulong _time = Night)
        {
            // Clears windows left open by earlier steps before entering.
            P.PlayerUI.windowManager.CloseAllOpenModalWindows();
            W.worldTime = _time;
            KnifeRadial();
            // Entry takes several frames before MindControl hands control to the spirit, so this
            // waits up to 200 frames.
            Frames(200, () => MindControl.Controlling);
            // Fails the calling test if 200 frames went by without control.
            Assert.True(MindControl.Controlling);
            return Slot();
        }

        // Back in the body (the mod stands it up), looking ahead, at the time of before.
        private static void Leave(ulong _time)
        {
            MindPalace.Exit(P);
            // Three frames let the exit finish before the rotation, health and clock are reset.
            Frames(3);
            // Zero rotation is the yaw that the look test's turns start from.
            P.SetRotation(Vector3.zero);
            // Some tests drop health to 0, and a dead body cannot enter the palace.
            P.Health = P.GetMaxHealth();
            W.worldTime = _time;
        }

        private static void Press(PlayerAction _action)
        {
            // The press is held for exactly one frame and then cleared, so later frames don't see
            // a second press.
            _action.WasPressed = true;
            Host.Frame();
            _action.WasPressed = false;
        }

        private static EntityAlive Zombie(Vector3 _at)
        {
            // The zombie is spawned with zero rotation at _at. Callers remove it in their finally
            // blocks.
            EntityAlive zombie = (EntityAlive)EntityFactory.CreateEntity(EntityClass.FromString("zombieArlene"), _at, Vector3.zero);
            W.SpawnEntityInWorld(zombie);
            return zombie;
        }

        [Fact]
        public void TheKnifeRadialTakesTheSpiritIntoThePalace()
        {
            Game.Start();
            // Saved so that Leave can restore the clock.
            ulong time = W.worldTime;
            W.worldTime = Night;
            // If there is no entry yet, TryGetValue leaves credits at 0, and the test then expects
            // 1.
            QuestEventManager.Current.challengeCredits.TryGetValue(NecroChallenges.MindPalace, out int credits);
            try
            {
                // The label is read from the same call that selects the entry.
                Assert.Equal(Localization.Get("necroMindModePalace"), KnifeRadial().Entries.Single(e => e.CommandIndex == 2).SelectionText);
                // These four checks hold right after the handler returns, before any frame runs:
                // view distance 3, the screen fully black and a third-person camera.
                Assert.True(MindPalace.Active);
                Assert.Equal(3, P.ChunkObserver.viewDim);
                Assert.Equal(1f, P.ScreenEffectManager.GetScreenEffect("FadeToBlack"));
                Assert.False(P.bFirstPersonView);
                Frames(200, () => MindControl.Controlling);
                Assert.True(MindControl.Controlling);
                Vector3i o = Slot();
                // The palace is built at Slot, and the memory book stands at the BookAt offset
                // from it.
                Assert.True(MindPalace.IsBuilt(W, o));
                Assert.Equal("necroMemoryBook", W.GetBlock(o + MindPalace.BookAt).Block.GetBlockName());
                // While the spirit is away, the body lies as a ragdoll and the Hot effect is above
                // zero.
                Assert.True(P.emodel.IsRagdollActive);
                Assert.True(P.ScreenEffectManager.GetScreenEffect("Hot") > 0f);
                // Each entry adds exactly one challenge credit.
                Assert.Equal(credits + 1, QuestEventManager.Current.challengeCredits[NecroChallenges.MindPalace]);
            }
            finally
            {
                // Leave also undoes the entry if an assert failed partway through.
                Leave(time);
            }
        }

        [Fact]
        public void ThePalaceStaysShutByDayAtTheBloodMoonAndToTheDead()
        {
            Game.Start();
            ulong time = W.worldTime;
            try
            {
                W.worldTime = 12000UL;
                // The first refusal is reported as a log line.
                Assert.Contains(Logged(() => KnifeRadial()), l => l.Contains("днём чертоги недоступны"));
                Time.time += 3f;
                W.worldTime = BloodMoon;
                KnifeRadial();
                // The blood-moon refusal shows up as a tooltip, not as a log line.
                Assert.Equal(Localization.Get("necroBloodTide"), GameManager.Tooltips.Last());
                Assert.False(MindPalace.Active);
                W.worldTime = Night;
                // A dead body is refused even at night.
                P.Health = 0;
                KnifeRadial();
                Assert.False(MindPalace.Active);
            }
            finally
            {
                Leave(time);
            }
        }

        [Fact]
        public void TheReloadKeyBringsTheSpiritBackToTheBody()
        {
            Game.Start();
            ulong time = W.worldTime;
            // Both values are recorded so the test can check they return to these exact numbers.
            int observers = GameManager.Instance.chunkObservers.Count, view = P.ChunkObserver.viewDim;
            try
            {
                Walk();
                // While inside, there is one more chunk observer than before.
                Assert.Equal(observers + 1, GameManager.Instance.chunkObservers.Count);
                Press(P.playerInput.Reload);
                // A single Reload press ends the visit within the same frame, restoring the
                // observer count, the view distance and the Hot effect.
                Assert.False(MindPalace.Active || MindControl.Controlling);
                Assert.Equal(observers, GameManager.Instance.chunkObservers.Count);
                Assert.Equal(view, P.ChunkObserver.viewDim);
                Assert.Equal(0f, P.ScreenEffectManager.GetScreenEffect("Hot"));
                // The ragdoll, the first-person camera and the toolbelt come back only after one
                // more frame.
                Host.Frame();
                Assert.False(P.emodel.IsRagdollActive);
                Assert.True(P.bFirstPersonView);
                Assert.True(P.PlayerUI.windowManager.IsWindowOpen("toolbelt"));
            }
            finally
            {
                Leave(time);
            }
        }

        [Fact]
        public void MorningTheBloodMoonDeathAndUnloadedGroundEndTheVisit()
        {
            Game.Start();
            ulong time = W.worldTime;
            // The chunk under the palace is fetched before entering, so that it can be marked
            // unloaded later.
            Chunk chunk = W.GetChunkFromWorldPos(Slot());
            try
            {
                Walk();
                // Moves the clock forward, and the next frame ends the visit with its log line.
                W.worldTime = Night + 8000UL;
                Assert.Contains(Logged(Host.Frame), l => l.Contains("наступило утро"));
                Assert.False(MindPalace.Active);

                Walk();
                Time.time += 3f;
                W.worldTime = BloodMoon;
                // A blood moon that starts during a visit ejects the spirit, logs a line and shows
                // the same tooltip as a refused entry.
                Assert.Contains(Logged(Host.Frame), l => l.Contains("дух выброшен в тело"));
                Assert.Equal(Localization.Get("necroBloodTide"), GameManager.Tooltips.Last());

                Walk();
                P.Health = 0;
                // Killing the body ends control on the next frame.
                Assert.Contains(Logged(Host.Frame), l => l.Contains("тело убито"));
                Assert.False(MindControl.Controlling);
                // Health is restored so that the next entry is allowed.
                P.Health = P.GetMaxHealth();

                // the palace's ground never loads: back after 30 s
                chunk.IsInitialized = false;
                // With the chunk marked uninitialized, the palace waits for ground that never
                // arrives.
                W.worldTime = Night;
                KnifeRadial();
                Frames(5);
                // Five frames in, the visit is still pending and has not been cancelled.
                Assert.True(MindPalace.Active);
                // 31 s passes the 30 s wait, so the next frame gives up.
                Time.time += 31f;
                Assert.Contains(Logged(Host.Frame), l => l.Contains("участки чертогов не загрузились"));
                Assert.False(MindPalace.Active);
            }
            finally
            {
                // Restored before Leave so later tests find the chunk loaded.
                chunk.IsInitialized = true;
                Leave(time);
            }
        }

        [Fact]
        public void PalacesKeepTheirBlocksFromFallingAreTraderAreasAndThrowOutIntruders()
        {
            Game.Start();
            // wall lies inside the stamped palace. away lies ten blocks further west, beside it.
            Vector3i o = Slot(), wall = o + new Vector3i(-2, 5, 5), away = o + new Vector3i(-10, 5, 5);
            // Stamp writes the palace blocks at o without a visit.
            MindPalace.Stamp(W, o);
            // The original block is saved to restore both cells afterwards.
            BlockValue stone = W.GetBlock(wall), gravel = Block.GetBlockValue("terrGravel");
            Vector3 at = P.position;
            EntityAlive zombie = Zombie(o.ToVector3() + new Vector3(8.5f, 1f, 8.5f));
            try
            {
                // gravel with air under it
                W.SetBlockRPC(wall - Vector3i.up, BlockValue.Air);
                // The same gravel stays put inside the palace, but the spot outside ends up as
                // air.
                W.SetBlockRPC(wall, gravel);
                W.SetBlockRPC(away, gravel);
                Assert.Equal(gravel.type, W.GetBlock(wall).type);
                Assert.True(W.GetBlock(away).isair);
                // The palace counts as a trader area, and the spot outside does not.
                Assert.True(W.IsWithinTraderArea(o + new Vector3i(5, 2, 5)));
                Assert.False(W.IsWithinTraderArea(away));

                // Puts the player inside the palace. Within 32 frames the zombie is removed and
                // the player is moved up, out of every palace.
                P.SetPosition(o.ToVector3() + new Vector3(5.5f, 1f, 5.5f));
                Frames(32, () => W.GetEntity(zombie.entityId) == null);
                Assert.Null(W.GetEntity(zombie.entityId));
                Assert.True(P.position.y > o.y + 8);
                Assert.False(MindPalace.InAnyPalace(World.worldToBlockPos(P.position)));
            }
            finally
            {
                W.SetBlockRPC(wall - Vector3i.up, stone);
                W.SetBlockRPC(wall, stone);
                P.SetPosition(at);
                W.RemoveEntity(zombie.entityId, EnumRemoveEntityReason.Killed);
            }
        }

        [Fact]
        public void ThePalaceKeepsItsPlaceItsDoorsAndItsBoards()
        {
            Game.Start();
            ulong time = W.worldTime;
            // The real save directory is kept, and two fresh temporary save directories are made
            // with random names.
            string saves = GameIO.saveGameDir, mine = Path.Combine(Path.GetTempPath(), "necro-palace-" + Path.GetRandomFileName()), other = mine + "-other";
            // Lines in the palace files start with this player key.
            string key = GameManager.Instance.persistentLocalPlayer.PrimaryId.CombinedString;
            Directory.CreateDirectory(mine);
            Directory.CreateDirectory(other);
            try
            {
                // another save keeps its own place; a new one gives the first place, north-east, and writes it down
                File.WriteAllText(Path.Combine(other, "NecromancerTome_palaces.txt"), key + " 1600 3 1600\n");
                GameIO.saveGameDir = other;
                // Each save reads only its own palace file.
                Assert.Equal(new Vector3i(1600, 3, 1600), Slot());
                GameIO.saveGameDir = mine;
                // Entering under the new save picks the first place and writes it to that save's
                // file.
                Vector3i o = Walk(Night5);
                Assert.Equal(key + " 1984 3 1984", File.ReadAllText(Path.Combine(mine, "NecromancerTome_palaces.txt")).Trim());

                // doors 1, 2 (open by default), the entrance, a passage
                Vector3i[] doors = { o + new Vector3i(2, 1, 13), o + new Vector3i(4, 1, 13), o + MindPalace.EntranceDoorAt, o + new Vector3i(8, 1, 13) };
                // Reads the doors' open state in the same order as the doors array.
                bool[] Open() => doors.Select(d => ((TileEntityComposite)W.GetTileEntity(d)).GetFeature<TEFeatureDoor>().IsOpen()).ToArray();
                Assert.Equal(new[] { false, true, false, true }, Open());
                TileEntityComposite board = (TileEntityComposite)W.GetTileEntity(o + new Vector3i(11, 2, 4));
                // The board shows two localized lines joined by a newline.
                Assert.Equal(Localization.Get("necroPalaceBoardRevenge") + "\n" + Localization.Get("necroPalaceBoardTide"), board.GetFeature<TEFeatureSignable>().GetAuthoredText().Text);

                Assert.Contains("дверь 1: открыта", Game.Run("necropalace door 1 open"));
                Assert.Contains("дверь 2: закрыта", Game.Run("necropalace door 2 close"));
                Assert.Equal(new[] { true, false, false, true }, Open());
                // Only the changed doors are stored: door 1 opened is written as 1, and door 2
                // closed as -2.
                Assert.Equal(key + " 1 -2", File.ReadAllText(Path.Combine(mine, "NecromancerTome_palaceDoors.txt")).Trim());

                // the next visit, once the save was read anew, finds them so
                Leave(time);
                GameIO.saveGameDir = other;
                // A door command under the other save must not change this save's doors.
                Game.Run("necropalace door 3 close");
                GameIO.saveGameDir = mine;
                // The rebuild resets the palace's blocks, so the visit below has to apply the
                // saved door states again.
                Game.Run("necropalace rebuild");
                Walk();
                Assert.Equal(new[] { true, false, false, true }, Open());
            }
            finally
            {
                Leave(time);
                GameIO.saveGameDir = saves;
                // Runs the slot lookup once more under the restored save directory.
                Slot();
                Directory.Delete(mine, true);
                Directory.Delete(other, true);
            }
        }

        [Fact]
        public void NecropalaceShowsScansRebuildsAndTestsThePalace()
        {
            Game.Start();
            // cell is a floor-level spot inside the palace that the prefab leaves as air.
            Vector3i o = Slot(), cell = o + new Vector3i(5, 1, 5);
            Assert.Contains("чертоги поставлены заново в " + o, Game.Run("necropalace rebuild"));
            Assert.Contains("чертоги: " + o + ", построены: True", Game.Run("necropalace where"));

            // Setting gravel with terrain density at cell makes exactly one difference from the
            // prefab.
            W.SetBlockRPC(cell, Block.GetBlockValue("terrGravel"), MarchingCubes.DensityTerrain);
            string scan = Game.Run("necropalace scan");
            Assert.Contains("расхождений с префабом: 1", scan);
            // The scan reports the expected block and density next to the actual ones: air at 127
            // against gravel at -128.
            Assert.Contains("(5,1,5) ждали air плотн. 127, стоит terrGravel плотн. -128", scan);

            Assert.Contains("нож: поворот 3", Game.Run("necropalace knife 7"));
            Assert.Equal(3, W.GetBlock(o + MindPalace.KnifeAt).rotation);
            // Puts the knife back the way it was.
            Game.Run("necropalace knife 0");

            string doors = Game.Run("necropalace door");
            Assert.Contains("дверей с номерами: 6", doors);
            // Door 1 is the one at (2, 1, 13), the first entry in the previous test's doors array.
            Assert.Contains("  1 - exteriorHouseDoorWhite (2, 1, 13)", doors);

            Assert.Contains("проверка: заливка гравием", Game.Run("necropalace test"));
            // The count is taken after the command, so only this run's lines are searched.
            int from = Debug.Logged.Count;
            // The gravel fill runs over several frames. Up to 120 frames are allowed before the
            // result line must appear.
            Frames(120, () => Debug.Logged.Skip(from).Any(l => l.Contains("готово")));
            Assert.Contains(Debug.Logged.Skip(from), l => l.Contains("necropalace test: готово, расхождений с префабом 0"));
            // Once the test finishes, the cell is air again.
            Assert.True(W.GetBlock(cell).isair);
        }

        [Fact]
        public void TheSpiritLooksWalksIntoWallsAndReadsTheBook()
        {
            Game.Start();
            ulong time = W.worldTime;
            // The mouse sensitivity is read so the axis value can be scaled by it.
            float sensitivity = PlayerMoveController.Instance.mouseLookSensitivity.x;
            Vector3i o = Slot();
            try
            {
                Walk();
                Frames(10);
                // The spirit's feet rest one block above o.y, on the palace floor.
                Assert.Equal(o.y + 1f, MindControl.FeetPos.y, 2);
                Assert.False(MindControl.HasFocus);

                // turn from the entrance (yaw 180) towards the book at (12, 2, 9), read it
                Input.axes["Mouse X"] = -26.57f / sensitivity;
                Host.Frame();
                // The axis is cleared before the next frame, so focus is checked without further
                // turning.
                Input.axes.Remove("Mouse X");
                Host.Frame();
                Assert.True(MindControl.HasFocus);
                // The prompt is formatted with F as the key.
                Assert.Contains(string.Format(Localization.Get("necroMemoryBookPrompt"), "F"), GUI.Drawn);
                Press(P.playerInput.Activate);
                Assert.True(P.PlayerUI.windowManager.IsWindowOpen("necroTome"));
                P.PlayerUI.windowManager.Close("necroTome");

                // back to the entrance and forward: the chalkboard on the entrance wall (z 3) stops the spirit
                Input.axes["Mouse X"] = 26.57f / sensitivity;
                Host.Frame();
                Input.axes.Remove("Mouse X");
                // Forward is held for 150 frames. The spirit stops one Radius past o.z + 5, and
                // its x stays at o.x + 11.5.
                P.playerInput.Move.Y = 1f;
                Frames(150);
                Assert.Equal(o.z + 5f + MindControl.Radius, MindControl.FeetPos.z, 1);
                Assert.Equal(o.x + 11.5f, MindControl.FeetPos.x, 1);
            }
            finally
            {
                // Clears the movement input so later tests don't keep walking.
                P.playerInput.Move.Y = 0f;
                Input.axes.Remove("Mouse X");
                Leave(time);
            }
        }

        [Fact]
        public void AMarkedZombieDiesInABlackBurstAndAnUnmarkedOneDoesNot()
        {
            Game.Start();
            Vector3 look = P.rotation;
            P.SetRotation(new Vector3(0f, 90f, 0f)); // looking east
            // One frame lets the new rotation take effect before the zombies are spawned.
            Host.Frame();
            // marked stands 5 m east, straight ahead. plain stands 20 m north, outside the view.
            EntityAlive marked = Zombie(P.position + new Vector3(5f, 0f, 0f)), plain = Zombie(P.position + new Vector3(0f, 0f, 20f));
            try
            {
                Assert.Contains("necroburst: zombieArlene (" + marked.entityId + ")", Game.Run("necroburst"));
                // necroburst removes the zombie from the world, plays gore_head and spawns the
                // burst particle.
                Assert.Null(W.GetEntity(marked.entityId));
                Assert.Equal("gore_head", Audio.Manager.Played.Last());
                Assert.Equal(NecroBurst.ParticleId, ParticleEffect.spawned.Last().ParticleId);

                int spawned = ParticleEffect.spawned.Count;
                // Ordinary damage kills plain, but its body stays in the world and no particle is
                // spawned.
                plain.DamageEntity(new DamageSource(EnumDamageSource.Internal, EnumDamageTypes.Piercing), 99999, false, 1f);
                Assert.True(plain.IsDead());
                Assert.Same(plain, W.GetEntity(plain.entityId));
                Assert.Equal(spawned, ParticleEffect.spawned.Count);
            }
            finally
            {
                P.SetRotation(look);
                W.RemoveEntity(marked.entityId, EnumRemoveEntityReason.Killed);
                W.RemoveEntity(plain.entityId, EnumRemoveEntityReason.Killed);
            }
        }

        // A model as the game's asset loader gives it: a root with a one-triangle mesh one metre up.
        private static GameObject Pyramid()
        {
            // The mesh sits on the child Tip, one metre above the root.
            GameObject root = new GameObject("NecroPyramid"), tip = new GameObject("Tip");
            tip.transform.SetParent(root.transform, false);
            tip.transform.localPosition = Vector3.up;
            // The triangle lies flat in the x-z plane.
            Mesh mesh = new Mesh { name = "tri", vertices = new[] { Vector3.zero, Vector3.right, Vector3.forward } };
            mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f) };
            mesh.triangles = new[] { 0, 1, 2 };
            tip.AddComponent<MeshFilter>().sharedMesh = mesh;
            tip.AddComponent<MeshRenderer>();
            // The collider is there so that necromodel's listing shows it.
            tip.AddComponent<BoxCollider>();
            return root;
        }

        [Fact]
        public void NecromodelAndNecroobjWriteOutALoadedModel()
        {
            Game.Start();
            // The asset is registered under both keys, so both commands load this same object.
            string model = Block.GetBlockByName("necroPyramidWard").Properties.GetString("Model"), prefab = "@:Entities/necroPyramid.prefab";
            string file = Path.Combine(GameIO.GetUserGameDataDir(), "NecroMailbox", "obj", "pyramid.obj");
            GameObject asset = Pyramid();
            DataLoader.assets[model] = asset;
            DataLoader.assets[prefab] = asset;
            try
            {
                string said = Game.Run("necromodel necroPyramidWard");
                Assert.Contains("necromodel necroPyramidWard = " + model, said);
                Assert.Contains("\n  Tip pos (0.000, 1.000, 0.000)", said);
                // The bounds follow from the vertices (0,0,0), (1,0,0) and (0,0,1): centre (0.5,
                // 0, 0.5) and size (1, 0, 1).
                Assert.Contains("layer 0 mesh tri bounds c(0.500, 0.000, 0.500) size(1.000, 0.000, 1.000) | BoxCollider", said);

                // a first mesh without texture coordinates: the next mesh's faces still point at its own vt lines
                asset.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.right, Vector3.forward }, triangles = new[] { 0, 1, 2 } };
                asset.AddComponent<MeshRenderer>();
                // Two renderers give 6 vertices and 2 triangles.
                Assert.Contains("necroobj: pyramid - рендереров 2, вершин 6, треуг. 2 -> " + file, Game.Run("necroobj " + prefab + " pyramid"));
                // As the output shows, x is negated and faces are written in reversed order. Tip's
                // vertices are offset by y 1 and numbered on from 4. Its vt lines start at 1
                // because the first mesh wrote none, giving "f 4/1 6/3 5/2".
                Assert.Equal(new[] { "o NecroPyramid(Clone)", "v -0.00000 0.00000 0.00000", "v -1.00000 0.00000 0.00000", "v -0.00000 0.00000 1.00000", "usemtl none", "f 1 3 2",
                    "o Tip", "v -0.00000 1.00000 0.00000", "v -1.00000 1.00000 0.00000", "v -0.00000 1.00000 1.00000",
                    "vt 0.00000 0.00000", "vt 1.00000 0.00000", "vt 0.00000 1.00000", "usemtl none", "f 4/1 6/3 5/2" }, File.ReadAllLines(file));
            }
            finally
            {
                DataLoader.assets.Remove(model);
                DataLoader.assets.Remove(prefab);
                UnityEngine.Object.Destroy(asset);
                // Deletes only the output file, not the directory it was written into.
                if (File.Exists(file)) File.Delete(file);
            }
        }

        /// <summary>
        /// Reads the colour from the renderer's property block, not from its material.
        /// </summary>
        private static Color Emission(Renderer _r)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            _r.GetPropertyBlock(block);
            return block.colors["_EmissionColor"];
        }

        [Fact]
        public void ThePyramidWardCharmsZombiesNearPlayersGlowsShowsItsZoneAndIsSaved()
        {
            Game.Start();
            // The ward goes three blocks east of the player.
            Vector3i at = World.worldToBlockPos(P.position) + new Vector3i(3, 0, 0);
            BlockValue ward = Block.GetBlockValue("necroPyramidWard");
            // the ward's model, art that is not here
            string asset = ward.Block.Properties.GetString("Model");
            // The asset is registered before the block is placed, so the block entity is built
            // from it.
            DataLoader.assets[asset] = Pyramid();
            // near is within reach and far is 40 m away. late is spawned only after the effect is
            // switched off.
            EntityAlive near = Zombie(P.position + new Vector3(5f, 0f, 0f)), far = Zombie(P.position + new Vector3(40f, 0f, 0f)), late = null;
            // Joins the enabled activation commands with commas.
            string Enabled() => string.Join(",", ward.Block.GetBlockActivationCommands(W, ward, at, P).Where(c => c.enabled).Select(c => c.text));
            try
            {
                W.SetBlockRPC(at, ward);
                TileEntityComposite te = (TileEntityComposite)W.GetTileEntity(at);
                Transform model = W.blockEntities[at].transform;
                MeshRenderer glow = model.GetComponentInChildren<MeshRenderer>(true);
                // When the effect is on, the glow is 2.2 in each colour channel.
                Assert.Equal(new Color(2.2f, 2.2f, 2.2f, 1f), Emission(glow));
                // A single frame is enough to charm and burn the nearby zombie.
                Host.Frame();
                Assert.True(near.Buffs.HasBuff("buffNecroDeviatorCharm") && near.Buffs.HasBuff(TEFeaturePyramidWard.BurnBuffName));
                Assert.False(far.Buffs.HasBuff("buffNecroDeviatorCharm"));

                Assert.Equal("effect_off,zone_show", Enabled());
                Assert.True(ward.Block.OnBlockActivated("zone_show", W, at, ward, P));
                // Showing the zone draws a ring of 96 points.
                Assert.Equal(96, model.GetComponentInChildren<LineRenderer>(true).positionCount);
                Assert.True(ward.Block.OnBlockActivated("effect_off", W, at, ward, P));
                Assert.Equal("effect_on,zone_hide", Enabled());
                // Switching the effect off dims the glow to 0.25, and a zombie spawned afterwards
                // is not charmed.
                Assert.Equal(new Color(0.25f, 0.25f, 0.25f, 1f), Emission(glow));
                late = Zombie(P.position + new Vector3(0f, 0f, 5f));
                Host.Frame();
                Assert.False(late.Buffs.HasBuff("buffNecroDeviatorCharm"));

                // the world saved on quitting, the next game's world without it, then loaded: both switches, ring and dim glow
                Host.SaveWorld();
                W.SetBlockRPC(at, BlockValue.Air);
                Host.LoadWorld();
                Host.Frame();
                Assert.NotSame(te, W.GetTileEntity(at));
                Assert.Equal("effect_on,zone_hide", Enabled());
                model = W.blockEntities[at].transform;
                Assert.Equal(96, model.GetComponentInChildren<LineRenderer>(true).positionCount);
                Assert.Equal(new Color(0.25f, 0.25f, 0.25f, 1f), Emission(model.GetComponentInChildren<MeshRenderer>(true)));
                Assert.True(ward.Block.OnBlockActivated("zone_hide", W, at, ward, P));
                // Hiding the zone removes the LineRenderer completely.
                Assert.Null(model.GetComponentInChildren<LineRenderer>(true));
            }
            finally
            {
                W.SetBlockRPC(at, BlockValue.Air);
                UnityEngine.Object.Destroy((GameObject)DataLoader.assets[asset]);
                DataLoader.assets.Remove(asset);
                // late is still null if an assert failed before it was spawned.
                foreach (EntityAlive zombie in new[] { near, far, late }.Where(z => z != null))
                {
                    W.RemoveEntity(zombie.entityId, EnumRemoveEntityReason.Killed);
                }
            }
        }
    }
}
