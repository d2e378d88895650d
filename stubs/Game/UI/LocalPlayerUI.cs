// Stand-in for 7 Days to Die's LocalPlayerUI (a local player's UI: window manager, XUi, input, cursor) (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;

public partial class LocalPlayerUI
{
    public static readonly List<LocalPlayerUI> PlayerUIs = new List<LocalPlayerUI>();

    public EntityPlayerLocal entityPlayer;
    public PlayerActionsLocal playerInput;
    public GUIWindowManager windowManager = new GUIWindowManager();
    public CursorControllerAbs CursorController = new CursorControllerAbs();
    public XUi xui;

    // The first UI made is the primary player's.
    public LocalPlayerUI(EntityPlayerLocal _player, PlayerActionsLocal _playerInput = null)
    {
        entityPlayer = _player;
        playerInput = _playerInput;
        xui = new XUi(this);
        PlayerUIs.Add(this);
    }

    public static LocalPlayerUI GetUIForPlayer(EntityPlayerLocal _player)
    {
        foreach (LocalPlayerUI ui in PlayerUIs)
        {
            if (ui.entityPlayer == _player)
            {
                return ui;
            }
        }
        return null;
    }

    public static LocalPlayerUI GetUIForPrimaryPlayer()
    {
        return PlayerUIs.Count > 0 ? PlayerUIs[0] : null;
    }
}
