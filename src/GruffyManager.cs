using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GruffyAICompanion
{
    // Owns the companion lifecycle: spawns him when a run is ready, removes him
    // when the level is gone, and handles the runtime hotkey.
    internal class GruffyManager : MonoBehaviour
    {
        private const float SpawnDelay = 2.0f;
        private const int MaxAttemptsPerLevel = 3;
        /// <summary>
        /// Set in Awake, so the most recent manager wins.
        /// </summary>
        private static GruffyManager instance;

        private GruffyBrain gruffy;  // null when absent
        private float readyTimer;
        private float retryTimer;
        private int attempts;
        private LevelGenerator levelSeen;
        private float errorLogCooldown;
        private string lastAbsentReason;

        private void Awake()
        {
            instance = this;
        }

        /// <summary>
        /// Unity's overloaded == makes a destroyed brain compare equal to null, so this never hands
        /// out a destroyed object.
        /// </summary>
        internal static GruffyBrain Current => instance != null && instance.gruffy != null ? instance.gruffy : null;

        // True only when no human avatar in the player list is still enabled.
        internal static bool AllHumansDead()
        {
            List<PlayerAvatar> list = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
            // A missing or empty player list counts as not all dead, so GruffyIsLastStanding stays
            // false before any players exist.
            if (list == null || list.Count == 0) return false;

            foreach (PlayerAvatar player in list)
            {
                if (player != null && !player.isDisabled) return false;
            }

            return true;
        }

        // True only when hero mode is on, this client decides, the round is a
        // level, Gruffy is alive, and no human is.
        internal static bool GruffyIsLastStanding()
        {
            GruffyBrain current = Current;
            return Plugin.HeroMode.Value
                && SemiFunc.IsMasterClientOrSingleplayer()
                && SemiFunc.RunIsLevel()
                && current != null
                && current.IsAlive
                && AllHumansDead();
        }

        // The camera's fallback target while the local human is dead: our own
        // Gruffy when he's the last one standing, else the networked puppet.
        internal static bool HeroSpectateTarget(out Transform target)
        {
            target = null;
            if (GruffyIsLastStanding())
            {
                target = Current.SpectateTarget;
                return true;
            }
            GruffyPuppet proxy = GruffyNet.Puppet;
            PlayerAvatar human = PlayerAvatar.instance;
            // Clients without their own Gruffy follow the networked puppet, but only while the
            // local human is dead.
            if (Plugin.HeroMode.Value && proxy != null && proxy.HeroActive && proxy.Alive
                && human != null && human.isDisabled)
            {
                target = proxy.SpectateTarget;
                return true;
            }
            return false;
        }

        internal static void SetEnabled(bool enabled)
        {
            Plugin.GruffyEnabled.Value = enabled;
            Plugin.Log.LogInfo(enabled ? "Gruffy enabled." : "Gruffy disabled.");

            if (instance == null) return;

            if (!enabled && instance.gruffy != null)
            {
                instance.gruffy.Leave();
            }
            else if (enabled)
            {
                // Re-enabling after a failed level gets fresh spawn attempts.
                instance.attempts = 0;
                instance.retryTimer = 0f;
            }
        }

        private void Update()
        {
            // Unscaled time keeps the throttle running every frame, also while the game is paused.
            errorLogCooldown -= Time.unscaledDeltaTime;
            try
            {
                HandleHotkey();
                Tick();
                GruffyNet.Tick();
            }
            catch (Exception e)
            {
                // At most one error is logged per 5 seconds. An exception in HandleHotkey skips
                // both ticks for that frame.
                if (errorLogCooldown <= 0f)
                {
                    errorLogCooldown = 5f;
                    Plugin.Log.LogError("Gruffy manager error: " + e);
                }
            }
        }

        private void HandleHotkey()
        {
            Keyboard keyboard = Keyboard.current;
            Key key = Plugin.ToggleKey.Value;
            // Key.None turns the hotkey off.
            if (keyboard == null || key == Key.None) return;

            // Don't steal keypresses while someone is typing in chat.
            if (ChatManager.instance != null && ChatManager.instance.chatActive) return;

            if (keyboard[key].wasPressedThisFrame)
                SetEnabled(!Plugin.GruffyEnabled.Value);
        }

        private void Tick()
        {
            // Level changed out from under us: forget the old attempt budget.
            if (LevelGenerator.Instance != levelSeen)
            {
                // Also fires on the first level seen, since levelSeen starts null. The puppet is
                // destroyed whether or not this client hosts Gruffy.
                levelSeen = LevelGenerator.Instance;
                GruffyNet.DestroyPuppet();
                attempts = 0;
                readyTimer = 0f;
                retryTimer = 0f;
                if (gruffy != null)
                {
                    // A fresh generation means a fresh start.
                    Destroy(gruffy.gameObject);
                    gruffy = null;
                }
            }

            bool worldReady = WorldReady();
            bool want = Plugin.GruffyEnabled.Value && worldReady && ModeAllowed();
            ReportWhyAbsent();

            if (!want)
            {
                readyTimer = 0f;
                // Leaving a running world is a walk; a world that's gone is an
                // instant vanish.
                if (!worldReady) attempts = 0;
                // IsLeaving stops Leave from being called again on every frame while he walks out.
                if (gruffy != null && !gruffy.IsLeaving)
                {
                    if (!worldReady)
                        Destroy(gruffy.gameObject);
                    else
                        gruffy.Leave();
                }
                return;
            }

            if (gruffy != null) return;
            if (retryTimer > 0f)
            {
                // readyTimer isn't reset after a failed spawn, so the next attempt comes as soon
                // as this wait runs out.
                retryTimer -= Time.deltaTime;
                return;
            }
            if (attempts >= MaxAttemptsPerLevel) return;

            PlayerAvatar player = PlayerAvatar.instance;
            // WorldReady has already proved the avatar exists. Returning here pauses readyTimer
            // rather than resetting it.
            if (player.isDisabled || player.isTumbling) return; // dead or mid-fall: not ready

            // Window to finish loading in before we start asking where things are.
            readyTimer += Time.deltaTime;
            if (readyTimer < SpawnDelay) return;

            Spawn(player);
        }

        private void Spawn(PlayerAvatar player)
        {
            // Counted before Initialize runs, so an attempt that throws still uses up the budget.
            attempts++;
            GameObject host = new GameObject("Gruffy");
            GruffyBrain brain = host.AddComponent<GruffyBrain>();

            if (brain.Initialize(player, out string failReason))
            {
                gruffy = brain;
                Plugin.Log.LogInfo($"Gruffy spawned at {host.transform.position}.");
                return;
            }

            // Failed: don't leave a dead husk lying around.
            Destroy(host);
            // With three attempts and this wait, a level gets its tries about 5 s apart, after the
            // first 2 s settling delay.
            retryTimer = 5f;

            // Lobby/shop with no walkable floor under the spawn is permanent, not a
            // load miss: stop retrying there and say why once.
            if (!SemiFunc.RunIsLevel() && failReason != null && failReason.Contains("navmesh"))
            {
                // Filling the budget stops retries until the level changes, the world goes away,
                // or Gruffy is re-enabled. The check depends on Initialize's reason text
                // containing "navmesh".
                attempts = MaxAttemptsPerLevel;
                Plugin.Log.LogInfo("Gruffy is sitting this area out (nowhere for him to walk here).");
            }
            else
            {
                Plugin.Log.LogError($"Gruffy couldn't spawn (attempt {attempts}/{MaxAttemptsPerLevel}): {failReason}");
            }
        }

        // A level is generated, the game is in a playing state, and the local
        // player and current level exist.
        private static bool WorldReady()
        {
            if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) return false;
            if (GameDirector.instance == null) return false;

            GameDirector.gameState state = GameDirector.instance.currentState;
            // Win still counts as playing, so Gruffy stays through the end of a round.
            bool playing = state == GameDirector.gameState.Play || state == GameDirector.gameState.Win;
            if (!playing) return false;

            return PlayerAvatar.instance != null
                && PlayerAvatar.instance.playerAvatarVisuals != null
                && RunManager.instance != null
                && RunManager.instance.levelCurrent != null;
        }

        // Nobody else is in the session: offline play, or a hosted room with a
        // single player.
        internal static bool SoloSession()
        {
            if (!SemiFunc.IsMultiplayer()) return true;
            // In multiplayer, a client that isn't the host is never solo.
            if (!SemiFunc.IsMasterClient()) return false;

            int avatarCount = GameDirector.instance != null ? GameDirector.instance.PlayerList.Count : 0;
            Room room = PhotonNetwork.CurrentRoom;
            // The larger of the avatar count and the room count is used, so players still loading
            // are counted. One avatar with 2 in the room gives 2, which is not solo.
            if (room != null) avatarCount = Mathf.Max(avatarCount, room.PlayerCount);
            return avatarCount <= 1;
        }

        // Level rounds, the shop between levels, and the lobby.
        private static bool PlaceAllowed()
        {
            return SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby();
        }

        private static bool ModeAllowed()
        {
            if (!PlaceAllowed()) return false;

            // Solo sessions always get him. With other players, only the host
            // brings him, and only when AllowInMultiplayer is on.
            if (SoloSession()) return true;
            return Plugin.AllowInMultiplayer.Value && SemiFunc.IsMasterClient();
        }

        private void ReportWhyAbsent()
        {
            string reason = null;
            if (!Plugin.GruffyEnabled.Value)
                reason = "Gruffy is switched off";
            else if (WorldReady() && PlaceAllowed() && !ModeAllowed())
                reason = SemiFunc.IsMasterClient()
                    ? "other players are in the lobby and AllowInMultiplayer is off"
                    : "you're not the host. If the host brings Gruffy, you'll see theirs";

            // Logged only when the reason changes. A null reason resets it, so the next absence is
            // logged again.
            if (reason != lastAbsentReason)
            {
                lastAbsentReason = reason;
                if (reason != null)
                    Plugin.Log.LogInfo($"Gruffy isn't spawning: {reason}.");
            }
        }
    }
}
