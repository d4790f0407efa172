/*
 * Checks start-up: the BepInEx chainloader loads the plugin, which writes its config, reads its
 * speech lines, adds its menu buttons and applies its Harmony patches. Migration and range
 * clamping are tested by binding a second Plugin instance against a config file in a new folder,
 * then binding the loaded instance again so later tests see the real entries. Speech loading is
 * tested with files written into a folder passed as the DLL's location. The patch test hides one
 * target method to show that the other patches still apply.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace GruffyAICompanion.Tests
{
    public class LoadTests
    {
        /// <summary>
        /// Runs the full plugin load before each test; the config text and log it produces are then
        /// read through Host.LoadConfig and Host.LoadLog.
        /// </summary>
        public LoadTests() => Host.Load();

        [Fact]
        public void ChainloaderLoadsThePluginWithSettingsLinesManagerPatchesAndMenu()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey(Plugin.Guid));
            string cfg = Host.LoadConfig;
            // These are the default values as written to a new config file.
            foreach (string key in new[] { "GruffyEnabled = true", "ToggleKey = F8", "FollowMinDistance = 5", "GruffyMaxHealth = 100",
                         "PauseMenuButtonPosition = {\"x\":126,\"y\":124}", "ConfigVersion = 3" })
                Assert.Contains(key, cfg);
            // The description line and the range line come from BepInEx's config writer. Their
            // presence shows that an entry is bound with a description and a 10 to 1000 range.
            Assert.Contains("## Gruffy's health.", cfg);
            Assert.Contains("# Acceptable value range: From 10 to 1000", cfg);

            var log = Host.LoadLog;
            // 23 is the number of categories in the built-in lines.
            Assert.Contains(log, l => l.Contains("Loaded Gruffy's lines from") && l.Contains("(23 categories)"));
            Assert.Contains(log, l => l.Contains("MenuLib found: Gruffy buttons added"));
            Assert.Contains(log, l => l.Contains("Gruffy AI Companion 1.2.1 loaded. Gruffy is ON."));
            // No "Hero mode:" warning means every patch target was found.
            Assert.DoesNotContain(log, l => l.Contains("Hero mode:"));

            // The true argument includes inactive objects, so exactly one manager exists whether
            // or not it is active.
            Assert.Single(UnityEngine.Object.FindObjectsOfType<GruffyManager>(true));
            // The colour patch took: a null player is answered with Gruffy's gold, a real one with their own colour.
            Assert.Equal(new Color(0.95f, 0.72f, 0.25f), SemiFunc.PlayerGetColorMain(null));
            Assert.Equal(MetaManager.instance.colors[PlayerAvatar.instance.colorIndex].color, SemiFunc.PlayerGetColorMain(PlayerAvatar.instance));
        }

        // A plugin object with its own config file in a folder of its own, bound through BindConfig; the real
        // plugin's entries are bound again afterwards so the other tests keep them.
        private static ConfigFile BindFrom(string cfgText)
        {
            // A unique folder per call keeps repeated runs from reading each other's files.
            string dir = Path.Combine(Host.GameDir, "cfg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", Plugin.Guid + ".cfg"), cfgText);
            string cwd = Directory.GetCurrentDirectory();
            // The working directory is switched so the new instance's config is found under this
            // folder. The finally block restores it even if binding throws.
            Directory.SetCurrentDirectory(dir);
            try
            {
                // Created through reflection with nonPublic set to true, so a non-public
                // constructor is reachable too; the chainloader never loads this instance.
                var plugin = (Plugin)Activator.CreateInstance(typeof(Plugin), true);
                typeof(Plugin).GetMethod("BindConfig", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
                // After this binding, Plugin's static entries such as FollowMinDistance hold this
                // file's values, which is why every caller must Rebind afterwards.
                return plugin.Config;
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
        }

        /// <summary>
        /// Binds the loaded instance again so the static entries point back at the real config.
        /// </summary>
        private static void Rebind() =>
            typeof(Plugin).GetMethod("BindConfig", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Plugin.Instance, null);

        [Fact]
        public void OldSettingsMigrateOnlyFromTheirOldDefaults()
        {
            int mark = Host.Mark;
            try
            {
                // A version-1 file. FollowMinDistance 3, ScoutRadius 25 and AllowInMultiplayer
                // false migrate to 5, 35 and true, while FollowMaxDistance 12 is kept as set.
                ConfigFile cfg = BindFrom("[Internal]\nConfigVersion = 1\n[Behavior]\nFollowMinDistance = 3\nFollowMaxDistance = 12\n" +
                                          "ScoutRadius = 25\n[General]\nAllowInMultiplayer = false\n");
                Assert.Equal(5f, Plugin.FollowMinDistance.Value);
                Assert.Equal(12f, Plugin.FollowMaxDistance.Value);
                Assert.Equal(35f, Plugin.ScoutRadius.Value);
                Assert.True(Plugin.AllowInMultiplayer.Value);
                // The version is raised to 3 so migration won't run again. Bind on an existing key
                // returns the stored value, not the default 0 passed here.
                Assert.Equal(3, cfg.Bind("Internal", "ConfigVersion", 0, "").Value);
                var log = Host.LogSince(mark);
                Assert.Contains(log, l => l.Contains("he now keeps more distance"));
                Assert.Contains(log, l => l.Contains("he now joins multiplayer lobbies"));
                // The migrated value is saved to the file, not only held in memory.
                Assert.Contains("FollowMinDistance = 5", File.ReadAllText(cfg.ConfigFilePath));
            }
            finally { Rebind(); }
        }

        [Fact]
        public void AfterTheMigrationALaterFalseStaysAndRangesClamp()
        {
            try
            {
                // At version 3 no migration runs, so false is kept. 5000 and 0.01 lie outside
                // their ranges and clamp to 1000 and 0.1.
                BindFrom("[Internal]\nConfigVersion = 3\n[General]\nAllowInMultiplayer = false\n[Hero]\nGruffyMaxHealth = 5000\n" +
                         "GruffyDamageTaken = 0.01\n");
                Assert.False(Plugin.AllowInMultiplayer.Value);
                Assert.Equal(1000, Plugin.GruffyMaxHealth.Value);
                Assert.Equal(0.1f, Plugin.GruffyDamageTaken.Value);
            }
            finally { Rebind(); }
        }

        [Fact]
        public void LinesBesideTheDllWinAndUnknownCategoriesAreIgnored()
        {
            string dir = Path.Combine(Host.GameDir, "lines-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The lower-case "greeting" is still matched, the blank entry is dropped, and "Yodel"
            // matches no category.
            File.WriteAllText(Path.Combine(dir, "gruffy_speech.json"),
                "{\"greeting\": [\"Edited hello.\", \"  \"], \"Yodel\": [\"Lay-ee-oo\"]}");
            int mark = Host.Mark;
            try
            {
                GruffyLines.Load(dir);
                // Pick always returns the one real line, which shows the whitespace-only entry is
                // not kept.
                Assert.Equal("Edited hello.", GruffyLines.Pick(SpeechType.Greeting));
                // A file beside the DLL replaces the built-in lines as a whole, so a category it
                // lacks has no lines and Pick returns null.
                Assert.Null(GruffyLines.Pick(SpeechType.Goodbye));
                var log = Host.LogSince(mark);
                Assert.Contains(log, l => l.Contains("Unknown speech category 'Yodel'"));
                // The unknown category is not counted.
                Assert.Contains(log, l => l.Contains("(1 categories)"));

                // Without a file beside the DLL the embedded copy serves.
                GruffyLines.Load(Path.Combine(dir, "nowhere"));
                Assert.Contains(Host.LogSince(mark), l => l.Contains("Loaded Gruffy's lines from built-in lines (23 categories)"));

                // A file beside the DLL that fails to parse falls back to the embedded copy.
                File.WriteAllText(Path.Combine(dir, "gruffy_speech.json"), "{\"Greeting\": [\"Hel");
                mark = Host.Mark;
                GruffyLines.Load(dir);
                var broken = Host.LogSince(mark);
                Assert.Contains(broken, l => l.Contains("Failed to parse"));
                Assert.Contains(broken, l => l.Contains("Loaded Gruffy's lines from built-in lines (23 categories)"));
                Assert.NotNull(GruffyLines.Pick(SpeechType.Greeting));
            }
            finally { GruffyLines.Load(Path.GetDirectoryName(typeof(Plugin).Assembly.Location)); }
        }
    }
}

namespace GruffyAICompanion.Tests
{
    /// <summary>
    /// Runs ApplyPatches while Harmony's method lookup is made to fail for one name, showing that a
    /// missing target is skipped with a warning.
    /// </summary>
    public class PatchTargetTests
    {
        public PatchTargetTests() => Host.Load();

        /// <summary>
        /// A Harmony prefix on AccessTools.Method. For SetupDone it sets the result to null and
        /// returns false, which skips the real lookup; every other name runs normally.
        /// </summary>
        private static bool HideSetupDone(string name, ref MethodInfo __result)
        {
            if (name != "SetupDone") return true;
            __result = null;
            return false;
        }

        [Fact]
        public void APatchWhoseTargetIsMissingIsSkippedWithAWarning()
        {
            var applyPatches = typeof(Plugin).GetMethod("ApplyPatches", BindingFlags.Static | BindingFlags.NonPublic);
            var mod = new HarmonyLib.Harmony(Plugin.Guid);
            var test = new HarmonyLib.Harmony("tests.hide-target");
            // The four-parameter overload is picked explicitly because AccessTools.Method has
            // several.
            var lookup = typeof(HarmonyLib.AccessTools).GetMethod(nameof(HarmonyLib.AccessTools.Method),
                new[] { typeof(Type), typeof(string), typeof(Type[]), typeof(Type[]) });
            int mark = Host.Mark;
            // The plugin's patches are removed first, so ApplyPatches lays them again without
            // doubling any.
            mod.UnpatchAll(Plugin.Guid);
            test.Patch(lookup, prefix: new HarmonyLib.HarmonyMethod(typeof(PatchTargetTests).GetMethod(nameof(HideSetupDone),
                BindingFlags.Static | BindingFlags.NonPublic)));
            try
            {
                applyPatches.Invoke(null, null);
            }
            finally
            {
                // The hiding patch is removed even if ApplyPatches throws, so later lookups work
                // normally.
                test.UnpatchAll("tests.hide-target");
            }
            var log = Host.LogSince(mark);
            Assert.Contains(log, l => l.Contains("Hero mode: couldn't find PlayerDeathHead.SetupDone; that part is disabled."));
            // Exactly one warning, because only the hidden target was missed.
            Assert.Single(log, l => l.Contains("Hero mode:"));
            // The others were still applied.
            Assert.Equal(new Color(0.95f, 0.72f, 0.25f), SemiFunc.PlayerGetColorMain(null));
            // Patches again with the lookup restored, so other tests run against a fully patched
            // game.
            mod.UnpatchAll(Plugin.Guid);
            applyPatches.Invoke(null, null);
        }
    }
}
