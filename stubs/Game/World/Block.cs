// Stand-in for 7 Days to Die's Block and its helper types (the real game cannot be had here); only what src/ uses.
using System;
using System.Collections.Generic;

public partial class Block
{
    // Block.list[type]; entry 0 is air. Blocks are added with AddBlock (the game's block loading).
    public static Block[] list = { new Block { blockName = "air", blockMaterial = new MaterialBlock { CanDestroy = false }, IsCollideMovement = false } };
    public static readonly Dictionary<string, Block> nameToBlock = new Dictionary<string, Block>();
    public static readonly Dictionary<string, Block> nameToBlockCaseInsensitive = new Dictionary<string, Block>(StringComparer.OrdinalIgnoreCase);

    public int blockID;
    public string blockName;
    public DynamicProperties Properties = new DynamicProperties();
    public BlockShape shape = new BlockShape();
    public MaterialBlock blockMaterial = new MaterialBlock();
    // A block of the game's data is solid: it stops movement (air does not).
    public bool IsCollideMovement = true;
    public bool CanPickup;
    public bool IsTerrainDecoration;
    public int MaxDamage = 100;
    public bool isMultiBlock;
    public MultiBlockArray multiBlockPos;

    public static Block AddBlock(Block _block)
    {
        Array.Resize(ref list, list.Length + 1);
        _block.blockID = list.Length - 1;
        list[_block.blockID] = _block;
        nameToBlock[_block.blockName] = _block;
        nameToBlockCaseInsensitive[_block.blockName] = _block;
        return _block;
    }

    public static Block GetBlockByName(string _blockname, bool _caseInsensitive = false)
    {
        if (_blockname == null)
        {
            return null;
        }
        Block block;
        if (_caseInsensitive ? nameToBlockCaseInsensitive.TryGetValue(_blockname, out block) : nameToBlock.TryGetValue(_blockname, out block))
        {
            return block;
        }
        return _blockname == "air" ? list[0] : null;
    }

    public static BlockValue GetBlockValue(string _blockName, bool _caseInsensitive = false)
    {
        Block block = GetBlockByName(_blockName, _caseInsensitive);
        return block != null ? new BlockValue { type = block.blockID } : BlockValue.Air;
    }

    public string GetBlockName() => blockName;

    public string GetLocalizedBlockName() => Localization.Get(blockName);

    // The take happens at once here (the timer window is the game's UI): the block leaves the world and its item goes to the bag.
    public static void TakeItemWithTimer(Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player, float _takeDelay)
    {
        World world = GameManager.Instance?.World;
        if (world == null || _blockValue.Block == null)
        {
            return;
        }
        ItemStack stack = _blockValue.Block.OnBlockPickedUp(world, _blockPos, _blockValue, _player != null ? _player.entityId : -1);
        world.SetBlockRPC(_blockPos, BlockValue.Air);
        if (_player != null && _player.bag != null && stack != null)
        {
            _player.bag.AddItem(stack);
        }
    }

    public virtual ItemStack OnBlockPickedUp(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, int _entityId)
    {
        ItemValue itemValue = _blockValue.ToItemValue();
        return itemValue != null ? new ItemStack(itemValue, 1) : null;
    }

    // Adds the damage to the block; at MaxDamage (unless bypassed) the block is destroyed. Returns the block's damage.
    public virtual int DamageBlock(WorldBase _world, BlockValueRef _blockRef, BlockValue _blockValue, int _damagePoints, int _entityIdThatDamaged, ItemActionAttack.AttackHitInfo _attackHitInfo = null, bool bUseHarvestTool = false, bool bBypassMaxDamage = false)
    {
        World world = _world as World;
        _blockValue.damage += _damagePoints;
        if (_blockValue.damage >= MaxDamage && !bBypassMaxDamage)
        {
            world?.SetBlockRPC(_blockRef.blockPos, BlockValue.Air);
            return MaxDamage;
        }
        world?.SetBlockRPC(_blockRef.blockPos, _blockValue);
        return _blockValue.damage;
    }

    // A plain block offers its commands under its name.
    public virtual string GetActivationText(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing) => GetLocalizedBlockName();

    public virtual bool HasBlockActivationCommands(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing) => false;

    public virtual BlockActivationCommand[] GetBlockActivationCommands(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing) => new BlockActivationCommand[0];

    public virtual bool OnBlockActivated(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player) => false;

    public virtual bool OnBlockActivated(string _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player) => false;

    // The world calls this when the block was placed.
    public virtual void OnBlockAdded(WorldBase _world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue) {}

    public virtual void OnBlockEntityTransformAfterActivated(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, BlockEntityData _ebcd) {}

    public override string ToString() => blockName;
}

public class BlockShape
{
    public bool IsSolidCube;
    public bool isTerrain;

    public bool IsTerrain() => isTerrain;
}

public class MaterialBlock
{
    public bool CanDestroy = true;
}

// Offsets of a multi-block's cells from its parent; a child BlockValue keeps the offset back to the parent.
public class MultiBlockArray
{
    public Vector3i GetParentPos(Vector3i _childPos, BlockValue _blockValue) => _childPos + _blockValue.parent;
}

public partial class BlockActivationCommand
{
    public string text;
    public string icon;
    public bool enabled;

    public BlockActivationCommand(string _text, string _icon, bool _enabled)
    {
        text = _text;
        icon = _icon;
        enabled = _enabled;
    }
}

public partial class BlockSleepingBag : Block {}

// A ladder: a body in it is on the ladder (EntityAlive.isInElevator) and climbs; it stops no movement.
public partial class BlockLadder : Block
{
    public BlockLadder()
    {
        IsCollideMovement = false;
    }
}

// A collector: placed, it gets a TileEntityCollector with a mod slot for each item its "ModSlots" lists; its command
// opens the collector window, whose mod grid shows that tile entity.
public partial class BlockCollector : Block
{
    public const string WindowName = "collector";

    public class OutputType
    {
        public string Name;
    }

    public string[] ModItems => Properties.GetString("ModSlots").Split(',', StringSplitOptions.RemoveEmptyEntries);

    public override void OnBlockAdded(WorldBase _world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue) =>
        (_world as World)?.AddTileEntity(new TileEntityCollector { worldPos = _blockPos, blockValue = _blockValue, ModSlots = ItemStack.CreateArray(ModItems.Length) });

    public override bool HasBlockActivationCommands(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing) => true;

    public override BlockActivationCommand[] GetBlockActivationCommands(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing) =>
        new[] { new BlockActivationCommand("Search", "search", true) };

    public override bool OnBlockActivated(string _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
    {
        if (_commandName != "Search" || !((_world as World)?.GetTileEntity(_blockPos) is TileEntityCollector te)) return false;
        _player.PlayerUI.xui.GetChildByType<XUiC_DewCollectorModGrid>().SetTileEntity(te);
        _player.PlayerUI.windowManager.Open(WindowName, true);
        return true;
    }
}

public partial class BlockEntityData
{
    public bool bHasTransform;
    public UnityEngine.Transform transform;
    public BlockValue blockValue;
    public Vector3i pos;
}

// A block whose tile entity is a TileEntityComposite: its commands, prompt and activation come from the features.
public partial class BlockCompositeTileEntity : Block
{
    public static TileEntityComposite CompositeAt(WorldBase _world, Vector3i _blockPos) => (_world as World)?.GetTileEntity(_blockPos) as TileEntityComposite;

    // A placed composite block gets its tile entity with the features its XML lists (CompositeFeatures: type names
    // split by ';', "Name, Assembly" for a mod's).
    public override void OnBlockAdded(WorldBase _world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue)
    {
        TileEntityComposite te = new TileEntityComposite { worldPos = _blockPos };
        foreach (string entry in Properties.GetString("CompositeFeatures").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = entry.Split(',');
            System.Reflection.Assembly assembly = parts.Length < 2 ? typeof(TEFeatureAbs).Assembly
                : Array.Find(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == parts[1].Trim());
            Type type = assembly == null ? null : Array.Find(assembly.GetTypes(), t => t.Name == parts[0].Trim() && typeof(TEFeatureAbs).IsAssignableFrom(t));
            if (type != null)
            {
                TEFeatureAbs feature = (TEFeatureAbs)Activator.CreateInstance(type);
                te.features.Add(feature);
                feature.Init(te, new TileEntityFeatureData { Name = type.Name });
            }
        }
        (_world as World)?.AddTileEntity(te);
    }

    public override string GetActivationText(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing) =>
        CompositeAt(_world, _blockPos)?.GetActivationText(_world, _blockPos, _blockValue, _entityFocusing, "[E]");

    public override bool HasBlockActivationCommands(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing) =>
        GetBlockActivationCommands(_world, _blockValue, _blockPos, _entityFocusing).Length > 0;

    public override BlockActivationCommand[] GetBlockActivationCommands(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing) =>
        CompositeAt(_world, _blockPos)?.GetBlockActivationCommands(_world, _blockPos, _blockValue, _entityFocusing) ?? new BlockActivationCommand[0];

    public override bool OnBlockActivated(string _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player) =>
        CompositeAt(_world, _blockPos)?.OnBlockActivated(_commandName, _world, _blockPos, _blockValue, _player) ?? false;
}
