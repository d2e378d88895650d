/*
 * NecroMailbox supplies the path of a NecroMailbox folder under the user game data directory, and
 * its Init hooks OnUnityUpdate onto the game's per-frame Unity update event. The necroshot console
 * command saves a PNG screenshot into the folder's shots subfolder.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>Mailbox folder in the user game data directory: command file cmd.txt and screenshots.</summary>
    public static partial class NecroMailbox
    {
        /// <summary>
        /// Rebuilt on every access from the current user game data directory.
        /// </summary>
        public static string Dir => Path.Combine(GameIO.GetUserGameDataDir(), "NecroMailbox");
        private static string CmdFile => Path.Combine(Dir, "cmd.txt");
        private static float _next;

        public static void Init()
        {
            ModEvents.UnityUpdate.RegisterHandler(OnUnityUpdate);
        }
    }

    /// Console command "necroshot [name]" - screenshot to NecroMailbox/shots/&lt;name&gt;.png.
    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroShot : ConsoleCmdAbstract
    {
        public override string[] getCommands() => new[] { "necroshot" };
        public override string getDescription() => "NecromancerTome: снимок экрана в NecroMailbox/shots/<имя>.png";
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            string dir = Path.Combine(NecroMailbox.Dir, "shots");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(dir);
            // Without a name the local time is used, e.g. 14:05:09 gives "140509", so two shots in
            // the same second get the same path.
            string name = _params.Count > 0 ? _params[0] : System.DateTime.Now.ToString("HHmmss");
            string path = Path.Combine(dir, name + ".png");
            // Unity writes the file at the end of the frame, so it may not exist yet when the path
            // is printed.
            ScreenCapture.CaptureScreenshot(path);
            SdtdConsole.Instance.Output("снимок: " + path);
        }
    }
}
