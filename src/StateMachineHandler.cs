/*
 * Holds a set of named states and the one that is current, plus AnyState, whose callbacks run
 * whichever state is current. SetState raises OnStateChanged every time, also when that state is
 * current already, so subscribers can restart what the state drives.
 */
using System;
using System.Collections.Generic;

public class StateMachineHandler : IDisposable
{
    private readonly Dictionary<string, State> _states = new Dictionary<string, State>();

    public event Action<State> OnStateChanged;

    public State AnyState { get; } = new State();
    public State CurrentState { get; private set; }

    public StateMachineHandler(params string[] stateNames)
    {
        foreach (var stateName in stateNames)
        {
            _states.Add(stateName, new State());
        }
    }

    public State TryGetState(string name)
    {
        if (name == nameof(AnyState))
        {
            return AnyState;
        }

        return _states.TryGetValue(name, out var state) ? state : null;
    }

    public State TryGetState(UtilityData.AbilityState state)
        => TryGetState(state.ToString());

    public void SetState(string name)
    {
        CurrentState = TryGetState(name);
        OnStateChanged?.Invoke(CurrentState);
    }

    public void SetState(UtilityData.AbilityState state)
        => SetState(state.ToString());

    public void Dispose()
    {
        AnyState.Dispose();

        foreach (var state in _states.Values)
        {
            state.Dispose();
        }

        OnStateChanged = null;
    }
}
