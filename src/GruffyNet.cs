/*
 * Mirrors the host's Gruffy onto guests' machines over raw Photon events. Tick runs each frame on
 * every client: it hooks OnEvent once, then on the master client HostTick packs brain and body
 * state into a throttled, unreliable StateEvent, while SendSay, SendTumble and SendGone push
 * one-off reliable events. On guests, OnEvent filters by code range, magic marker and sender, and
 * OnState builds a single GruffyPuppet once the level and local avatar exist, then feeds it every
 * packet. The puppet field is the one shared piece of state, and DestroyPuppet clears it when we
 * are offline, become host, time out or receive GoneEvent.
 */
using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace GruffyAICompanion
{
    // ---------------------------------------------------------------
    // Lets other players in the room see Gruffy, since his whole mind
    // lives on the host's machine.
    //
    // The host streams a small packet of state (position, velocity,
    // what he's doing, his head) about 15 times a second, straight
    // over plain Photon events: no RPC hooking, nothing needs to be
    // registered. Everyone else builds one plain, local GameObject and
    // moves it to whatever arrives.
    // ---------------------------------------------------------------
    internal static class GruffyNet
    {
        /// <summary>
        /// Codes 171 to 174 must stay one unbroken block, because OnEvent accepts only StateEvent
        /// through GoneEvent.
        /// </summary>
        private const byte StateEvent = 171;   // state
        private const byte SayEvent = 172;     // what he just said
        private const byte TumbleEvent = 173;  // a ragdoll spill
        private const byte GoneEvent = 174;    // he's gone

        // Marks our events so other mods' photon events aren't mistaken
        // for Gruffy.
        private const int Magic = 0x47524646;

        // Bumped whenever the meaning of the state packet changes, so
        // mismatched versions don't misread each other.
        internal const int Protocol = 1;

        /// <summary>
        /// Packets per second; HostTick turns this into a gap of 1/15 s, about 0.067 s, between
        /// sends.
        /// </summary>
        private const float SendRate = 15f;

        // State flag bits.
        internal const int FlagSprint = 1;
        internal const int FlagCrouch = 2;
        internal const int FlagGrab = 4;
        internal const int FlagCrawl = 8;
        internal const int FlagVisible = 16;
        internal const int FlagLook = 32;
        internal const int FlagBeam = 64;
        internal const int FlagAlive = 128;
        internal const int FlagHero = 256;    // he's the last one standing (hero mode)

        /// <summary>
        /// Set once the handler is attached and never cleared here, so OnEvent is subscribed at
        /// most once.
        /// </summary>
        private static bool listening;
        private static float sendTimer;
        private static GruffyPuppet puppet;   // the host's Gruffy, as seen here

        private static bool warnedProtocol;
        /// <summary>
        /// Time.time before which a failed puppet build is not retried; it starts at zero, so the
        /// first attempt is immediate.
        /// </summary>
        private static float buildRetryAt;

        internal static GruffyPuppet Puppet => puppet;

        private static bool Online => SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom;

        internal static void Tick()
        {
            // NetworkingClient may not exist yet early on, so subscribing is retried each tick
            // until it does.
            if (!listening && PhotonNetwork.NetworkingClient != null)
            {
                PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
                listening = true;
            }

            // Single player, or we're the one in charge: no puppet.
            if (!Online || PhotonNetwork.IsMasterClient)
                DestroyPuppet();

            if (!Online)
                return;

            // The puppet is destroyed above before HostTick runs, so a guest promoted to master
            // drops its copy and starts sending from GruffyManager.Current instead.
            if (PhotonNetwork.IsMasterClient)
            {
                HostTick();
                return;
            }

            // We're a guest and the host's Gruffy has stopped arriving.
            if (puppet != null && puppet.TimedOut)
                DestroyPuppet();
        }

        internal static void DestroyPuppet()
        {
            if (puppet != null)
            {
                UnityEngine.Object.Destroy(puppet.gameObject);
                puppet = null;
            }
        }

        // ------------------------------------------------------------
        // Host side

        private static void HostTick()
        {
            GruffyBrain brain = GruffyManager.Current;
            if (brain == null || !brain.Initialized || brain.Body == null)
                return;

            // Unscaled time keeps the send rate independent of Time.timeScale. The timer is reset
            // rather than carried over, so any overshoot past zero is dropped and the real rate is
            // 15 per second or slightly less.
            sendTimer -= Time.unscaledDeltaTime;
            if (sendTimer > 0f)
                return;
            sendTimer = 1f / SendRate;

            GruffyBody body = brain.Body;

            // These bits must match the Has checks in GruffyPuppet.Update; a sprinting, visible,
            // living Gruffy, for example, sends 1 | 16 | 128 = 145.
            int flags = 0;
            if (body.LastSprinting) flags |= FlagSprint;
            if (body.LastCrouching) flags |= FlagCrouch;
            if (body.LastGrabbing) flags |= FlagGrab;
            if (body.Crawl) flags |= FlagCrawl;
            if (body.IsVisible) flags |= FlagVisible;
            if (body.LastLook.HasValue) flags |= FlagLook;
            if (body.LastGrabPoint.HasValue) flags |= FlagBeam;
            if (brain.IsAlive) flags |= FlagAlive;
            if (GruffyManager.GruffyIsLastStanding()) flags |= FlagHero;

            Vector3 pos = body.LastPosition;
            Vector3 vel = body.LastVelocity;
            // Absent look and grab points go out as zero vectors, and the FlagLook and FlagBeam
            // bits tell the receiver whether they mean anything.
            Vector3 look = body.LastLook ?? Vector3.zero;
            Vector3 grab = body.LastGrabPoint ?? Vector3.zero;
            Vector3 head = brain.HeadPosition;

            // Fixed layout of 16 floats: 0-2 position, 3 yaw, 4-6 velocity, 7-9 look, 10-12 grab,
            // 13-15 head. OnState rejects shorter arrays, and GruffyPuppet.ApplyState reads these
            // exact indices.
            float[] v = {
                pos.x, pos.y, pos.z,
                body.LastTargetYaw,
                vel.x, vel.y, vel.z,
                look.x, look.y, look.z,
                grab.x, grab.y, grab.z,
                head.x, head.y, head.z
            };

            // OnState indexes into the payload order [Magic, Protocol, flags, v, color index, head
            // view id]. It goes unreliable because each packet supersedes the last, and the
            // puppet's dead reckoning covers a lost one.
            Send(StateEvent, new object[] { Magic, Protocol, flags, v, brain.ColorIndex, brain.HeadViewId }, reliable: false);
        }

        internal static void SendSay(string text)
        {
            if (!Online || !PhotonNetwork.IsMasterClient || string.IsNullOrEmpty(text))
                return;
            // Speech, tumbles and removal are one-off events that no later packet repeats, so they
            // are sent reliable.
            Send(SayEvent, new object[] { Magic, text }, reliable: true);
        }

        internal static void SendTumble(float duration)
        {
            if (!Online || !PhotonNetwork.IsMasterClient)
                return;
            Send(TumbleEvent, new object[] { Magic, duration }, reliable: true);
        }

        internal static void SendGone()
        {
            if (!Online || !PhotonNetwork.IsMasterClient)
                return;
            Send(GoneEvent, new object[] { Magic }, reliable: true);
        }

        /// <summary>
        /// Events go to Others only, so the host never receives its own packets. Exceptions are
        /// logged and swallowed, so a failed send never breaks the calling frame.
        /// </summary>
        private static void Send(byte code, object content, bool reliable)
        {
            try
            {
                var options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
                PhotonNetwork.RaiseEvent(
                    code,
                    content,
                    options,
                    reliable ? SendOptions.SendReliable : SendOptions.SendUnreliable);
            }
            catch (Exception ex)
            {
                Plugin.Debug("Gruffy network send failed: " + ex.Message);
            }
        }

        // ------------------------------------------------------------
        // Guest side

        private static void OnEvent(EventData ev)
        {
            // A cheap code-range check runs before CustomData is touched, and all other events
            // pass through untouched.
            if (ev.Code < StateEvent || ev.Code > GoneEvent)
                return;

            try
            {
                object[] data = ev.CustomData as object[];
                // data[0] must be the boxed int Magic; anything else, including a null or empty
                // payload, is ignored.
                if (data == null || data.Length == 0 || !(data[0] is int id) || id != Magic)
                    return;

                // Only the host's Gruffy is shown, and only to guests.
                if (PhotonNetwork.IsMasterClient)
                    return;
                if (PhotonNetwork.MasterClient != null && ev.Sender != PhotonNetwork.MasterClient.ActorNumber)
                    return;

                switch (ev.Code)
                {
                    case StateEvent:
                        OnState(data);
                        break;
                    case SayEvent:
                        // Say and Tumble events that arrive before the first state packet has
                        // built the puppet are dropped.
                        if (puppet != null && data.Length > 1 && data[1] is string text)
                            puppet.Say(text);
                        break;
                    case TumbleEvent:
                        if (puppet != null && data.Length > 1 && data[1] is float seconds)
                            puppet.Tumble(seconds);
                        break;
                    // A later state packet rebuilds the puppet, because OnState creates one
                    // whenever puppet is null.
                    case GoneEvent:
                        DestroyPuppet();
                        break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Debug("Gruffy network receive failed: " + ex.Message);
            }
        }

        private static void OnState(object[] data)
        {
            // Every index and type read below is checked first, and a malformed packet is dropped
            // silently.
            if (data.Length < 6
                || !(data[1] is int protocol)
                || !(data[2] is int flags)
                || !(data[3] is float[] v)
                || v.Length < 16)
                return;

            if (protocol != Protocol)
            {
                // Warns only once per session, since a mismatch would otherwise log at the
                // 15-per-second send rate.
                if (!warnedProtocol)
                {
                    warnedProtocol = true;
                    Plugin.Log.LogWarning(
                        $"The host has a different version of Gruffy (network protocol {protocol}, yours is {Protocol}). Update so you both match to see him.");
                }
                return;
            }

            // Wrong or missing types fall back to -1, which GruffyPuppet.ColorFor maps to no
            // colour, and to 0, which the puppet treats as no head.
            int colorIndex = data[4] is int c ? c : -1;
            int headId = data[5] is int h ? h : 0;

            if (puppet == null)
            {
                // Until the level is generated and the local avatar exists, packets are dropped
                // and the next one tries again; after a failed build, attempts pause for 5
                // seconds.
                if (!WorldReady() || Time.time < buildRetryAt)
                    return;

                var go = new GameObject("Gruffy (host's)");
                var built = go.AddComponent<GruffyPuppet>();
                // A failed build destroys the half-made object so nothing is left behind, then
                // logs once per retry window.
                if (!built.Build(colorIndex, out string error))
                {
                    UnityEngine.Object.Destroy(go);
                    buildRetryAt = Time.time + 5f;
                    Plugin.Log.LogError("Couldn't build the host's Gruffy: " + error);
                    return;
                }

                puppet = built;
                Plugin.Log.LogInfo("The host's Gruffy is here.");
            }

            // This also runs on the packet that did the building, so the new puppet's first shown
            // position is this packet's position.
            puppet.ApplyState(flags, v, headId);
        }

        private static bool WorldReady()
        {
            // GruffyPuppet.Build takes PlayerAvatar.instance and its visuals, so both must exist
            // before a build is tried.
            return LevelGenerator.Instance != null
                && LevelGenerator.Instance.Generated
                && PlayerAvatar.instance != null
                && PlayerAvatar.instance.playerAvatarVisuals != null;
        }
    }
}
