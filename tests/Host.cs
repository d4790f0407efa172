// Plays the host for the tests: loads the MenuLib and confirm-button stand-ins and the mod once per test run through
// the chainloader, in a fresh game folder, and records every log line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GruffyAICompanion.Tests
{
    internal static class Host
    {
        private static readonly List<string> log = new List<string>();
        private static bool loaded;
        internal static string GameDir { get; private set; }
        /// <summary>The log and the config file as the load left them.</summary>
        internal static List<string> LoadLog { get; private set; }
        internal static string LoadConfig { get; private set; }

        internal static void Load()
        {
            if (loaded) return;
            loaded = true;
            GameDir = Path.Combine(Path.GetTempPath(), "gruffy-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(GameDir);
            Directory.SetCurrentDirectory(GameDir);
            ManualLogSource.LineWritten += line => { lock (log) log.Add(line); };
            Chainloader.Start(typeof(MenuLib.MenuLibPlugin),
                typeof(com.github.zehsteam.ExtractionPointConfirmButton.ConfirmButtonPlugin), typeof(Plugin));
            LoadLog = AllLog;
            LoadConfig = File.ReadAllText(Path.Combine(GameDir, "BepInEx", "config", Plugin.Guid + ".cfg"));
            HostGame.Start();
            Engine.Frame();
        }

        /// <summary>A fresh world: the plugin as loaded, Gruffy on, a newly generated level of the kind.</summary>
        internal static void NewLevel(string kind = Level.KindLevel)
        {
            Load();
            if (!Plugin.GruffyEnabled.Value) GruffyManager.SetEnabled(true);
            if (ChatManager.instance != null) ChatManager.instance.chatActive = false;
            // The confirm-button mod is loaded, but only the tests of it make a met goal wait for its button.
            ExtractionPoint.HoldCashOut = null;
            Photon.Pun.PhotonNetwork.LeaveRoom();
            HostGame.LoadLevel(kind);
            Engine.Frame();
        }

        /// <summary>A test's start: every setting back at its default, then a fresh level of the kind.</summary>
        internal static void Fresh(string kind = Level.KindLevel)
        {
            Load();
            foreach (var field in typeof(Plugin).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic))
                if (field.GetValue(null) is BepInEx.Configuration.ConfigEntryBase entry)
                    entry.BoxedValue = entry.DefaultValue;
            NewLevel(kind);
        }

        /// <summary>Presses a key for one frame.</summary>
        internal static void Press(UnityEngine.InputSystem.Key key)
        {
            UnityEngine.InputSystem.Keyboard.current.Press(key);
            Engine.Frame();
        }

        /// <summary>Log lines written since the mark.</summary>
        internal static List<string> LogSince(int mark)
        {
            lock (log) return log.Skip(mark).ToList();
        }

        internal static int Mark
        {
            get { lock (log) return log.Count; }
        }

        internal static List<string> AllLog => LogSince(0);
    }
}
