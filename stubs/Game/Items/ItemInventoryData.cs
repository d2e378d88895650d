// Stand-in for 7 Days to Die's ItemInventoryData (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;

public partial class ItemInventoryData
{
    public ItemClass item;
    public ItemStack itemStack;
    public EntityAlive holdingEntity;
    public int slotIdx;
    public List<ItemActionData> actionData = new List<ItemActionData>();

    public ItemInventoryData(ItemClass _item, ItemStack _itemStack, EntityAlive _holdingEntity, int _slotIdx = 0)
    {
        item = _item;
        itemStack = _itemStack ?? ItemStack.Empty.Clone();
        holdingEntity = _holdingEntity;
        slotIdx = _slotIdx;
        if (_item != null)
        {
            for (int i = 0; i < _item.Actions.Length; i++)
            {
                actionData.Add(_item.Actions[i]?.CreateModifierData(this, i));
            }
        }
    }

    public ItemValue itemValue
    {
        get => itemStack.itemValue;
        set => itemStack.itemValue = value;
    }

    // The value the held model was built from.
    public ItemValue physicalItemValue { get; set; }
}
