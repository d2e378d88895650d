// Stand-in for 7 Days to Die's XUi (the player's UI root and its window groups) (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;
using InControl;

public partial class XUi
{
    public LocalPlayerUI playerUI;
    public List<XUiWindowGroup> WindowGroups = new List<XUiWindowGroup>();
    public Dictionary<string, INGUIAtlas> atlases = new Dictionary<string, INGUIAtlas>();
    public XUiM_AssembleItem AssembleItem = new XUiM_AssembleItem();
    public XUiM_Vehicle Vehicle = new XUiM_Vehicle();
    public XUiC_CollectedItemList CollectedItemList = new XUiC_CollectedItemList();

    public XUi(LocalPlayerUI _playerUI)
    {
        playerUI = _playerUI;
        CollectedItemList.SetXui(this, null);
    }

    // Adds a window group whose root is _controller, sets up its tree and registers it with the window manager.
    public XUiWindowGroup AddWindowGroup(string _name, XUiController _controller)
    {
        XUiWindowGroup group = new XUiWindowGroup(_name, _controller);
        _controller.SetXui(this, group);
        WindowGroups.Add(group);
        playerUI?.windowManager.Add(group);
        _controller.Init();
        return group;
    }

    // The window group of that controller type, added under _name the first time it is asked for.
    public T FindOrAddWindowGroup<T>(string _name) where T : XUiController, new()
    {
        T controller = GetChildByType<T>();
        if (controller == null)
        {
            controller = new T();
            AddWindowGroup(_name, controller);
        }
        return controller;
    }

    public T GetChildByType<T>() where T : XUiController
    {
        foreach (XUiWindowGroup group in WindowGroups)
        {
            if (group.Controller is T root)
            {
                return root;
            }
            T found = group.Controller?.GetChildByType<T>();
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    public INGUIAtlas GetAtlasByName(string _atlasName, string _spriteName)
    {
        return _atlasName != null && atlases.TryGetValue(_atlasName, out INGUIAtlas atlas) ? atlas : null;
    }

    // One frame of the UI: the open window groups update.
    public void Update(float _dt)
    {
        foreach (XUiWindowGroup group in WindowGroups.ToArray())
        {
            if (group.Controller != null && group.Controller.IsOpen)
            {
                group.Controller.Update(_dt);
            }
        }
    }
}

// A window group is a window of the window manager whose content is a controller tree.
public partial class XUiWindowGroup : GUIWindow
{
    public XUiController Controller;

    public XUiWindowGroup(string _id, XUiController _controller) : base(_id)
    {
        Controller = _controller;
    }

    public override void OnOpen()
    {
        Controller?.OnOpen();
    }

    public override void OnClose()
    {
        Controller?.OnClose();
    }
}

public static class XUiUtils
{
    public enum EmptyBindingStyle { EmptyString }

    public enum DisplayStyle { Plain }

    public static string GetBindingXuiMarkupString(PlayerAction _action, EmptyBindingStyle _emptyStyle = EmptyBindingStyle.EmptyString, DisplayStyle _displayStyle = DisplayStyle.Plain)
    {
        return BindingText(_action);
    }

    // The action's current binding, as PlayerAction.GetBindingString gives it.
    public static string BindingText(PlayerAction _action)
    {
        return _action?.GetBindingString(false, PlayerInputManager.InputStyle.Undefined) ?? string.Empty;
    }
}

namespace GUI_2
{
    public static class UIUtils
    {
        public static string GetButtonIconForAction(PlayerAction _action)
        {
            return XUiUtils.BindingText(_action);
        }
    }
}
