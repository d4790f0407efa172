// Stand-in for the host game's audio types (audio manager and its listener follower, surface step sounds, the
// sound wrapper, the text-to-speech voice, its low-pass rig and the voice chat resource), written from how the
// mod calls them; plain data for now.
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

    public void Impulse(Vector3 position, Vector3 direction, SoundType soundType, bool footstep, bool footstepParticles,
        MaterialTrigger materialTrigger, HostType hostType) { }
}

/// <summary>A playable sound (type of PlayerAvatar.deathSound).</summary>
[System.Serializable]
public class Sound
{
    public void Play(Vector3 position, float volumeMultiplier, float falloffMultiplier, float offscreenVolumeMultiplier,
        float offscreenFalloffMultiplier) { }
}

public class TTSVoice : MonoBehaviour
{
    public Speech[] voices;

    public void TTSSpeakNow(string text, bool crouch) { }
}

public class AudioLowPassLogic : MonoBehaviour
{
    public bool Fetch;

    public void Setup() { }
}

public class PlayerVoiceChat : MonoBehaviour
{
    public GameObject TTSprefab;
}
