// The host's part: loads MenuLib's stand-in (unless --no-menulib), the confirm-button stand-in (with
// --confirm-button) and the mod through the chainloader stand-in, keeps the game's folder in the current
// directory, runs frames at 60 per second of game time and reads commands from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var plugins = new List<Type>();
            if (Array.IndexOf(args, "--no-menulib") < 0) plugins.Add(typeof(MenuLib.MenuLibPlugin));
            if (Array.IndexOf(args, "--confirm-button") >= 0)
                plugins.Add(typeof(com.github.zehsteam.ExtractionPointConfirmButton.ConfirmButtonPlugin));
            plugins.Add(typeof(GruffyAICompanion.Plugin));

            Chainloader.Start(plugins.ToArray());
            Engine.Frame();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                Console.WriteLine("> " + line.Trim());
                try
                {
                    if (!Run(words)) break;
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
                {
                    Console.WriteLine($"! {e.Message}");
                }
            }
            return 0;
        }

        private static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

        // False ends the session.
        private static bool Run(string[] w)
        {
            switch (w[0])
            {
                case "quit":
                    return false;
                case "wait":
                    Engine.Run(Number(w[1]));
                    break;
                case "key":
                    Keyboard.current.Press(Enum.Parse<Key>(w[1], true));
                    Engine.Frame();
                    break;
                default:
                    Console.WriteLine("! unknown command: " + w[0] +
                                      " (wait SECONDS, key NAME, quit)");
                    break;
            }
            return true;
        }
    }
}
