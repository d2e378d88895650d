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
            if (Time.unscaledTime < _next)
                return;
            _next = Time.unscaledTime + PollSeconds;
            if (!File.Exists(CmdFile))
                return;
            string[] lines;
            try
            {
                lines = File.ReadAllLines(CmdFile);
                if (lines.Length == 0)
                    return;
                // Emptied before running, so a line is never run twice.
                File.WriteAllText(CmdFile, "");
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
                SdtdConsole.Instance.ExecuteSync(command, null);
            }
        }
    }
}
