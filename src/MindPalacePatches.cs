/*
 * Keeps mind-palace regions stable and reports on them. One Harmony prefix skips
 * World.AddFallingBlock for positions that MindPalace.InAnyPalace places in or near a palace, and
 * one postfix makes World.IsWithinTraderArea report true inside a palace. The necropalace console
 * command resolves the primary player's palace slot through MindPalace's private GetSlot. Then, by
 * its first argument, it re-places the knife, lists block mismatches, starts a stress test, opens,
 * closes or lists doors, restamps the palace, or prints the slot and whether it is built.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Scripting;

namespace NecromancerTome
{
    [HarmonyPatch(typeof(global::World), "AddFallingBlock")]
    public static class Patch_World_AddFallingBlock_MindPalace
    {
        /// <summary>
        /// Returning false makes Harmony skip the original AddFallingBlock, so a block within the
        /// palace plus LooseMargin is never turned into a falling block.
        /// </summary>
        public static bool Prefix(global::Vector3i _blockPos)
        {
            return !MindPalace.InAnyPalace(_blockPos, MindPalace.LooseMargin);
        }
    }

    [HarmonyPatch(typeof(global::World), "IsWithinTraderArea", new System.Type[] { typeof(global::Vector3i) })]
    public static class Patch_World_IsWithinTraderArea_MindPalace
    {
        public static void Postfix(global::Vector3i _worldBlockPos, ref bool __result)
        {
            // Margin 0 checks the palace bounds exactly; the postfix only turns a false result
            // into true and never overrides a true one.
            if (!__result && MindPalace.InAnyPalace(_worldBlockPos, 0))
            {
                __result = true;
            }
        }
    }

    [Preserve]
    public class ConsoleCmdNecroPalace : global::ConsoleCmdAbstract
    {
        public override string[] getCommands()
        {
            return new string[] { "necropalace" };
        }

        public override string getDescription()
        {
            return "NecromancerTome: чертоги разума - where | scan | rebuild | test | knife N | door [N open|close]";
        }

        public override void Execute(List<string> _params, global::CommandSenderInfo _senderInfo)
        {
            global::World world = global::GameManager.Instance.World;
            global::EntityPlayerLocal player = world != null ? world.GetPrimaryPlayer() : null;
            if (player == null)
            {
                return;
            }
            // GetSlot is called by reflection; every subcommand adds its offsets, such as KnifeAt
            // or a door offset, to this slot.
            global::Vector3i slot = Traverse.Create(typeof(MindPalace)).Method("GetSlot", new object[] { world, player }).GetValue<global::Vector3i>();
            // With no arguments the mode is where, which, like any unknown mode, falls through to
            // the status line at the end.
            string mode = _params.Count > 0 ? _params[0] : "where";
            var console = global::SingletonMonoBehaviour<global::SdtdConsole>.Instance;

            // A knife call without a parsable number also falls through to the status line. The
            // rotation is clamped, so 7 becomes 3 and -2 becomes 0, then stored in KnifeRotation
            // and written into the placed block.
            if (mode == "knife" && _params.Count > 1 && int.TryParse(_params[1], out int rotation))
            {
                MindPalace.KnifeRotation = Mathf.Clamp(rotation, 0, 3);
                global::BlockValue knife = global::Block.GetBlockValue("necroKnifeDecor", false);
                knife.rotation = (byte)MindPalace.KnifeRotation;
                world.SetBlockRPC(slot + MindPalace.KnifeAt, knife, global::MarchingCubes.DensityAir);
                console.Output("нож: поворот " + MindPalace.KnifeRotation.ToString());
                return;
            }

            if (mode == "scan")
            {
                var mismatches = new List<string>();
                int count = MindPalace.Mismatches(world, slot, mismatches);
                console.Output("расхождений с префабом: " + count.ToString());
                foreach (string line in mismatches)
                {
                    console.Output(line);
                    Debug.Log("[NecromancerTome] necropalace scan: " + line);
                }
                return;
            }

            if (mode == "test")
            {
                // The coroutine runs on GameManager, so it continues after this command returns
                // and reports through the log.
                global::GameManager.Instance.StartCoroutine(MindPalace.StressTest(world, slot));
                console.Output("проверка: заливка гравием, через 2 с - постановка (итог - в логе)");
                return;
            }

            if (mode == "door" && _params.Count > 2 && int.TryParse(_params[1], out int door))
            {
                // Any word other than open closes the door, so door 2 shut closes door 2.
                bool open = _params[2] == "open";
                MindPalace.SetDoorOpen(player, door, open);
                console.Output("дверь " + door.ToString() + ": " + (open ? "открыта" : "закрыта"));
                return;
            }

            // Reached by door alone or with an unparsable number; lists the numbered doors with
            // the block currently at each.
            if (mode == "door")
            {
                Dictionary<int, global::Vector3i> doors = MindPalace.NumberedDoors(world, slot);
                console.Output("дверей с номерами: " + doors.Count.ToString());
                foreach (KeyValuePair<int, global::Vector3i> entry in doors)
                {
                    console.Output("  " + entry.Key.ToString() + " - " + world.GetBlock(slot + entry.Value).Block.GetBlockName() + " " + entry.Value.ToString());
                }
                return;
            }

            if (mode == "rebuild")
            {
                MindPalace.Stamp(world, slot);
                console.Output("чертоги поставлены заново в " + slot.ToString());
                return;
            }

            console.Output("чертоги: " + slot.ToString() + ", построены: " + MindPalace.IsBuilt(world, slot).ToString());
        }
    }
}
