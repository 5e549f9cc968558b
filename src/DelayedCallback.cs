/*
 * Schedules subscribers to run once at an absolute trigger time. The constructor registers the
 * callback with the central handler, so GameSystems.Singleton must already exist.
 */
using System;

public sealed class DelayedCallback
{
    public float TimeTrigger { get; }
    public bool Disposed { get; private set; }
    public bool TypeFixed { get; }

    public event Action OnTriggered;

    public DelayedCallback(float timeTrigger, bool typeFixed = false)
    {
        TimeTrigger = timeTrigger;
        TypeFixed = typeFixed;
        Disposed = false;

        HandleSelf();
    }

    public void Invoke()
    {
        OnTriggered?.Invoke();
        // Subscribers are cleared after firing, so each one runs at most once.
        OnTriggered = null;
    }

    private void HandleSelf()
    {
        GameSystems.Singleton.DelayedCallbacksHandler.HandleDelayedCallback(this);
    }

    public void ForceStop()
    {
        // Drops subscribers without invoking them.
        Disposed = true;
        OnTriggered = null;
    }
}
