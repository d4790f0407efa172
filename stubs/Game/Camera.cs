// Stand-in for the host game's camera types (spectate camera, aim, glitch, noise, zoom and the player's local
// camera), written from how the mod calls them; plain data for now.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SpectateCamera : MonoBehaviour
{
    public enum State
    {
        Death,
        Normal,
        Head,
    }

    public bool stateImpulse;
    public float stateTimer;
    public float previousFarClipPlane;

    public Camera MainCamera;
    public Camera TopCamera;

    public bool headEnergyEnough;
    public bool headOverride;
    public float headEnergy;

    public void UpdateState(State state) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateNormal() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateDeath() { }
}

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;

    public bool overrideAimStop;
    public float AimSpeedMouse;

    private void Awake() { Instance = this; }

    public void OverridePlayerAimDisable(bool disable) { }
}

public class CameraGlitch : MonoBehaviour
{
    public static CameraGlitch Instance;

    private void Awake() { Instance = this; }

    public void PlayTiny() { }
    public void PlayShort() { }
}

public class CameraNoise : MonoBehaviour
{
    public static CameraNoise Instance;

    private void Awake() { Instance = this; }

    public void Override(float strength, float time) { }
}

public class CameraZoom : MonoBehaviour
{
    public static CameraZoom Instance;

    public float playerZoomDefault;

    private void Awake() { Instance = this; }
}

/// <summary>The player's local camera (type of PlayerAvatar.localCamera).</summary>
public class CameraTarget : MonoBehaviour
{
    public void Teleported() { }
}
