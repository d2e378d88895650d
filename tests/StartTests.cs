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
            Assert.DoesNotContain(Debug.Logged, l => l.StartsWith("ERR") || l.StartsWith("EXC"));
            Assert.Contains(Debug.Logged, l => l.Contains("EntityAlive.dropItemOnDeath resolved, has 2 prefix"));
            Assert.Contains(Debug.Logged, l => l.Contains("EAITarget.check resolved, has 0 prefix and 1 postfix"));
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(XUiC_MainMenu), "OnOpen")));
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(ItemActionEat), "ExecuteAction")));
            // the Inits hooked the game's frame
            Assert.True(ModEvents.UnityUpdate.handlers.Count >= 5);
        }

        [Fact]
        public void AnUnsupportedGameKeepsOnlyTheSafetyPatchesAndOffersToQuit()
        {
            Game.Start();
            string folder = Path.Combine(Path.GetTempPath(), "necro-guard-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string here = System.AppContext.BaseDirectory;
            foreach (string file in Directory.GetFiles(here).Where(f => !Path.GetFileName(f).StartsWith("Tests")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            File.WriteAllText(Path.Combine(folder, "FORCE_VERSION_GUARD"), "");
            var start = new ProcessStartInfo("dotnet", "Example.dll") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (Process example = Process.Start(start))
            {
                example.StandardInput.WriteLine("necroneck show");
                example.StandardInput.Close();
                string output = example.StandardOutput.ReadToEnd();
                example.WaitForExit();
                Assert.Contains("unsupported game version - safety patch Patch_PlayerDataFile_Write_SpatialVault applied", output);
                Assert.DoesNotContain("has 2 prefix", output);
                Assert.Contains("quit window shown", output);
                Assert.Contains("window: open messageBox", output);
            }
            Directory.Delete(folder, true);

            // the window's one button quits the game
            GameVersionGuard.ShowIncompatibleWindow(Game.Player.PlayerUI.xui);
            XUiC_MessageBoxWindowGroup box = Game.Player.PlayerUI.xui.GetChildByType<XUiC_MessageBoxWindowGroup>();
            Assert.Equal(("Unsupported game version", "Quit"), (box.Title, box.buttons[0].Text));
            box.buttons[0].Press();
            Assert.True(Application.quitCalled);
        }

        [Fact]
        public void RemainsDecayAfterTheirTime()
        {
            Game.Start();
            Entity remains = EntityFactory.CreateEntity(EntityClass.FromString(RemainsDecay.ClassName), Game.Player.position + Vector3.forward * 3f, Vector3.zero);
            Host.World.SpawnEntityInWorld(remains);
            Time.time += 1f;
            Host.Frame();
            Time.time += RemainsDecay.DecaySeconds - 2f;
            Host.Frame();
            Assert.Same(remains, Host.World.GetEntity(remains.entityId));
            Time.time += 2f;
            Host.Frame();
            Assert.Null(Host.World.GetEntity(remains.entityId));
        }

        [Fact]
        public void PossessingAZombieCreditsTheChallenge()
        {
            Game.Start();
            EntityAlive zombie = (EntityAlive)EntityFactory.CreateEntity(EntityClass.FromString("zombieArlene"), Game.Player.position + Vector3.forward * 2f, Vector3.zero);
            Host.World.SpawnEntityInWorld(zombie);
            QuestEventManager.Current.challengeCredits.TryGetValue(NecroChallenges.PossessZombie, out int before);
            Assert.True(Possession.Enter(Game.Player, zombie));
            Assert.Equal(before + 1, QuestEventManager.Current.challengeCredits[NecroChallenges.PossessZombie]);
            Possession.Exit("test");
            Host.World.RemoveEntity(zombie.entityId, EnumRemoveEntityReason.Killed);
        }
    }
}
