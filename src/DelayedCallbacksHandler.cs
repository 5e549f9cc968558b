/*
 * Keeps a list of delayed callbacks and fires each one once its trigger time is reached. Callbacks
 * that are not fixed-type are checked on GameCycle updates against Time.time, and fixed-type ones
 * on GameCycle fixed updates against Time.fixedTime. Fired and disposed callbacks are gathered in
 * a buffer and removed after each pass.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class DelayedCallbacksHandler
{
    private readonly List<DelayedCallback> _delayedCallbacks;

    private List<DelayedCallback> _removeBuffer;

    public DelayedCallbacksHandler()
    {
        _delayedCallbacks = new List<DelayedCallback>();
        _removeBuffer = new List<DelayedCallback>();

        // Subscription happens only once the GameCycle state is reachable; callbacks added earlier
        // wait in the list.
        UtilityMethods.ExecuteUponExpressionIsTrue
        (
            (() => GameSystems.Singleton != null && GameSystems.Singleton.StateMachineHandler != null),
            (() =>
            {
                GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle").OnUpdate += (() => UpdateDelayedCallbacks(Time.deltaTime, typeFixed: false));
                GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle").OnFixedUpdate += (() => UpdateDelayedCallbacks(Time.fixedDeltaTime, typeFixed: true));
            })
        );
    }

    public void HandleDelayedCallback(DelayedCallback delayedCallback)
        => _delayedCallbacks.Add(delayedCallback);

    private void UpdateDelayedCallbacks(float deltaTime, bool typeFixed)
    {
        UpdateCallbacks(typeFixed);

        RemoveTriggeredCallbacks();
    }

    private void UpdateCallbacks(bool typeFixed)
    {
        float currentTime = typeFixed ? Time.fixedTime : Time.time;

        // Iterating a copy lets a callback add new callbacks during Invoke; those are first
        // checked on the next pass.
        foreach (var callback in _delayedCallbacks.ToArray())
        {
            // Disposed callbacks are dropped on either kind of pass, before the type filter.
            if (callback.Disposed)
            {
                _removeBuffer.Add(callback);

                continue;
            }

            if (callback.TypeFixed != typeFixed)
            {
                continue;
            }

            // A callback fires when its TimeTrigger is at or before the current time.
            if (callback.TimeTrigger > currentTime)
            {
                continue;
            }

            callback.Invoke();

            _removeBuffer.Add(callback);
        }
    }

    private void RemoveTriggeredCallbacks()
    {
        foreach (var delayedCallback in _removeBuffer)
        {
            _delayedCallbacks.Remove(delayedCallback);
        }

        _removeBuffer = new List<DelayedCallback>();
    }
}
