/*
 * Checks how the companion speaks and looks: the voice copy and its settings, subtitles, line
 * choice and pacing, idle chatter, the tinted body copy with its lights, animator and jaw, and his
 * footsteps. Lines is read from gruffy_speech.json beside the plugin assembly, as category names
 * mapped to line lists, so In can tell which category a spoken or picked line belongs to. Each
 * test starts from Host.Fresh and records every TTSVoice.Played call. Quiet advances time until he
 * has stopped speaking and the shared gap has passed, so that the next Say call is judged only by
 * the rules of its own category.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using Xunit;

namespace GruffyAICompanion.Tests
{
    public class VoiceLooksTests : System.IDisposable
    {
        /// <summary>
        /// Every playback in order, with the voice object, text, pitch and ms, so tests can check
        /// both what was said and how.
        /// </summary>
        private readonly List<(TTSVoice voice, string text, int pitch, int ms)> played = new List<(TTSVoice, string, int, int)>();
        /// <summary>
        /// Read once when the class is first used; a missing or malformed file fails every test in
        /// the class at that point.
        /// </summary>
        private static readonly Dictionary<string, List<string>> Lines = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(
            File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "gruffy_speech.json")));

        public VoiceLooksTests()
        {
            Host.Fresh();
            TTSVoice.Played += Record;
        }

        public void Dispose() => TTSVoice.Played -= Record;

        /// <summary>
        /// Unsubscribed in Dispose so that recordings never leak into later tests.
        /// </summary>
        private void Record(TTSVoice voice, string text, int pitch, int ms) => played.Add((voice, text, pitch, ms));

        private static GruffyBrain Gruffy => GruffyManager.Current;
        private static GruffyVoice Voice => Gruffy.GetComponent<GruffyVoice>();
        private static Transform Visual => Gruffy.Body.Visual;

        /// <summary>
        /// The dictionary indexer throws for an unknown category, so a misspelt category fails the
        /// test instead of quietly passing.
        /// </summary>
        private static bool In(string category, string text) => Lines[category].Contains(text);

        /// <summary>
        /// Takes the first renderer named mesh_body; First throws when there is none, which fails
        /// the test.
        /// </summary>
        private static Color TintOf(Transform visual) =>
            visual.GetComponentsInChildren<Renderer>(true).First(r => r.name == "mesh_body").material.GetColor(Shader.PropertyToID("_AlbedoColor"));

        // Runs at least the seconds given, then until he is quiet and the 5 s gap after his last line has passed.
        private static void Quiet(float atLeast = 0f)
        {
            // Always runs at least one frame, so even Quiet() lets the voice state update once.
            Engine.Run(Mathf.Max(atLeast, Engine.FrameTime));
            // Reads the private nextAnyLine time, before which no line may start; if that field is
            // renamed, GetField returns null and this helper throws.
            var gap = typeof(GruffyVoice).GetField("nextAnyLine", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // Capped at 1800 frames, 30 s at 60 frames a second, so a voice that never finishes
            // can't hang the test.
            for (int i = 0; i < 60 * 30 && (Voice.IsSpeaking || Time.time < (float)gap.GetValue(Voice)); i++) Engine.Frame();
        }

        [Fact]
        public void HisGreetingIsSpokenThroughACopyOfTheGameVoiceAndShownAsAFadingSubtitle()
        {
            Plugin.VoiceVolume.Value = 0.3f;
            Engine.Run(3.3f);
            // Single requires exactly one playback by 3.3 s: the greeting and nothing else.
            var greeting = played.Single();
            Assert.Equal("Gruffy Voice", greeting.voice.name);
            Assert.Equal(0.3f, greeting.voice.GetComponent<AudioSource>().volume, 3);
            // NotSame requires the voice to be a copy of the game's prefab, never the prefab
            // itself.
            Assert.NotSame(Resources.Load<GameObject>("Voice").GetComponent<PlayerVoiceChat>().TTSprefab, greeting.voice.gameObject);
            Assert.Equal(150, greeting.pitch);
            Assert.Equal(14, greeting.ms);
            Assert.True(In("Greeting", greeting.text));

            TextMeshPro subtitle = Gruffy.GetComponentInChildren<TextMeshPro>(true);
            Assert.Equal(greeting.text, subtitle.text);
            Assert.True(subtitle.gameObject.activeInHierarchy);
            Assert.Equal(1f, subtitle.alpha);
            // faded keeps an alpha strictly between 0 and 1 seen while the subtitle was still
            // active, which shows a fade rather than an instant hide; the loop stops once it is
            // hidden or after 12 s.
            float? faded = null;
            for (int i = 0; i < 60 * 12 && subtitle.gameObject.activeSelf; i++)
            {
                Engine.Frame();
                if (subtitle.gameObject.activeSelf && subtitle.alpha < 1f && subtitle.alpha > 0f) faded = subtitle.alpha;
            }
            Assert.NotNull(faded);
            Assert.False(subtitle.gameObject.activeSelf);
        }

        [Fact]
        public void HisBodyIsATintedCopyOfThePlayerWithoutCosmeticsWithAHeadLightAnimatorAndJaw()
        {
            // Colour 2 must go on his copy while the player keeps colour 0, so the tint must not
            // reach the player's shared material.
            Plugin.ColorIndex.Value = 2;
            Engine.Run(3f);
            Assert.Equal(MetaManager.instance.colors[2].color, TintOf(Visual));
            Assert.Equal(MetaManager.instance.colors[0].color, TintOf(PlayerAvatar.instance.playerAvatarVisuals.transform));
            var parts = Visual.GetComponentsInChildren<Transform>(true).Select(t => t.name).ToList();
            Assert.DoesNotContain("cosmetic_hat", parts);
            // The cosmetic hat must be gone while the head mesh stays active.
            Assert.True(Visual.GetComponentsInChildren<Transform>(true).First(t => t.name == "mesh_head_top").gameObject.activeSelf);
            Assert.Single(Gruffy.GetComponentsInChildren<Light>(true), l => l.name == "GruffyHeadLight");

            Animator animator = Visual.GetComponent<Animator>();
            PlayerAvatar.instance.WalkTo(new Vector3(0f, 0f, 30f));
            bool moving = false;
            // Up to 600 frames are allowed for the animator's Moving flag to switch on once the
            // player walks away.
            for (int i = 0; i < 600 && !moving; i++)
            {
                Engine.Frame();
                moving = animator.GetBool("Moving");
            }
            Assert.True(moving);

            Transform jaw = Visual.GetComponentsInChildren<Transform>(true).First(t => t.name == "mesh_jaw");
            float widest = 0f;
            // While the line plays, the jaw must open more than 10° within 60 frames; 0.5 s after
            // he stops, it must be back within 2° of rest.
            Voice.SayText("Open wide, say aaah, all of you.");
            for (int i = 0; i < 60; i++)
            {
                Engine.Frame();
                widest = Mathf.Max(widest, Quaternion.Angle(jaw.localRotation, Quaternion.identity));
            }
            Assert.True(widest > 10f);
            for (int i = 0; i < 600 && Voice.IsSpeaking; i++) Engine.Frame();
            Engine.Run(0.5f);
            Assert.True(Quaternion.Angle(jaw.localRotation, Quaternion.identity) < 2f);
        }

        [Fact]
        public void LinesKeepTheirGapsCooldownsAndMissedChancesButForcedOnesGoThrough()
        {
            // Collecting and idle chatter are pushed out of the way so that no other line competes
            // with the Say calls below.
            Plugin.CollectValuables.Value = false;
            Plugin.IdleChatterMin.Value = Plugin.IdleChatterMax.Value = 1000f;
            Host.NewLevel();
            Engine.Run(3.5f);
            Quiet();
            // Revived plays, GnomeHunt is refused because a line is already going, and the forced
            // MissionComplete goes through regardless.
            Assert.True(Voice.Say(SpeechType.Revived, 1f, 20f));
            Assert.False(Voice.Say(SpeechType.GnomeHunt, 1f, 20f));
            Assert.True(Voice.Say(SpeechType.MissionComplete, 1f, 20f, force: true));
            Quiet();
            // After Quiet, Revived is still refused, while GnomeHunt, which was held back only by
            // the shared gap, now plays.
            Assert.False(Voice.Say(SpeechType.Revived, 1f, 20f));
            Assert.True(Voice.Say(SpeechType.GnomeHunt, 1f, 20f));
            Quiet();
            // A missed chance holds the category back for up to 6 s.
            Assert.False(Voice.Say(SpeechType.GnomeKill, 0f, 20f));
            Assert.False(Voice.Say(SpeechType.GnomeKill, 1f, 20f));
            Quiet(6.1f);
            Assert.True(Voice.Say(SpeechType.GnomeKill, 1f, 20f));
        }

        [Fact]
        public void NoLineRepeatsAtOnceAndBlendsBorrowFromNeighbours()
        {
            string last = null;
            // A hundred picks in a row must never give the same line twice running.
            for (int i = 0; i < 100; i++)
            {
                string line = GruffyLines.Pick(SpeechType.Monster);
                Assert.NotEqual(last, line);
                last = line;
            }
            // Blended Idle picks must draw from Idle and Haunted, both seen in 200 tries, and from
            // nothing else; Greeting picks stay within Greeting.
            var idle = Enumerable.Range(0, 200).Select(_ => GruffyLines.PickBlended(SpeechType.Idle)).ToList();
            Assert.Contains(idle, l => In("Haunted", l));
            Assert.Contains(idle, l => In("Idle", l));
            Assert.All(idle, l => Assert.True(In("Haunted", l) || In("Idle", l)));
            Assert.All(Enumerable.Range(0, 50).Select(_ => GruffyLines.PickBlended(SpeechType.Greeting)), l => Assert.True(In("Greeting", l)));
        }

        private List<string> ChatterFor(float seconds)
        {
            // Cleared first, so the returned texts come only from this run.
            played.Clear();
            Engine.Run(seconds);
            return played.Select(p => p.text).ToList();
        }

        [Fact]
        public void IdleChatterTellsTheJokesAllowedAndTrashTalkOnlyInHeroMode()
        {
            // Chatter every 6 to 7 s over 90 s gives about 13 lines; with JokeChance 1 and dark
            // and dirty jokes off, each must be a dad joke and never plain idle chatter or trash
            // talk.
            Plugin.IdleChatterMin.Value = 6f;
            Plugin.IdleChatterMax.Value = 7f;
            Plugin.JokeChance.Value = 1f;
            Plugin.DarkJokes.Value = false;
            Plugin.DirtyJokes.Value = false;
            Plugin.CollectValuables.Value = false;
            Host.NewLevel();
            var lines = ChatterFor(90f);
            Assert.Contains(lines, l => In("DadJoke", l));
            Assert.DoesNotContain(lines, l => In("DarkJoke", l) || In("DirtyJoke", l) || In("Idle", l) || In("TrashTalk", l));

            Plugin.DarkJokes.Value = true;
            // Chance 0 must stop all jokes even though dark jokes are allowed, leaving only idle
            // or haunted lines.
            Plugin.JokeChance.Value = 0f;
            lines = ChatterFor(60f);
            Assert.Contains(lines, l => In("Idle", l) || In("Haunted", l));
            Assert.DoesNotContain(lines, l => In("DadJoke", l) || In("DarkJoke", l));

            // After the player dies, trash talk must show up within 60 s.
            PlayerAvatar.instance.Die();
            lines = ChatterFor(60f);
            Assert.Contains(lines, l => In("TrashTalk", l));
        }

        [Fact]
        public void WithoutVoiceOnlySubtitlesAndWithoutSubtitlesOnlyTheVoice()
        {
            // Voice off: nothing is played and HasVoice is false, yet the subtitle is still shown.
            // Subtitles off: exactly one playback and no subtitle object at all.
            Plugin.VoiceEnabled.Value = false;
            Host.NewLevel();
            Engine.Run(3.5f);
            Assert.Empty(played);
            Assert.False(Voice.HasVoice);
            Assert.True(Gruffy.GetComponentInChildren<TextMeshPro>(true).gameObject.activeSelf);

            Plugin.VoiceEnabled.Value = true;
            Plugin.ShowSubtitles.Value = false;
            Host.NewLevel();
            Engine.Run(3.5f);
            Assert.Single(played);
            Assert.Null(Gruffy.GetComponentInChildren<TextMeshPro>(true));
        }

        [Fact]
        public void ARandomColourComesFromTheGameListAndCosmeticsAndHeadLightFollowTheirSettings()
        {
            // Index 99 lies beyond the game's colour list, so the tint must still be one of the
            // colours in that list.
            Plugin.ColorIndex.Value = 99;
            Plugin.CopyPlayerCosmetics.Value = true;
            Plugin.HeadLight.Value = false;
            Host.NewLevel();
            Engine.Run(3f);
            Assert.Contains(MetaManager.instance.colors, c => c.color == TintOf(Visual));
            Transform hat = Visual.GetComponentsInChildren<Transform>(true).Single(t => t.name == "cosmetic_hat");
            Assert.True(hat.gameObject.activeInHierarchy);
            Assert.DoesNotContain(Gruffy.GetComponentsInChildren<Light>(true), l => l.name == "GruffyHeadLight");
        }

        [Fact]
        public void TheCopyIsStrippedToTheGrabberLightAndHisOwnAnimationEvents()
        {
            Engine.Run(3f);
            // Names are sorted descending, so "Orb" comes before "GruffyHeadLight" because O sorts
            // after G.
            Assert.Equal(new[] { "Orb", "GruffyHeadLight" }, Visual.GetComponentsInChildren<Light>(true).Select(l => l.name).OrderByDescending(n => n));
            // Only his own scripts are left: the animation events, and the voice he carries at his head.
            Transform voice = Voice.HasVoice ? Visual.GetComponentsInChildren<Transform>(true).Single(t => t.name == "Gruffy Voice") : null;
            Assert.Equal(new[] { typeof(GruffyAnimationEvents) },
                Visual.GetComponentsInChildren<MonoBehaviour>(true).Where(m => voice == null || !m.transform.IsChildOf(voice)).Select(m => m.GetType()));
            Assert.Empty(Visual.GetComponentsInChildren<Collider>(true));
            Assert.Empty(Visual.GetComponentsInChildren<Rigidbody>(true));
            Assert.All(Visual.GetComponentsInChildren<AudioSource>(true).Where(a => voice == null || !a.transform.IsChildOf(voice)),
                a => Assert.False(a.enabled));
            // The player's own Rigidbody must remain, so the stripping touches only the copy.
            Assert.NotNull(PlayerAvatar.instance.playerAvatarVisuals.GetComponent<Rigidbody>());
        }

        [Fact]
        public void HisFootstepsSoundAndSprintingStepsDrawMonstersNearby()
        {
            var steps = new List<Vector3>();
            // Only sounds flagged as footsteps are kept.
            System.Action<Vector3, Materials.SoundType, bool> listen = (at, type, footstep) => { if (footstep) steps.Add(at); };
            Materials.Played += listen;
            try
            {
                Engine.Run(3f);
                PlayerAvatar.instance.WalkTo(new Vector3(0f, 0f, 30f), sprint: true);
                Engine.Run(8f);
                Assert.True(steps.Count >= 5);
                Assert.Contains(steps, s => Vector3.Distance(s, Gruffy.transform.position) < 4f);

                // Once he has stood still a moment, a sprinting step of his right by a monster sends it to look.
                Animator animator = Visual.GetComponent<Animator>();
                // Waits until Moving has been off for 0.5 s, giving up after 20 s of simulated
                // time.
                for (float still = 0f, t = 0f; still < 0.5f && t < 20f; t += Engine.FrameTime)
                {
                    Engine.Frame();
                    still = animator.GetBool("Moving") ? 0f : still + Engine.FrameTime;
                }
                Enemy monster = EnemyDirector.instance.Spawn("plain", new Vector3(-10f, 0f, 12f)).Enemy;
                monster.CurrentState = EnemyState.Roam;
                monster.transform.position = Visual.position + new Vector3(0.5f, 0.9f, 0f);
                // The step is fired by hand with the monster placed right beside him, and the
                // monster must switch from Roam to Investigate.
                Visual.GetComponent<GruffyAnimationEvents>().FootstepMedium();
                Assert.Equal(EnemyState.Investigate, monster.CurrentState);
            }
            finally { Materials.Played -= listen; }
        }
    }
}
