// Stand-in for 7 Days to Die's XUiC_Timer and TimerEventData (a timed action with a countdown window) (the real game cannot be had here); only what src/ uses.
public delegate void TimerEventHandler(TimerEventData _timerData);

public partial class TimerEventData
{
    public object Data;
    public bool CloseOnHit;
    public bool CancelWithActivateButton;
    public TimerEventHandler FullTimeFinishEvent;
    public TimerEventHandler CloseEvent;
}

// Counts down while open; at zero the window closes and FullTimeFinishEvent runs; closed earlier, CloseEvent runs.
public partial class XUiC_Timer : XUiController
{
    public const string WindowName = "timer";

    public TimerEventData eventData;
    public float duration;
    public float timeLeft;
    public string text;
    public bool finished;

    public static void OpenTimer(XUi _xui, float _duration, TimerEventData _eventData, float _alternateTime = -1f, string _text = "", bool _flag = false)
    {
        XUiC_Timer timer = _xui.FindOrAddWindowGroup<XUiC_Timer>(WindowName);
        _xui.playerUI.windowManager.Close(timer.windowGroup);
        timer.eventData = _eventData;
        timer.duration = _duration;
        timer.timeLeft = _duration;
        timer.text = _text;
        timer.finished = false;
        _xui.playerUI.windowManager.Open(WindowName, false);
    }

    public override void Update(float _dt)
    {
        base.Update(_dt);
        if (!IsOpen || eventData == null || finished)
        {
            return;
        }
        timeLeft -= _dt;
        if (timeLeft > 0f)
        {
            return;
        }
        timeLeft = 0f;
        finished = true;
        TimerEventData data = eventData;
        xui.playerUI.windowManager.Close(windowGroup);
        data.FullTimeFinishEvent?.Invoke(data);
    }

    public override void OnClose()
    {
        base.OnClose();
        TimerEventData data = eventData;
        eventData = null;
        if (data != null && !finished)
        {
            data.CloseEvent?.Invoke(data);
        }
    }
}
