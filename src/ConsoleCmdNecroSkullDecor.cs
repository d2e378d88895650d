/*
 * Console command for fitting the skull decoration: the first argument picks the center or back
 * kind, the second edits that kind's shared SkullDecorTweak.State, and it then reapplies the state
 * to every loaded skull of that kind and prints the result. Offsets are typed in centimetres and
 * stored in metres. An unknown kind, an unknown subcommand or bad numbers print the usage text
 * instead.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Scripting;

namespace NecromancerTome
{
    // подгонка черепа-декорации под центр и заднюю сторону, отладочная.
    // necroskulldecor center|back pos x y z|add x y z|rot x y z|scale s|off|show - сдвиг в СМ
    [Preserve]
    public class ConsoleCmdNecroSkullDecor : ConsoleCmdAbstract
    {
        public override string[] getCommands() { return new[] { "necroskulldecor" }; }
        public override string getDescription() { return "NecromancerTome: посадка черепа-декорации - center|back, затем pos x y z (см)|add x y z (см)|rot x y z|scale s|off|show"; }

        private static bool Num(List<string> _p, int _i, out float _v)
        {
            _v = 0f;
            // Commas become dots so "1,5" parses as 1.5 under the invariant culture; a missing
            // index or an unparsable string returns false with _v left at 0.
            return _p.Count > _i && float.TryParse(_p[_i].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out _v);
        }

        private static bool Vec(List<string> _p, out Vector3 _v)
        {
            // Non-short-circuit & parses all three and definitely assigns x, y and z; a bad or
            // missing component fails the whole vector.
            bool ok = Num(_p, 2, out float x) & Num(_p, 3, out float y) & Num(_p, 4, out float z);
            _v = new Vector3(x, y, z);
            return ok;
        }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            string arg = _params.Count > 0 ? _params[0] : "";
            // The kind is the prefab name, which is also the key into SkullDecorTweak.States.
            string kind = arg == "center" ? SkullDecorTweak.CenterPrefab : arg == "back" ? SkullDecorTweak.BackPrefab : null;
            if (kind == null) { Out(getDescription()); return; }

            SkullDecorTweak.State s = SkullDecorTweak.States[kind];
            Vector3 v;
            // With no second argument the command just reapplies and prints the current state.
            switch (_params.Count > 1 ? _params[1] : "show")
            {
                case "pos":
                    if (!Vec(_params, out v)) goto default;
                    // Centimetres to metres: "pos 5 0 -2" stores (0.05, 0, -0.02).
                    s.Pos = v / 100f;
                    goto case "show";
                case "add":
                    if (!Vec(_params, out v)) goto default;
                    // add accumulates onto the stored offset, so two "add 1 0 0" calls give 2 cm.
                    s.Pos += v / 100f;
                    goto case "show";
                case "rot":
                    if (!Vec(_params, out v)) goto default;
                    // Euler angles replace the stored rotation rather than adding to it.
                    s.Rot = v;
                    goto case "show";
                case "scale":
                    // Zero or negative scale is rejected and shows usage.
                    if (!Num(_params, 2, out float f) || f <= 0f) goto default;
                    s.Scale = f;
                    goto case "show";
                case "off":
                    // Identity values make Apply put every skull back to its recorded base pose.
                    s.Pos = Vector3.zero;
                    s.Rot = Vector3.zero;
                    s.Scale = 1f;
                    goto case "show";
                case "show":
                    // Edits change only the shared State; they reach the skulls here, where each
                    // branch falls through, and the offset is printed back in centimetres.
                    int n = SkullDecorTweak.Apply(kind);
                    Out(arg + ": черепов " + n + ", сдвиг (см) " + SkullDecorTweak.F(s.Pos * 100f) + ", поворот " + SkullDecorTweak.F(s.Rot) + ", масштаб " + SkullDecorTweak.F(s.Scale)
                        + "; " + SkullDecorTweak.Box(kind));
                    break;
                default:
                    Out(getDescription());
                    break;
            }
        }

        // в консоль и в лог
        private static void Out(string _s)
        {
            SdtdConsole.Instance.Output(_s);
            Debug.Log("[NecromancerTome] necroskulldecor: " + _s);
        }
    }
}
