// Stand-in for 7 Days to Die's Bag (the real game cannot be had here); only what src/ uses.
using System.IO;

public partial class Bag
{
    public ItemStackGrid ItemGrid = new ItemStackGrid(0);
    public XUiC_ItemStack.StackLocationTypes LocationType;
    public Entity entity;

    public Bag()
    {
    }

    public Bag(Vector2i _size, XUiC_ItemStack.StackLocationTypes _locationType, Entity _entity = null)
    {
        ItemGrid = new ItemStackGrid(_size.x * _size.y);
        LocationType = _locationType;
        entity = _entity;
    }

    public int SlotCount => ItemGrid.Length;

    public ItemStack[] GetSlots()
    {
        return ItemGrid.items;
    }

    public void SetSlots(ItemStack[] _slots)
    {
        ItemGrid.items = _slots;
    }

    public void SetSlot(int _idx, ItemStack _stack)
    {
        ItemGrid.items[_idx] = _stack;
    }

    // Keeps the stacks that still fit; new slots start empty.
    public void Resize(Vector2i _size)
    {
        ItemStack[] old = ItemGrid.items;
        ItemStack[] slots = ItemStack.CreateArray(_size.x * _size.y);
        for (int i = 0; i < slots.Length && i < old.Length; i++)
        {
            slots[i] = old[i] ?? ItemStack.Empty.Clone();
        }
        ItemGrid.items = slots;
    }

    public void Clear()
    {
        for (int i = 0; i < ItemGrid.items.Length; i++)
        {
            ItemGrid.items[i] = ItemStack.Empty.Clone();
        }
    }

    public bool IsEmpty()
    {
        return GetUsedSlotCount() == 0;
    }

    public int GetUsedSlotCount()
    {
        int n = 0;
        foreach (ItemStack s in ItemGrid.items)
        {
            if (s != null && !s.IsEmpty())
            {
                n++;
            }
        }
        return n;
    }

    // Tops up stacks of the same item from _startIndex on; what moved leaves _itemStack.
    // True when all of it found a place.
    public bool TryStackItem(int _startIndex, ItemStack _itemStack)
    {
        if (_itemStack == null || _itemStack.IsEmpty())
        {
            return true;
        }
        int max = _itemStack.MaxStack();
        ItemStack[] slots = ItemGrid.items;
        for (int i = _startIndex < 0 ? 0 : _startIndex; i < slots.Length && _itemStack.count > 0; i++)
        {
            ItemStack s = slots[i];
            if (s == null || s.IsEmpty() || s.itemValue.type != _itemStack.itemValue.type || s.count >= max)
            {
                continue;
            }
            int add = System.Math.Min(max - s.count, _itemStack.count);
            s.count += add;
            _itemStack.count -= add;
        }
        return _itemStack.count <= 0;
    }

    public bool CanTakeItem(ItemStack _itemStack)
    {
        if (_itemStack == null || _itemStack.IsEmpty())
        {
            return true;
        }
        int max = _itemStack.MaxStack();
        int room = 0;
        foreach (ItemStack s in ItemGrid.items)
        {
            if (s == null || s.IsEmpty())
            {
                room += max;
            }
            else if (s.itemValue.type == _itemStack.itemValue.type && s.count < max)
            {
                room += max - s.count;
            }
        }
        return room >= _itemStack.count;
    }

    // All or nothing: tops up same stacks, then fills empty slots.
    public bool AddItem(ItemStack _itemStack)
    {
        if (_itemStack == null || _itemStack.IsEmpty())
        {
            return false;
        }
        if (!CanTakeItem(_itemStack))
        {
            return false;
        }
        ItemStack rest = _itemStack.Clone();
        TryStackItem(0, rest);
        int max = rest.MaxStack();
        ItemStack[] slots = ItemGrid.items;
        for (int i = 0; i < slots.Length && rest.count > 0; i++)
        {
            if (slots[i] == null || slots[i].IsEmpty())
            {
                int put = System.Math.Min(max, rest.count);
                slots[i] = new ItemStack(rest.itemValue.Clone(), put);
                rest.count -= put;
            }
        }
        return true;
    }

    public int GetItemCount(ItemValue _itemValue)
    {
        int n = 0;
        foreach (ItemStack s in ItemGrid.items)
        {
            if (s != null && !s.IsEmpty() && _itemValue != null && s.itemValue.type == _itemValue.type)
            {
                n += s.count;
            }
        }
        return n;
    }

    // Removes up to _count of the item; returns how many were removed.
    public int DecItem(ItemValue _itemValue, int _count)
    {
        int removed = 0;
        ItemStack[] slots = ItemGrid.items;
        for (int i = 0; i < slots.Length && removed < _count; i++)
        {
            ItemStack s = slots[i];
            if (s == null || s.IsEmpty() || _itemValue == null || s.itemValue.type != _itemValue.type)
            {
                continue;
            }
            int take = System.Math.Min(s.count, _count - removed);
            s.count -= take;
            removed += take;
            if (s.count <= 0)
            {
                slots[i] = ItemStack.Empty.Clone();
            }
        }
        return removed;
    }

    public void Write(BinaryWriter _bw)
    {
        ItemStack[] slots = ItemGrid.items;
        _bw.Write(slots.Length);
        foreach (ItemStack s in slots)
        {
            (s ?? ItemStack.Empty).Write(_bw);
        }
    }

    public static Bag Read(BinaryReader _br, XUiC_ItemStack.StackLocationTypes _locationType)
    {
        int n = _br.ReadInt32();
        if (n < 0)
        {
            throw new InvalidDataException("negative bag slot count " + n);
        }
        ItemStack[] slots = new ItemStack[n];
        for (int i = 0; i < n; i++)
        {
            slots[i] = ItemStack.Read(_br);
        }
        return new Bag { ItemGrid = new ItemStackGrid(slots), LocationType = _locationType };
    }
}
