// Stand-in for 7 Days to Die's XUiC_MessageBoxWindowGroup (message boxes) (the real game cannot be had here); only what src/ uses.
using System;

// The box keeps its title, text and buttons; pressing a button closes the box and runs the button's action.
public partial class XUiC_MessageBoxWindowGroup : XUiController
{
    public const string WindowName = "messageBox";

    public partial class MessageBoxButton
    {
        public XUiC_MessageBoxWindowGroup Owner;
        public string Text;
        public Action OnPress;
        public bool IsVisible;
        public bool IsCancel;

        public void DefaultConfirm(string _textKey, Action _action = null, bool _visible = true, float _f1 = 0f, float _f2 = 0f, bool _b = false)
        {
            Text = Localization.Get(_textKey);
            OnPress = _action;
            IsVisible = _visible;
            IsCancel = false;
        }

        public void DefaultCancel(string _textKey, Action _action = null)
        {
            Text = Localization.Get(_textKey);
            OnPress = _action;
            IsVisible = true;
            IsCancel = true;
        }

        public void Press()
        {
            if (!IsVisible)
            {
                return;
            }
            Owner.Close();
            OnPress?.Invoke();
        }
    }

    public string Title;
    public string Text;
    public string Icon;
    public bool OpenMainMenuOnClose;
    public int FocusedButton = -1;
    public int EscapeButton = -1;
    public MessageBoxButton[] buttons;
    public MessageBoxButton[] Buttons => buttons;

    public XUiC_MessageBoxWindowGroup()
    {
        buttons = new MessageBoxButton[3];
        for (int i = 0; i < buttons.Length; i++)
        {
            buttons[i] = new MessageBoxButton { Owner = this };
        }
    }

    public static void ShowCustom(XUi _xui, string _title, string _text, string _icon, Action<XUiC_MessageBoxWindowGroup> _setup, bool _openMainMenuOnClose = false, bool _modal = true, int _focusedButton = -1, int _escapeButton = -1)
    {
        XUiC_MessageBoxWindowGroup box = Get(_xui);
        box.Close();
        box.Title = _title;
        box.Text = _text;
        box.Icon = _icon;
        box.OpenMainMenuOnClose = _openMainMenuOnClose;
        box.FocusedButton = _focusedButton;
        box.EscapeButton = _escapeButton;
        foreach (MessageBoxButton button in box.buttons)
        {
            button.Text = null;
            button.OnPress = null;
            button.IsVisible = false;
            button.IsCancel = false;
        }
        _setup?.Invoke(box);
        _xui.playerUI.windowManager.Open(WindowName, _modal);
    }

    public static void ShowOkCancel(XUi _xuiInstance, string _title, string _text, string _icon, Action _onOk, Action _onCancel, bool _openMainMenuOnClose, bool _modal, bool _cancelOnOutsideClick)
    {
        ShowCustom(_xuiInstance, _title, _text, _icon, _box =>
        {
            _box.buttons[0].DefaultConfirm("xuiOk", _onOk);
            _box.buttons[2].DefaultCancel("xuiCancel", _onCancel);
        }, _openMainMenuOnClose, _modal, 0, 2);
    }

    // The message box of this UI, made on first use.
    public static XUiC_MessageBoxWindowGroup Get(XUi _xui)
    {
        return _xui.FindOrAddWindowGroup<XUiC_MessageBoxWindowGroup>(WindowName);
    }

    public void Close()
    {
        if (windowGroup != null)
        {
            xui.playerUI.windowManager.Close(windowGroup);
        }
    }
}
