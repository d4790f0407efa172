/*
 * Checks the multiplayer side of the companion: a guest builds a puppet from packets the host
 * raises, the host streams those packets, and only a host brings him into a level. Each test
 * starts from Host.Fresh and collects every text passed to TTSVoice.Played, so speech packets can
 * be checked. Receive injects an event as if it came from a given actor and then steps one frame,
 * so every assertion after it sees the frame in which the packet was handled. State builds a state
 * payload in the slot order the packets use: marker, protocol, flags, float array, colour index,
 * head view ID.
 */
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace GruffyAICompanion.Tests
{
    public class NetTests : System.IDisposable
    {
        /// <summary>
        /// Expected in the first slot of every packet; the guest tests put other values there to
        /// check that such packets are ignored.
        /// </summary>
        private const int Magic = 0x47524646;
        private readonly List<string> spoken = new List<string>();

        /// <summary>
        /// xUnit builds a new instance for each test, so the host is reset and the spoken list
        /// starts empty every time.
        /// </summary>
        public NetTests()
        {
            Host.Fresh();
            TTSVoice.Played += Heard;
        }

        public void Dispose()
        {
            TTSVoice.Played -= Heard;
            // Leaving the room keeps the simulated session from carrying into the next test.
            PhotonNetwork.LeaveRoom();
        }

        private void Heard(TTSVoice voice, string text, int pitch, int ms) => spoken.Add(text);

        // This client as a guest (actor 2) in the host's (actor 1) room, on a fresh level.
        private static void AsGuest()
        {
            PhotonNetwork.Simulate(2, 1, 2);
            HostGame.LoadLevel(Level.KindLevel);
            // One frame is stepped so that the level load is processed before any packet is
            // delivered.
            Engine.Frame();
        }

        /// <summary>
        /// The puppet is looked up by name, so null covers both "never made" and "already
        /// destroyed".
        /// </summary>
        private static GameObject Puppet => GameObject.Find("Gruffy (host's)");

        private static void Receive(byte code, object data, int sender = 1)
        {
            // Sender defaults to 1, the host's actor number; the test with sender 3 expects
            // packets from any other actor to be dropped.
            PhotonNetwork.NetworkingClient.Deliver(new EventData { Code = code, CustomData = data, Sender = sender });
            Engine.Frame();
        }

        /// <summary>
        /// Floats 0 to 2 carry the position; with 16 or more floats, 13 to 15 carry a second point
        /// one unit higher, e.g. (2, 0, 3) gives v[13..15] = 2, 1, 3. Colour index is always 2.
        /// </summary>
        private static object[] State(Vector3 at, int flags = GruffyNet.FlagVisible | GruffyNet.FlagAlive, int protocol = 1,
            int floats = 16, int headId = 0)
        {
            var v = new float[floats];
            v[0] = at.x; v[1] = at.y; v[2] = at.z;
            // Shorter arrays leave out the second point; the 15-float payload is used to check
            // that short packets are rejected.
            if (floats >= 16) { v[13] = at.x; v[14] = at.y + 1f; v[15] = at.z; }
            return new object[] { Magic, protocol, flags, v, 2, headId };
        }

        [Fact]
        public void AGuestShowsTheHostsGruffyFromHisPackets()
        {
            AsGuest();
            int mark = Host.Mark;
            Receive(171, State(new Vector3(2f, 0f, 3f)));
            Assert.NotNull(Puppet);
            Assert.Contains(Host.LogSince(mark), l => l.Contains("The host's Gruffy is here."));
            // Thirty packets, each followed by a frame, give the puppet time to reach the new
            // spot; only getting within 0.3 units is required.
            for (int i = 0; i < 30; i++) Receive(171, State(new Vector3(2f, 0f, 6f)));
            Assert.True(Vector3.Distance(Puppet.transform.position, new Vector3(2f, 0f, 6f)) < 0.3f);
            // The colour index 2 from the payload must show up as the body tint.
            Assert.Equal(MetaManager.instance.colors[2].color,
                Puppet.GetComponentsInChildren<Renderer>(true).First(r => r.name == "mesh_body").material.GetColor(Shader.PropertyToID("_AlbedoColor")));

            // Codes 172, 173 and 174 carry a spoken line, a tumble with a float, and removal; each
            // still starts with the marker.
            Receive(172, new object[] { Magic, "Heard this over the wire." });
            Assert.Contains("Heard this over the wire.", spoken);
            Receive(173, new object[] { Magic, 1.5f });
            Assert.True(Puppet.GetComponent<GruffyBody>().IsTumbling);
            Receive(174, new object[] { Magic });
            // Unity destroys objects at the end of a frame, so one more frame is needed before the
            // find returns null.
            Engine.Frame();
            Assert.Null(Puppet);
        }

        [Fact]
        public void ForeignShortOrWrongVersionPacketsAreDroppedAndAMismatchIsWarnedOnce()
        {
            AsGuest();
            // Each of these three packets fails one check: wrong marker, a sender other than the
            // host, and 15 floats.
            Receive(171, new object[] { 12345, 1, 0, new float[16], 0, 0 });
            Receive(171, State(Vector3.zero), sender: 3);
            Receive(171, State(Vector3.zero, floats: 15));
            Assert.Null(Puppet);
            int mark = Host.Mark;
            // Both protocol 2 packets are dropped, but the warning naming both protocols must be
            // logged only once.
            Receive(171, State(Vector3.zero, protocol: 2));
            Receive(171, State(Vector3.zero, protocol: 2));
            Assert.Null(Puppet);
            Assert.Single(Host.LogSince(mark), l => l.Contains("The host has a different version of Gruffy (network protocol 2, yours is 1)"));
        }

        [Fact]
        public void ThePuppetGoesWhenThePacketsStopForFourSeconds()
        {
            AsGuest();
            Receive(171, State(Vector3.zero));
            // At 3.5 s without packets he stays; the next second crosses the four-second mark and
            // he must be gone.
            Engine.Run(3.5f);
            Assert.NotNull(Puppet);
            Engine.Run(1f);
            Assert.Null(Puppet);
        }

        [Fact]
        public void HisHeadIsShownFromItsViewIdButAnIdInUseIsNotRetried()
        {
            AsGuest();
            int mark = Host.Mark;
            // ID 2001 is taken; eleven packets carrying it must log the failure once and not try
            // again.
            Receive(171, State(Vector3.zero, headId: 2001));
            for (int i = 0; i < 10; i++) Receive(171, State(Vector3.zero, headId: 2001));
            Assert.Single(Host.LogSince(mark), l => l.Contains("Couldn't show Gruffy's head: network ID 2001 is already in use"));

            // A free ID brings up the head under that view ID, and a later ID of 0 removes it.
            Receive(171, State(Vector3.zero, headId: 1101));
            Engine.Frame();
            Assert.Equal("Gruffy Death Head", PhotonView.Find(1101).name);
            Receive(171, State(Vector3.zero, headId: 0));
            Engine.Frame();
            Assert.Null(PhotonView.Find(1101));
        }

        [Fact]
        public void TheHostStreamsHimFifteenTimesASecondWithHisFlags()
        {
            // Here this client is actor 1 and hosts, with a second player present to receive the
            // stream.
            PhotonNetwork.Simulate(1, 1, 2);
            HostGame.LoadLevel(Level.KindLevel);
            var sent = new List<(object data, RaiseEventOptions options)>();
            System.Action<byte, object, RaiseEventOptions> listen = (code, data, options) => { if (code == 171) sent.Add((data, options)); };
            PhotonNetwork.Sent += listen;
            try
            {
                // The first 3 s cover the two-second spawn delay; clearing afterwards counts only
                // the next 2 s.
                Engine.Run(3f);
                sent.Clear();
                Engine.Run(2f);
                // About 15 a second: the timer restarts on the frame it runs out, so at 60 frames a second it may take five.
                Assert.InRange(sent.Count, 24, 31);
                var last = (object[])sent.Last().data;
                Assert.Equal(Magic, last[0]);
                Assert.Equal(GruffyNet.Protocol, last[1]);
                int flags = (int)last[2];
                // Masking with all three flags requires visible and alive set and hero clear,
                // ignoring any other bits.
                Assert.Equal(GruffyNet.FlagVisible | GruffyNet.FlagAlive, flags & (GruffyNet.FlagVisible | GruffyNet.FlagAlive | GruffyNet.FlagHero));
                Assert.Equal(16, ((float[])last[3]).Length);
                Assert.All(sent, s => Assert.Equal(ReceiverGroup.Others, s.options.Receivers));
            }
            finally { PhotonNetwork.Sent -= listen; }
        }

        [Fact]
        public void OnlyTheHostBringsHimAndOnlyWithAllowInMultiplayerUnlessAlone()
        {
            // The mark is taken before joining so the refusal logged while the level loads is
            // included.
            int mark = Host.Mark;
            AsGuest();
            Engine.Run(4f);
            Assert.Null(GruffyManager.Current);
            Assert.Contains(Host.LogSince(mark), l => l.Contains("Gruffy isn't spawning: you're not the host."));

            // With a second player present and AllowInMultiplayer off, even the host must not
            // spawn him; the last case has no second player and must spawn him despite the
            // setting.
            Plugin.AllowInMultiplayer.Value = false;
            PhotonNetwork.Simulate(1, 1, 2);
            HostGame.LoadLevel(Level.KindLevel);
            mark = Host.Mark;
            Engine.Run(4f);
            Assert.Null(GruffyManager.Current);
            Assert.Contains(Host.LogSince(mark), l => l.Contains("other players are in the lobby and AllowInMultiplayer is off"));

            PhotonNetwork.Simulate(1, 1);
            HostGame.LoadLevel(Level.KindLevel);
            Engine.Run(4f);
            Assert.NotNull(GruffyManager.Current);
        }
    }
}
