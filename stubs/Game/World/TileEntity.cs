// Stand-in for 7 Days to Die's tile entities (the real game cannot be had here); only what src/ uses.
using System;
using System.Collections.Generic;

public partial class TileEntity
{
    public Vector3i worldPos;
    public BlockValue blockValue;
    public bool bUserAccessing;
    public bool modified;

    public Vector3i ToWorldPos() => worldPos;

    public bool IsUserAccessing() => bUserAccessing;

    public void SetUserAccessing(bool _bUserAccessing) => bUserAccessing = _bUserAccessing;

    public virtual void SetModified() => modified = true;

    public virtual bool TryGetSelfOrFeature<T>(out T _typedTe) where T : class
    {
        _typedTe = this as T;
        return _typedTe != null;
    }

    public T GetSelfOrFeature<T>() where T : class => TryGetSelfOrFeature(out T t) ? t : null;

    public virtual void OnRemove(World _world) {}

    public virtual void UpdateTick(World _world) {}
}

public class TileEntityCompositeData
{
    public Block Block;
}

public partial class TileEntityComposite : TileEntity
{
    public enum EBlockCommandOrder { First, Normal, Last }

    public TileEntityCompositeData TeData = new TileEntityCompositeData();
    public readonly List<TEFeatureAbs> features = new List<TEFeatureAbs>();
    public int listenerNotifications;

    public T AddFeature<T>(T _feature, TileEntityFeatureData _featureData = null) where T : TEFeatureAbs
    {
        features.Add(_feature);
        _feature.Init(this, _featureData ?? new TileEntityFeatureData { Name = typeof(T).Name });
        return _feature;
    }

    public T GetFeature<T>() where T : class
    {
        foreach (TEFeatureAbs feature in features)
        {
            if (feature is T t)
            {
                return t;
            }
        }
        return null;
    }

    public override bool TryGetSelfOrFeature<T>(out T _typedTe)
    {
        _typedTe = this as T ?? GetFeature<T>();
        return _typedTe != null;
    }

    public void NotifyListeners() => listenerNotifications++;

    public void CopyFrom(TileEntityComposite _other)
    {
        foreach (TEFeatureAbs feature in features)
        {
            feature.CopyFromInternal(_other);
        }
    }

    public void OnAdded(Vector3i _blockPos, BlockValue _blockValue)
    {
        worldPos = _blockPos;
        blockValue = _blockValue;
        TeData.Block = _blockValue.Block;
        foreach (TEFeatureAbs feature in features)
        {
            feature.OnAdded(_blockPos, _blockValue);
        }
    }

    public override void OnRemove(World _world)
    {
        foreach (TEFeatureAbs feature in features)
        {
            feature.OnRemove(_world);
        }
    }

    public override void UpdateTick(World _world)
    {
        foreach (TEFeatureAbs feature in features)
        {
            feature.UpdateTick(_world);
        }
    }

    public void Write(PooledBinaryWriter _bw, StreamModeWrite _eStreamMode)
    {
        foreach (TEFeatureAbs feature in features)
        {
            feature.Write(_bw, _eStreamMode);
        }
    }

    public void Read(PooledBinaryReader _br, StreamModeRead _eStreamMode)
    {
        foreach (TEFeatureAbs feature in features)
        {
            feature.Read(_br, _eStreamMode);
        }
    }

    public string GetActivationText(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityAlive _entityFocusing, string _activateHotkeyMarkup)
    {
        foreach (TEFeatureAbs feature in features)
        {
            string text = feature.GetActivationText(_world, _blockPos, _blockValue, _entityFocusing, _activateHotkeyMarkup, _blockValue.Block?.GetLocalizedBlockName());
            if (!string.IsNullOrEmpty(text))
            {
                return text;
            }
        }
        return null;
    }

    // Commands in order First, Normal, Last, each with the feature that added it.
    public List<(BlockActivationCommand command, TEFeatureAbs feature)> CollectCommands()
    {
        var ordered = new List<(BlockActivationCommand command, EBlockCommandOrder order, TEFeatureAbs feature)>();
        foreach (TEFeatureAbs feature in features)
        {
            TEFeatureAbs owner = feature;
            feature.InitBlockActivationCommands((cmd, order, data) => ordered.Add((cmd, order, owner)));
        }
        var result = new List<(BlockActivationCommand command, TEFeatureAbs feature)>();
        foreach (EBlockCommandOrder order in new[] { EBlockCommandOrder.First, EBlockCommandOrder.Normal, EBlockCommandOrder.Last })
        {
            foreach (var entry in ordered)
            {
                if (entry.order == order)
                {
                    result.Add((new BlockActivationCommand(entry.command.text, entry.command.icon, entry.command.enabled), entry.feature));
                }
            }
        }
        return result;
    }

    public BlockActivationCommand[] GetBlockActivationCommands(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityAlive _entityFocusing)
    {
        var collected = CollectCommands();
        BlockActivationCommand[] commands = new BlockActivationCommand[collected.Count];
        for (int i = 0; i < commands.Length; i++)
        {
            commands[i] = collected[i].command;
        }
        UpdateBlockActivationCommands(commands, _world, _blockPos, _blockValue, _entityFocusing);
        return commands;
    }

    // A command stays enabled while every feature allows it.
    public virtual void UpdateBlockActivationCommands(BlockActivationCommand[] _commands, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityAlive _entityFocusing)
    {
        var collected = CollectCommands();
        for (int i = 0; i < _commands.Length && i < collected.Count; i++)
        {
            bool allowed = true;
            foreach (TEFeatureAbs feature in features)
            {
                allowed &= feature.AllowBlockActivationCommand(collected[i].feature, _commands[i].text.AsSpan());
            }
            _commands[i].enabled = allowed;
        }
    }

    public bool OnBlockActivated(string _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
    {
        foreach (var entry in CollectCommands())
        {
            if (entry.command.text == _commandName)
            {
                return entry.feature.OnBlockActivated(_commandName.AsSpan(), _world, _blockPos, _blockValue, _player);
            }
        }
        return false;
    }
}

public partial class TileEntityFeatureData
{
    public string Name;
}

public interface ITileEntityFeature
{
    TileEntityComposite Parent { get; }
}

public partial class TEFeatureAbs : ITileEntityFeature
{
    public TileEntityComposite Parent { get; set; }
    public TileEntityFeatureData FeatureData;

    public virtual void Init(TileEntityComposite _parent, TileEntityFeatureData _featureData)
    {
        Parent = _parent;
        FeatureData = _featureData;
    }

    public Vector3i ToWorldPos() => Parent != null ? Parent.ToWorldPos() : Vector3i.zero;

    public void SetModified() => Parent?.SetModified();

    public virtual void CopyFromInternal(TileEntityComposite _other) {}
    public virtual string GetActivationText(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityAlive _entityFocusing, string _activateHotkeyMarkup, string _focusedTileEntityName) => null;
    public virtual void InitBlockActivationCommands(Action<BlockActivationCommand, TileEntityComposite.EBlockCommandOrder, TileEntityFeatureData> _addCallback) {}
    public virtual bool AllowBlockActivationCommand(ITileEntityFeature _module, ReadOnlySpan<char> _commandName) => true;
    public virtual bool OnBlockActivated(ReadOnlySpan<char> _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player) => false;
    public virtual void OnAdded(Vector3i _blockPos, BlockValue _blockValue) {}
    public virtual void OnRemove(World _world) {}
    public virtual void Read(PooledBinaryReader _br, StreamModeRead _eStreamMode) {}
    public virtual void Write(PooledBinaryWriter _bw, StreamModeWrite _eStreamMode) {}
    public virtual void UpdateTick(World _world) {}
}

public partial class TEFeatureStorage : TEFeatureAbs, ILockTarget
{
    public ItemStackGrid ItemGrid;
    public TEFeatureLockable lockFeature;
    public TEFeatureLockPickable lockpickFeature;
    public bool isJammed;

    public bool IsEmpty()
    {
        if (ItemGrid?.items == null)
        {
            return true;
        }
        foreach (ItemStack stack in ItemGrid.items)
        {
            if (stack != null && !stack.IsEmpty())
            {
                return false;
            }
        }
        return true;
    }

    public void UpdateSlot(int _idx, ItemStack _item)
    {
        ItemGrid.items[_idx] = _item;
        SetModified();
    }

    public override void InitBlockActivationCommands(Action<BlockActivationCommand, TileEntityComposite.EBlockCommandOrder, TileEntityFeatureData> _addCallback)
    {
        _addCallback(new BlockActivationCommand("Search", "search", true), TileEntityComposite.EBlockCommandOrder.First, FeatureData);
    }

    public override bool OnBlockActivated(ReadOnlySpan<char> _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
    {
        if (!MemoryExtensions.SequenceEqual(_commandName, "Search".AsSpan()))
        {
            return false;
        }
        LockManager.Instance.LockRequestLocal(this, 0);
        return true;
    }

    public override string GetActivationText(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityAlive _entityFocusing, string _activateHotkeyMarkup, string _focusedTileEntityName) =>
        _activateHotkeyMarkup + " " + _focusedTileEntityName;

    // Placed, the storage takes the lock its block has beside it and the slots its block's data gives (StorageSlots).
    public override void OnAdded(Vector3i _blockPos, BlockValue _blockValue)
    {
        lockFeature = Parent.GetFeature<TEFeatureLockable>();
        ItemGrid = new ItemStackGrid(_blockValue.Block.Properties.GetInt("StorageSlots"));
    }

    // Answer of LockManager to a lock request: on success the container is open for the local player, in the loot window.
    public void OnLockResponseLocal(bool _success)
    {
        Parent?.SetUserAccessing(_success);
        XUi xui = LocalPlayerUI.GetUIForPrimaryPlayer()?.xui;
        if (!_success || xui == null) return;
        XUiC_LootWindowGroup group = xui.GetChildByType<XUiC_LootWindowGroup>();
        if (group == null)
        {
            group = new XUiC_LootWindowGroup();
            xui.AddWindowGroup(XUiC_LootWindowGroup.WindowName, group);
        }
        xui.playerUI.windowManager.Close(XUiC_LootWindowGroup.WindowName);
        group.lootWindow.te = this;
        xui.playerUI.windowManager.Open(XUiC_LootWindowGroup.WindowName, true);
    }
}

public class TEFeatureLockable : TEFeatureAbs
{
    public bool locked;
    public PlatformUserIdentifierAbs owner;
    public readonly List<PlatformUserIdentifierAbs> allowedUsers = new List<PlatformUserIdentifierAbs>();

    public bool IsLocked() => locked;

    public bool IsUserAllowed(PlatformUserIdentifierAbs _userIdentifier) =>
        _userIdentifier != null && (_userIdentifier.Equals(owner) || allowedUsers.Contains(_userIdentifier));
}

public class TEFeatureLockPickable : TEFeatureAbs
{
    public bool needsLockpicking;

    public bool NeedsLockpicking() => needsLockpicking;
}

public class AuthoredText
{
    public string Text;
    public PlatformUserIdentifierAbs Author;
}

public partial class TEFeatureSignable : TEFeatureAbs
{
    public AuthoredText signText = new AuthoredText();
    public BlockEntityData blockEntityData;

    public AuthoredText GetAuthoredText() => signText;

    public void SetText(string _text, bool _syncData = true)
    {
        signText.Text = _text;
        SetModified();
        ShowText();
    }

    public void SetBlockEntityData(BlockEntityData _blockEntityData)
    {
        blockEntityData = _blockEntityData;
        ShowText();
    }

    // The text meshes of the sign's model show its text.
    private void ShowText()
    {
        if (blockEntityData?.transform == null) return;
        foreach (UnityEngine.TextMesh tm in blockEntityData.transform.GetComponentsInChildren<UnityEngine.TextMesh>()) tm.text = signText.Text ?? "";
    }

    public override void InitBlockActivationCommands(Action<BlockActivationCommand, TileEntityComposite.EBlockCommandOrder, TileEntityFeatureData> _addCallback)
    {
        _addCallback(new BlockActivationCommand("edit", "pen", true), TileEntityComposite.EBlockCommandOrder.Normal, FeatureData);
    }

    public override bool AllowBlockActivationCommand(ITileEntityFeature _module, ReadOnlySpan<char> _commandName) => true;

    // "edit" opens the sign window on this sign.
    public override bool OnBlockActivated(ReadOnlySpan<char> _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
    {
        if (!MemoryExtensions.SequenceEqual(_commandName, "edit".AsSpan()))
        {
            return false;
        }
        XUiC_SignWindow.Open(_player.PlayerUI.xui, this);
        return true;
    }

    public override string GetActivationText(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityAlive _entityFocusing, string _activateHotkeyMarkup, string _focusedTileEntityName) =>
        _activateHotkeyMarkup + " " + _focusedTileEntityName;
}

public partial class TEFeatureDoor : TEFeatureAbs
{
    public bool isOpen;

    public bool IsOpen() => isOpen;

    // The door's one command opens it when shut and shuts it when open; the prompt says which.
    public override void InitBlockActivationCommands(Action<BlockActivationCommand, TileEntityComposite.EBlockCommandOrder, TileEntityFeatureData> _addCallback)
    {
        _addCallback(new BlockActivationCommand("door", "door", true), TileEntityComposite.EBlockCommandOrder.First, FeatureData);
    }

    public override bool OnBlockActivated(ReadOnlySpan<char> _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
    {
        if (!MemoryExtensions.SequenceEqual(_commandName, "door".AsSpan()))
        {
            return false;
        }
        SetOpen(!isOpen);
        return true;
    }

    public override string GetActivationText(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityAlive _entityFocusing, string _activateHotkeyMarkup, string _focusedTileEntityName) =>
        _activateHotkeyMarkup + (isOpen ? " Close " : " Open ") + _focusedTileEntityName;

    public void SetOpen(bool _open, bool _playSound = true)
    {
        isOpen = _open;
        SetModified();
    }
}

public partial class TileEntityCollector : TileEntity
{
    public ItemStack[] items = new ItemStack[0];
    public ItemStack[] ModSlots = new ItemStack[0];

    public bool IsEmpty() => AllEmpty(items) && AllEmpty(ModSlots);

    public static bool AllEmpty(ItemStack[] _stacks)
    {
        foreach (ItemStack stack in _stacks)
        {
            if (stack != null && !stack.IsEmpty())
            {
                return false;
            }
        }
        return true;
    }
}

public partial class TileEntityWorkstation : TileEntity
{
    public ItemStack[] input = new ItemStack[0];
    public ItemStack[] output = new ItemStack[0];
    public ItemStack[] tools = new ItemStack[0];
    public ItemStack[] fuel = new ItemStack[0];

    public bool IsEmpty => TileEntityCollector.AllEmpty(input) && TileEntityCollector.AllEmpty(output) && TileEntityCollector.AllEmpty(tools) && TileEntityCollector.AllEmpty(fuel);
}

public partial class TileEntityLootContainer : TileEntity {}

public partial interface ILockTarget {}

// Lock requests for containers, answered at once to the container: granted, unless another player holds it open.
public class LockManager
{
    public static LockManager Instance = new LockManager();

    public readonly List<ILockTarget> requests = new List<ILockTarget>();
    public readonly List<ILockTarget> heldByOthers = new List<ILockTarget>();

    public void LockRequestLocal(ILockTarget _target, ushort _lockedPos)
    {
        requests.Add(_target);
        bool granted = !heldByOthers.Contains(_target);
        (_target as TEFeatureStorage)?.OnLockResponseLocal(granted);
        (_target as Entity)?.OnLockResponseLocal(granted);
    }
}
