// Stand-in for the Unity engine: simulated Time, Input from the keys the host holds, KeyCode, Debug and
// Application.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        private static double _time;
        private static double _fixedTime;
        private static float _deltaTime;
        private static bool _inFixedStep;

        public static float time => _inFixedStep ? fixedTime : (float)_time;
        public static float deltaTime => _inFixedStep ? fixedDeltaTime : _deltaTime;
        public static float fixedTime => (float)_fixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;

        /// <summary>
        /// Time moves here only by the step the host passes, while Unity measures real frame time.
        /// </summary>
        internal static void StartFrame(float deltaTime)
        {
            _deltaTime = deltaTime;
            _time += deltaTime;
        }

        internal static void StartFixedStep()
        {
            _fixedTime += fixedDeltaTime;
            _inFixedStep = true;
        }

        internal static void EndFixedStep() => _inFixedStep = false;

        internal static void Reset()
        {
            _time = 0f;
            _deltaTime = 0f;
            _fixedTime = 0f;
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> _down = new HashSet<KeyCode>();
        private static HashSet<KeyCode> _current = new HashSet<KeyCode>();
        private static HashSet<KeyCode> _previous = new HashSet<KeyCode>();

        /// <summary>Stand-in only: the keys the host holds from the next frame on; all others are up.</summary>
        public static void SetHeldKeys(params KeyCode[] keys)
        {
            lock (Held)
            {
                Held.Clear();
                Held.UnionWith(keys);
            }
        }

        internal static void StartFrame()
        {
            _previous = _current;
            lock (Held)
            {
                _current = new HashSet<KeyCode>(Held);
            }

            _down = new HashSet<KeyCode>(_current);
            _down.ExceptWith(_previous);
        }

        internal static void Reset()
        {
            SetHeldKeys();
            _current = new HashSet<KeyCode>();
            _previous = new HashSet<KeyCode>();
            _down = new HashSet<KeyCode>();
        }

        public static bool GetKey(KeyCode key) => _current.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => _previous.Contains(key) && !_current.Contains(key);
    }

    public enum KeyCode
    {
        Escape = 27,
        Space = 32,
        A = 97,
        E = 101,
        I = 105,
        J = 106,
        K = 107,
        Q = 113,
        R = 114,
        W = 119,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        LeftShift = 304,
    }

    public enum LogType
    {
        Error,
        Warning,
        Log,
        Exception
    }

    public static class Debug
    {
        public static void Log(object message) => Write(message?.ToString(), LogType.Log);
        public static void LogWarning(object message) => Write(message?.ToString(), LogType.Warning);
        public static void LogError(object message) => Write(message?.ToString(), LogType.Error);
        public static void LogException(Exception exception) => Write(exception.ToString(), LogType.Exception);

        private static void Write(string message, LogType type)
        {
            Console.Error.WriteLine(type == LogType.Log ? message : $"{type}: {message}");
            Application.RaiseLog(message, type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>Where the project's data lives; the host may point it elsewhere.</summary>
        public static string dataPath { get; set; } = Environment.CurrentDirectory;

        /// <summary>
        /// The stack trace passed to listeners is always empty here, where Unity supplies one.
        /// </summary>
        internal static void RaiseLog(string message, LogType type) => logMessageReceived?.Invoke(message, "", type);
    }
}
