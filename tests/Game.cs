using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // One loaded game per test run, started through the example's own setup, as the program starts it.
    public static class Game
    {
        private static readonly object Gate = new object();
        private static bool _started;

        public static void Start()
        {
            // Taken although parallel tests are off, so a second thread could still not start a
            // second game.
            lock (Gate)
            {
                if (!_started)
                {
                    // a save game and user folder of the run's own
                    string folder = Path.Combine(Path.GetTempPath(), "necro-tests-" + Path.GetRandomFileName());
                    // Both folders are set before Host.Start, so the game it starts uses them.
                    GameIO.saveGameDir = Path.Combine(folder, "Save");
                    GameIO.userGameDataDir = Path.Combine(folder, "User");
                    Host.Start();
                    Host.Frame();
                    // Set only after start and the first frame succeed; if either throws, the next
                    // call tries again in a new folder.
                    _started = true;
                }
            }
        }

        // Runs a console line as the player types it; returns what the console and the log received.
        public static string Run(string _line)
        {
            Start();
            // Lines are joined with "\n"; no output gives an empty string.
            return string.Join("\n", Host.Run(_line));
        }

        // The player turns to look at the point (a frame goes by); returns how far it is from the eyes.
        public static float LookAt(UnityEngine.Vector3 _point)
        {
            UnityEngine.Vector3 to = _point - Player.getHeadPosition();
            // Pitch is minus the angle above the horizontal, yaw the angle from +z toward +x. For
            // a point 1 ahead and 1 up, to = (0, 1, 1): pitch -45, yaw 0.
            Player.SetRotation(new UnityEngine.Vector3(-UnityEngine.Mathf.Atan2(to.y, new UnityEngine.Vector2(to.x, to.z).magnitude) * UnityEngine.Mathf.Rad2Deg,
                UnityEngine.Mathf.Atan2(to.x, to.z) * UnityEngine.Mathf.Rad2Deg, 0f));
            Host.Frame();
            // Measured from the head, not the feet.
            return to.magnitude;
        }

        // The player presses the interact key (E) for a frame.
        public static void Interact()
        {
            Player.playerInput.Activate.WasPressed = true;
            Host.Frame();
            // Cleared after the frame so later frames do not interact again.
            Player.playerInput.Activate.WasPressed = false;
        }

        public static EntityPlayerLocal Player
        {
            get
            {
                Start();
                return Host.Player;
            }
        }
    }
}
