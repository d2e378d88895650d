// Stand-in for 7 Days to Die's XUiC_Radial (the radial menu) (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;

// Nothing is drawn: the menu keeps its entries and the handler that a chosen entry goes to.
public partial class XUiC_Radial : XUiController
{
    public delegate void CommandHandlerDelegate(XUiC_Radial _sender, int _commandIndex, RadialContextAbs _context);

    public delegate bool RadialStillValidDelegate(XUiC_Radial _sender, RadialContextAbs _context);

    public abstract partial class RadialContextAbs
    {
    }

    public partial class RadialContextHoldingSlotIndex : RadialContextAbs
    {
        public int ItemSlotIndex;

        public RadialContextHoldingSlotIndex(int _itemSlotIndex)
        {
            ItemSlotIndex = _itemSlotIndex;
        }
    }

    public partial class RadialEntry
    {
        public int CommandIndex;
        public string Icon;
        public string Atlas;
        public string Text;
        public string SelectionText;
        public bool Highlighted;
    }

    public List<RadialEntry> Entries = new List<RadialEntry>();
    public string CommonIcon;
    public CommandHandlerDelegate CommandHandler;
    public RadialContextAbs Context;
    public int PreSelectedCommandIndex = -1;
    public bool HasSpecialActionPriorToRadialVisibility;
    public RadialStillValidDelegate IsStillValid;

    public void ResetRadialEntries()
    {
        Entries.Clear();
    }

    public void CreateRadialEntry(int _commandIdx, string _icon, string _atlas = "UIAtlas", string _text = "", string _selectionText = "", bool _highlighted = false)
    {
        Entries.Add(new RadialEntry
        {
            CommandIndex = _commandIdx,
            Icon = _icon,
            Atlas = _atlas,
            Text = _text,
            SelectionText = _selectionText,
            Highlighted = _highlighted
        });
    }

    public void SetCommonData(string _icon, CommandHandlerDelegate _commandHandler, RadialContextAbs _context = null, int _preSelectedCommandIndex = -1, bool _hasSpecialActionPriorToRadialVisibility = false, RadialStillValidDelegate _isStillValid = null)
    {
        CommonIcon = _icon;
        CommandHandler = _commandHandler;
        Context = _context;
        PreSelectedCommandIndex = _preSelectedCommandIndex;
        HasSpecialActionPriorToRadialVisibility = _hasSpecialActionPriorToRadialVisibility;
        IsStillValid = _isStillValid;
    }

    // The block shape menu starts empty here (the game fills it from the held block's shapes).
    public virtual void SetupBlockShapeData()
    {
        ResetRadialEntries();
    }

    // The handler of a chosen block shape: the game sets the held block's shape here. The stand-in's blocks have
    // no shapes to choose from (SetupBlockShapeData makes no entries), so nothing changes.
    public static void handleBlockShapeCommand(XUiC_Radial _sender, int _commandIndex, RadialContextAbs _context)
    {
    }

    // The menu stays valid while it was opened for a holding slot.
    public static bool RadialValidSameHoldingSlotIndex(XUiC_Radial _sender, RadialContextAbs _context)
    {
        return _context is RadialContextHoldingSlotIndex context && context.ItemSlotIndex >= 0;
    }
}
