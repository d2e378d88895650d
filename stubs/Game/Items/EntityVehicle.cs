// Stand-in for 7 Days to Die's EntityVehicle (the real game cannot be had here); only what src/ uses.
using UnityEngine;

public partial class EntityVehicle : EntityAlive
{
    public static float VehicleFuelUsageModifier = 1f;

    public Vehicle vehicle;
    public bool HasDriver;

    public Vehicle GetVehicle()
    {
        return vehicle;
    }

    // Made from its class: the vehicle of the class's name.
    public override void InitFromClass(EntityClass _class)
    {
        base.InitFromClass(_class);
        vehicle = new Vehicle(_class.entityClassName, this);
    }

    // Unity starts the entity on its first frame: the game sets the vehicle up.
    public void Start()
    {
        PostInit();
    }

    // Each frame the vehicle's parts run for the frame's time (a running engine burns its fuel).
    public override void OnUpdateEntity()
    {
        base.OnUpdateEntity();
        vehicle?.Update(Time.deltaTime);
    }

    // Links the parts to the vehicle, takes its item (slots, health) and shows the lights as they are.
    public virtual void PostInit()
    {
        if (vehicle == null)
        {
            return;
        }
        vehicle.entity = this;
        vehicle.SetItemValue(vehicle.itemValue);
        foreach (VehiclePart p in vehicle.vehicleParts)
        {
            p.vehicle = vehicle;
            if (p is VPHeadlight h)
            {
                h.UpdateOn();
            }
        }
    }

    // A command the player picks from the vehicle's wheel: "modify" opens the assemble window on the vehicle's item.
    public virtual bool OnEntityActivated(string _commandName, EntityAlive _entityFocusing)
    {
        if (_commandName != "modify" || !(_entityFocusing is EntityPlayerLocal player))
        {
            return false;
        }
        player.PlayerUI.xui.AssembleItem.CurrentItem = new ItemStack(vehicle.itemValue, 1);
        player.PlayerUI.windowManager.Open("assemble", true);
        return true;
    }

    // Fills the tank from the fuel item in the player's backpack, one fuel per item.
    public virtual bool AddFuelFromInventory(EntityAlive _entity)
    {
        VPFuelTank tank = vehicle?.FindPart<VPFuelTank>();
        Bag bag = (_entity as EntityPlayer)?.bag;
        string fuel = vehicle?.GetFuelItem();
        if (tank == null || bag == null || string.IsNullOrEmpty(fuel))
        {
            return false;
        }
        ItemValue fuelItem = ItemClass.GetItem(fuel);
        int need = (int)System.Math.Ceiling(tank.GetMaxFuelLevel() - tank.GetFuelLevel());
        if (fuelItem.IsEmpty() || need <= 0)
        {
            return false;
        }
        int taken = bag.DecItem(fuelItem, need);
        if (taken <= 0)
        {
            return false;
        }
        tank.AddFuel(taken);
        return true;
    }
}
