using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Per-player storage for the bracelet's vault.  Writes a
    /// versioned binary payload after the vanilla PlayerDataFile body.
    /// A payload that can't be read is kept as raw bytes, the vault is
    /// locked, and the bytes are written back unchanged.
    /// </summary>
    public static class SpatialVaultPersistence
    {
        /// <summary>Version of this payload, not of the game save. Bump the
        /// writer only; raise the reader's oldest accepted version only if the
        /// layout ever changes.</summary>
        public const byte PayloadVersion = 2;
        /// <summary>
        /// Versions 1 through 2 are read. Anything else throws in ParsePayload, and the bytes are
        /// kept unread.
        /// </summary>
        public const byte OldestReadablePayloadVersion = 1;

        /// <summary>What is attached to one PlayerDataFile</summary>
        public class VaultSlot
        {
            /// <summary>
            /// Bag null with RawPayload null means the file holds an explicit "no vault" marker.
            /// </summary>
            public Bag Bag;
            /// <summary>Non-null => couldn't read; pinned locked and
            /// written back verbatim</summary>
            public byte[] RawPayload;
        }

        /// <summary>
        /// Keyed by the exact PlayerDataFile that was read or written.
        /// </summary>
        public static readonly ConditionalWeakTable<PlayerDataFile, VaultSlot> AttachedVaults
            = new ConditionalWeakTable<PlayerDataFile, VaultSlot>();
        /// <summary>Raw payloads that could not be read this session, by
        /// entityId. A player listed here has a locked vault.</summary>
        public static readonly Dictionary<int, byte[]> UnreadableByEntity = new Dictionary<int, byte[]>();

        public static bool IsLocked(EntityPlayer _player) => _player != null && UnreadableByEntity.ContainsKey(_player.entityId);

        /// <summary>Attaches a payload that is kept unread to the file.</summary>
        public static void AttachRaw(PlayerDataFile _file, byte[] _raw)
        {
            // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
            // first.
            AttachedVaults.Remove(_file);
            AttachedVaults.Add(_file, new VaultSlot { RawPayload = _raw });
        }

        /// <summary>Wire format: version byte, hasBag byte, then a vanilla
        /// Bag body.  Bag.Read has no leading version, so the guard lives
        /// here: an unsupported version throws out of ParsePayload.</summary>
        public static byte[] BuildPayload(Bag _bag)
        {
            using var ms = new MemoryStream();
            // Example: a null bag gives the two-byte payload {2, 0}.
            ms.WriteByte(PayloadVersion);
            bool hasBag = _bag != null;
            ms.WriteByte((byte)(hasBag ? 1 : 0));
            if (hasBag)
            {
                // The pooled writer is used only for the Bag body, which goes into the same stream
                // after the two header bytes.
                using var bw = MemoryPools.poolBinaryWriter.AllocSync();
                bw.SetBaseStream(ms);
                _bag.Write(bw);
                bw.Flush();
            }
            return ms.ToArray();
        }

        public static Bag ParsePayload(byte[] _payload)
        {
            // Null or empty is read as "no vault", not as a failure.
            if (_payload == null || _payload.Length == 0) return null;
            using var ms = new MemoryStream(_payload, false);
            int version = ms.ReadByte();
            if (version < OldestReadablePayloadVersion || version > PayloadVersion)
            {
                throw new InvalidDataException($"vault payload version {version}, this build reads {OldestReadablePayloadVersion}..{PayloadVersion}");
            }
            // Any hasBag byte other than 1, including end of stream (-1), means no vault.
            if (ms.ReadByte() != 1) return null;
            using var br = MemoryPools.poolBinaryReader.AllocSync();
            br.SetBaseStream(ms);
            return Bag.Read(br, XUiC_ItemStack.StackLocationTypes.Equipment);
        }

        /// <summary>
        /// Shared across entities, not keyed. It is set by Read for the local player's own file,
        /// and by ToPlayer for the local player.
        /// </summary>
        public static Bag LastLoadedVault;
        /// <summary>String of the last logged save line, so a save that happens
        /// every few seconds of gameplay logs only real changes</summary>
        public static string lastSaveLogged;

        public static void Attach(PlayerDataFile _file, Bag _bag)
        {
            AttachedVaults.Remove(_file);
            AttachedVaults.Add(_file, new VaultSlot { Bag = _bag });
        }

        /// <summary>
        /// Human readable one-liner - how many storage slots,
        /// how many hold something, and then just the occupied ones.
        /// Diagnostics only.
        /// </summary>
        public static string Describe(Bag _bag)
        {
            if (_bag == null) return "NONE";
            var grid = _bag.ItemGrid;
            var sb = new StringBuilder();
            sb.Append($"{_bag.SlotCount} slots, {_bag.GetUsedSlotCount()} used");
            if (grid != null)
            {
                for (int i = 0; i < grid.Length; i++)
                {
                    var stack = grid.GetItem(i);
                    if (stack != null && !stack.IsEmpty())
                    {
                        string item = stack.itemValue != null && stack.itemValue.ItemClass != null
                            ? stack.itemValue.ItemClass.GetItemName() : "?";
                        sb.Append($" [{i}]={item}x{stack.count}");
                    }
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>Writes the vault block after vanilla has written its own
    /// body.  A vault kept unread is written back as the same bytes it
    /// was read as.</summary>
    [HarmonyPatch(typeof(PlayerDataFile), nameof(PlayerDataFile.Write))]
    public static class Patch_PlayerDataFile_Write_SpatialVault
    {
        public static void Postfix(PlayerDataFile __instance, PooledBinaryWriter _bw)
        {
            // Failures are logged and swallowed so the vault block never aborts the vanilla save.
            try
            {
                SpatialVaultPersistence.AttachedVaults.TryGetValue(__instance, out var vaultSlot);
                if (vaultSlot?.RawPayload != null)
                {
                    // Unread bytes go back verbatim, so a session that can't read the vault
                    // doesn't erase it.
                    SpatialVaultBlobIO.Write(_bw, vaultSlot.RawPayload);
                    return;
                }

                var bag = vaultSlot?.Bag;
                // With nothing attached, the empty marker is still written, so every saved file
                // carries a block.
                SpatialVaultBlobIO.Write(_bw, SpatialVaultPersistence.BuildPayload(bag));
                if (bag == null)
                {
                    Debug.LogWarning("[NecromancerTome] SpatialVaultPersistence: Write - no vault attached (writes an EMPTY marker)");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[NecromancerTome] SpatialVaultPersistence: Write postfix failed: {e}");
            }
        }
    }

    /// <summary>
    /// Reads the vault block.  On an unsupported game version, or when the
    /// payload can't be parsed, the bytes are attached unread so they are
    /// written back unchanged instead of being lost.
    /// </summary>
    [HarmonyPatch(typeof(PlayerDataFile), nameof(PlayerDataFile.Read))]
    public static class Patch_PlayerDataFile_Read_SpatialVault
    {
        public static void Postfix(PlayerDataFile __instance, PooledBinaryReader _br)
        {
            try
            {
                var payload = SpatialVaultBlobIO.TryRead(_br);
                if (payload == null)
                {
                    Debug.Log("[NecromancerTome] SpatialVaultPersistence: Read - no vault block on this stream");
                    return;
                }
                // Checked before parsing, so an unsupported game never runs Bag.Read on the
                // payload.
                if (!GameVersionGuard.IsSupported || GameVersionGuard.ForceVaultUnread)
                {
                    SpatialVaultPersistence.AttachRaw(__instance, payload);
                    Debug.LogWarning($"[NecromancerTome] SpatialVaultPersistence: Read - game version not supported, {payload.Length} byte(s) kept unread and will be saved unchanged");
                    return;
                }
                Bag bag;
                try { bag = SpatialVaultPersistence.ParsePayload(payload); }
                catch (Exception e)
                {
                    // Keeping the bytes rather than attaching null stops the next save from
                    // overwriting the vault with an empty marker.
                    SpatialVaultPersistence.AttachRaw(__instance, payload);
                    Debug.LogError($"[NecromancerTome] SpatialVaultPersistence: Read - could not parse the vault, {payload.Length} byte(s) kept unread and will be saved unchanged: {e}");
                    return;
                }
                SpatialVaultPersistence.Attach(__instance, bag);
                // another player's file, read by the host, is not the local player's last loaded vault
                EntityPlayerLocal local = GameManager.Instance?.World?.GetPrimaryPlayer();
                // With no local player yet, the file is taken as the local player's own.
                if (bag != null && (local == null || local.entityId == __instance.id))
                {
                    SpatialVaultPersistence.LastLoadedVault = bag;
                }
                Debug.Log($"[NecromancerTome] SpatialVaultPersistence: Read - blob of {payload.Length} byte(s), {SpatialVaultPersistence.Describe(bag)}");
            }
            catch (Exception e)
            {
                Debug.LogError($"[NecromancerTome] SpatialVaultPersistence: Read postfix failed: {e}");
            }
        }
    }

    [HarmonyPatch(typeof(PlayerDataFile), nameof(PlayerDataFile.FromPlayer))]
    public static class Patch_PlayerDataFile_FromPlayer_SpatialVault
    {
        public static void Postfix(PlayerDataFile __instance, EntityPlayer _player)
        {
            try
            {
                if (_player == null) return;
                // A locked player's bytes are reattached on every save, so they survive while the
                // vault stays closed.
                if (SpatialVaultPersistence.UnreadableByEntity.TryGetValue(_player.entityId, out var raw))
                {
                    SpatialVaultPersistence.AttachRaw(__instance, raw);
                    string lockedState = $"FromPlayer entity {_player.entityId} - carrying {raw.Length} unread byte(s) unchanged";
                    // Saves repeat every few seconds; a line is logged only when it differs from
                    // the last one.
                    if (lockedState != SpatialVaultPersistence.lastSaveLogged)
                    {
                        SpatialVaultPersistence.lastSaveLogged = lockedState;
                        Debug.Log($"[NecromancerTome] SpatialVaultPersistence: {lockedState}");
                    }
                    return;
                }
                Patch_ItemActionEat_ExecuteAction_SpatialVault.PlayerVaults.TryGetValue(_player.entityId, out var bag);
                string source = bag != null ? "session cache" : null;
                // Local player: a save can run before the vault was first
                // opened in this session, so PlayerVaults may not hold it yet.
                // Without this fallback we'd attach null and lose the vault
                // that was loaded with this save.
                if (bag == null && _player is EntityPlayerLocal && SpatialVaultPersistence.LastLoadedVault != null)
                {
                    bag = SpatialVaultPersistence.LastLoadedVault;
                    source = "last loaded (session cache was empty)";
                }
                SpatialVaultPersistence.Attach(__instance, bag);
                string attached = $"FromPlayer entity {_player.entityId} - {SpatialVaultPersistence.Describe(bag)}" + (source != null ? $", from {source}" : "");
                if (attached != SpatialVaultPersistence.lastSaveLogged)
                {
                    SpatialVaultPersistence.lastSaveLogged = attached;
                    Debug.Log($"[NecromancerTome] SpatialVaultPersistence: {attached}");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[NecromancerTome] SpatialVaultPersistence: FromPlayer postfix failed: {e}");
            }
        }
    }

    [HarmonyPatch(typeof(PlayerDataFile), nameof(PlayerDataFile.ToPlayer))]
    public static class Patch_PlayerDataFile_ToPlayer_SpatialVault
    {
        /// <summary>
        /// Moves the attached vault into the session cache.  An unread
        /// payload locks the player's vault.  Nothing attached falls back to
        /// the last loaded vault for the local player.
        /// </summary>
        public static void Postfix(PlayerDataFile __instance, EntityPlayer _player)
        {
            try
            {
                if (_player == null) return;
                bool local = _player is EntityPlayerLocal;
                // A raw payload locks the vault. The entity is listed as unreadable and its cached
                // bag dropped, so the bracelet refuses to open it and FromPlayer saves the raw
                // bytes back.
                if (SpatialVaultPersistence.AttachedVaults.TryGetValue(__instance, out var attachedState) && attachedState.RawPayload != null)
                {
                    SpatialVaultPersistence.UnreadableByEntity[_player.entityId] = attachedState.RawPayload;
                    Patch_ItemActionEat_ExecuteAction_SpatialVault.PlayerVaults.Remove(_player.entityId);
                    if (local) SpatialVaultPersistence.LastLoadedVault = null;
                    Debug.LogWarning($"[NecromancerTome] SpatialVaultPersistence: ToPlayer entity {_player.entityId} - vault kept as {attachedState.RawPayload.Length} unread byte(s); it stays locked and is saved unchanged");
                    return;
                }
                // A readable file lifts any lock left from an earlier read of this entity.
                SpatialVaultPersistence.UnreadableByEntity.Remove(_player.entityId);
                string source;
                Bag bag;
                var attachedSlot = SpatialVaultPersistence.AttachedVaults.TryGetValue(__instance, out attachedState) ? attachedState : null;
                if (attachedSlot != null)
                {
                    // A null bag here is the file's own "no vault" marker, so it deliberately does
                    // not fall back to LastLoadedVault.
                    bag = attachedSlot.Bag;
                    source = bag != null
                        ? "from this player file"
                        : "this player file says there is no vault";
                }
                else if (local && SpatialVaultPersistence.LastLoadedVault != null)
                {
                    bag = SpatialVaultPersistence.LastLoadedVault;
                    source = "nothing attached to this file - fell back to the last loaded vault";
                }
                else
                {
                    bag = null;
                    source = "nothing attached and nothing loaded";
                }
                if (bag != null)
                {
                    Patch_ItemActionEat_ExecuteAction_SpatialVault.PlayerVaults[_player.entityId] = bag;
                }
                else
                {
                    // Removing the entry keeps a bag cached from an earlier load from being saved
                    // for this entity.
                    Patch_ItemActionEat_ExecuteAction_SpatialVault.PlayerVaults.Remove(_player.entityId);
                }
                if (local)
                {
                    // Replaced even with null, so FromPlayer's fallback always matches what this
                    // file just loaded.
                    SpatialVaultPersistence.LastLoadedVault = bag;
                }
                Debug.Log($"[NecromancerTome] SpatialVaultPersistence: ToPlayer entity {_player.entityId} - {SpatialVaultPersistence.Describe(bag)} ({source})");
            }
            catch (Exception e)
            {
                Debug.LogError($"[NecromancerTome] SpatialVaultPersistence: ToPlayer postfix failed: {e}");
            }
        }
    }
}
