// Stand-in for 7 Days to Die's Vehicle and its parts (the real game cannot be had here); only what src/ uses.
using System;
using System.Collections.Generic;

public partial class Vehicle
{
    // Each vehicle's parts by the vehicle's name, as its data (vehicles.xml) lists them; a part's "class" names its VP type.
    public static readonly Dictionary<string, List<DynamicProperties>> partsData = new Dictionary<string, List<DynamicProperties>>();

    public EntityVehicle entity;
    public ItemValue itemValue = new ItemValue();
    public List<VehiclePart> vehicleParts = new List<VehiclePart>();
    public float EffectFuelUsePer = 1f;
    public string fuelItem;

    // Every event fired, in order.
    public readonly List<VehiclePart.Event> firedEvents = new List<VehiclePart.Event>();

    // The vehicle of that name with the parts its data names, and its item, the vehicle's name + "Placeable".
    public Vehicle(string _vehicleName, EntityVehicle _entity)
    {
        entity = _entity;
        if (partsData.TryGetValue(_vehicleName, out List<DynamicProperties> parts))
        {
            foreach (DynamicProperties p in parts)
            {
                AddPart((VehiclePart)Activator.CreateInstance(typeof(VehiclePart).Assembly.GetType("VP" + p.GetString("class"))));
            }
        }
        itemValue = ItemClass.GetItem(_vehicleName + "Placeable");
    }

    public T AddPart<T>(T _part) where T : VehiclePart
    {
        _part.vehicle = this;
        vehicleParts.Add(_part);
        return _part;
    }

    public T FindPart<T>() where T : VehiclePart
    {
        foreach (VehiclePart p in vehicleParts)
        {
            if (p is T t)
            {
                return t;
            }
        }
        return null;
    }

    public virtual void SetItemValue(ItemValue _itemValue)
    {
        itemValue = _itemValue;
        FireEvent(VehiclePart.Event.HealthChanged, null, GetHealth());
    }

    public virtual string GetFuelItem()
    {
        return fuelItem;
    }

    // The vehicle's health is its item's durability.
    public int GetMaxHealth()
    {
        return itemValue?.MaxUseTimes ?? 0;
    }

    public int GetHealth()
    {
        int h = GetMaxHealth() - (int)(itemValue?.UseTimes ?? 0f);
        return h < 0 ? 0 : h;
    }

    public int GetRepairAmountNeeded()
    {
        return GetMaxHealth() - GetHealth();
    }

    // Heals _add, plus _percent of it more.
    public void RepairParts(int _add, float _percent)
    {
        if (itemValue == null)
        {
            return;
        }
        float heal = _add * (1f + _percent);
        itemValue.UseTimes = itemValue.UseTimes > heal ? itemValue.UseTimes - heal : 0f;
        FireEvent(VehiclePart.Event.HealthChanged, null, GetHealth());
    }

    public void FireEvent(VehiclePart.Event _event, VehiclePart _fromPart, float _arg)
    {
        firedEvents.Add(_event);
        for (int i = 0; i < vehicleParts.Count; i++)
        {
            vehicleParts[i].HandleEvent(_event, _fromPart, _arg);
        }
    }

    public void Update(float _dt)
    {
        for (int i = 0; i < vehicleParts.Count; i++)
        {
            vehicleParts[i].Update(_dt);
        }
    }
}

public partial class VehiclePart
{
    public enum Event
    {
        Broken,
        LightsOn,
        FuelEmpty,
        FuelRemove,
        HealthChanged
    }

    public Vehicle vehicle;

    public bool IsBroken()
    {
        return vehicle != null && vehicle.GetMaxHealth() > 0 && vehicle.GetHealth() <= 0;
    }

    public virtual void HandleEvent(VehiclePart.Event _event, VehiclePart _part, float _amount)
    {
    }

    public virtual void Update(float _dt)
    {
    }
}

public partial class VPFuelTank : VehiclePart
{
    public float fuelLevel;
    public float maxFuelLevel;

    public float GetFuelLevel()
    {
        return fuelLevel;
    }

    public float GetMaxFuelLevel()
    {
        return maxFuelLevel;
    }

    public float GetFuelLevelPercent()
    {
        return maxFuelLevel > 0f ? fuelLevel / maxFuelLevel : 0f;
    }

    public void SetFuelLevel(float _fuelLevel)
    {
        fuelLevel = _fuelLevel < 0f ? 0f : _fuelLevel > maxFuelLevel ? maxFuelLevel : _fuelLevel;
    }

    public void AddFuel(float _amount)
    {
        SetFuelLevel(fuelLevel + _amount);
    }

    // FuelRemove burns _amount; running dry fires FuelEmpty.
    public override void HandleEvent(VehiclePart.Event _event, VehiclePart _part, float _amount)
    {
        if (_event != VehiclePart.Event.FuelRemove)
        {
            return;
        }
        bool had = fuelLevel > 0f;
        fuelLevel = fuelLevel > _amount ? fuelLevel - _amount : 0f;
        if (had && fuelLevel <= 0f)
        {
            vehicle?.FireEvent(VehiclePart.Event.FuelEmpty, this, 0f);
        }
    }
}

public partial class VPEngine : VehiclePart
{
    public bool isRunning;
    public float fuelPerSecond = 1f;
    public string soundStart = "vehicle_engine_start";
    public string soundStop = "vehicle_engine_stop";
    public string soundIdle = "vehicle_engine_idle";

    public virtual void startEngine()
    {
        if (isRunning || IsBroken())
        {
            return;
        }
        isRunning = true;
        playSound(soundStart);
    }

    public virtual void stopEngine(bool _playSound)
    {
        if (!isRunning)
        {
            return;
        }
        isRunning = false;
        if (_playSound)
        {
            playSound(soundStop);
        }
    }

    // A running engine burns fuel for the time passed.
    public override void Update(float _dt)
    {
        if (!isRunning || vehicle == null)
        {
            return;
        }
        vehicle.FireEvent(VehiclePart.Event.FuelRemove, this, _dt * fuelPerSecond * vehicle.EffectFuelUsePer * EntityVehicle.VehicleFuelUsageModifier);
        updateEngineSounds();
    }

    public override void HandleEvent(VehiclePart.Event _event, VehiclePart _part, float _amount)
    {
        if (_event == VehiclePart.Event.FuelEmpty || _event == VehiclePart.Event.Broken)
        {
            stopEngine(true);
        }
    }

    public virtual void playSound(string _sound)
    {
        EntityVehicle e = vehicle?.entity;
        if (e != null && !string.IsNullOrEmpty(_sound))
        {
            Audio.Manager.BroadcastPlay(e, e.position, _sound);
        }
    }

    public virtual void updateEngineSounds()
    {
        if (isRunning)
        {
            playSound(soundIdle);
        }
    }
}

public partial class VPHeadlight : VehiclePart
{
    public bool isOn;
    // Whether the light shows; set from isOn by UpdateOn.
    public bool lightShown;

    public bool IsOn()
    {
        return isOn;
    }

    public void SetOn(bool _on)
    {
        isOn = _on;
        UpdateOn();
        vehicle?.FireEvent(VehiclePart.Event.LightsOn, this, _on ? 1f : 0f);
    }

    public virtual void UpdateOn()
    {
        lightShown = isOn && !IsBroken();
    }
}
