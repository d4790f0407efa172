// Stand-in for the host game's audio types (audio manager and its listener follower, surface step sounds, the
// sound wrapper, the text-to-speech voice, its low-pass rig and the voice chat resource), written from how the
// mod calls them. The TTS voice talks through its Speech voices and prints what it plays; Materials reports surface sounds.
using Strobotnik.Klattersynth;
using UnityEngine;

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;

    public AudioListenerFollow AudioListener;

    private void Awake() { instance = this; }
}

/// <summary>Moves the game's audio listener to follow a target (type of AudioManager.AudioListener).</summary>
public class AudioListenerFollow : MonoBehaviour
{
    public Transform TargetPositionTransform;

    private void LateUpdate()
    {
        if (TargetPositionTransform != null) transform.position = TargetPositionTransform.position;
    }
}

public class Materials : MonoBehaviour
{
    public enum SoundType
    {
        Light,
        Medium,
        Heavy,
    }

    public enum HostType
    {
        OtherPlayer,
    }

    [System.Serializable]
    public class MaterialTrigger
    {
    }

    public static Materials Instance;

    private void Awake() { Instance = this; }

    /// <summary>Every surface sound played (a footstep when footstep is set): where and how loud.</summary>
    public static event System.Action<Vector3, SoundType, bool> Played;

    /// <summary>The game's surface sound at a point; the stand-in only reports it.</summary>
    public void Impulse(Vector3 position, Vector3 direction, SoundType soundType, bool footstep, bool footstepParticles,
        MaterialTrigger materialTrigger, HostType hostType) => Played?.Invoke(position, soundType, footstep);
}

/// <summary>A playable sound (type of PlayerAvatar.deathSound).</summary>
[System.Serializable]
public class Sound
{
    public void Play(Vector3 position, float volumeMultiplier, float falloffMultiplier, float offscreenVolumeMultiplier,
        float offscreenFalloffMultiplier) { }
}

/// <summary>
/// The game's text-to-speech voice: TTSSpeakNow has each of its Speech voices say the text (even while this
/// component is disabled) and plays it, which the stand-in shows by printing the line with the voice's pitch, speed
/// and the volume of its audio source.
/// </summary>
public class TTSVoice : MonoBehaviour
{
    public Speech[] voices;
    /// <summary>Every line played: the voice, the text, the pitch in Hz and the ms per speech frame.</summary>
    public static event System.Action<TTSVoice, string, int, int> Played;

    public void TTSSpeakNow(string text, bool crouch)
    {
        if (voices == null || voices.Length == 0 || voices[0] == null) return;
        foreach (Speech voice in voices)
            if (voice != null) voice.Speak(text);
        Speech main = voices[0];
        AudioSource source = GetComponent<AudioSource>();
        System.Console.WriteLine($"[voice {main.voiceBaseFrequency} Hz, {main.msPerSpeechFrame} ms/frame, volume " +
                                 $"{(source != null ? source.volume : 0f):0.00}] {name}: \"{text}\"");
        Played?.Invoke(this, text, main.voiceBaseFrequency, main.msPerSpeechFrame);
    }
}

/// <summary>The game's muffling rig for a voice: Setup wires it to the voice's audio source once fetched.</summary>
public class AudioLowPassLogic : MonoBehaviour
{
    public bool Fetch;
    public AudioSource audioSource;
    public bool setUp;

    public void Setup()
    {
        if (Fetch) audioSource = GetComponent<AudioSource>();
        setUp = audioSource != null;
    }
}

public class PlayerVoiceChat : MonoBehaviour
{
    public GameObject TTSprefab;
}
