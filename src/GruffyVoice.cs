/*
 * Gives the companion a voice by copying the game's own text-to-speech prefab, tuning its pitch
 * and speed from config, and attaching it to the head, with an optional floating subtitle text.
 * Build runs once and, depending on config, makes either, both or neither. Say decides whether a
 * line of a given type may play, using a 5 second gap between any two lines, a cooldown for each
 * type and a random chance, then passes the chosen text to SayText. SayText fires Spoke, speaks
 * the text if there is a voice, and starts a timer that LateUpdate counts down to keep the
 * subtitle above the head and fade it out.
 */
using System;
using System.Collections.Generic;
using Strobotnik.Klattersynth;
using TMPro;
using UnityEngine;
using Random = UnityEngine.Random;

namespace GruffyAICompanion
{
    /// <summary>
    /// Gruffy's voice: a copy of the game's own Text-To-Speech voice, routed through the game's
    /// formant synth so he sounds like everyone else - plus an optional subtitle bubble.
    /// </summary>
    internal class GruffyVoice : MonoBehaviour
    {
        private TTSVoice tts;
        private Speech[] speeches;
        private AudioSource audioSource;
        private TextMeshPro subtitle;
        private float subtitleTimer;
        /// <summary>
        /// Earliest time each speech type may play again.
        /// </summary>
        private readonly Dictionary<SpeechType, float> nextLineOfType = new Dictionary<SpeechType, float>();
        private Transform head;
        /// <summary>
        /// Earliest time any unforced line may play, set 5 seconds after each spoken line.
        /// </summary>
        private float nextAnyLine;

        internal bool HasVoice => tts != null;
        internal bool IsSpeaking
        {
            get
            {
                if (audioSource != null && audioSource.isPlaying) return true;
                if (speeches != null)
                    foreach (Speech s in speeches) if (s != null && s.isTalking()) return true;
                // The subtitle timer counts as speaking only when there is no voice, so
                // subtitle-only mode still paces its lines.
                return subtitleTimer > 0f && tts == null;
            }
        }
        /// <summary>Loudest TTS voice at the current frame.</summary>
        internal float Loudness
        {
            get
            {
                float loudest = 0f;
                if (speeches != null)
                    foreach (Speech s in speeches)
                        if (s != null) loudest = Mathf.Max(loudest, s.getCurrentLoudness());
                // This is the highest current loudness across all voices, or 0 when there are
                // none.
                return loudest;
            }
        }

        /// <summary>Fires every time Gruffy says something.</summary>
        internal Action<string> Spoke;

        internal void Build(Transform headPoint)
        {
            head = headPoint;
            // Each part depends on its config flag, so either, both or neither may exist.
            if (Plugin.VoiceEnabled.Value) BuildTts();
            if (Plugin.ShowSubtitles.Value) BuildSubtitle();
        }

        private void BuildTts()
        {
            GameObject prefab = null;
            GameObject holder = null;
            try
            {
                // The TTS prefab hangs off the "Voice" resource's PlayerVoiceChat.
                GameObject voiceRoot = Resources.Load<GameObject>("Voice");
                PlayerVoiceChat voiceChat = voiceRoot != null ? voiceRoot.GetComponent<PlayerVoiceChat>() : null;
                prefab = voiceChat != null ? voiceChat.TTSprefab : null;
                // If the Voice resource gives no prefab, the object of any TTSVoice found in the
                // scene is copied instead.
                if (prefab == null)
                {
                    // No PlayerVoiceChat handy: any live TTS voice still carries it.
                    TTSVoice anyTts = FindObjectOfType<TTSVoice>(true);
                    prefab = anyTts != null ? anyTts.gameObject : null;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't find the game's TTS voice: " + e.Message); }

            if (prefab == null)
            {
                Plugin.Log.LogWarning("Game TTS voice not found; Gruffy will only show subtitles.");
                return;
            }

            // Parent under an inactive scratch object so the voice doesn't wake up before it's attached.
            holder = new GameObject("GruffyVoiceHolder");
            // Inactive, so the copied voice stays inactive until it is moved under the head.
            holder.SetActive(false);
            try
            {
                GameObject voiceObj = Instantiate(prefab, holder.transform);
                voiceObj.name = "Gruffy Voice";
                tts = voiceObj.GetComponent<TTSVoice>();
                if (tts == null)
                {
                    Destroy(voiceObj);
                    Plugin.Log.LogWarning("TTS prefab has no TTSVoice; Gruffy will only show subtitles.");
                    return;
                }
                // Turned off so the game's own logic does not drive this copy; speech goes through
                // TTSSpeakNow instead.
                tts.enabled = false; // our own speech path
                speeches = tts.voices;
                audioSource = voiceObj.GetComponent<AudioSource>();
                if (audioSource != null) audioSource.volume *= Plugin.VoiceVolume.Value;

                // Higher msPerSpeechFrame = slower talking.
                int msPerSpeechFrame = Mathf.Clamp(Mathf.RoundToInt(10f / Mathf.Max(0.1f, Plugin.SpeechSpeed.Value)), 4, 30);
                foreach (Speech speech in speeches)
                {
                    if (speech == null) continue;
                    speech.voiceBaseFrequency = Plugin.VoicePitch.Value;
                    speech.msPerSpeechFrame = msPerSpeechFrame;
                }

                // Flag the low-pass logic to fetch its references before the voice wakes up.
                var lowPass = voiceObj.GetComponent<AudioLowPassLogic>();
                if (lowPass != null) lowPass.Fetch = true;

                // Attaching to the head, or to this object when there is none, takes the voice out
                // from under the holder before the holder is destroyed.
                voiceObj.transform.SetParent(head != null ? head : transform, false);
                voiceObj.transform.localPosition = Vector3.zero;
                voiceObj.transform.localRotation = Quaternion.identity;

                if (lowPass != null)
                {
                    // Wire the game's own low-pass rig so Gruffy can sound muffled like other voices.
                    try { lowPass.Setup(); }
                    catch (Exception e) { Plugin.Debug("Low-pass setup skipped: " + e.Message); }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't set up Gruffy's voice: " + e.Message);
                tts = null;
                speeches = null;
            }
            finally
            {
                // This runs on every path; if setup failed before the voice was moved, the copy is
                // destroyed along with the holder.
                Destroy(holder); // detaching unparents the voice from it first
            }
        }

        private void BuildSubtitle()
        {
            GameObject go = new GameObject("Gruffy Subtitle");
            go.transform.SetParent(transform, false);
            subtitle = go.AddComponent<TextMeshPro>();
            // The subtitle borrows the font of any TextMeshPro text found in the scene.
            TMP_Text game = FindObjectOfType<TMP_Text>(true);
            if (game != null && game.font != null) subtitle.font = game.font;
            subtitle.fontSize = 2.2f;
            subtitle.alignment = TextAlignmentOptions.Center;
            subtitle.enableWordWrapping = true;
            subtitle.rectTransform.sizeDelta = new Vector2(3.5f, 1f);
            subtitle.color = new Color(1f, 0.92f, 0.55f);
            subtitle.text = string.Empty;
            // Kept hidden until SayText shows it.
            go.SetActive(false);
        }

        /// <summary>
        /// Speaks a random category line if the pacing lets him. Each category carries its
        /// own cooldown.
        /// </summary>
        internal bool Say(SpeechType type, float chance = 1f, float typeCooldown = 20f, bool force = false)
        {
            float now = Time.time;
            if (!force)
            {
                // An unforced line needs the global gap to have passed, nothing currently
                // speaking, and its type cooldown to have run out.
                if (now < nextAnyLine || IsSpeaking) return false;
                if (nextLineOfType.TryGetValue(type, out float ok) && now < ok) return false;
                // With a chance of 0.3 the roll fails about 70 percent of the time.
                if (Random.value > chance)
                {
                    // A missed roll still holds the category back briefly.
                    nextLineOfType[type] = now + Mathf.Min(typeCooldown, 6f);
                    return false;
                }
            }
            string text = GruffyLines.PickBlended(type);
            // An empty pick sets no cooldowns.
            if (string.IsNullOrEmpty(text)) return false;
            nextLineOfType[type] = now + typeCooldown;
            nextAnyLine = now + 5f;
            SayText(text);
            return true;
        }

        internal void SayText(string text)
        {
            Plugin.Debug("Gruffy says: " + text);
            Spoke?.Invoke(text);
            if (tts != null)
            {
                try { tts.TTSSpeakNow(text, false); }
                catch (Exception e) { Plugin.Log.LogWarning("Gruffy's TTS failed: " + e.Message); }
            }
            // Display time is 1.5 seconds plus 0.38 per word, scaled by speech speed, so 10 words
            // at speed 1 gives 5.3 seconds.
            float seconds = 1.5f + text.Split(' ').Length * 0.38f / Mathf.Max(0.3f, Plugin.SpeechSpeed.Value);
            if (subtitle != null)
            {
                subtitle.text = text;
                subtitle.gameObject.SetActive(true);
            }
            // The timer is set even without a subtitle, because IsSpeaking uses it when there is
            // no voice.
            subtitleTimer = seconds;
        }

        private void LateUpdate()
        {
            // The countdown runs before the subtitle null check, so it still ticks in voice-only
            // or silent setups.
            if (subtitleTimer > 0f) subtitleTimer -= Time.deltaTime;
            if (subtitle == null) return;
            bool show = subtitleTimer > 0f;
            if (subtitle.gameObject.activeSelf != show) subtitle.gameObject.SetActive(show);
            if (!show) return;

            // Float above his head, always facing the camera.
            Camera cam = GameDirector.instance != null ? GameDirector.instance.MainCamera : Camera.main;
            // The text sits 0.55 above the head, or about 2.05 above this object when there is no
            // head.
            Vector3 headPos = (head != null ? head.position : transform.position + Vector3.up * 1.5f) + Vector3.up * 0.55f;
            subtitle.transform.position = headPos;
            if (cam != null)
            {
                Vector3 toCam = headPos - cam.transform.position;
                if (toCam.sqrMagnitude > 0.001f)
                    subtitle.transform.rotation = Quaternion.LookRotation(toCam, Vector3.up);
                // Stay readable at any distance.
                float scale = Mathf.Clamp(toCam.magnitude / 6f, 0.6f, 3f);
                subtitle.transform.localScale = Vector3.one * scale;
            }
            // The text fades over its last 0.4 seconds, so 0.2 seconds left gives an alpha of 0.5.
            float fade = Mathf.Clamp01(subtitleTimer / 0.4f);
            subtitle.alpha = fade;
        }
    }
}
