/*
 * Console command necroarms, which changes FpArms settings and inspects the current arms. Settings
 * read when the arms are built (offset, parent, albedo, tint) are followed by FpArms.Rebuild. The
 * others act at once or are read every frame. Every path that does not return early ends by
 * printing FpArms.Dump.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Scripting;

namespace NecromancerTome
{
    /// <summary>
    /// Настройка и осмотр рук одержимого из консоли: pos/parent/albedo/punch/fov,
    /// анимация и материалы, set/trigger/tint
    /// </summary>
    [Preserve]
    public class ConsoleCmdNecroArms : ConsoleCmdAbstract
    {
        public override string[] getCommands()
        {
            return new[] { "necroarms" };
        }

        public override string getDescription()
        {
            return "NecromancerTome: руки одержимого от первого лица - [pos x y z | parent cam|ufps | "
                + "anim | mat | set <param> <value> | trigger <name> | tint r g b | albedo on|off | punch <trigger> | fov <deg>]";
        }

        /// <summary>
        /// Sends the text both to the in-game console and to the Unity log.
        /// </summary>
        private void Out(string _s)
        {
            SingletonMonoBehaviour<SdtdConsole>.Instance.Output(_s);
            Debug.Log("[NecromancerTome] necroarms: " + _s);
        }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            // With no arguments, or with an unknown or malformed subcommand, no branch matches and
            // the command only prints the snapshot.
            string sub = _params.Count > 0 ? _params[0] : "";
            float x, y, z;
            // Commas are turned into dots before parsing with the invariant culture, so both 0,5
            // and 0.5 read as one half. If any number fails to parse, this branch is skipped and
            // only the snapshot is shown.
            if (sub == "pos" && _params.Count >= 4
                && float.TryParse(_params[1].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && float.TryParse(_params[2].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                && float.TryParse(_params[3].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out z))
            {
                FpArms.Offset = new Vector3(x, y, z);
                FpArms.Rebuild();
            }
            else if (sub == "parent" && _params.Count >= 2)
            {
                // Any value other than ufps selects the camera.
                FpArms.ParentCamera = _params[1] != "ufps";
                FpArms.Rebuild();
            }
            else if (sub == "albedo" && _params.Count >= 2)
            {
                // Only the exact word on keeps the albedo texture; anything else clears it on
                // rebuild.
                FpArms.Albedo = _params[1] == "on";
                FpArms.Rebuild();
            }
            else if (sub == "punch" && _params.Count >= 2)
            {
                FpArms.PunchTrigger = _params[1];
                FpArms.Punch();
                Out("удар - " + FpArms.PunchTrigger);
                return;
            }
            else if (sub == "fov" && _params.Count >= 2
                && float.TryParse(_params[1].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out x))
            {
                // No rebuild is needed because Tick reads ArmsFov every frame.
                FpArms.ArmsFov = x;
            }
            else if (sub == "anim")
            {
                Out(FpArms.DumpAnim());
                return;
            }
            else if (sub == "mat")
            {
                Out(FpArms.DumpMat());
                return;
            }
            else if (sub == "set" && _params.Count >= 3
                && float.TryParse(_params[2].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out x))
            {
                // Prints the result of FpArms.Set, which also reports a missing parameter or
                // absent arms.
                Out(FpArms.Set(_params[1], x));
                return;
            }
            else if (sub == "trigger" && _params.Count >= 2)
            {
                Out(FpArms.Trigger(_params[1]));
                return;
            }
            else if (sub == "tint" && _params.Count >= 4
                && float.TryParse(_params[1].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && float.TryParse(_params[2].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                && float.TryParse(_params[3].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out z))
            {
                FpArms.Tint = new Color(x, y, z, 1f);
                FpArms.Rebuild();
            }
            Out(FpArms.Dump());
        }
    }
}
