// Stand-in for the speech synthesiser of the host game's text-to-speech voice. Speak makes it talk for as long as
// the text takes at its msPerSpeechFrame (six speech frames a letter), at its voiceBaseFrequency; while it talks,
// isTalking() is true and getCurrentLoudness() follows the letter being spoken (vowels loud, consonants softer,
// nothing between words), and the audio source beside it is playing.
using UnityEngine;

namespace Strobotnik.Klattersynth
{
    public class Speech : MonoBehaviour
    {
        public const int FramesPerLetter = 6;

        /// <summary>Pitch in Hz.</summary>
        public int voiceBaseFrequency = 220;

        /// <summary>Milliseconds per speech frame; higher is slower.</summary>
        public int msPerSpeechFrame = 10;

        [System.NonSerialized] private string speaking = "";
        [System.NonSerialized] private float elapsed;

        /// <summary>How long the text takes to say at this voice's speed, in seconds.</summary>
        public float Duration(string text) => text.Length * FramesPerLetter * msPerSpeechFrame / 1000f;

        public void Speak(string text)
        {
            speaking = text ?? "";
            elapsed = 0f;
            Playing();
        }

        private void Update()
        {
            if (speaking.Length > 0) elapsed += Time.deltaTime;
            if (elapsed >= Duration(speaking)) speaking = "";
            Playing();
        }

        // The voice's audio source plays while it talks.
        private void Playing()
        {
            AudioSource source = GetComponent<AudioSource>();
            if (source != null) source.isPlaying = isTalking();
        }

        public bool isTalking() => speaking.Length > 0;

        public float getCurrentLoudness()
        {
            if (!isTalking()) return 0f;
            int index = Mathf.Clamp((int)(elapsed / (FramesPerLetter * msPerSpeechFrame / 1000f)), 0, speaking.Length - 1);
            char c = char.ToLowerInvariant(speaking[index]);
            if ("aeiouy".IndexOf(c) >= 0) return 0.8f;
            return char.IsLetterOrDigit(c) ? 0.35f : 0f;
        }
    }
}
