// The start: builds the game's scene on the stand-in and runs the player loop. Each line of standard input
// is the keys to hold (KeyCode names joined by '+', or '-' for none) and the game seconds to run them
// for; after each line it prints what the screen would show. End of input ends it.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            var scene = GameScene.Load();
            EngineHost.RunFrame();
            Console.WriteLine(scene.DescribeBinds());
            Console.Write(scene.Describe());

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                if (!TryParse(line, out var keys, out float seconds))
                {
                    Console.WriteLine($"can't read \"{line.Trim()}\": keys (KeyCode names joined by '+', or '-') then game seconds, e.g. RightArrow 1.5");
                    continue;
                }

                Input.SetHeldKeys(keys);
                EngineHost.Run(seconds);
                Console.WriteLine($"> {line.Trim()}");
                Console.Write(scene.Describe());
            }
        }

        public static bool TryParse(string line, out KeyCode[] keys, out float seconds)
        {
            keys = new KeyCode[0];
            seconds = 0f;
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2 || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) || !float.IsFinite(seconds) || seconds <= 0f)
            {
                return false;
            }

            if (parts[0] == "-")
            {
                return true;
            }

            var names = parts[0].Split('+');
            keys = new KeyCode[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                if (!Enum.TryParse(names[i], out keys[i]) || int.TryParse(names[i], out _) || names[i].Contains(','))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
