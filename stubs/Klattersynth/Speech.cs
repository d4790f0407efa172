// Stand-in for the speech synthesiser component used by the host game's text-to-speech voice, written from how
// the mod calls it; plain data for now.
using UnityEngine;

namespace Strobotnik.Klattersynth
{
    public class Speech : MonoBehaviour
    {
        /// <summary>Pitch in Hz.</summary>
        public int voiceBaseFrequency;

        /// <summary>Milliseconds per speech frame; higher is slower.</summary>
        public int msPerSpeechFrame;

        public bool isTalking() => false;

        public float getCurrentLoudness() => 0f;
    }
}
