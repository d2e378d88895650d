// Stand-in for 7 Days to Die's XUi views (XUiView, XUiV_Label, XUiV_Sprite, XUiV_Texture, XUiV_Video, XUiV_Button) (the real game cannot be had here); only what src/ uses.
using UnityEngine;
using UnityEngine.Video;

// Nothing is drawn: a view keeps what it would show.
public partial class XUiView
{
    public string ID;
    public Transform UiTransform;
    public Vector2i Position;
    public Vector2i Size;
    public bool IsVisible = true;

    public XUiView(string _id)
    {
        ID = _id;
    }
}

public partial class XUiV_Label : XUiView
{
    public string Text;

    public XUiV_Label(string _id) : base(_id)
    {
    }
}

public partial class XUiV_Sprite : XUiView
{
    public Color Color;

    public XUiV_Sprite(string _id) : base(_id)
    {
    }
}

public partial class XUiV_Texture : XUiView
{
    public Texture Texture;
    public string Path;

    public XUiV_Texture(string _id) : base(_id)
    {
    }
}

public partial class XUiV_Video : XUiView
{
    public string VideoUri;
    public VideoPlayer videoPlayer;

    public XUiV_Video(string _id) : base(_id)
    {
    }
}

public partial class XUiV_Button : XUiView
{
    public bool Enabled = true;

    public XUiV_Button(string _id) : base(_id)
    {
    }
}
