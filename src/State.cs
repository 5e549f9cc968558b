/*
 * Holds the per-frame, fixed-step and late-update callbacks of one state-machine state.
 * Subscribers attach through the events, the delegate properties are read to invoke them, and
 * Dispose drops every subscriber at once.
 */
using System;

public class State : IDisposable
{
    public event StateUpdateEvent OnUpdate
    {
        add
        {
            Update += value;
        }
        remove
        {
            Update -= value;
        }
    }

    public event StateUpdateEvent OnFixedUpdate
    {
        add
        {
            FixedUpdate += value;
        }
        remove
        {
            FixedUpdate -= value;
        }
    }

    public event StateUpdateEvent OnLateUpdate
    {
        add
        {
            LateUpdate += value;
        }
        remove
        {
            LateUpdate -= value;
        }
    }

    public delegate void StateTimeDependentUpdateEvent(float deltaTime);
    public delegate void StateUpdateEvent();

    public StateUpdateEvent Update { get; private set; }
    public StateUpdateEvent FixedUpdate { get; private set; }
    public StateUpdateEvent LateUpdate { get; private set; }

    public void Dispose()
    {
        Update = null;
        FixedUpdate = null;
        LateUpdate = null;
    }
}
