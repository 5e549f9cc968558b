/*
 * Moves a unit's rigidbody in the XZ plane from its IMoving input, and tracks whether the unit is
 * idle or moving in its own Idle/Moving state machine. The parent state machine passed in drives
 * it. While the given subscription state is active, fixed updates set the velocity and updates
 * tick the inner state. Any parent state change zeroes the velocity. Dispose disposes the inner
 * machine and removes the subscriptions on the parent machine.
 */
using System;
using UnityEngine;

public class UnitMovementHandler : IDisposable
{
    private readonly IMoving iMoving;
    public StateMachineHandler StateMachineHandler { get; }
    public Rigidbody Rigidbody { get; }
    public Vector2 MoveDirection => iMoving.MoveDirection;
    public float Velocity => iMoving.Velocity;
    public bool IsMoving => Rigidbody.velocity != Vector3.zero;
    public Vector3 LastPosition { get; private set; }

    private event Action _onDisposed;

    public UnitMovementHandler(Rigidbody rigidbody, State subscriptionState, StateMachineHandler stateMachineHandler, IMoving iMoving)
    {
        StateMachineHandler = new StateMachineHandler(new []
        {
            "Idle", 
            "Moving"
        });
        // The machine starts in Moving. Each state's update checks the rigidbody velocity and
        // switches to the other state when the current one no longer fits.
        StateMachineHandler.SetState("Moving");
        StateMachineHandler.TryGetState("Idle").OnUpdate += TryEnterMovingState;
        StateMachineHandler.TryGetState("Moving").OnUpdate += TryEnterIdleState;

        Rigidbody = rigidbody;
        this.iMoving = iMoving;
    
        Action<State> onStateChanged = state =>
        {
            ResetVelocity();
            // Entering the subscription state always restarts the inner machine in Idle, after the
            // velocity has been zeroed.
            if (state == subscriptionState)
            {
                StateMachineHandler.SetState("Idle");
            }
        };
        stateMachineHandler.OnStateChanged += onStateChanged;
    
        State.StateUpdateEvent updateCurrentState = () => StateMachineHandler.CurrentState.Update?.Invoke();
        subscriptionState.OnFixedUpdate += UpdateRigidbodyVelocity;
        subscriptionState.OnUpdate += updateCurrentState;
        stateMachineHandler.TryGetState("AnyState").OnUpdate += UpdateLastPosition;
    
        _onDisposed += () =>
        {
            stateMachineHandler.OnStateChanged -= onStateChanged;
            subscriptionState.OnFixedUpdate -= UpdateRigidbodyVelocity;
            subscriptionState.OnUpdate -= updateCurrentState;
            stateMachineHandler.TryGetState("AnyState").OnUpdate -= UpdateLastPosition;
        };
    }

    public void ResetVelocity()
    {
        Rigidbody.velocity = Vector3.zero;
    }

    private void UpdateRigidbodyVelocity()
    {
        Vector2 normalized = MoveDirection.normalized;
        // MoveDirection's y maps to world z. For example, direction (3, 4) with Velocity 2 gives
        // (1.2, 0, 1.6). A zero direction stops the body, and the Moving state then switches to
        // Idle.
        Rigidbody.velocity = new Vector3(normalized.x * Velocity, 0, normalized.y * Velocity);
    }
    
    private void TryEnterIdleState()
    {
        if (!IsMoving)
        {
            StateMachineHandler.SetState("Idle");
        }
    }
    
    private void TryEnterMovingState()
    {
        if (IsMoving)
        {
            StateMachineHandler.SetState("Moving");
        }
    }

    private void UpdateLastPosition()
    {
        LastPosition = Rigidbody.transform.position;
    }
        
    public void Dispose()
    {
        StateMachineHandler.Dispose();
        _onDisposed?.Invoke();
        _onDisposed = null;
    }
}
