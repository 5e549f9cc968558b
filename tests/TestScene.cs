using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Example;
using UnityEngine;

/// <summary>
/// Builds the start's scene afresh for a test. The game's statics live for the whole process, as in one
/// Unity play session; between tests they are reset as Unity's domain reload would.
/// </summary>
public static class TestScene
{
    public static List<string> Errors { get; } = new List<string>();

    static TestScene()
    {
        Application.logMessageReceived += (message, _, type) =>
        {
            if (type == LogType.Exception || type == LogType.Error)
            {
                lock (Errors)
                {
                    Errors.Add(message);
                }
            }
        };
    }

    public static void Reset()
    {
        EngineHost.ClearScene();
        foreach (var type in typeof(GameSystems).Assembly.GetTypes().Where(type => !type.IsGenericTypeDefinition))
        {
            foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!field.IsInitOnly && !field.IsLiteral)
                {
                    field.SetValue(null, field.FieldType.IsValueType ? System.Activator.CreateInstance(field.FieldType) : null);
                }
            }
        }

        Input.SetHeldKeys();
        Random.InitState(7);
        lock (Errors)
        {
            Errors.Clear();
        }
    }

    public static GameScene Load()
    {
        Reset();
        var scene = GameScene.Load();
        EngineHost.RunFrame();
        return scene;
    }

    public static void Hold(float seconds, params KeyCode[] keys)
    {
        Input.SetHeldKeys(keys);
        EngineHost.Run(seconds);
    }
}
