/*
 * Loads the mod as a BepInEx plugin. On Awake it binds and migrates each setting into static
 * ConfigEntry fields that the rest of the mod reads, and loads Gruffy's lines from the plugin
 * folder. It then creates a persistent manager object, applies Harmony patches one at a time, and
 * adds menu buttons when MenuLib is present. Awake's order matters: Log is set before BindConfig,
 * whose migrations log, and settings are bound before the line loader, manager and patches start.
 * The static Instance and Log fields expose the plugin and its logger, and Stamp and Debug are
 * small logging helpers.
 */
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using GruffyAICompanion.Patches;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

[assembly: IgnoresAccessChecksTo("Assembly-CSharp")]
[assembly: IgnoresAccessChecksTo("Photon3Unity3D")]
[assembly: IgnoresAccessChecksTo("PhotonRealtime")]
[assembly: IgnoresAccessChecksTo("PhotonUnityNetworking")]
[assembly: IgnoresAccessChecksTo("UnityEngine.CoreModule")]
[assembly: IgnoresAccessChecksTo("UnityEngine.PhysicsModule")]
[assembly: IgnoresAccessChecksTo("UnityEngine.AudioModule")]
[assembly: IgnoresAccessChecksTo("Unity.TextMeshPro")]
[assembly: IgnoresAccessChecksTo("Unity.InputSystem")]

namespace GruffyAICompanion
{
    /// <summary>
    /// The MenuLib and ExtractionPointConfirmButton dependencies are soft, so the plugin loads
    /// without them, and BepInEx loads them first when they are installed.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(MenuLibGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.github.zehsteam.ExtractionPointConfirmButton", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in ApplyPatches.
        /// </summary>
        public const string Guid = "gruffy.aicompanion";
        public const string Name = "Gruffy AI Companion";
        public const string Version = "1.2.1";
        /// <summary>
        /// Used both in the dependency attribute and in Awake's Chainloader lookup, so both places
        /// see the same string.
        /// </summary>
        internal const string MenuLibGuid = "nickklmao.menulib";

        /// <summary>
        /// Assigned in Awake and null until the plugin has woken.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Set to the plugin's own logger at the start of Awake; Debug and the migrations write
        /// through it.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        // General
        internal static ConfigEntry<bool> GruffyEnabled;
        /// <summary>
        /// Also shown in Awake's log messages as the fallback when no menu button is added.
        /// </summary>
        internal static ConfigEntry<Key> ToggleKey;
        /// <summary>
        /// Forced to true once for existing configs by MigrateConfigMultiplayer.
        /// </summary>
        internal static ConfigEntry<bool> AllowInMultiplayer;
        /// <summary>
        /// Checked by Debug on every call; when off, debug messages are dropped.
        /// </summary>
        internal static ConfigEntry<bool> DebugLogging;

        // Behavior
        internal static ConfigEntry<float> FollowMinDistance;
        /// <summary>
        /// FollowMinDistance, FollowMaxDistance and ScoutRadius are the entries MigrateConfig may
        /// rewrite from old defaults.
        /// </summary>
        internal static ConfigEntry<float> FollowMaxDistance;
        internal static ConfigEntry<float> CatchUpTeleportDistance;
        internal static ConfigEntry<bool> CollectValuables;
        internal static ConfigEntry<float> CollectRadius;
        internal static ConfigEntry<string> CollectSizes;
        internal static ConfigEntry<bool> ProtectCarriedItems;
        internal static ConfigEntry<bool> FleeFromEnemies;
        internal static ConfigEntry<float> FleeTriggerDistance;
        internal static ConfigEntry<bool> SmashGnomes;
        internal static ConfigEntry<bool> Scouting;
        internal static ConfigEntry<float> ScoutRadius;
        internal static ConfigEntry<float> WalkSpeed;
        internal static ConfigEntry<float> SprintSpeed;

        // Hero mode
        internal static ConfigEntry<bool> HeroMode;
        internal static ConfigEntry<bool> GruffyCanDie;
        /// <summary>
        /// Clamped by BepInEx to 10–1000 through the AcceptableValueRange given in BindConfig.
        /// </summary>
        internal static ConfigEntry<int> GruffyMaxHealth;
        internal static ConfigEntry<float> GruffyDamageTaken;

        // Voice / personality
        internal static ConfigEntry<bool> VoiceEnabled;
        internal static ConfigEntry<int> VoicePitch;
        internal static ConfigEntry<float> VoiceVolume;
        internal static ConfigEntry<float> SpeechSpeed;
        internal static ConfigEntry<bool> ShowSubtitles;
        internal static ConfigEntry<float> IdleChatterMin;
        internal static ConfigEntry<float> IdleChatterMax;
        internal static ConfigEntry<float> JokeChance;
        internal static ConfigEntry<bool> DarkJokes;
        internal static ConfigEntry<bool> DirtyJokes;
        internal static ConfigEntry<bool> TrashTalk;

        // Look
        internal static ConfigEntry<int> ColorIndex;
        internal static ConfigEntry<bool> CopyPlayerCosmetics;
        internal static ConfigEntry<bool> HeadLight;

        // In-game menu
        internal static ConfigEntry<Vector2> MainMenuButtonPos;
        /// <summary>
        /// The three menu positions are bound after the migrations run and are never touched by
        /// them.
        /// </summary>
        internal static ConfigEntry<Vector2> LobbyButtonPos;
        internal static ConfigEntry<Vector2> EscapeButtonPos;

        private void Awake()
        {
            // Instance and Log are assigned first because BindConfig's migrations write to Log.
            Instance = this;
            Log = Logger;
            BindConfig();
            // Info.Location is this plugin's DLL path, so the lines are loaded from the folder the
            // DLL sits in.
            GruffyLines.Load(Path.GetDirectoryName(Info.Location));

            var manager = new GameObject("GruffyAICompanion.Manager");
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes, and
            // DontDestroyOnLoad keeps it, with its GruffyManager, alive across level loads.
            manager.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(manager);
            manager.AddComponent<GruffyManager>();

            // Runs after BindConfig, so any setting a patch reads already exists when the patch
            // first fires.
            ApplyPatches();

            // The menu button is soft-dependent on MenuLib; the toggle key always works too.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(MenuLibGuid))
            {
                // Any exception from registration becomes a warning, so Awake still reaches its
                // final log line.
                try
                {
                    GruffyMenu.Register();
                    Log.LogInfo("MenuLib found: Gruffy buttons added to the main, lobby and pause menus.");
                }
                catch (System.Exception e)
                {
                    // MenuLib's internals shift between versions; never let that break the mod.
                    Log.LogWarning($"MenuLib is installed but the Gruffy buttons could not be added " +
                                   $"({e.Message}). Use the {ToggleKey.Value} key instead.");
                }
            }
            else
                Log.LogInfo($"MenuLib not installed: press {ToggleKey.Value} in game to add or remove Gruffy.");

            // Reports the GruffyEnabled value as loaded from the config file, e.g. "Gruffy AI
            // Companion 1.2.1 loaded. Gruffy is ON."
            Log.LogInfo($"{Name} {Version} loaded. Gruffy is {(GruffyEnabled.Value ? "ON" : "OFF")}.");
        }

        // Each patch in GruffyPatches is applied only if its target is found in the game's
        // assembly; a method with renamed members is skipped with a warning instead of
        // breaking the mod.
        private static void ApplyPatches()
        {
            // One Harmony instance under the plugin Guid owns every patch applied here.
            var harmony = new Harmony(Guid);
            // Only non-public static methods of GruffyPatches are scanned; public or instance
            // methods are not patched in by this loop.
            foreach (var method in typeof(GruffyPatches).GetMethods(
                         System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static))
            {
                var attrs = method.GetCustomAttributes(typeof(HarmonyPatch), false);
                // Helper methods without a HarmonyPatch attribute are skipped.
                if (attrs.Length == 0) continue;
                // Only the first HarmonyPatch attribute counts; its info supplies the target's
                // declaring type and method name.
                var info = ((HarmonyPatch)attrs[0]).info;
                try
                {
                    // No argument types are passed, so the target is looked up by name alone.
                    var target = AccessTools.Method(info.declaringType, info.methodName);
                    // A null result skips just this patch, and the loop goes on with the others.
                    if (target == null)
                    {
                        Log.LogWarning($"Hero mode: couldn't find {info.declaringType?.Name}.{info.methodName}; that part is disabled.");
                        continue;
                    }
                    var hm = new HarmonyMethod(method);
                    // Know whether it's a prefix or a postfix up front (reflection call here,
                    // not per frame).
                    var isPrefix = method.GetCustomAttributes(typeof(HarmonyPrefix), false).Length > 0;
                    // Any method not marked HarmonyPrefix is applied as a postfix.
                    if (isPrefix) harmony.Patch(target, prefix: hm);
                    else harmony.Patch(target, postfix: hm);
                }
                catch (System.Exception e)
                {
                    // Any exception while resolving or patching is logged and the loop continues,
                    // so one failed patch leaves the rest applied.
                    Log.LogWarning($"Hero mode: patching {info.declaringType?.Name}.{info.methodName} failed ({e.Message}).");
                }
            }
        }

        // Older versions shipped with different distance defaults; move anyone who had the
        // old defaults over.
        private void MigrateConfig()
        {
            // The version key defaults to 1, so a config file written before the key existed, or a
            // brand-new one, starts at version 1 and runs this step.
            var version = Config.Bind("Internal", "ConfigVersion", 1, "Used to update old settings. Don't change.");
            if (version.Value >= 2) return;

            // Only values still equal to an old default are moved, and custom values are kept. For
            // example, FollowMinDistance 3 becomes 5 while 4 stays 4. On a fresh config the new
            // defaults of 5, 16 and 35 are already in place, so nothing changes.
            if (Mathf.Approximately(FollowMinDistance.Value, 3f)) FollowMinDistance.Value = 5f;
            if (Mathf.Approximately(FollowMaxDistance.Value, 9f)) FollowMaxDistance.Value = 16f;
            if (Mathf.Approximately(ScoutRadius.Value, 25f)) ScoutRadius.Value = 35f;

            // Storing 2 makes this step run once; later loads return at the check above.
            version.Value = 2;
            Log.LogInfo("Updated Gruffy's settings: he now keeps more distance and scouts farther on his own.");
        }

        // Older versions kept Gruffy out of multiplayer lobbies; switch that on once for everyone.
        private void MigrateConfigMultiplayer()
        {
            // Binding the same section and key again returns the entry MigrateConfig used, so a
            // version-1 file steps to 2 there and then to 3 here within one load.
            var version = Config.Bind("Internal", "ConfigVersion", 1, "Used to update old settings. Don't change.");
            if (version.Value >= 3) return;

            // Overwrites a saved false once. After version 3 is stored, a player who turns the
            // setting off again keeps that choice.
            AllowInMultiplayer.Value = true;
            version.Value = 3;
            Log.LogInfo("Updated Gruffy's settings: he now joins multiplayer lobbies, and everyone with the mod can see him.");
        }

        /// <summary>
        /// Binds every setting, creating it with the given default when the config file lacks it.
        /// The migrations run only after the entries they rewrite are bound, since those fields are
        /// null before that.
        /// </summary>
        private void BindConfig()
        {
            GruffyEnabled = Config.Bind("General", "GruffyEnabled", true,
                "Bring Gruffy along. The 'Gruffy' menu button and the toggle key flip this.");
            ToggleKey = Config.Bind("General", "ToggleKey", Key.F8,
                "Keyboard key that adds or removes Gruffy while playing.");
            AllowInMultiplayer = Config.Bind("General", "AllowInMultiplayer", true,
                "Bring Gruffy into lobbies with other players (the host's setting decides). " +
                "Everyone who has this mod sees and hears him; players without it just see loot floating to the cart.");
            DebugLogging = Config.Bind("General", "DebugLogging", false,
                "Write Gruffy's decisions to the BepInEx log.");

            FollowMinDistance = Config.Bind("Behavior", "FollowMinDistance", 5f,
                "Gruffy tries not to get closer to you than this (meters).");
            FollowMaxDistance = Config.Bind("Behavior", "FollowMaxDistance", 16f,
                "Gruffy comes back toward you when he gets farther than this (meters).");
            CatchUpTeleportDistance = Config.Bind("Behavior", "CatchUpTeleportDistance", 40f,
                "If Gruffy gets lost this far away (and you can't see him), he hops back near you.");
            CollectValuables = Config.Bind("Behavior", "CollectValuables", true,
                "Gruffy picks up valuables near you and hauls them to the cart.");
            CollectRadius = Config.Bind("Behavior", "CollectRadius", 14f,
                "Gruffy only goes for valuables within this distance of YOU, so he stays nearby.");
            CollectSizes = Config.Bind("Behavior", "CollectSizes", "Tiny,Small,Medium",
                "Valuable sizes Gruffy will carry. Options: Tiny, Small, Medium, Big, Wide, Tall, VeryTall.");
            ProtectCarriedItems = Config.Bind("Behavior", "ProtectCarriedItems", true,
                "Valuables can't break while Gruffy is holding them. Turn off for chaos.");
            FleeFromEnemies = Config.Bind("Behavior", "FleeFromEnemies", true,
                "Gruffy runs away screaming when a monster gets close.");
            FleeTriggerDistance = Config.Bind("Behavior", "FleeTriggerDistance", 9f,
                "How close a monster has to be before Gruffy panics (meters).");
            SmashGnomes = Config.Bind("Behavior", "SmashGnomes", true,
                "Gnomes wreck valuables, so Gruffy grabs them with his beam and slams them into the floor until they pop.");
            Scouting = Config.Bind("Behavior", "Scouting", true,
                "Gruffy goes off on his own to search nearby rooms (and their cabinets) for loot, then brings it back.");
            ScoutRadius = Config.Bind("Behavior", "ScoutRadius", 35f,
                "How far from you Gruffy will roam when scouting for loot (meters).");
            WalkSpeed = Config.Bind("Behavior", "WalkSpeed", 2.6f, "Gruffy's walking speed (m/s).");
            SprintSpeed = Config.Bind("Behavior", "SprintSpeed", 5.2f, "Gruffy's running speed (m/s).");

            HeroMode = Config.Bind("Hero", "HeroMode", true,
                "Playing alone (single-player, or hosting a lobby nobody else has joined): Gruffy counts as " +
                "a living teammate. If you die while he's alive, the level isn't lost: he carries your head to " +
                "an extraction point and hauls loot into it until it cashes out and revives you. You spectate " +
                "Gruffy (press Interact to hop around as your head).");
            GruffyCanDie = Config.Bind("Hero", "GruffyCanDie", true,
                "Monsters can kill Gruffy. Throw his head into an extraction point while it cashes out to revive him.");
            // AcceptableValueRange makes BepInEx clamp out-of-range values, so a health of 5 in
            // the file is read as 10.
            GruffyMaxHealth = Config.Bind("Hero", "GruffyMaxHealth", 100, new ConfigDescription(
                "Gruffy's health.", new AcceptableValueRange<int>(10, 1000)));
            GruffyDamageTaken = Config.Bind("Hero", "GruffyDamageTaken", 0.75f, new ConfigDescription(
                "How much of a monster's damage Gruffy takes (1 = same as a player). Instant-kill attacks still kill him.",
                new AcceptableValueRange<float>(0.1f, 2f)));

            VoiceEnabled = Config.Bind("Voice", "VoiceEnabled", true,
                "Gruffy talks using the game's text-to-speech voice.");
            VoicePitch = Config.Bind("Voice", "VoicePitch", 150, new ConfigDescription(
                "Base pitch of Gruffy's TTS voice in Hz (players are around 220).",
                new AcceptableValueRange<int>(60, 400)));
            VoiceVolume = Config.Bind("Voice", "VoiceVolume", 1f, new ConfigDescription(
                "Volume multiplier for Gruffy's voice.", new AcceptableValueRange<float>(0f, 2f)));
            SpeechSpeed = Config.Bind("Voice", "SpeechSpeed", 0.7f, new ConfigDescription(
                "How fast Gruffy talks. 1 = the game's normal TTS speed (fast and hard to follow), lower = slower. " +
                "Takes effect on the next level.",
                new AcceptableValueRange<float>(0.4f, 1.5f)));
            ShowSubtitles = Config.Bind("Voice", "ShowSubtitles", true,
                "Show what Gruffy says above his head.");
            IdleChatterMin = Config.Bind("Voice", "IdleChatterMinSeconds", 45f,
                "Shortest wait between random idle comments.");
            IdleChatterMax = Config.Bind("Voice", "IdleChatterMaxSeconds", 110f,
                "Longest wait between random idle comments.");
            JokeChance = Config.Bind("Voice", "JokeChance", 0.4f, new ConfigDescription(
                "Chance that an idle comment is a dad joke instead (0 = never, 1 = always).",
                new AcceptableValueRange<float>(0f, 1f)));
            DarkJokes = Config.Bind("Voice", "DarkJokes", true,
                "Include dark-humor jokes.");
            DirtyJokes = Config.Bind("Voice", "DirtyJokes", true,
                "Include dirty jokes.");
            TrashTalk = Config.Bind("Voice", "TrashTalk", true,
                "When everyone else is dead and Gruffy is carrying the team, he talks trash about you. And gloats when he revives you.");

            ColorIndex = Config.Bind("Look", "ColorIndex", -1,
                "Gruffy's body color, as an index into the game's player color list. -1 = pick one at random each level.");
            CopyPlayerCosmetics = Config.Bind("Look", "CopyPlayerCosmetics", false,
                "Gruffy wears copies of YOUR hats and cosmetics.");
            HeadLight = Config.Bind("Look", "HeadLight", true,
                "Gruffy carries a small light so you can find him in the dark.");

            // Must follow the bindings above and run in this order, because the multiplayer step
            // reads the version that MigrateConfig may already have raised to 2.
            MigrateConfig();
            MigrateConfigMultiplayer();

            MainMenuButtonPos = Config.Bind("Menu", "MainMenuButtonPosition", new Vector2(550f, 30f),
                "Screen position of the 'Gruffy' button on the main menu. Move it if it overlaps another mod's button.");
            LobbyButtonPos = Config.Bind("Menu", "LobbyButtonPosition", new Vector2(186f, 70f),
                "Screen position of the 'Gruffy' button in the multiplayer lobby.");
            EscapeButtonPos = Config.Bind("Menu", "PauseMenuButtonPosition", new Vector2(126f, 124f),
                "Screen position of the 'Gruffy' button in the pause (Esc) menu.");
        }

        /// <summary>
        /// Seconds since the current level loaded, to one decimal place; 12.34 seconds gives
        /// "[12.3s]".
        /// </summary>
        internal static string Stamp() => $"[{Time.timeSinceLevelLoad:0.0}s]";

        internal static void Debug(string message)
        {
            // The null check lets Debug be called before BindConfig has run without throwing;
            // until then nothing is logged.
            if (DebugLogging != null && DebugLogging.Value) Log.LogInfo($"[debug] {message}");
        }
    }
}
