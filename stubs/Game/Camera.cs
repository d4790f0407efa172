// Stand-in for the host game's camera types: the spectate camera (a death wait, then an orbit of the player's head,
// then the head's own view), and the aim, glitch, noise and zoom singletons and the player's local camera as plain data.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The camera while the local player is dead: it takes the main camera, waits 3 s on the death (StateDeath), then
/// orbits the player's own head (StateNormal) until jump switches to the head's view (StateHead) and back.
/// </summary>
public class SpectateCamera : MonoBehaviour
{
    public enum State
    {
        Death,
        Normal,
        Head,
    }

    public const float DeathTime = 3f;

    public State currentState;
    public bool spectating;
    public bool stateImpulse;
    public float stateTimer;
    public float previousFarClipPlane = 300f;

    public Camera MainCamera;
    public Camera TopCamera;

    public bool headEnergyEnough = true;
    public bool headOverride;
    public float headEnergy = 1f;

    public void UpdateState(State state)
    {
        currentState = state;
        stateImpulse = true;
    }

    private void LateUpdate()
    {
        PlayerAvatar player = PlayerAvatar.instance;
        bool dead = player != null && player.isDisabled;
        if (dead && !spectating)
        {
            spectating = true;
            MainCamera.transform.SetParent(transform, false);
            MainCamera.transform.localPosition = Vector3.zero;
            MainCamera.transform.localRotation = Quaternion.identity;
            transform.SetPositionAndRotation(player.transform.position + Vector3.up * PlayerAvatar.EyeHeight, player.transform.rotation);
            UpdateState(State.Death);
        }
        else if (!dead && spectating)
        {
            spectating = false;
            MainCamera.transform.SetParent(null, true);
            if (player != null) player.playerDeathHead.SpectatedSet(false);
        }
        if (!spectating) return;
        switch (currentState)
        {
            case State.Death: StateDeath(); break;
            case State.Normal: StateNormal(); break;
            case State.Head: StateHead(); break;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateDeath()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            stateTimer = DeathTime;
        }
        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0f) UpdateState(State.Normal);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateNormal()
    {
        PlayerDeathHead head = PlayerController.instance.playerAvatarScript.playerDeathHead;
        if (stateImpulse)
        {
            stateImpulse = false;
            stateTimer = 0.5f;
        }
        Vector3 target = head.transform.position;
        transform.position = target + new Vector3(0f, 1.5f, -2.5f);
        transform.rotation = Quaternion.LookRotation(target - transform.position);
        if (stateTimer <= 0f && headEnergyEnough && SemiFunc.InputDown(InputKey.Jump)) UpdateState(State.Head);
        else stateTimer -= Time.deltaTime;
    }

    private void StateHead()
    {
        PlayerDeathHead head = PlayerController.instance.playerAvatarScript.playerDeathHead;
        stateImpulse = false;
        if (!headOverride && SemiFunc.InputDown(InputKey.Jump))
        {
            UpdateState(State.Normal);
            return;
        }
        head.SpectatedSet(true);
        transform.SetPositionAndRotation(head.transform.position + Vector3.up * 0.2f, head.transform.rotation);
    }
}

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;

    public bool overrideAimStop;
    public float AimSpeedMouse;

    private void Awake() { Instance = this; }

    public bool aimDisabled;

    public void OverridePlayerAimDisable(bool disable) => aimDisabled = disable;
}

public class CameraGlitch : MonoBehaviour
{
    public static CameraGlitch Instance;

    private void Awake() { Instance = this; }

    public int played;

    public void PlayTiny() => played++;
    public void PlayShort() => played++;
}

public class CameraNoise : MonoBehaviour
{
    public static CameraNoise Instance;

    private void Awake() { Instance = this; }

    public float strength, time;

    /// <summary>A camera shake of the strength for the time.</summary>
    public void Override(float strength, float time)
    {
        this.strength = strength;
        this.time = time;
    }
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
