// Stand-in for 7 Days to Die's item slot and container controllers (item stacks, grids, loot and bag windows) (the real game cannot be had here); only what src/ uses.
using System;
using System.Collections.Generic;

public partial class XUiC_ItemStack : XUiController
{
    public enum StackLocationTypes { Equipment }

    public ItemStack ItemStack { get; set; }
    public bool isOver;
    public bool IsLocked;

    public override void Update(float _dt)
    {
        base.Update(_dt);
    }
}

public partial class XUiC_RequiredItemStack : XUiC_ItemStack
{
    public int OverrideStackCount = -1;
    public bool RequiredItemOnly;
    public ItemClass[] AllowedItemClasses;

    public void SetAllowedItemClasses(ItemClass[] _itemClasses)
    {
        AllowedItemClasses = _itemClasses;
    }

    // The player drops _stack on the slot. Refused when the slot is locked, the item is not allowed (RequiredItemOnly),
    // the slot holds another item or is full (OverrideStackCount, else the item's stack size); else it takes what fits.
    // Returns what stays in the player's hand.
    public ItemStack Drop(ItemStack _stack)
    {
        ItemStack have = ItemStack ?? ItemStack.Empty;
        int take = Math.Min(_stack.count, (OverrideStackCount > 0 ? OverrideStackCount : _stack.MaxStack()) - have.count);
        if (IsLocked || take <= 0 || (RequiredItemOnly && Array.IndexOf(AllowedItemClasses ?? new ItemClass[0], _stack.itemValue.ItemClass) < 0)
            || (!have.IsEmpty() && have.itemValue.type != _stack.itemValue.type))
        {
            return _stack;
        }
        ItemStack = new ItemStack(_stack.itemValue.Clone(), have.count + take);
        (Parent as XUiC_ItemStackGrid)?.SlotChanged(this);
        return new ItemStack(_stack.itemValue, _stack.count - take);
    }
}

public partial class XUiC_ItemPartStack : XUiC_ItemStack
{
    public ItemValue ItemValue { get; set; }

    public virtual bool CanSwap(ItemStack stack)
    {
        return !IsLocked;
    }

    // The player drops the part held on the cursor into the slot: if the slot takes it, the assembled item fits it; what
    // is not fitted goes back to the player's backpack.
    public virtual void Drop(ItemStack _stack)
    {
        ItemStack back = _stack;
        if (CanSwap(_stack))
        {
            xui.AssembleItem.AddPartToItem(_stack, out back);
        }
        if (!back.IsEmpty())
        {
            xui.playerUI.entityPlayer.bag.AddItem(back);
        }
    }
}

// The assemble window on xui.AssembleItem's item: its part slots show the item's modifications, one a slot; closed, it
// lets the item go.
public partial class XUiC_AssembleWindow : XUiController
{
    public override void Update(float _dt)
    {
        base.Update(_dt);
        ItemValue item = xui.AssembleItem.CurrentItem?.itemValue;
        int i = 0;
        foreach (XUiController child in Children)
        {
            if (child is XUiC_ItemPartStack slot)
            {
                slot.ItemValue = item != null && i < item.ModificationCount ? item.GetModification(i) : ItemValue.None;
                i++;
            }
        }
    }

    public override void OnClose()
    {
        base.OnClose();
        xui.AssembleItem.CurrentItem = null;
    }
}

// A grid's slots are its item stack children, gathered at Init.
public partial class XUiC_ItemStackGrid : XUiController
{
    public XUiC_ItemStack[] itemControllers = new XUiC_ItemStack[0];

    public override void Init()
    {
        base.Init();
        List<XUiC_ItemStack> slots = new List<XUiC_ItemStack>();
        foreach (XUiController child in Children)
        {
            if (child is XUiC_ItemStack slot)
            {
                slots.Add(slot);
            }
        }
        itemControllers = slots.ToArray();
    }

    // A slot's stack changed by the player's hand.
    public virtual void SlotChanged(XUiC_ItemStack _slot) {}
}

public partial class XUiC_Backpack : XUiC_ItemStackGrid
{
}

public partial class XUiC_BackpackWindow : XUiController
{
}

public partial class XUiC_LootContainer : XUiC_ItemStackGrid
{
}

public partial class XUiC_DewCollectorModGrid : XUiC_ItemStackGrid
{
    public TileEntityCollector tileEntity;

    // Shows the collector's mod slots: each holds its stack and takes only the item its block lists for it, one at a
    // time; slots past the collector's are locked.
    public virtual void SetTileEntity(TileEntityCollector te)
    {
        tileEntity = te;
        string[] mods = (te.blockValue.Block as BlockCollector)?.ModItems ?? new string[0];
        for (int i = 0; i < itemControllers.Length; i++)
        {
            if (itemControllers[i] is XUiC_RequiredItemStack slot)
            {
                slot.IsLocked = i >= mods.Length;
                slot.ItemStack = slot.IsLocked ? ItemStack.Empty.Clone() : te.ModSlots[i];
                slot.SetAllowedItemClasses(slot.IsLocked ? new ItemClass[0] : new[] { ItemClass.GetItemClass(mods[i]) });
                slot.RequiredItemOnly = true;
                slot.OverrideStackCount = 1;
            }
        }
    }

    public override void SlotChanged(XUiC_ItemStack _slot)
    {
        tileEntity.ModSlots[Array.IndexOf(itemControllers, _slot)] = _slot.ItemStack;
        tileEntity.SetModified();
    }
}

public partial class XUiC_BagContainer : XUiC_ItemStackGrid
{
    public XUiC_ContainerStandardControls standardControls;

    public XUiC_BagContainer()
    {
        standardControls = (XUiC_ContainerStandardControls)AddChild(new XUiC_ContainerStandardControls());
    }
}

// The container buttons; each press but Move All is written to Actions (moving the items is the windows' business, not drawn here).
public partial class XUiC_ContainerStandardControls : XUiController
{
    public static readonly List<string> Actions = new List<string>();

    // A container window's Take All moves its stacks into the player's backpack, as far as they fit; the backpack's
    // Move All moves the backpack into the open container (the loot window's, else the bag window's).
    public virtual void MoveAll()
    {
        ItemStack[] backpack = xui.playerUI.entityPlayer.bag.GetSlots();
        ItemStack[] container = GetParentByType<XUiC_LootWindow>()?.te?.ItemGrid.items ?? GetParentByType<XUiC_BagStorageWindowGroup>()?.bag?.GetSlots();
        if (container != null)
        {
            MoveStacks(container, backpack);
            return;
        }
        XUiC_LootWindow loot = xui.GetChildByType<XUiC_LootWindow>();
        XUiC_BagStorageWindowGroup bag = xui.GetChildByType<XUiC_BagStorageWindowGroup>();
        container = loot != null && loot.ViewComponent.IsVisible ? loot.te?.ItemGrid.items
            : bag != null && xui.playerUI.windowManager.IsWindowOpen(XUiC_BagStorageWindowGroup.WindowName) ? bag.bag?.GetSlots() : null;
        if (GetParentByType<XUiC_BackpackWindow>() != null && container != null)
        {
            MoveStacks(backpack, container);
        }
    }

    // Each stack tops up the same item's stacks, then takes an empty slot; what does not fit stays.
    private static void MoveStacks(ItemStack[] _from, ItemStack[] _to)
    {
        Bag to = new Bag { ItemGrid = new ItemStackGrid(_to) };
        for (int i = 0; i < _from.Length; i++)
        {
            if (_from[i] == null || _from[i].IsEmpty()) continue;
            to.TryStackItem(0, _from[i]);
            int free = Array.FindIndex(_to, s => s == null || s.IsEmpty());
            if (_from[i].count > 0 && free >= 0) _to[free] = _from[i];
            if (_from[i].count <= 0 || free >= 0) _from[i] = ItemStack.Empty.Clone();
        }
    }

    public virtual void Sort()
    {
        Actions.Add("Sort");
    }

    public virtual void MoveFillAndSmart()
    {
        Actions.Add("MoveFillAndSmart");
    }

    public virtual void MoveFillStacks()
    {
        Actions.Add("MoveFillStacks");
    }

    public virtual void MoveSmart()
    {
        Actions.Add("MoveSmart");
    }

    public virtual void ToggleLockMode()
    {
        Actions.Add("ToggleLockMode");
    }
}

public partial class XUiC_LootWindow : XUiController
{
    public TEFeatureStorage te;
    public XUiC_LootContainer lootContainer;

    public XUiC_LootWindow()
    {
        ViewComponent = new XUiView("lootWindow") { IsVisible = false };
        lootContainer = (XUiC_LootContainer)AddChild(new XUiC_LootContainer());
        AddChild(new XUiC_ContainerStandardControls());
    }

    public override void Update(float _dt)
    {
        base.Update(_dt);
    }
}

// The loot window group shows the container beside the player's backpack.
public partial class XUiC_LootWindowGroup : XUiController
{
    public const string BackpackWindow = "backpack";
    public const string WindowName = "looting";

    public XUiC_LootWindow lootWindow;

    public XUiC_LootWindowGroup()
    {
        lootWindow = (XUiC_LootWindow)AddChild(new XUiC_LootWindow());
    }

    public override void OnOpen()
    {
        base.OnOpen();
        openContainer();
    }

    public virtual void openContainer()
    {
        xui.playerUI.windowManager.Open(BackpackWindow, false);
        lootWindow.ViewComponent.IsVisible = true;
    }

    // The search timer was closed before the container opened: the group closes.
    public virtual void openTimerClosedManually()
    {
        if (windowGroup != null)
        {
            xui.playerUI.windowManager.Close(windowGroup);
        }
    }

    // Closed, the container is no longer in use.
    public override void OnClose()
    {
        base.OnClose();
        lootWindow.ViewComponent.IsVisible = false;
        lootWindow.te?.Parent?.SetUserAccessing(false);
        xui.playerUI.windowManager.Close(BackpackWindow);
    }
}

// A window for a Bag (a drone's, a vault's...) shown beside the player's backpack.
public partial class XUiC_BagStorageWindowGroup : XUiController
{
    public const string WindowName = "bagStorage";
    public const string BackpackWindow = "backpack";

    public XUiC_BagContainer containerWindow;
    public EntityAlive entity;
    public Bag bag;
    public LootContainer lootContainer;
    public string title;
    public Action onChanged;
    public Action onClose;
    public Action onCancel;
    public bool flag;

    public XUiC_BagStorageWindowGroup()
    {
        containerWindow = (XUiC_BagContainer)AddChild(new XUiC_BagContainer());
    }

    public static void Open(XUi _xui, EntityAlive _entity, Bag _bag, LootContainer _lootContainer, string _title, Action _onChanged = null, Action _onClose = null, Action _onCancel = null, bool _flag = false)
    {
        XUiC_BagStorageWindowGroup group = _xui.FindOrAddWindowGroup<XUiC_BagStorageWindowGroup>(WindowName);
        _xui.playerUI.windowManager.Close(group.windowGroup);
        group.entity = _entity;
        group.bag = _bag;
        group.lootContainer = _lootContainer;
        group.title = _title;
        group.onChanged = _onChanged;
        group.onClose = _onClose;
        group.onCancel = _onCancel;
        group.flag = _flag;
        _xui.playerUI.windowManager.Open(WindowName, true);
    }

    public override void OnOpen()
    {
        base.OnOpen();
        xui.playerUI.windowManager.Open(BackpackWindow, false);
    }

    public override void OnClose()
    {
        base.OnClose();
        xui.playerUI.windowManager.Close(BackpackWindow);
        Action closed = onClose;
        onClose = null;
        closed?.Invoke();
    }

    // Opening was refused (the bag is in use): nothing opens.
    public virtual void CancelOpen()
    {
        Action cancelled = onCancel;
        onClose = null;
        onCancel = null;
        if (windowGroup != null)
        {
            xui.playerUI.windowManager.Close(windowGroup);
        }
        cancelled?.Invoke();
    }

    public override void Update(float _dt)
    {
        base.Update(_dt);
    }
}
