// Stand-in for 7 Days to Die's GUIWindowManager, GUIWindow and NGuiWdwInGameHUD (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;
using UnityEngine;

public partial class GUIWindow
{
    public string Id;

    public GUIWindow(string _id)
    {
        Id = _id;
    }

    public virtual void OnOpen()
    {
    }

    public virtual void OnClose()
    {
    }
}

// Keeps the player's windows by name; every window opened or closed is written to Log as "open X" / "close X".
public partial class GUIWindowManager
{
    public static readonly List<string> Log = new List<string>();

    public Dictionary<string, GUIWindow> windows = new Dictionary<string, GUIWindow>();
    public List<GUIWindow> openWindows = new List<GUIWindow>();
    public HashSet<GUIWindow> modalWindows = new HashSet<GUIWindow>();

    public void Add(GUIWindow _w)
    {
        windows[_w.Id] = _w;
    }

    // Only a window that was added; null for any other name.
    public GUIWindow GetWindow(string _windowName) => windows.TryGetValue(_windowName, out GUIWindow w) ? w : null;

    public void Open(string _windowName, bool _bModal = false)
    {
        openInternal(GetWindow(_windowName), _bModal);
    }

    public virtual void openInternal(GUIWindow _w, bool _bModal)
    {
        if (_w == null || openWindows.Contains(_w))
        {
            return;
        }
        openWindows.Add(_w);
        if (_bModal)
        {
            modalWindows.Add(_w);
        }
        Log.Add("open " + _w.Id);
        _w.OnOpen();
    }

    public void Close(string _windowName)
    {
        if (windows.TryGetValue(_windowName, out GUIWindow w))
        {
            Close(w);
        }
    }

    public void Close(GUIWindow _w, bool _fromCloseAll = false)
    {
        if (_w == null || !openWindows.Remove(_w))
        {
            return;
        }
        modalWindows.Remove(_w);
        Log.Add("close " + _w.Id);
        _w.OnClose();
    }

    public bool IsWindowOpen(string _windowName)
    {
        return windows.TryGetValue(_windowName, out GUIWindow w) && openWindows.Contains(w);
    }

    public bool IsModalWindowOpen()
    {
        return modalWindows.Count > 0;
    }

    public void CloseAllOpenModalWindows(GUIWindow _exceptWindow = null, bool _fromCloseAll = false)
    {
        foreach (GUIWindow w in new List<GUIWindow>(modalWindows))
        {
            if (w != _exceptWindow)
            {
                Close(w, true);
            }
        }
    }
}

// The in-game HUD: every frame (OnGUI) its player draws the crosshair on it.
public partial class NGuiWdwInGameHUD : MonoBehaviour
{
    public bool showCrosshair = true;
    public Texture CrosshairTexture;
    public Texture CrosshairSquare;
    public EntityPlayerLocal playerEntity;

    public void OnGUI()
    {
        playerEntity?.guiDrawCrosshair(this, playerEntity.PlayerUI.windowManager.IsModalWindowOpen());
    }
}
