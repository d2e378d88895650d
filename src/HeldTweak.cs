/*
 * Lets a console command shift, rotate and rescale the model of the item the local player is
 * holding. The command only sets the static Enabled, Pos, Rot, Scale and Item fields, and Apply
 * reads them. The first time Apply touches a child while the tweak is on, it saves that child's
 * own local pose. On every later call it rebuilds the pose from that saved copy, so repeated calls
 * do not pile up. With the tweak off, Apply puts back the saved pose of each child it finds and
 * forgets it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    // Посадка модели предмета в руке: сдвиг, поворот и масштаб поверх исходной посадки каждого ребёнка модели.
    public static class HeldTweak
    {
        // Исходная посадка каждого ребёнка модели, снятая при первом изменении.
        private static readonly Dictionary<int, (Vector3 pos, Quaternion rot, Vector3 scale)> _base = new Dictionary<int, (Vector3, Quaternion, Vector3)>();

        /// <summary>
        /// Any necroheld subcommand that changes a value turns this on, and "off" turns it off.
        /// While it is on, Apply edits only the item named in Item.
        /// </summary>
        public static bool Enabled;
        /// <summary>
        /// Offset in metres, added after scaling. The console takes centimetres and divides them by
        /// 100.
        /// </summary>
        public static Vector3 Pos;
        /// <summary>
        /// Euler angles in degrees. They are applied in the parent's frame, before the child's own
        /// rotation.
        /// </summary>
        public static Vector3 Rot;
        /// <summary>
        /// Multiplies both the child's saved scale and its saved offset. The console accepts only
        /// values above zero.
        /// </summary>
        public static float Scale = 1;
        /// <summary>
        /// Taken from the held item when the tweak is switched on, and left unchanged by "off".
        /// </summary>
        public static string Item;   // предмет, чью модель двигаем

        /// <summary>
        /// Returns null when there is no game, world, player or inventory, and Apply then does
        /// nothing.
        /// </summary>
        public static Transform Model()
        {
            EntityPlayerLocal player = GameManager.Instance?.World?.GetPrimaryPlayer();
            return player?.inventory?.GetHoldingItemTransform();
        }

        public static string HeldName() => GameManager.Instance?.World?.GetPrimaryPlayer()?.inventory?.holdingItem?.Name;

        public static void Apply()
        {
            Transform model = Model();
            if (model == null)
                return;
            // Правка относится только к тому предмету, для которого её начали.
            if (Enabled && HeldName() != Item)
                return;
            // Only direct children are moved; the model's own transform keeps its pose.
            for (int i = 0; i < model.childCount; i++)
            {
                Transform tr = model.GetChild(i);
                // Saved poses are keyed by instance ID, so each child has its own entry even if
                // names repeat.
                int id = tr.GetInstanceID();
                if (!_base.TryGetValue(id, out var snap))
                {
                    // Базу снимаем только пока правка включена.
                    if (!Enabled)
                        continue;
                    // Taken once; later calls read it back, so a new Pos or Scale replaces the old
                    // one rather than adding to it.
                    snap = (tr.localPosition, tr.localRotation, tr.localScale);
                    _base[id] = snap;
                }

                if (Enabled)
                {
                    // Scaling the saved offset keeps the child in place relative to the grip as it
                    // grows. For example, saved (0.1, 0, 0) with Scale 2 and Pos (0, 0.05, 0)
                    // gives (0.2, 0.05, 0).
                    tr.localPosition = Scale * snap.pos + Pos;
                    tr.localRotation = Quaternion.Euler(Rot) * snap.rot;
                    tr.localScale = snap.scale * Scale;
                }
                else
                {
                    // Возвращаем исходную посадку тому, что двигали, и забываем базу.
                    tr.localPosition = snap.pos;
                    tr.localRotation = snap.rot;
                    tr.localScale = snap.scale;
                    // With the entry gone, the next call with the tweak on saves whatever pose the
                    // child has at that moment.
                    _base.Remove(id);
                }
            }
        }

        /// <summary>
        /// Uses invariant culture and at most three decimals: 0.12345 prints as "0.123" and 2 as
        /// "2".
        /// </summary>
        public static string F(float _v) => _v.ToString("0.###", CultureInfo.InvariantCulture);
        public static string F(Vector3 _v) => F(_v.x) + " " + F(_v.y) + " " + F(_v.z);
    }

    // necroheld pos x y z (см) | add x y z (см) | rot x y z | scale s | off | show
    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroHeld : ConsoleCmdAbstract
    {
        public override string[] getCommands() => new[] { "necroheld" };

        public override string getDescription() => "NecromancerTome: посадка модели в руке - pos x y z (см)|add x y z (см)|rot x y z|scale s|off|show";

        /// <summary>
        /// Returns false when the index is past the end or the text is not a number. A comma
        /// becomes a dot, so "1,5" reads as 1.5.
        /// </summary>
        static bool Num(List<string> _p, int _i, out float _v)
        {
            _v = 0;
            return _p.Count > _i && float.TryParse(_p[_i].Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out _v);
        }

        static bool Vec(List<string> _p, out Vector3 _v)
        {
            // A plain & runs all three parses, so x, y and z are always set before the vector is
            // built. A missing or bad part leaves that value at 0 and ok false.
            bool ok = Num(_p, 1, out var x) & Num(_p, 2, out var y) & Num(_p, 3, out var z);
            _v = new Vector3(x, y, z);
            return ok;
        }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            // No arguments means "show".
            string sub = _params.Count > 0 ? _params[0] : "show";
            // If a case's when-guard fails, control reaches default. So "pos 1 2" or "scale 0"
            // prints the usage text and changes nothing.
            switch (sub)
            {
                // Converts centimetres to metres: "pos 5 0 0" sets Pos to (0.05, 0, 0).
                case "pos" when Vec(_params, out Vector3 p): HeldTweak.Pos = p / 100f; break;
                case "add" when Vec(_params, out Vector3 d): HeldTweak.Pos += d / 100f; break;
                case "rot" when Vec(_params, out Vector3 r): HeldTweak.Rot = r; break;
                case "scale" when Num(_params, 1, out float s) && s > 0: HeldTweak.Scale = s; break;
                case "off":
                    HeldTweak.Enabled = false;
                    // Item is kept. With Enabled false, Apply no longer checks it and restores
                    // every saved child of the held model.
                    HeldTweak.Pos = HeldTweak.Rot = Vector3.zero;
                    HeldTweak.Scale = 1;
                    Out("посадка сброшена");
                    return;
                case "show": break;
                default: Out(getDescription()); return;
            }

            // Every subcommand that reaches this point, apart from "show", changed a value, so the
            // tweak is switched on here.
            if (sub != "show")
            {
                // Менять цель в середине правки нельзя: вернуть старой уже нечем
                if (!HeldTweak.Enabled)
                    HeldTweak.Item = HeldTweak.HeldName();
                HeldTweak.Enabled = true;
            }

            Transform t = HeldTweak.Model();
            // Pos is printed back in centimetres. "(выключено)" marks values that Apply is not
            // using.
            Out("предмет " + HeldTweak.Item + ", модель " + (t != null ? t.name : "нет") + ": сдвиг (см) " +
                HeldTweak.F(HeldTweak.Pos * 100) + ", поворот " + HeldTweak.F(HeldTweak.Rot) + ", масштаб " +
                HeldTweak.F(HeldTweak.Scale) + (HeldTweak.Enabled ? "" : " (выключено)"));
        }

        static void Out(string _s)
        {
            SdtdConsole.Instance.Output(_s);
            Debug.Log("[NecromancerTome] necroheld: " + _s);
        }
    }
}
