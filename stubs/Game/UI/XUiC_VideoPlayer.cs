// Stand-in for 7 Days to Die's XUiC_VideoPlayer and VideoData (full-screen video) (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;

public partial class VideoData
{
    public string url;
}

// No video plays here: PlayVideo records the url in Played and opens the video window; the video ends when
// EndVideo is called or the window is closed (closing counts as skipping), and then the callback runs.
public partial class XUiC_VideoPlayer : XUiController
{
    public const string WindowName = "videoPlayer";

    public delegate void DelegateOnVideoFinished(bool _skipped);

    public static readonly List<string> Played = new List<string>();

    public VideoData videoData;
    public bool skippable;
    public DelegateOnVideoFinished onVideoFinished;
    public bool skipped = true;

    public static void PlayVideo(XUi _xui, VideoData _videoData, bool _skippable, DelegateOnVideoFinished _onVideoFinished)
    {
        XUiC_VideoPlayer player = _xui.FindOrAddWindowGroup<XUiC_VideoPlayer>(WindowName);
        _xui.playerUI.windowManager.Close(player.windowGroup);
        Played.Add(_videoData?.url);
        player.videoData = _videoData;
        player.skippable = _skippable;
        player.onVideoFinished = _onVideoFinished;
        player.skipped = true;
        _xui.playerUI.windowManager.Open(WindowName, true);
    }

    public void EndVideo(bool _skipped)
    {
        skipped = _skipped;
        xui.playerUI.windowManager.Close(windowGroup);
    }

    public override void OnClose()
    {
        base.OnClose();
        DelegateOnVideoFinished finished = onVideoFinished;
        onVideoFinished = null;
        finished?.Invoke(skipped);
    }
}
