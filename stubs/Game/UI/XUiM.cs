// Stand-in for 7 Days to Die's XUi models XUiM_AssembleItem and XUiM_Vehicle (the real game cannot be had here); only what src/ uses.
public partial class XUiM_AssembleItem
{
    public ItemStack CurrentItem;

    // Parts are fitted by the item's own slots; this stand-in fits none and hands the part back.
    public virtual bool AddPartToItem(ItemStack _partStack, out ItemStack _resultStack)
    {
        _resultStack = _partStack;
        return false;
    }

    public void RefreshAssembleItem()
    {
    }

    public void UpdateAssembleWindow()
    {
    }
}

public partial class XUiM_Vehicle
{
    public EntityVehicle CurrentVehicle;

    // Repairing takes the vehicle's repair kits; this stand-in repairs nothing.
    public static bool RepairVehicle(XUi _xui, Vehicle _vehicle = null)
    {
        return false;
    }
}
