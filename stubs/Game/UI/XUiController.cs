// Stand-in for 7 Days to Die's XUi controller tree (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;

public delegate void XUiEvent_OnPressEventHandler(XUiController _sender, int _mouseButton);

public partial class XUiController
{
    public XUi xui;
    public XUiWindowGroup windowGroup;
    public XUiController Parent;
    public List<XUiController> Children = new List<XUiController>();
    public XUiView ViewComponent;
    public bool IsOpen;

    public XUiController AddChild(XUiController _child)
    {
        _child.Parent = this;
        Children.Add(_child);
        _child.SetXui(xui, windowGroup);
        return _child;
    }

    public void SetXui(XUi _xui, XUiWindowGroup _windowGroup)
    {
        xui = _xui;
        windowGroup = _windowGroup;
        foreach (XUiController child in Children)
        {
            child.SetXui(_xui, _windowGroup);
        }
    }

    public virtual void Init()
    {
        foreach (XUiController child in Children)
        {
            child.Init();
        }
    }

    public virtual void OnOpen()
    {
        IsOpen = true;
        foreach (XUiController child in Children)
        {
            child.OnOpen();
        }
    }

    public virtual void OnClose()
    {
        IsOpen = false;
        foreach (XUiController child in Children)
        {
            child.OnClose();
        }
    }

    public virtual void Update(float _dt)
    {
        foreach (XUiController child in Children.ToArray())
        {
            child.Update(_dt);
        }
    }

    public XUiController GetChildById(string _id)
    {
        foreach (XUiController child in Children)
        {
            if (child.ViewComponent != null && child.ViewComponent.ID == _id)
            {
                return child;
            }
            XUiController found = child.GetChildById(_id);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    public T GetChildByType<T>() where T : XUiController
    {
        foreach (XUiController child in Children)
        {
            if (child is T match)
            {
                return match;
            }
            T found = child.GetChildByType<T>();
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    public T GetParentByType<T>() where T : XUiController
    {
        for (XUiController p = Parent; p != null; p = p.Parent)
        {
            if (p is T match)
            {
                return match;
            }
        }
        return null;
    }
}
