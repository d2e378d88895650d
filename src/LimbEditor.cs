/*
 * Turns necropose console commands into edits of HandPose's shared static state: the Overrides
 * table of local Euler angles per bone, the CamOverrides table of camera-relative entries, and the
 * Enabled and Freeze flags. Each branch that succeeds reports through Out and returns. A branch
 * with missing or unparseable arguments breaks out of the switch and prints the usage text
 * instead. Any first word that no subcommand claims is treated as a bone name, so a bone named
 * like a subcommand cannot be set that way. Setting a bone directly drops its camera entry, aiming
 * drops its direct entry, and "add" touches only Overrides.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    // Поза рук от первого лица, правка из консоли:
    //   necropose on|off                 - включить / выключить
    //   necropose pifpaf|deny|open       - заготовки хвата
    //   necropose clear                  - очистить позу
    //   necropose freeze [off]           - заморозка остальных костей
    //   necropose <кость> x y z          - задать локальный поворот (ABS) кости в градусах
    //   necropose add <кость> x y z      - добавить к текущему
    //   necropose aim <кость> x y z      - поворот от камеры (x наклон, y от себя, z разворот)
    //   necropose unaim <кость>          - снова от родительской кости
    //   necropose show <кость>           - текущий поворот кости
    //   necropose fingers Right|Left сгиб [веер]
    //   necropose save                   - напечатать C#-строки для HandPose.cs
    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroPose : ConsoleCmdAbstract
    {
        public override string[] getCommands()
        {
            return new string[] { "necropose" };
        }

        public override string getDescription()
        {
            return "NecromancerTome: поза рук от первого лица - on|off|clear|deny|pifpaf|freeze [off]|open|<кость> x y z|aim <кость> наклон от_себя разворот|unaim <кость>|add <кость> dx dy dz|fingers Right|Left сгиб [веер]|show <кость>|save";
        }

        /// <summary>
        /// A comma becomes a dot and parsing uses invariant culture, so "12,5" and "12.5" both give
        /// 12.5. When parsing fails, _v is 0.
        /// </summary>
        static bool Num(string _s, out float _v)
        {
            return float.TryParse(_s.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out _v);
        }

        /// <summary>
        /// Each message goes to both the game console and the Unity log.
        /// </summary>
        void Out(string _s)
        {
            SdtdConsole.Instance.Output(_s);
            Debug.Log("[NecromancerTome] necropose: " + _s);
        }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            // With no arguments the word is empty; it reaches default, fails the checks there and
            // prints the usage text.
            string sub = _params.Count > 0 ? _params[0] : "";

            switch (sub)
            {
                // Switches the pose on without touching any bone. The count shows only the direct
                // overrides.
                case "on":
                    HandPose.Enabled = true;
                    Out("поза включена, костей " + HandPose.Overrides.Count);
                    return;
                case "off":
                    HandPose.Enabled = false;
                    Out("поза выключена");
                    return;
                case "deny":
                    HandPose.PresetDeny();
                    Out("хват «отрицание»");
                    return;
                case "pifpaf":
                    HandPose.PresetPifPaf();
                    Out("хват «пиф-паф»");
                    return;
                case "open":
                    HandPose.PresetOpen();
                    Out("заготовка «ладонь» включена, костей " + HandPose.Overrides.Count);
                    return;
                case "clear":
                    // Both tables are emptied, but Enabled keeps its value.
                    HandPose.Overrides.Clear();
                    HandPose.CamOverrides.Clear();
                    Out("поза очищена");
                    return;
                case "freeze":
                    {
                        // Any second word other than "off" still turns freezing on, for example
                        // "freeze now".
                        HandPose.Freeze = _params.Count < 2 || _params[1] != "off";
                        // Called both when freezing is turned on and when it is turned off.
                        HandPose.Unfreeze();
                        Out("заморозка остальных костей " + (HandPose.Freeze ? "включена (снимок - в покое)" : "выключена"));
                        return;
                    }
                case "show":
                    {
                        // Without a bone name, the break leads to the usage text.
                        if (_params.Count < 2) break;
                        var t = HandPose.Bone(_params[1]);
                        // Reads the bone's current local angles. The label checks only Overrides,
                        // so an aimed bone is shown as coming from the animator.
                        string ms = t != null
                            ? _params[1] + " = " + HandPose.F(t.localEulerAngles) +
                              (HandPose.Overrides.ContainsKey(_params[1]) ? " (задана)" : " (от аниматора)")
                            : "нет кости " + _params[1];
                        Out(ms);
                        return;
                    }
                case "fingers":
                    {
                        // The side must be exactly "Right" or "Left", with matching case, and the
                        // bend must parse; otherwise the usage text is printed.
                        if (_params.Count >= 3 && (_params[1] == "Right" || _params[1] == "Left") && Num(_params[2], out float fc))
                        {
                            float fs = 0;
                            // The fan value is optional. A missing or bad value leaves it at 0,
                            // because a failed parse writes 0.
                            if (_params.Count >= 4) Num(_params[3], out fs);
                            HandPose.SetFingers(_params[1], fc, fs);
                            HandPose.Enabled = true;
                            Out("пальцы " + _params[1] + ": сгиб " + HandPose.F(fc) + ", веер " + HandPose.F(fs));
                            return;
                        }
                        break;
                    }
                case "add":
                    {
                        if (_params.Count >= 5 && Num(_params[2], out float ax) &&
                            Num(_params[3], out float ay) && Num(_params[4], out float az))
                        {
                            var bone = _params[1];
                            var tr = HandPose.Bone(bone);
                            if (tr == null)
                            {
                                Out("нет кости " + bone);
                                return;
                            }
                            // Starts from the stored override if there is one, otherwise from the
                            // bone's current angles as Unity reports them (0 to 360). For example,
                            // current (10, 350, 0) plus "add Bone 0 20 0" stores (10, 370, 0),
                            // which turns the bone the same way as (10, 10, 0).
                            Vector3 cur = HandPose.Overrides.TryGetValue(bone, out var o)
                                ? o : tr.localEulerAngles;
                            // Any camera entry for this bone is left in place.
                            HandPose.Overrides[bone] = cur + new Vector3(ax, ay, az);
                            HandPose.Enabled = true;
                            Out(bone + " = " + HandPose.F(HandPose.Overrides[bone]));
                            return;
                        }
                        break;
                    }
                case "save":
                    {
                        // Each stored direct angle is printed as a ready C# assignment line.
                        foreach (var kv in HandPose.Overrides)
                            Out("Overrides[\"" + kv.Key + "\"] = new Vector3(" +
                                HandPose.F(kv.Value.x) + "f, " + HandPose.F(kv.Value.y) + "f, " +
                                HandPose.F(kv.Value.z) + "f);");
                        foreach (var kv in HandPose.CamOverrides)
                        {
                            // Aimed bones are printed with their local angles at this moment, as
                            // plain Overrides lines. Pasting them fixes this frame's result rather
                            // than keeping the aim.
                            var t = HandPose.Bone(kv.Key);
                            if (t != null) Out("Overrides[\"" + kv.Key + "\"] = new Vector3(" +
                                HandPose.F(t.localEulerAngles.x) + "f, " + HandPose.F(t.localEulerAngles.y) + "f, " +
                                HandPose.F(t.localEulerAngles.z) + "f);   // от камеры (aim)");
                        }
                        // The last line gives both counts and whether the pose is on.
                        Out("всего костей " + HandPose.Overrides.Count + " + от камеры " +
                            HandPose.CamOverrides.Count + ", включена " + HandPose.Enabled);
                        return;
                    }
                case "aim":
                    {
                        if (_params.Count >= 2)
                        {
                            // Missing or unparseable angles count as 0, so "aim Bone" aims with
                            // all three angles at 0.
                            float tilt = 0, back = 0, turn = 0;
                            if (_params.Count >= 3) Num(_params[2], out tilt);
                            if (_params.Count >= 4) Num(_params[3], out back);
                            if (_params.Count >= 5) Num(_params[4], out turn);
                            if (HandPose.Bone(_params[1]) == null)
                            {
                                Out("нет кости " + _params[1]);
                                return;
                            }
                            // Dropping the direct entry leaves the camera entry as the only
                            // override for this bone.
                            HandPose.Overrides.Remove(_params[1]);
                            HandPose.CamOverrides[_params[1]] = HandPose.PalmToCamera(tilt, back, turn);
                            HandPose.Enabled = true;
                            Out(_params[1] + " от камеры: наклон " + HandPose.F(tilt) + ", от себя " +
                                HandPose.F(back) + ", разворот " + HandPose.F(turn));
                            return;
                        }
                        break;
                    }
                case "unaim":
                    {
                        // Remove returns false for a bone that was never aimed, and that case
                        // falls through to the usage text.
                        if (_params.Count >= 2 && HandPose.CamOverrides.Remove(_params[1]))
                        {
                            Out(_params[1] + " - снова от родителя (от аниматора или заданная)");
                            return;
                        }
                        break;
                    }
                default:
                    {
                        // «necropose <кость> x y z» задаёт локальный поворот кости (ABS)
                        if (_params.Count >= 4 && Num(_params[1], out var bx) &&
                            Num(_params[2], out var by) && Num(_params[3], out var bz))
                        {
                            // Here the first word is the bone and the next three words are the
                            // angles, for example "necropose Hand 0 90 0".
                            string bone = _params[0];
                            if (HandPose.Bone(bone) == null) { Out("нет кости " + bone); return; }
                            // Dropping any camera entry leaves the direct angles as the only
                            // override for this bone.
                            HandPose.CamOverrides.Remove(bone);
                            HandPose.Overrides[bone] = new Vector3(bx, by, bz);
                            HandPose.Enabled = true;
                            Out(bone + " = " + HandPose.F(HandPose.Overrides[bone]));
                            return;
                        }
                        break;
                    }
            }

            // Reached by every branch that broke out on bad input, and by any unknown word.
            Out(getDescription());
        }
    }
}
