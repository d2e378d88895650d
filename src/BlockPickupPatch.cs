/*
 * Adds a timed take command to blocks whose names start with one of TargetPrefixes. Harmony
 * postfixes on Block and on BlockCompositeTileEntity force HasBlockActivationCommands to true and
 * append the command. Prefixes on OnBlockActivated intercept it, pick the block up through
 * Block.TakeItemWithTimer and skip the original method. All six hooks go through IsTargetBlock,
 * AppendTakeCommand and HandleTakeActivation, so the prefix list and the command name live in one
 * place.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    public static class BlockPickupPatch
    {
        /// <summary>
        /// Timer length passed to Block.TakeItemWithTimer for every pickup.
        /// </summary>
        public const float TakeDelay = 8f;

        /// <summary>
        /// Block name prefixes that get a take command. Checked with
        /// StartsWith, case-insensitive, so every variant of a family matches.
        /// </summary>
        public static readonly string[] TargetPrefixes =
        {
            "bedMadeNoFrame",   // made bed without frame
            "bedMessyNoFrame",  // messy bed without frame
            "bed02",            // bed parts
            "bunkBed",          // every bunk-bed block
            "cntWaterCooler",   // water cooler
            "cntCardboardBox",  // every cardboard box size
        };

        public static bool IsTargetBlock(BlockValue _blockValue)
        {
            // A block with no class or no name never matches.
            Block block = _blockValue.Block;
            if (block == null)
            {
                return false;
            }
            string blockName = block.GetBlockName();
            if (string.IsNullOrEmpty(blockName))
            {
                return false;
            }
            foreach (string prefix in TargetPrefixes)
            {
                // Matching ignores case, so a name beginning with "BUNKBED" matches the "bunkBed"
                // prefix.
                if (blockName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public static void AppendTakeCommand(BlockValue _blockValue, ref BlockActivationCommand[] _commands)
        {
            if (!IsTargetBlock(_blockValue))
            {
                return;
            }

            // A new array is built rather than changing the old one; a null array from the
            // original method counts as empty, so the result then holds only take.
            List<BlockActivationCommand> commands = new List<BlockActivationCommand>(_commands ?? Array.Empty<BlockActivationCommand>());
            // This name must equal the literal that HandleTakeActivation checks.
            commands.Add(new BlockActivationCommand("take", "hand", true));
            _commands = commands.ToArray();
        }

        /// <summary>
        /// Handles only the take command on target blocks; everything else
        /// goes on to the original method.
        /// </summary>
        public static bool HandleTakeActivation(string _commandName, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player, ref bool _activated)
        {
            // Returning true lets the original OnBlockActivated run for every other command or
            // block.
            if (_commandName != "take" || !IsTargetBlock(_blockValue))
            {
                return true;
            }

            Debug.Log("[NecromancerTome] BlockPickupPatch: take activated on " + _blockValue.Block.GetBlockName() + " at " + _blockPos);
            Block.TakeItemWithTimer(_blockPos, _blockValue, _player, TakeDelay);
            // Sets the patched method's result to true and returns false, so Harmony skips the
            // original and the activation counts as handled.
            _activated = true;
            return false;
        }

        // Base Block hooks.
        [HarmonyPatch(typeof(Block), nameof(Block.HasBlockActivationCommands))]
        public static class Patch_Block_HasBlockActivationCommands
        {
            public static void Postfix(BlockValue _blockValue, ref bool __result)
            {
                // Forces true only for target blocks; all others keep the original result.
                if (IsTargetBlock(_blockValue))
                {
                    __result = true;
                }
            }
        }

        [HarmonyPatch(typeof(Block), nameof(Block.GetBlockActivationCommands))]
        public static class Patch_Block_GetBlockActivationCommands
        {
            public static void Postfix(BlockValue _blockValue, ref BlockActivationCommand[] __result)
            {
                AppendTakeCommand(_blockValue, ref __result);
            }
        }

        /// <summary>
        /// The argument-type list selects the OnBlockActivated overload that takes a command name.
        /// </summary>
        [HarmonyPatch(typeof(Block), nameof(Block.OnBlockActivated), new Type[]
        {
            typeof(string),
            typeof(WorldBase),
            typeof(Vector3i),
            typeof(BlockValue),
            typeof(EntityPlayerLocal),
        })]
        public static class Patch_Block_OnBlockActivated
        {
            public static bool Prefix(string _commandName, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player, ref bool __result)
            {
                return HandleTakeActivation(_commandName, _blockPos, _blockValue, _player, ref __result);
            }
        }

        // Composite blocks.

        [HarmonyPatch(typeof(BlockCompositeTileEntity), nameof(BlockCompositeTileEntity.HasBlockActivationCommands))]
        public static class Patch_Composite_HasBlockActivationCommands
        {
            /// <summary>
            /// The same three hooks are repeated for BlockCompositeTileEntity, each routed through
            /// the same helpers.
            /// </summary>
            public static void Postfix(BlockValue _blockValue, ref bool __result)
            {
                if (IsTargetBlock(_blockValue))
                {
                    __result = true;
                }
            }
        }

        [HarmonyPatch(typeof(BlockCompositeTileEntity), nameof(BlockCompositeTileEntity.GetBlockActivationCommands))]
        public static class Patch_Composite_GetBlockActivationCommands
        {
            public static void Postfix(BlockValue _blockValue, ref BlockActivationCommand[] __result)
            {
                AppendTakeCommand(_blockValue, ref __result);
            }
        }

        [HarmonyPatch(typeof(BlockCompositeTileEntity), nameof(BlockCompositeTileEntity.OnBlockActivated), new Type[]
        {
            typeof(string),
            typeof(WorldBase),
            typeof(Vector3i),
            typeof(BlockValue),
            typeof(EntityPlayerLocal),
        })]
        public static class Patch_Composite_OnBlockActivated
        {
            public static bool Prefix(string _commandName, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player, ref bool __result)
            {
                return HandleTakeActivation(_commandName, _blockPos, _blockValue, _player, ref __result);
            }
        }
    }
}
