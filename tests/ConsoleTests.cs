/*
 * Checks the mod's console commands through Game.Run, which starts the shared game if needed and
 * returns what the console and the log received for one typed line. The tests look for words in
 * that reply and for the state a command leaves behind: the registered command names, a dream
 * strength, the replies when a model or a target is missing, and a screen effect tinted on and
 * then off.
 */
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ConsoleTests
    {
        [Fact]
        public void TheGameStartsWithTheModsConsoleCommands()
        {
            Game.Start();
            string[] names = Host.Commands.SelectMany(c => c.getCommands()).ToArray();
            Assert.Contains("necrotome", names);
            Assert.Contains("necrodream", names);
            Assert.Contains("necroburst", names);
            Assert.Contains("unknown command", Game.Run("necronothing"));
        }

        [Fact]
        public void NecrodreamSetsTheDreamEffectStrength()
        {
            // The strength is static and outlives this test, so it is saved here and written back
            // at the end for the other tests.
            float hot = NecromancerTome.MindControl.Hot;
            Assert.Contains("hot 0.5", Game.Run("necrodream hot 0.5"));
            Assert.Equal(0.5f, NecromancerTome.MindControl.Hot);
            // a value that is not a number changes nothing
            Assert.Contains("hot 0.5", Game.Run("necrodream hot much"));
            NecromancerTome.MindControl.Hot = hot;
        }

        [Fact]
        public void NecromodelAndNecroobjDescribeAModel()
        {
            Assert.Contains("Нет блока", Game.Run("necromodel noSuchBlock"));
            Assert.Contains("Префаб не загрузился", Game.Run("necroobj @:none.prefab skull"));
        }

        [Fact]
        public void NecroburstNeedsAZombieInSight()
        {
            Assert.Contains("не вижу зомби", Game.Run("necroburst"));
        }

        [Fact]
        public void NecrovisionTintsTheSnakeVisionFilter()
        {
            Game.Run("necrovision on");
            Assert.Contains("RGBA(1.00, 0.00, 0.00", Game.Run("necrovision color 1 0 0"));
            Assert.True(Game.Player.ScreenEffectManager.GetScreenEffect("Vibrant") > 0f);
            Game.Run("necrovision off");
            Assert.Equal(0f, Game.Player.ScreenEffectManager.GetScreenEffect("Vibrant"));
            Game.Run("necrovision reset");
        }
    }
}
