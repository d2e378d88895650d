/*
 * Console command that reads or changes the perched-vulture neck correction held in VultureNeck.
 * "on" and "off" set VultureNeck.Enabled, "mix" sets VultureNeck.Mix, and any other word, or no
 * argument, prints VultureNeck.Dump(). Each reply goes both to the in-game console and, with a
 * prefix, to the Unity log.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Scripting;
using Debug = UnityEngine.Debug;

namespace NecromancerTome
{
    [Preserve]
    public class ConsoleCmdNecroNeck : ConsoleCmdAbstract
    {
        public override string[] getCommands()
        {
            return new string[1] { "necroneck" };
        }

        public override string getDescription()
        {
            return "NecromancerTome: шея сидящего одержимого стервятника - mix <0..1>|on|off|show";
        }

        private void Out(string _s)
        {
            SingletonMonoBehaviour<SdtdConsole>.Instance.Output(_s);
            Debug.Log("[NecromancerTome] necroneck: " + _s);
        }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            // With no arguments the command falls through to the default branch and prints the
            // dump.
            string command = ((_params.Count > 0) ? _params[0] : "show");
            switch (command)
            {
                case "on":
                case "off":
                    VultureNeck.Enabled = ((command == "on"));
                    Out("доворот шеи " + (VultureNeck.Enabled ? "включён" : "выключен"));
                    break;
                case "mix":
                    {
                        // Commas are turned into dots before parsing with the invariant culture,
                        // so "0,7" and "0.7" both give 0.7. A missing or unparsable value leaves
                        // Mix as it was and only prints it.
                        if (_params.Count > 1 && float.TryParse(_params[1].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var mix))
                        {
                            // Values are clamped to -0.5..1.5, so "mix 3" stores 1.5.
                            VultureNeck.Mix = Mathf.Clamp(mix, -0.5f, 1.5f);
                        }
                        Out("mix " + VultureNeck.Mix.ToString("0.##", CultureInfo.InvariantCulture));
                        break;
                    }
                default:
                    Out(VultureNeck.Dump());
                    break;
            }
        }
    }
}
