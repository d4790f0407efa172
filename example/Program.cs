// The host's part: loads MenuLib's stand-in (unless --no-menulib), the confirm-button stand-in (with
// --confirm-button) and the mod through the chainloader stand-in, keeps the game's folder in the current
// directory, runs frames at 60 per second of game time and reads commands from standard input. With --host PORT or
// --join PORT it plays one side of a multiplayer session over this machine's loopback, in real time.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Example
{
    /// <summary>
    /// Main loads the plugins, optionally enters a room, then feeds each line of standard input
    /// through Execute to Run, which performs one game action. The session ends when Run returns
    /// false, when input ends, or when Run throws an exception that Execute does not catch.
    /// </summary>
    public static class Program
    {
        // With --host or --join the game runs in real time, so two processes keep pace with each other; offline it runs
        // as fast as it can.
        private static bool realTime;
        /// <summary>
        /// In real time a running wait holds back new commands until this moment, while frames keep
        /// stepping. Its default, DateTime.MinValue, lets the first command through at once.
        /// </summary>
        private static DateTime waitUntil;

        public static int Main(string[] args)
        {
            var plugins = new List<Type>();
            // The order of this list does not set the load order, because the chainloader sorts
            // plugin GUIDs and loads dependencies first.
            if (Array.IndexOf(args, "--no-menulib") < 0) plugins.Add(typeof(MenuLib.MenuLibPlugin));
            if (Array.IndexOf(args, "--confirm-button") >= 0)
                plugins.Add(typeof(com.github.zehsteam.ExtractionPointConfirmButton.ConfirmButtonPlugin));
            plugins.Add(typeof(GruffyAICompanion.Plugin));
            // When both --host and --join appear, --host wins: flag takes its index and the
            // HostRoom branch runs.
            int host = Array.IndexOf(args, "--host"), join = Array.IndexOf(args, "--join");
            int flag = host >= 0 ? host : join;
            // The port must be the very next word, e.g. --join 7777. A bare --join, --host abc or
            // --host 70000 all take the failure path below before any plugin loads.
            if (flag >= 0)
            {
                // A failed host or join is one plain line and exit code 1.
                if (flag + 1 >= args.Length || !int.TryParse(args[flag + 1], out int port) || port < 1 || port > 65535)
                {
                    Console.WriteLine($"{args[flag]} needs a port number (1 to 65535).");
                    return 1;
                }
                try
                {
                    if (host >= 0) Photon.Pun.PhotonNetwork.HostRoom(port);
                    else Photon.Pun.PhotonNetwork.JoinRoom(port);
                }
                catch (System.Net.Sockets.SocketException e)
                {
                    // On join, any socket error is reported as nobody hosting, whatever its actual
                    // cause.
                    Console.WriteLine(host >= 0 ? $"Can't host on port {port}: {e.Message}." : $"Nobody hosts on port {port}.");
                    return 1;
                }
                catch (System.IO.IOException)
                {
                    Console.WriteLine($"Port {port} answered, but no room welcomed this player within 10 s.");
                    return 1;
                }
            }
            if (Photon.Pun.PhotonNetwork.InRoom)
                Console.WriteLine($"In the room as player {Photon.Pun.PhotonNetwork.LocalActor}" +
                                  $"{(Photon.Pun.PhotonNetwork.IsMasterClient ? " (host)" : "")}.");
            // realTime follows whether a room was actually entered, not which flag was given.
            realTime = Photon.Pun.PhotonNetwork.InRoom;

            // Plugins load before the game starts, and one frame is stepped before any command is
            // read, so the first command meets a game that has already run once.
            Chainloader.Start(plugins.ToArray());
            HostGame.Start();
            Engine.Frame();

            var lines = new BlockingCollection<string>();
            // Standard input is read on its own thread into a queue, so the real-time loop can
            // keep stepping frames while no line has arrived. CompleteAdding at end of input lets
            // the loops below tell that no command will ever come. IsBackground keeps a thread
            // still blocked in ReadLine from holding the process open after quit.
            var reader = new Thread(() =>
            {
                string read;
                while ((read = Console.ReadLine()) != null) lines.Add(read);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();
            var clock = Stopwatch.StartNew();
            // frames counts only the frames stepped in the real-time loop; the one stepped before
            // startup is not included.
            long frames = 0;
            while (true)
            {
                // Each pass takes at most one command and steps at most one frame. When input has
                // ended, the session still ends only after any running wait expires.
                if (realTime)
                {
                    // Commands wait while a `wait` runs; the frames go on at 60 a second.
                    if (DateTime.UtcNow >= waitUntil && lines.TryTake(out string next))
                    {
                        if (!Execute(next)) break;
                    }
                    else if (DateTime.UtcNow >= waitUntil && lines.IsCompleted) break;
                    // due is the frame count the clock calls for. After 0.5 s it is 30, and if
                    // frames is 27 the next three passes each step one frame without sleeping.
                    // Once caught up, the thread sleeps 2 ms instead of spinning.
                    long due = (long)(clock.Elapsed.TotalSeconds * 60);
                    if (frames < due) { Engine.Frame(); frames++; }
                    else Thread.Sleep(2);
                    continue;
                }
                // Offline the loop blocks until a line arrives, and game time moves only through
                // commands that step frames, so nothing happens between them. TryTake returns
                // false once input has ended and the queue is empty.
                if (!lines.TryTake(out string line, Timeout.Infinite)) break;
                if (!Execute(line)) break;
            }
            // Reached by quit or by end of input, in both modes.
            Photon.Pun.PhotonNetwork.LeaveRoom();
            return 0;
        }

        /// <summary>
        /// Blank lines and lines whose first word starts with # are skipped without echo; any other
        /// line is echoed with "&gt; " before it runs. A FormatException, IndexOutOfRangeException
        /// or ArgumentException from Run prints "! " and its message, and the session goes on.
        /// Examples are "wait" with no number (w[1] is out of range) or "key Foo" (Enum.Parse
        /// fails). Other exceptions leave Main.
        /// </summary>
        private static bool Execute(string line)
        {
            // Only spaces separate words, and RemoveEmptyEntries makes a run of them count as one,
            // so "walk  1   2" gives three words.
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) return true;
            Console.WriteLine("> " + line.Trim());
            try
            {
                return Run(words);
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                Console.WriteLine($"! {e.Message}");
                return true;
            }
        }

        /// <summary>
        /// Parsed with the invariant culture, so a decimal point works whatever the machine's
        /// locale. A word that is no number throws FormatException, which Execute reports.
        /// </summary>
        private static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

        // False ends the session.
        private static bool Run(string[] w)
        {
            switch (w[0])
            {
                case "quit":
                    return false;
                case "wait":
                    // In real time, wait only holds the command queue while the main loop keeps
                    // stepping frames. Offline it hands the seconds to Engine.Run and returns when
                    // that call does.
                    if (realTime) waitUntil = DateTime.UtcNow.AddSeconds(Number(w[1]));
                    else Engine.Run(Number(w[1]));
                    break;
                case "key":
                    // Key names match the Key enum ignoring case, e.g. "key escape". One frame is
                    // stepped right after each input command, so the game processes it before the
                    // next command.
                    Keyboard.current.Press(Enum.Parse<Key>(w[1], true));
                    Engine.Frame();
                    break;
                case "mouse":
                    SemiFunc.MoveMouse(Number(w[1]), Number(w[2]));
                    Engine.Frame();
                    break;
                case "scroll":
                    // Scroll goes through MoveMouse with no movement and the amount as the third
                    // argument.
                    SemiFunc.MoveMouse(0f, 0f, Number(w[1]));
                    Engine.Frame();
                    break;
                case "grab":
                    PhysGrabObject held = PlayerAvatar.instance.physGrabber.Grab();
                    Console.WriteLine(held != null ? $"The player grabbed {held.name}." : $"Nothing to grab within {PhysGrabber.Reach} m.");
                    break;
                case "drop":
                    // The held object is read before Release so that its name can still be printed
                    // afterwards.
                    PhysGrabObject dropped = PlayerAvatar.instance.physGrabber.grabbed;
                    PlayerAvatar.instance.physGrabber.Release();
                    Console.WriteLine(dropped != null ? $"The player dropped {dropped.name}." : "The player holds nothing.");
                    break;
                case "extract":
                    // The name is the rest of the line, with one space between words. It matches
                    // an extraction point's full name, or that name without its "Extraction "
                    // prefix, ignoring case, so "extract point a" finds "Extraction Point A". The
                    // first match in the found array wins.
                    string pointName = string.Join(" ", w, 1, w.Length - 1);
                    ExtractionPoint point = Array.Find(UnityEngine.Object.FindObjectsOfType<ExtractionPoint>(),
                        p => p.name.Equals(pointName, StringComparison.OrdinalIgnoreCase)
                             || p.name.Equals("Extraction " + pointName, StringComparison.OrdinalIgnoreCase));
                    if (point == null)
                    {
                        Console.WriteLine("! no extraction point named " + pointName);
                        break;
                    }
                    point.OnClick();
                    Engine.Frame();
                    Console.WriteLine($"{point.name}: {point.currentState}, ${point.haulCurrent}/{point.haulGoal}");
                    break;
                case "walk":
                    PlayerAvatar.instance.WalkTo(new Vector3(Number(w[1]), 0f, Number(w[2])));
                    break;
                case "crouch":
                    // Any word but "on", e.g. "off" or "no", turns crouching off.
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
                    // Any word but main or lobby opens the escape menu, so "menu foo" opens it yet
                    // prints "The foo menu is open." Buttons are listed with their local positions
                    // rounded to whole units.
                    MenuPage.Open(w[1] == "main" ? MenuPage.Kind.Main : w[1] == "lobby" ? MenuPage.Kind.Lobby : MenuPage.Kind.Escape);
                    foreach (var b in MenuPage.Current.GetComponentsInChildren<MenuLib.MonoBehaviors.REPOButton>())
                        Console.WriteLine($"  button \"{b.labelTMP.text}\" at ({b.transform.localPosition.x:0}, {b.transform.localPosition.y:0})");
                    Console.WriteLine($"The {w[1]} menu is open.");
                    break;
                case "click":
                    string text = string.Join(" ", w, 1, w.Length - 1);
                    // The first button of the open menu whose label starts with the text, ignoring
                    // case, is clicked. With no open menu nothing matches.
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
                    // The number is truncated toward zero, so "hurt 2.9" passes 2.
                    PlayerAvatar.instance.Hurt((int)Number(w[1]));
                    Engine.Frame();
                    break;
                case "die":
                    PlayerAvatar.instance.Die();
                    Engine.Frame();
                    break;
                case "monster":
                    // The kind is lowercased before spawning, so its case never matters. "monster
                    // KIND 3 4 STATE" spawns at (3, 0, 4), and without a fifth word the state
                    // passed is null.
                    EnemyParent monster = EnemyDirector.instance.Spawn(w[1].ToLowerInvariant(),
                        new Vector3(Number(w[2]), 0f, Number(w[3])), w.Length > 4 ? w[4] : null);
                    Console.WriteLine($"A {monster.enemyName} appeared ({monster.Enemy.CurrentState}).");
                    break;
                case "where":
                    Where.Print();
                    break;
                default:
                    // An unknown command prints the command list and keeps the session going.
                    Console.WriteLine("! unknown command: " + w[0] +
                                      " (wait SECONDS, key NAME, mouse DX DY, scroll N, chat on|off, menu main|lobby|escape, click TEXT," +
                                      " walk X Z, crouch on|off, grab, drop, extract NAME," +
                                      " level level|shop|lobby, hurt N, die," +
                                      " monster KIND X Z [STATE], where, quit)");
                    break;
            }
            return true;
        }
    }
}
