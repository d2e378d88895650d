// Stand-in for 7 Days to Die's NGUI parts (UICamera, NGUITools, INGUIAtlas, UISpriteData, CursorControllerAbs) (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;
using UnityEngine;

public partial class UICamera
{
    public enum MouseButton { LeftButton, RightButton }
}

// The UI cursor; ButtonsDown holds the mouse buttons pressed this frame.
public partial class CursorControllerAbs
{
    public HashSet<UICamera.MouseButton> ButtonsDown = new HashSet<UICamera.MouseButton>();

    public bool GetMouseButtonDown(UICamera.MouseButton _button)
    {
        return ButtonsDown.Contains(_button);
    }
}

// Nothing is rendered here: a layer has a UI camera only when one was placed in LayerCameras.
public static class NGUITools
{
    public static Dictionary<int, Camera> LayerCameras = new Dictionary<int, Camera>();

    public static Camera FindCameraForLayer(int _layer)
    {
        // Unlike NGUI, which searches the scene's cameras for one whose culling mask includes the
        // layer, this stub finds only a camera placed in LayerCameras.
        return LayerCameras.TryGetValue(_layer, out Camera camera) ? camera : null;
    }
}

public partial class INGUIAtlas
{
    public Texture texture;
    public Dictionary<string, UISpriteData> sprites = new Dictionary<string, UISpriteData>();

    public UISpriteData GetSprite(string _name)
    {
        return _name != null && sprites.TryGetValue(_name, out UISpriteData sprite) ? sprite : null;
    }
}

public partial class UISpriteData
{
    public int x;
    public int y;
    public int width;
    public int height;
}
