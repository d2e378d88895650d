/*
 * Tests start-up and persistence in two ways: in this process through Game.Start and its log,
 * Harmony patches and frame handlers, and by running the example program as a child process in a
 * throwaway copy of the build folder. ExampleFolder and RunExample do that second part, and marker
 * files placed in the folder change how the run behaves. The in-process tests share the game's
 * player and world, so the save test snapshots the player's CVars and vault entry and restores
 * them.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using NecromancerTome;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void TheModLoadsAndItsPatchesAreOnTheGameMethods()
        {
            Game.Start();
            // Any line starting with ERR or EXC means some Init or patch failed during Game.Start,
            // even if the later checks still pass.
            Assert.DoesNotContain(Debug.Logged, l => l.StartsWith("ERR") || l.StartsWith("EXC"));
            Assert.Contains(Debug.Logged, l => l.Contains("EntityAlive.dropItemOnDeath resolved, has 2 prefix"));
            Assert.Contains(Debug.Logged, l => l.Contains("EAITarget.check resolved, has 0 prefix and 1 postfix"));
            // GetPatchInfo is non-null only once at least one patch sits on the method, so these
            // two lines prove the patches are attached.
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(XUiC_MainMenu), "OnOpen")));
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(ItemActionEat), "ExecuteAction")));
            // each Init took effect: its frame handler; HandPose's driver
            Assert.Equal("BloodTide GhostTraderPatch MindPalace NecroMailbox PetFollowPatch Possession RemainsDecay SnakeMode", string.Join(" ", ModEvents.UnityUpdate.handlers.Select(h => h.Method.DeclaringType.Name).Order()));
            // Exactly one driver must exist, so a second Init call that added another one would
            // also fail here.
            Assert.Single(Object.FindObjectsOfType<HandPoseDriver>(false));
        }

        // The example program with its mod in a folder of its own.
        private static string ExampleFolder()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "necro-example-" + Path.GetRandomFileName())).FullName;
            // Files starting with "Tests" are left out, so the child process runs the example
            // without the test assemblies beside it.
            foreach (string file in Directory.GetFiles(System.AppContext.BaseDirectory).Where(f => !Path.GetFileName(f).StartsWith("Tests"))) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            return folder;
        }

        // Runs the example in the folder with the console lines typed; what it printed.
        private static string RunExample(string _folder, params string[] _lines)
        {
            var start = new ProcessStartInfo("dotnet", "Example.dll") { WorkingDirectory = _folder, RedirectStandardInput = true, RedirectStandardOutput = true };
            using Process example = Process.Start(start);
            foreach (string line in _lines) example.StandardInput.WriteLine(line);
            // Standard input is closed before reading, so the example sees end of input after the
            // last typed line instead of waiting for more.
            example.StandardInput.Close();
            // Standard output is read to the end before WaitForExit, so a full output pipe cannot
            // stall the child while this side waits for it to exit.
            string output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();
            return output;
        }

        [Fact]
        public void AnUnsupportedGameKeepsOnlyTheSafetyPatchesAndOffersToQuit()
        {
            string folder = ExampleFolder();
            // This file's presence alone sets the run's behaviour, so its content is empty. The
            // run must report the safety patch and must not report the two-prefix patch that a
            // full load logs.
            File.WriteAllText(Path.Combine(folder, "FORCE_VERSION_GUARD"), "");
            string output = RunExample(folder, "necroneck show");
            Assert.Contains("unsupported game version - safety patch Patch_PlayerDataFile_Write_SpatialVault applied", output);
            Assert.DoesNotContain("has 2 prefix", output);
            Assert.Contains("window: open messageBox", output);
            Directory.Delete(folder, true);

            // the window's one button quits the game
            GameVersionGuard.ShowIncompatibleWindow(Game.Player.PlayerUI.xui);
            XUiC_MessageBoxWindowGroup box = Game.Player.PlayerUI.xui.GetChildByType<XUiC_MessageBoxWindowGroup>();
            Assert.Equal(("Unsupported game version", "Quit"), (box.Title, box.buttons[0].Text));
            box.buttons[0].Press();
            Assert.True(Application.quitCalled);
        }

        [Fact]
        public void TwoRunsInOneFolderKeepWhatTheGameSaves()
        {
            string folder = ExampleFolder();
            // the player's file as an earlier game saved it: 200 kills (level 10) and a block in the vault
            EntityPlayerLocal p = Game.Player;
            var cvars = new System.Collections.Generic.Dictionary<string, float>(p.Buffs.CVars);
            Bag vault = new Bag(new Vector2i(1, 1), XUiC_ItemStack.StackLocationTypes.Equipment);
            vault.AddItem(new ItemStack(ItemClass.GetItem("cobblestoneShapes"), 1));
            Patch_ItemActionEat_ExecuteAction_SpatialVault.PlayerVaults[p.entityId] = vault;
            foreach (var cvar in new[] { ("necroZombieKillsCVar", 200f), ("necroNecromancyLevelCVar", 10f), ("necroNecromancyProgressCVar", 0f) }) p.SetCVar(cvar.Item1, cvar.Item2);
            GameManager.Instance.SaveLocalPlayerData();
            // These bytes are the reference: each run below must leave the player's file exactly
            // equal to them.
            byte[] saved = GameManager.Instance.lastSavedPlayerBytes;
            Patch_ItemActionEat_ExecuteAction_SpatialVault.PlayerVaults.Remove(p.entityId);
            p.Buffs.CVars.Clear();
            foreach (var cvar in cvars) p.Buffs.CVars[cvar.Key] = cvar.Value;
            string game = Path.Combine(folder, "Saves", "World", "Game"), file = Path.Combine(game, "Player", "Local_LocalPlayer.ttp");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, saved);

            // the first run (with FORCE_VAULT_UNREAD) opens a palace door and keeps the vault sealed, its bytes unchanged;
            // the second finds the palace where it was, the door open, and the vault back; both read the player's file at
            // start and wrote it back at the end
            File.WriteAllText(Path.Combine(folder, "FORCE_VAULT_UNREAD"), "");
            string first = RunExample(folder, "necropalace door 1 open");
            Assert.Contains("дверь 1: открыта", first);
            Assert.Contains("it stays locked and is saved unchanged", first);
            // With FORCE_VAULT_UNREAD present the vault stays sealed, yet the file is rewritten
            // byte for byte the same.
            Assert.Equal(saved, File.ReadAllBytes(file));
            File.Delete(Path.Combine(folder, "FORCE_VAULT_UNREAD"));
            string second = RunExample(folder, "necropalace where");
            Assert.Contains("чертоги: (1984, 3, 1984)", second);
            Assert.Contains("1 slots, 1 used [0]=cobblestoneShapesx1", second);
            // Palace and door state live in separate text files under the game folder, one line
            // per player, so the second run can find them.
            Assert.Equal("Local_LocalPlayer 1984 3 1984", File.ReadAllText(Path.Combine(game, "NecromancerTome_palaces.txt")).Trim());
            Assert.Equal("Local_LocalPlayer 1", File.ReadAllText(Path.Combine(game, "NecromancerTome_palaceDoors.txt")).Trim());
            Assert.Equal(saved, File.ReadAllBytes(file));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void RemainsDecayAfterTheirTime()
        {
            Entity remains = EntityFactory.CreateEntity(EntityClass.FromString(RemainsDecay.ClassName), Game.Player.position + Vector3.forward * 3f, Vector3.zero);
            Host.World.SpawnEntityInWorld(remains);
            // Over the three steps the clock moves 1 s, then DecaySeconds − 2 s, so the remains
            // are DecaySeconds − 1 s old and must still exist.
            Time.time += 1f;
            Host.Frame();
            Time.time += RemainsDecay.DecaySeconds - 2f;
            Host.Frame();
            Assert.Same(remains, Host.World.GetEntity(remains.entityId));
            // Two more seconds make the total DecaySeconds + 1 s, past the limit, so the next
            // frame removes them.
            Time.time += 2f;
            Host.Frame();
            Assert.Null(Host.World.GetEntity(remains.entityId));
        }
    }
}
