using System.Collections.Generic;
using System.Globalization;
using UnityEngine.Scripting;

namespace NecromancerTome
{
    [Preserve]
    public class ConsoleCmdNecroDream : ConsoleCmdAbstract
    {
        public override string[] getCommands()
        {
            return new[] { "necrodream" };
        }

        public override string getDescription()
        {
            return "NecromancerTome: сила эффектов сна - hot|blur|drunk N (0-1)";
        }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            float val;

            // Values are set only with exactly two arguments whose second parses as an
            // invariant-culture float, so "necrodream blur 0.5" sets Blur to 0.5; any other input
            // just prints the current values.
            if (_params.Count == 2 &&
                float.TryParse(_params[1], NumberStyles.Float, CultureInfo.InvariantCulture, out val))
            {
                // An unrecognised effect name matches no case and changes nothing, but the dream
                // is still reapplied below.
                switch (_params[0])
                {
                    case "hot":
                        MindControl.Hot = val;
                        break;

                    case "blur":
                        MindControl.Blur = val;
                        break;

                    case "drunk":
                        MindControl.Drunk = val;
                        break;
                }

                // The new value is reapplied at once to the primary player, but only while control
                // is active.
                if (MindControl.Controlling)
                    MindControl.Dream(GameManager.Instance.World.GetPrimaryPlayer(), true);
            }

            // Runs after every call, including invalid input.
            SdtdConsole.Instance.Output("сон: hot " + MindControl.Hot + ", blur " + MindControl.Blur + ", drunk " + MindControl.Drunk);
        }
    }
}
