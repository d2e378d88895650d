// Stand-in for 7 Days to Die's Prefab (the real game cannot be had here); only what src/ uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

// A prefab in a plain text form of this stand-in, one statement a line ('#' starts a comment; coordinates are local):
//   size X Y Z
//   fill x1 y1 z1 x2 y2 z2 blockName [rotation]   every cell of the box
//   block x y z blockName [rotation]
//   density x y z value                          (default: terrain blocks solid, others air)
//   texture x y z value
//   sign x y z text...                           a tile entity with a sign holding the text
//   door x y z open|closed                       a tile entity with a door
public partial class Prefab
{
    public Vector3i size;
    public readonly Dictionary<Vector3i, BlockValue> blocks = new Dictionary<Vector3i, BlockValue>();
    public readonly Dictionary<Vector3i, sbyte> densities = new Dictionary<Vector3i, sbyte>();
    public readonly Dictionary<Vector3i, long> textures = new Dictionary<Vector3i, long>();
    public Dictionary<Vector3i, TileEntity> tileEntities = new Dictionary<Vector3i, TileEntity>();

    public bool Load(PathAbstractions.AbstractedLocation _location, bool _applyMapping = true, bool _fixChildblocks = true)
    {
        if (_location.FullPath == null || !File.Exists(_location.FullPath))
        {
            return false;
        }
        foreach (string raw in File.ReadAllLines(_location.FullPath))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            switch (w[0])
            {
                case "size":
                    size = Pos(w, 1);
                    break;
                case "fill":
                    Vector3i a = Pos(w, 1), b = Pos(w, 4);
                    BlockValue fill = BlockOf(w, 7);
                    for (int x = Math.Min(a.x, b.x); x <= Math.Max(a.x, b.x); x++)
                        for (int y = Math.Min(a.y, b.y); y <= Math.Max(a.y, b.y); y++)
                            for (int z = Math.Min(a.z, b.z); z <= Math.Max(a.z, b.z); z++)
                                blocks[new Vector3i(x, y, z)] = fill;
                    break;
                case "block":
                    blocks[Pos(w, 1)] = BlockOf(w, 4);
                    break;
                case "density":
                    densities[Pos(w, 1)] = sbyte.Parse(w[4], CultureInfo.InvariantCulture);
                    break;
                case "texture":
                    textures[Pos(w, 1)] = long.Parse(w[4], CultureInfo.InvariantCulture);
                    break;
                case "sign":
                    TileEntityComposite sign = NewTileEntity(Pos(w, 1));
                    sign.AddFeature(new TEFeatureSignable()).signText.Text = string.Join(" ", w, 4, w.Length - 4);
                    break;
                case "door":
                    TileEntityComposite door = NewTileEntity(Pos(w, 1));
                    door.AddFeature(new TEFeatureDoor()).isOpen = w.Length > 4 && w[4] == "open";
                    break;
                default:
                    return false;
            }
        }
        return true;
    }

    private TileEntityComposite NewTileEntity(Vector3i _pos)
    {
        TileEntityComposite te = new TileEntityComposite { worldPos = _pos, blockValue = GetBlock(_pos.x, _pos.y, _pos.z) };
        te.TeData.Block = te.blockValue.Block;
        tileEntities[_pos] = te;
        return te;
    }

    private static Vector3i Pos(string[] _w, int _i) =>
        new Vector3i(int.Parse(_w[_i], CultureInfo.InvariantCulture), int.Parse(_w[_i + 1], CultureInfo.InvariantCulture), int.Parse(_w[_i + 2], CultureInfo.InvariantCulture));

    private static BlockValue BlockOf(string[] _w, int _i)
    {
        BlockValue bv = Block.GetBlockValue(_w[_i]);
        if (_w.Length > _i + 1)
        {
            bv.rotation = byte.Parse(_w[_i + 1], CultureInfo.InvariantCulture);
        }
        return bv;
    }

    public BlockValue GetBlock(int _x, int _y, int _z) => blocks.TryGetValue(new Vector3i(_x, _y, _z), out BlockValue bv) ? bv : BlockValue.Air;

    public sbyte GetDensity(int _x, int _y, int _z)
    {
        if (densities.TryGetValue(new Vector3i(_x, _y, _z), out sbyte d))
        {
            return d;
        }
        BlockValue bv = GetBlock(_x, _y, _z);
        return !bv.isair && bv.Block != null && bv.Block.shape.IsTerrain() ? MarchingCubes.DensityTerrain : MarchingCubes.DensityAir;
    }

    public long GetTexture(int _x, int _y, int _z) => textures.TryGetValue(new Vector3i(_x, _y, _z), out long t) ? t : 0L;
}
