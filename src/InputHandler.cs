/*
 * Turns device input into game events. The constructor picks a KeyboardHandler as the device,
 * then, once GameSystems exists, subscribes four methods to GameCycle update and publishes itself
 * as Singleton. On each update it stores the move direction and the last nonzero one. It then
 * raises OnBindPressed, OnBindHeld and OnBindReleased once for each action the device reports.
 * Singleton stays null until the deferred step runs.
 */
using System;
using UnityEngine;

public sealed class InputHandler
{
    public InputHandler()
    {
        _connectedDeviceHandler = new KeyboardHandler();
        UtilityMethods.ExecuteUponExpressionIsTrue
        (
        () => GameSystems.Singleton != null ? true : false,
        () =>
        {
            GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle").OnUpdate += UpdateInputDirection;
            GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle").OnUpdate += CallPressedBinds;
            GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle").OnUpdate += CallHeldBinds;
            GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle").OnUpdate += CallReleasedBinds;
            Singleton = this;
        }
        );
    }

    public static InputHandler Singleton 
    { 
        get
        {
            return _singleton;
        }

        private set
        {
            // A second instance only logs a warning and still replaces the stored one.
            if (_singleton != null)
            {
                Debug.LogWarning("Tried creating another Singleton for: " + nameof(InputHandler));
            }
            _singleton = value;
        }
    }

    private static InputHandler _singleton;
    private DeviceHandler _connectedDeviceHandler;
    /// <summary>
    /// Reassigned on every update call; it only holds whichever bind array was read last.
    /// </summary>
    private BindingsData.Actions[] _calledBindsBuffer;

    public Vector2 InputDirection { get; private set; }
    /// <summary>
    /// When movement keys are released, InputDirection becomes zero while this keeps the last
    /// direction, for example (1, 0).
    /// </summary>
    public Vector2 LastValidInputDirection { get; private set; }

    public event Action<BindingsData.Actions> OnBindPressed;
    public event Action<BindingsData.Actions> OnBindHeld;
    public event Action<BindingsData.Actions> OnBindReleased;

    private void UpdateInputDirection()
    {
        InputDirection = _connectedDeviceHandler.InputDirection;

        if (InputDirection != Vector2.zero)
        {
            LastValidInputDirection = InputDirection;
        }
    }

    private void CallPressedBinds()
    {
        _calledBindsBuffer = _connectedDeviceHandler.PressedKeyBinds;
        foreach (var bind in _calledBindsBuffer)
        {
            OnBindPressed?.Invoke(bind);
        }
    }

    private void CallHeldBinds()
    {
        _calledBindsBuffer = _connectedDeviceHandler.HeldKeyBinds;
        foreach (var bind in _calledBindsBuffer)
        {
            OnBindHeld?.Invoke(bind);
        }
    }

    private void CallReleasedBinds()
    {
        _calledBindsBuffer = _connectedDeviceHandler.ReleasedKeyBinds;
        foreach (var bind in _calledBindsBuffer)
        {
            OnBindReleased?.Invoke(bind);
        }
    }
}
