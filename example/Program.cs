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
            HostGame.Start();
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
                case "walk":
                    PlayerAvatar.instance.WalkTo(new Vector3(Number(w[1]), 0f, Number(w[2])));
                    break;
                case "crouch":
                    PlayerAvatar.instance.Crouch(w[1] == "on");
                    break;
                case "level":
                    HostGame.LoadLevel(w[1]);
                    Console.WriteLine($"Loaded the {w[1]}.");
                    break;
                case "chat":
                    ChatManager.instance.chatActive = w[1] == "on";
                    Console.WriteLine(ChatManager.instance.chatActive ? "The chat is open." : "The chat is closed.");
                    break;
                case "menu":
                    MenuPage.Open(w[1] == "main" ? MenuPage.Kind.Main : w[1] == "lobby" ? MenuPage.Kind.Lobby : MenuPage.Kind.Escape);
                    foreach (var b in MenuPage.Current.GetComponentsInChildren<MenuLib.MonoBehaviors.REPOButton>())
                        Console.WriteLine($"  button \"{b.labelTMP.text}\" at ({b.transform.localPosition.x:0}, {b.transform.localPosition.y:0})");
                    Console.WriteLine($"The {w[1]} menu is open.");
                    break;
                case "click":
                    string text = string.Join(" ", w, 1, w.Length - 1);
                    var button = MenuPage.Current == null ? null : Array.Find(
                        MenuPage.Current.GetComponentsInChildren<MenuLib.MonoBehaviors.REPOButton>(),
                        b => b.labelTMP.text.StartsWith(text, StringComparison.OrdinalIgnoreCase));
                    if (button == null)
                    {
                        Console.WriteLine("! no button starting with " + text + " in an open menu");
                        break;
                    }
                    button.menuButton.OnClick();
                    Console.WriteLine($"  button \"{button.labelTMP.text}\"");
                    break;
                case "hurt":
                    PlayerAvatar.instance.Hurt((int)Number(w[1]));
                    Engine.Frame();
                    break;
                case "die":
                    PlayerAvatar.instance.Die();
                    Engine.Frame();
                    break;
                case "monster":
                    EnemyParent monster = EnemyDirector.instance.Spawn(w[1].ToLowerInvariant(),
                        new Vector3(Number(w[2]), 0f, Number(w[3])), w.Length > 4 ? w[4] : null);
                    Console.WriteLine($"A {monster.enemyName} appeared ({monster.Enemy.CurrentState}).");
                    break;
                case "where":
                    Where.Print();
                    break;
                default:
                    Console.WriteLine("! unknown command: " + w[0] +
                                      " (wait SECONDS, key NAME, chat on|off, menu main|lobby|escape, click TEXT, walk X Z, crouch on|off," +
                                      " level level|shop|lobby, hurt N, die," +
                                      " monster KIND X Z [STATE], where, quit)");
                    break;
            }
            return true;
        }
    }
}
