// Stand-in for 7 Days to Die's ItemClass (the real game cannot be had here); only what src/ uses.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ItemClass : XMLData.Item.ItemData
{
    // Index is the item type; type 0 is no item.
    public static readonly List<ItemClass> list = new List<ItemClass> { null };
    public static readonly Dictionary<string, ItemClass> nameToItem = new Dictionary<string, ItemClass>();

    public int Id;
    public DynamicProperties Properties = new DynamicProperties();
    public ItemAction[] Actions = new ItemAction[0];
    public DataItem<int> HoldType = new DataItem<int>(0);
    public DataItem<int> Stacknumber = new DataItem<int>(1);
    public DataItem<int> MaxUseTimes = new DataItem<int>(0);
    public string MeshFile;
    public string DisplayType;
    // Its data's triggered effects: run for the holder when it lets go of the item's primary action.
    public readonly List<MinEventActionBase> TriggeredEffects = new List<MinEventActionBase>();

    public ItemClass()
    {
    }

    public ItemClass(string _name)
    {
        Name = _name;
    }

    // Adds the class to the list; its Id becomes its item type.
    public static ItemClass Register(ItemClass _itemClass)
    {
        _itemClass.Id = list.Count;
        if (int.TryParse(_itemClass.Properties.GetString("Stacknumber"), out int stack)) _itemClass.Stacknumber = new DataItem<int>(stack);
        list.Add(_itemClass);
        nameToItem[_itemClass.Name] = _itemClass;
        _itemClass.ReadProperties();
        foreach (ItemAction action in _itemClass.Actions)
        {
            if (action != null)
            {
                action.item = _itemClass;
            }
        }
        return _itemClass;
    }

    // The fields its XML properties of the same name give.
    public void ReadProperties()
    {
        if (Properties == null) return;
        if (Properties.Contains("HoldType")) HoldType.Value = Properties.GetInt("HoldType");
        if (Properties.Contains("MaxUseTimes")) MaxUseTimes.Value = Properties.GetInt("MaxUseTimes");
        if (Properties.Contains("MeshFile")) MeshFile = Properties.GetString("MeshFile");
        if (Properties.Contains("DisplayType")) DisplayType = Properties.GetString("DisplayType");
    }

    public static ItemClass GetForId(int _type)
    {
        return _type > 0 && _type < list.Count ? list[_type] : null;
    }

    public static ItemClass GetItemClass(string _name, bool _caseInsensitive = false)
    {
        if (_name == null)
        {
            return null;
        }
        if (nameToItem.TryGetValue(_name, out ItemClass ic))
        {
            return ic;
        }
        if (_caseInsensitive)
        {
            foreach (KeyValuePair<string, ItemClass> kv in nameToItem)
            {
                if (string.Equals(kv.Key, _name, StringComparison.OrdinalIgnoreCase))
                {
                    return kv.Value;
                }
            }
        }
        return null;
    }

    public static ItemValue GetItem(string _name, bool _caseInsensitive = false)
    {
        ItemClass ic = GetItemClass(_name, _caseInsensitive);
        return ic != null ? new ItemValue(ic.Id) : new ItemValue();
    }

    public string GetItemName()
    {
        return Name;
    }

    public string GetLocalizedItemName()
    {
        return Localization.Get(Name);
    }

    public virtual void ExecuteAction(int _actionIdx, ItemInventoryData _data, bool _bReleased, PlayerActionsLocal _playerActions = null)
    {
        if (_data == null || _actionIdx < 0 || _actionIdx >= Actions.Length || Actions[_actionIdx] == null)
        {
            return;
        }
        Actions[_actionIdx].ExecuteAction(_data.actionData[_actionIdx], _bReleased);
        if (_bReleased && _actionIdx == 0)
        {
            MinEventActionBase.Fire(TriggeredEffects, MinEventTypes.onSelfPrimaryActionEnd, _data.holdingEntity);
        }
    }

    // A copy of the model its MeshFile names, if that asset was registered; else a bare GameObject named after the item.
    public virtual AssetManagement.InstanceHandle<GameObject> CloneModel(ItemValue _itemValue)
    {
        GameObject model = DataLoader.LoadAsset<GameObject>(MeshFile);
        return new AssetManagement.InstanceHandle<GameObject>(model != null ? UnityEngine.Object.Instantiate(model) : new GameObject(Name));
    }
}
