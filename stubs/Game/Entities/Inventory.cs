// Stand-in for 7 Days to Die's Inventory (an entity's toolbelt and held item) (the real game cannot be had here); only what src/ uses.
using UnityEngine;

public partial class Inventory
{
    public const int SlotCount = 10;

    public EntityAlive entity;
    public ItemStack[] slots = new ItemStack[SlotCount];
    public int holdingItemIdx;
    public ItemInventoryData holdingItemData;
    public Transform holdingItemTransform;
    public bool holdingItemActionRunning;
    private ItemStackGrid grid;

    public Inventory(EntityAlive _entity)
    {
        entity = _entity;
    }

    public ItemStack GetItem(int _idx) => _idx >= 0 && _idx < slots.Length ? slots[_idx] : null;

    public ItemValue holdingItemItemValue => GetItem(holdingItemIdx)?.itemValue;

    public ItemClass holdingItem => holdingItemItemValue?.ItemClass;

    // The toolbelt slots as an item grid (the same stacks).
    public ItemStackGrid ItemGrid
    {
        get
        {
            if (grid == null) grid = new ItemStackGrid(slots);
            return grid;
        }
    }

    public void SetItem(int _idx, ItemStack _stack)
    {
        slots[_idx] = _stack;
        if (_idx == holdingItemIdx) SetHoldingItemIdx(_idx);
        CallOnToolbeltChangedInternal();
    }

    // Takes the slot in hand; its item data is made afresh and its model cloned into the hand (the old one goes).
    public virtual void SetHoldingItemIdx(int _idx)
    {
        holdingItemIdx = _idx;
        if (holdingItemTransform != null) Object.Destroy(holdingItemTransform.gameObject);
        holdingItemTransform = null;
        ItemValue value = holdingItemItemValue;
        if (value == null)
        {
            holdingItemData = null;
            return;
        }
        holdingItemData = new ItemInventoryData(value.ItemClass, GetItem(_idx), entity, _idx);
        holdingItemTransform = value.ItemClass?.CloneModel(value).Instance.transform;
        holdingItemTransform?.SetParent(entity.transform, false);
    }

    // Each update the held item's actions run their holding update.
    public void OnUpdate()
    {
        ItemInventoryData data = holdingItemData;
        for (int i = 0; data?.item?.Actions != null && i < data.item.Actions.Length && i < data.actionData.Count; i++)
        {
            data.item.Actions[i]?.OnHoldingUpdate(data.actionData[i]);
        }
    }

    public bool IsHoldingItemActionRunning() => holdingItemActionRunning;

    public Transform GetHoldingItemTransform() => holdingItemTransform;

    // Tops up stacks of the same item to the item's stack size, then fills empty slots; what does not fit stays in
    // the stack given.
    public bool AddItem(ItemStack _itemStack, out int _slot)
    {
        _slot = -1;
        if (_itemStack == null || _itemStack.IsEmpty()) return false;
        int type = _itemStack.itemValue.type, max = _itemStack.MaxStack();
        for (int pass = 0; pass < 2; pass++)
        {
            for (int i = 0; i < slots.Length && _itemStack.count > 0; i++)
            {
                bool empty = slots[i] == null || slots[i].IsEmpty();
                if (pass == 0 ? empty || slots[i].itemValue.type != type || slots[i].count >= max : !empty) continue;
                int put = System.Math.Min(max - (empty ? 0 : slots[i].count), _itemStack.count);
                if (empty) SetItem(i, new ItemStack(_itemStack.itemValue.Clone(), put));
                else slots[i].count += put;
                _itemStack.count -= put;
                _slot = i;
            }
        }
        CallOnToolbeltChangedInternal();
        return _itemStack.count == 0;
    }

    public void DecHoldingItem(int _count)
    {
        ItemStack s = GetItem(holdingItemIdx);
        if (s == null || s.IsEmpty()) return;
        int left = s.count - _count;
        if (left > 0) s.count = left;
        else SetItem(holdingItemIdx, null);
        CallOnToolbeltChangedInternal();
    }

    public int GetItemCount(ItemValue _itemValue)
    {
        int type = _itemValue?.type ?? 0, n = 0;
        foreach (ItemStack s in slots)
        {
            if (s != null && !s.IsEmpty() && s.itemValue.type == type) n += s.count;
        }
        return n;
    }

    // Removes up to the count of the item; returns how many were removed.
    public int DecItem(ItemValue _itemValue, int _count)
    {
        int type = _itemValue?.type ?? 0, removed = 0;
        for (int i = 0; i < slots.Length && removed < _count; i++)
        {
            if (slots[i] == null || slots[i].IsEmpty() || slots[i].itemValue.type != type) continue;
            int take = System.Math.Min(_count - removed, slots[i].count);
            removed += take;
            int left = slots[i].count - take;
            if (left > 0) slots[i].count = left;
            else slots[i] = null;
        }
        if (removed > 0) CallOnToolbeltChangedInternal();
        return removed;
    }

    // The toolbelt's windows would show the change; nothing is drawn here.
    public void CallOnToolbeltChangedInternal()
    {
    }
}
