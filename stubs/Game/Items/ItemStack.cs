// Stand-in for 7 Days to Die's ItemStack and ItemStackGrid (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;
using System.IO;

public partial class ItemStack
{
    public static ItemStack Empty = new ItemStack(ItemValue.None, 0);

    public ItemValue itemValue;
    public int count;

    public ItemStack()
    {
        itemValue = ItemValue.None.Clone();
    }

    public ItemStack(ItemValue _itemValue, int _count)
    {
        itemValue = _itemValue;
        count = _count;
    }

    public bool IsEmpty()
    {
        return itemValue == null || itemValue.type == 0 || count < 1;
    }

    public ItemStack Clone()
    {
        return new ItemStack(itemValue?.Clone() ?? ItemValue.None.Clone(), count);
    }

    // Largest count one slot holds for this item.
    public int MaxStack()
    {
        int max = itemValue?.ItemClass?.Stacknumber?.Value ?? 1;
        return max < 1 ? 1 : max;
    }

    public static ItemStack[] CreateArray(int _count)
    {
        ItemStack[] a = new ItemStack[_count];
        for (int i = 0; i < _count; i++)
        {
            a[i] = Empty.Clone();
        }
        return a;
    }

    public void Write(BinaryWriter _bw)
    {
        (itemValue ?? ItemValue.None).Write(_bw);
        _bw.Write(count);
    }

    public static ItemStack Read(BinaryReader _br)
    {
        ItemValue v = ItemValue.Read(_br);
        return new ItemStack(v, _br.ReadInt32());
    }
}

public partial class ItemStackGrid
{
    public ItemStack[] items;

    public ItemStackGrid(int _count)
    {
        items = ItemStack.CreateArray(_count);
    }

    public ItemStackGrid(ItemStack[] _items)
    {
        items = _items;
    }

    public int Length => items.Length;

    public ItemStack GetItem(int _idx)
    {
        return items[_idx];
    }

    // Non-empty stacks first, by item type, larger stacks first; empty slots last.
    public void Sort()
    {
        List<ItemStack> full = new List<ItemStack>();
        foreach (ItemStack s in items)
        {
            if (s != null && !s.IsEmpty())
            {
                full.Add(s);
            }
        }
        full.Sort((a, b) => a.itemValue.type != b.itemValue.type ? a.itemValue.type.CompareTo(b.itemValue.type) : b.count.CompareTo(a.count));
        for (int i = 0; i < items.Length; i++)
        {
            items[i] = i < full.Count ? full[i] : ItemStack.Empty.Clone();
        }
    }
}
