/*
 * Counts gameplay seconds from fixed-update ticks and shows them as minutes and seconds.
 * Initialize resets the counters, derives ticks per second from Time.fixedDeltaTime and subscribes
 * UpdateTimer to GameCycle fixed update; each time that many ticks pass, one second is added. The
 * counters are static, so all instances share them.
 */
using System;
using UnityEngine;
using TMPro;

[Serializable]
public sealed class TimerHandler
{
    [SerializeField] private int _gameplayLoopDurationMinutes = 30;
    [SerializeField] private TextMeshProUGUI _timerIndicator;

    public int TimePassed => _elapsedSeconds;

    private static int _elapsedSeconds;
    private static int _callsTillSecondPass;
    private static int _callsPerSecond;

    /// <summary>
    /// Clamped to 1; 900 s of a 30-minute loop gives 0.5.
    /// </summary>
    public float ElapsedTimeRatio =>
        Mathf.Min(_elapsedSeconds / (_gameplayLoopDurationMinutes * 60f), 1f);

    public void Initialize()
    {
        _elapsedSeconds = 0;
        // A fixedDeltaTime of 0.02 gives 50 ticks; a step that does not divide a second evenly is
        // rounded, so the count drifts.
        _callsPerSecond = Mathf.RoundToInt(1 / Time.fixedDeltaTime);
        _callsTillSecondPass = _callsPerSecond;

        UtilityMethods.ExecuteUponExpressionIsTrue
        (
            () => GameSystems.Singleton != null && GameSystems.Singleton.StateMachineHandler != null ? true : false,
            () => GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle").OnFixedUpdate += UpdateTimer
        );
    }

    private void UpdateTimer()
    {
        if (--_callsTillSecondPass == 0)
        {
            _callsTillSecondPass = _callsPerSecond;
            _elapsedSeconds++;

            UpdateIndicator();
        }
    }

    private void UpdateIndicator()
    {
        // The display stops changing once the loop duration has passed, while counting goes on.
        if (_elapsedSeconds > _gameplayLoopDurationMinutes * 60)
        {
            return;
        }

        // For example, 125 s shows "02 : 05".
        float minutes = Mathf.Floor(_elapsedSeconds / 60f) % 60;
        string convertedSecondsToString = $"{minutes:00} : {_elapsedSeconds % 60:00}";
        _timerIndicator.text = convertedSecondsToString;
    }
}
