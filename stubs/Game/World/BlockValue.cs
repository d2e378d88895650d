// Stand-in for 7 Days to Die's BlockValue, BlockValueRef and BlockChangeInfo (the real game cannot be had here); only what src/ uses.
public struct BlockValue
{
    public static readonly BlockValue Air = default(BlockValue);

    public int type;
    public byte rotation;
    public int damage;
    // Offset from a multi-block child cell to its parent cell (zero for a parent or a single block).
    public Vector3i parent;

    public BlockValue(int _type)
    {
        this = default(BlockValue);
        type = _type;
    }

    public bool isair => type == 0;

    public bool ischild => parent != Vector3i.zero;

    public Block Block => type >= 0 && type < Block.list.Length ? Block.list[type] : null;

    public ItemValue ToItemValue()
    {
        Block block = Block;
        return block == null || isair ? null : ItemClass.GetItem(block.GetBlockName(), false);
    }

    public override string ToString() => (Block?.GetBlockName() ?? type.ToString()) + (rotation != 0 ? " r" + rotation : "") + (damage != 0 ? " d" + damage : "");
}

public struct BlockValueRef
{
    public Vector3i blockPos;

    public BlockValueRef(Vector3i _blockPos)
    {
        blockPos = _blockPos;
    }
}

public class BlockChangeInfo
{
    public Vector3i pos;
    public BlockValue blockValue;
    public sbyte density;
    public bool bChangeTexture;
    public long textureFull;

    public BlockChangeInfo(Vector3i _pos, BlockValue _blockValue, sbyte _density)
    {
        pos = _pos;
        blockValue = _blockValue;
        density = _density;
    }

    public BlockChangeInfo(Vector3i _pos, BlockValue _blockValue, sbyte _density, long _textureFull) : this(_pos, _blockValue, _density)
    {
        bChangeTexture = true;
        textureFull = _textureFull;
    }
}
