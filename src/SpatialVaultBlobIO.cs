using System.IO;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Frames the vault payload in the player file, after the vanilla body:
    /// a marker, the payload length, then the payload bytes.
    /// </summary>
    public static class SpatialVaultBlobIO
    {
        /// <summary>"NVLT" - tells a vault block apart from whatever else
        /// may follow the vanilla body.</summary>
        public const int Marker = 0x544C564E;

        public static void Write(PooledBinaryWriter _bw, byte[] _payload)
        {
            // The order must match TryRead: the marker, then the payload length as an int, then
            // the bytes.
            _bw.Write(Marker);
            _bw.Write(_payload.Length);
            _bw.Write(_payload);
        }

        /// <summary>
        /// The payload bytes of the vault block at the reader's position, or
        /// null when no vault block follows (a save made without the mod); the
        /// stream is then left where it was.
        /// </summary>
        public static byte[] TryRead(PooledBinaryReader _br)
        {
            Stream stream = _br.BaseStream;
            if (!stream.CanSeek)
            {
                Debug.LogWarning("[NecromancerTome] SpatialVaultBlobIO: the player file stream can't seek, no vault block read");
                return null;
            }
            long start = stream.Position;
            // Eight bytes covers the marker and the length ints. A shorter tail or a different
            // first int means no vault block, so the position is rewound for whatever reads next.
            if (stream.Length - start < 8 || _br.ReadInt32() != Marker)
            {
                stream.Position = start;
                return null;
            }
            int length = _br.ReadInt32();
            // A negative length, or one running past the end of the stream, is not read. The
            // rewind leaves the stream as though no block followed.
            if (length < 0 || length > stream.Length - stream.Position)
            {
                Debug.LogWarning($"[NecromancerTome] SpatialVaultBlobIO: vault block says {length} byte(s), the stream holds {stream.Length - stream.Position} - not read");
                stream.Position = start;
                return null;
            }
            return _br.ReadBytes(length);
        }
    }
}
