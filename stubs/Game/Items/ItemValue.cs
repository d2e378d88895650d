// Stand-in for 7 Days to Die's ItemValue (the real game cannot be had here); only what src/ uses.
using System.IO;

public partial class ItemValue
{
    public static ItemValue None = new ItemValue(0);

    public int type;
    public int Quality;
    public ItemValue[] modifications = new ItemValue[0];
    public ItemValue[] CosmeticMods = new ItemValue[0];

    public float UseTimes { get; set; }
    public ushort Seed { get; set; }

    public ItemValue()
    {
    }

    public ItemValue(int _type)
    {
        type = _type;
    }

    public ItemClass ItemClass => ItemClass.GetForId(type);

    public bool IsEmpty()
    {
        return type == 0;
    }

    public int MaxUseTimesBase => ItemClass?.MaxUseTimes?.Value ?? 0;

    public int MaxUseTimes => MaxUseTimesBase;

    public int ModificationCount => modifications?.Length ?? 0;

    public ItemValue GetModification(int _idx)
    {
        return modifications[_idx];
    }

    public void SetModification(int _idx, ItemValue _mod)
    {
        modifications[_idx] = _mod;
    }

    public bool HasMods()
    {
        foreach (ItemValue m in modifications)
        {
            if (m != null && !m.IsEmpty())
            {
                return true;
            }
        }
        return false;
    }

    public int CosmeticModCount => CosmeticMods?.Length ?? 0;

    public ItemValue GetCosmeticMod(int _idx)
    {
        return CosmeticMods[_idx];
    }

    public void ResizeCosmeticMods(int _count)
    {
        ItemValue[] mods = new ItemValue[_count];
        for (int i = 0; i < _count; i++)
        {
            mods[i] = i < CosmeticModCount && CosmeticMods[i] != null ? CosmeticMods[i] : new ItemValue();
        }
        CosmeticMods = mods;
    }

    public ItemValue Clone()
    {
        ItemValue c = new ItemValue(type)
        {
            Quality = Quality,
            UseTimes = UseTimes,
            Seed = Seed,
            modifications = CloneAll(modifications),
            CosmeticMods = CloneAll(CosmeticMods)
        };
        return c;
    }

    private static ItemValue[] CloneAll(ItemValue[] _mods)
    {
        if (_mods == null)
        {
            return new ItemValue[0];
        }
        ItemValue[] r = new ItemValue[_mods.Length];
        for (int i = 0; i < _mods.Length; i++)
        {
            r[i] = _mods[i]?.Clone();
        }
        return r;
    }

    public void Write(BinaryWriter _bw)
    {
        _bw.Write(type);
        _bw.Write(Quality);
        _bw.Write(UseTimes);
        _bw.Write(Seed);
        WriteAll(_bw, modifications);
        WriteAll(_bw, CosmeticMods);
    }

    private static void WriteAll(BinaryWriter _bw, ItemValue[] _mods)
    {
        int n = _mods?.Length ?? 0;
        _bw.Write(n);
        for (int i = 0; i < n; i++)
        {
            (_mods[i] ?? new ItemValue()).Write(_bw);
        }
    }

    public static ItemValue Read(BinaryReader _br)
    {
        ItemValue v = new ItemValue(_br.ReadInt32());
        v.Quality = _br.ReadInt32();
        v.UseTimes = _br.ReadSingle();
        v.Seed = _br.ReadUInt16();
        v.modifications = ReadAll(_br);
        v.CosmeticMods = ReadAll(_br);
        return v;
    }

    private static ItemValue[] ReadAll(BinaryReader _br)
    {
        int n = _br.ReadInt32();
        if (n < 0)
        {
            throw new InvalidDataException("negative modification count " + n);
        }
        ItemValue[] r = new ItemValue[n];
        for (int i = 0; i < n; i++)
        {
            r[i] = Read(_br);
        }
        return r;
    }
}
