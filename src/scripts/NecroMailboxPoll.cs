using System.IO;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>Mailbox poller: every PollSeconds it reads cmd.txt, empties it and runs each line as a console command.</summary>
    public static partial class NecroMailbox
    {
        public const float PollSeconds = 1f;

        private static void OnUnityUpdate(ref ModEvents.SUnityUpdateData _data)
        {
            // Unscaled time keeps polling while the game's time scale is 0.
            if (Time.unscaledTime < _next)
                return;
            _next = Time.unscaledTime + PollSeconds;
            if (!File.Exists(CmdFile))
                return;
            string[] lines;
            try
            {
                // Read and emptied through one handle that no writer shares, before running: a line is never run twice,
                // and none written between the read and the emptying is lost.
                using (FileStream file = new FileStream(CmdFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    // Split on '\n' only. The Trim below strips a trailing '\r'.
                    lines = new StreamReader(file).ReadToEnd().Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
                    // An empty file is left as it is, with no truncation.
                    if (lines.Length == 0)
                        return;
                    file.SetLength(0);
                }
            }
            catch (IOException e)
            {
                // The writer still holds the file: next time.
                Debug.LogWarning("[NecromancerTome] NecroMailbox: cmd.txt не прочитан: " + e.Message);
                return;
            }
            foreach (string line in lines)
            {
                string command = line.Trim();
                if (command.Length == 0)
                    continue;
                Debug.Log("[NecromancerTome] NecroMailbox: команда из cmd.txt: " + command);
                // Each line runs synchronously and in file order, with no sender.
                SdtdConsole.Instance.ExecuteSync(command, null);
            }
        }
    }
}
