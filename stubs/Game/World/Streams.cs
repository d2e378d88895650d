// Stand-in for 7 Days to Die's pooled binary streams and player save file (the real game cannot be had here); only what src/ uses.
using System;
using System.IO;
using System.Text;

// A BinaryWriter whose stream is set after it is taken from the pool; disposing gives it back and leaves the stream open.
public partial class PooledBinaryWriter : BinaryWriter
{
    public PooledBinaryWriter() : base(Stream.Null, Encoding.UTF8, true) {}

    public void SetBaseStream(Stream _stream) => OutStream = _stream ?? Stream.Null;

    protected override void Dispose(bool disposing)
    {
        if (OutStream != Stream.Null)
        {
            OutStream.Flush();
        }
        OutStream = Stream.Null;
    }
}

// A BinaryReader whose stream is set after it is taken from the pool; disposing gives it back and leaves the stream open.
public partial class PooledBinaryReader : BinaryReader
{
    private readonly SwitchStream switchStream;

    public PooledBinaryReader() : this(new SwitchStream()) {}

    private PooledBinaryReader(SwitchStream _switchStream) : base(_switchStream, Encoding.UTF8, true)
    {
        switchStream = _switchStream;
    }

    public void SetBaseStream(Stream _stream) => switchStream.inner = _stream;

    protected override void Dispose(bool disposing) => switchStream.inner = null;

    private sealed class SwitchStream : Stream
    {
        public Stream inner;

        public override bool CanRead => true;
        public override bool CanSeek => inner != null && inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => inner.Position = value; }
        public override void Flush() {}
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override int ReadByte() => inner.ReadByte();
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}

public class MemoryPooledObject<T> where T : new()
{
    public T AllocSync() => new T();
}

public static class MemoryPools
{
    public static readonly MemoryPooledObject<PooledBinaryWriter> poolBinaryWriter = new MemoryPooledObject<PooledBinaryWriter>();
    public static readonly MemoryPooledObject<PooledBinaryReader> poolBinaryReader = new MemoryPooledObject<PooledBinaryReader>();
}

// The player's saved data: id, position, rotation and cvars, copied from and to the player and written to and read
// from a stream.
public partial class PlayerDataFile
{
    public const uint CurrentVersion = 1;

    public int id = -1;
    public UnityEngine.Vector3 ecd_pos;
    public UnityEngine.Vector3 ecd_rot;
    public System.Collections.Generic.Dictionary<string, float> cvars = new System.Collections.Generic.Dictionary<string, float>();
    public bool bLoaded;

    public void FromPlayer(EntityPlayer _player)
    {
        id = _player.entityId;
        ecd_pos = _player.position;
        ecd_rot = _player.rotation;
        cvars = new System.Collections.Generic.Dictionary<string, float>(_player.Buffs.CVars);
    }

    public void ToPlayer(EntityPlayer _player)
    {
        _player.SetPosition(ecd_pos);
        _player.SetRotation(ecd_rot);
        foreach (var cvar in cvars)
        {
            _player.SetCVar(cvar.Key, cvar.Value);
        }
    }

    public void Write(PooledBinaryWriter _bw)
    {
        _bw.Write(CurrentVersion);
        _bw.Write(id);
        WriteVector(_bw, ecd_pos);
        WriteVector(_bw, ecd_rot);
        _bw.Write(cvars.Count);
        foreach (var cvar in cvars)
        {
            _bw.Write(cvar.Key);
            _bw.Write(cvar.Value);
        }
    }

    // The caller has read the version that precedes the body (as written by Write).
    public void Read(PooledBinaryReader _br, uint _version)
    {
        id = _br.ReadInt32();
        ecd_pos = ReadVector(_br);
        ecd_rot = ReadVector(_br);
        cvars.Clear();
        for (int n = _br.ReadInt32(); n > 0; n--)
        {
            cvars[_br.ReadString()] = _br.ReadSingle();
        }
        bLoaded = true;
    }

    private static void WriteVector(BinaryWriter _bw, UnityEngine.Vector3 _v)
    {
        _bw.Write(_v.x);
        _bw.Write(_v.y);
        _bw.Write(_v.z);
    }

    private static UnityEngine.Vector3 ReadVector(BinaryReader _br) => new UnityEngine.Vector3(_br.ReadSingle(), _br.ReadSingle(), _br.ReadSingle());
}

public enum StreamModeRead { Persistency, FromServer, FromClient }

public enum StreamModeWrite { Persistency, ToServer, ToClient }
