// Stand-in for the host game's static helper class, its input key enum and its spring objects, written from
// how the mod calls them. The springs and ClampDirection do real math; the level checks answer from RunManager.levelCurrent.
using System.Runtime.CompilerServices;
using UnityEngine;

public enum InputKey
{
    Jump,
}

/// <summary>A damped rotation spring; the state lives here so it survives the component that owned it.</summary>
[System.Serializable]
public class SpringQuaternion
{
    public float damping = 0.5f;
    public float speed = 10f;

    public bool setup;
    public Quaternion lastRotation = Quaternion.identity;
    public Vector3 springVelocity;
}

/// <summary>A damped float spring; the state lives here so it survives the component that owned it.</summary>
[System.Serializable]
public class SpringFloat
{
    public float damping = 0.5f;
    public float speed = 10f;

    public bool setup;
    public float lastPosition;
    public float springVelocity;
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => Photon.Pun.PhotonNetwork.InRoom;
    public static bool IsMasterClient() => Photon.Pun.PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || IsMasterClient();

    private static string LevelKind => RunManager.instance != null ? RunManager.instance.levelCurrent?.kind : null;
    public static bool RunIsLevel() => LevelKind == Level.KindLevel;
    public static bool RunIsShop() => LevelKind == Level.KindShop;
    public static bool RunIsLobby() => LevelKind == Level.KindLobby;

    /// <summary>The player's colour from the game's colour list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Color PlayerGetColorMain(PlayerAvatar _player)
    {
        return MetaManager.instance.colors[_player.colorIndex].color;
    }

    // One step of a damped spring (semi-implicit Euler on the rotation error, in degrees).
    public static Quaternion SpringQuaternionGet(SpringQuaternion spring, Quaternion target, float dt)
    {
        if (spring == null) return target;
        if (!spring.setup)
        {
            spring.setup = true;
            spring.lastRotation = target;
            spring.springVelocity = Vector3.zero;
            return target;
        }
        if (dt <= 0f) return spring.lastRotation;
        dt = Mathf.Min(dt, 0.05f);

        // The rotation taking the current one to the target, on the short way round.
        Quaternion delta = target * Quaternion.Inverse(spring.lastRotation);
        float qx = delta.x, qy = delta.y, qz = delta.z, qw = delta.w;
        if (qw < 0f) { qx = -qx; qy = -qy; qz = -qz; qw = -qw; }
        Vector3 error = Vector3.zero;
        float sinHalf = Mathf.Sqrt(qx * qx + qy * qy + qz * qz);
        if (sinHalf > 1e-6f)
        {
            float angle = 2f * Mathf.Atan2(sinHalf, qw) * Mathf.Rad2Deg;
            error = new Vector3(qx, qy, qz) / sinHalf * angle;
        }

        float k = Mathf.Max(0f, spring.speed);
        float c = 2f * Mathf.Max(0f, spring.damping) * k;
        spring.springVelocity += (error * (k * k) - spring.springVelocity * c) * dt;

        float step = spring.springVelocity.magnitude * dt;
        if (step > 1e-6f)
        {
            Quaternion r = Quaternion.AngleAxis(step, spring.springVelocity / spring.springVelocity.magnitude) * spring.lastRotation;
            float n = Mathf.Sqrt(r.x * r.x + r.y * r.y + r.z * r.z + r.w * r.w);
            if (n > 1e-6f) r = new Quaternion(r.x / n, r.y / n, r.z / n, r.w / n);
            spring.lastRotation = r;
        }
        return spring.lastRotation;
    }

    // One step of a damped float spring.
    public static float SpringFloatGet(SpringFloat spring, float target, float dt)
    {
        if (spring == null) return target;
        if (!spring.setup)
        {
            spring.setup = true;
            spring.lastPosition = target;
            spring.springVelocity = 0f;
            return target;
        }
        if (dt <= 0f) return spring.lastPosition;
        dt = Mathf.Min(dt, 0.05f);

        float k = Mathf.Max(0f, spring.speed);
        float c = 2f * Mathf.Max(0f, spring.damping) * k;
        spring.springVelocity += ((target - spring.lastPosition) * (k * k) - spring.springVelocity * c) * dt;
        spring.lastPosition += spring.springVelocity * dt;
        return spring.lastPosition;
    }

    // Keeps dir within maxAngleDeg of forward, turning it toward forward if needed; keeps dir's length.
    public static Vector3 ClampDirection(Vector3 dir, Vector3 forward, float maxAngleDeg)
    {
        float length = dir.magnitude;
        if (length < 1e-6f || forward.sqrMagnitude < 1e-12f) return dir;
        if (Vector3.Angle(forward, dir) <= maxAngleDeg) return dir;

        Vector3 axis = Vector3.Cross(forward, dir);
        if (axis.sqrMagnitude < 1e-12f) axis = Vector3.Cross(forward, Vector3.up);
        if (axis.sqrMagnitude < 1e-12f) axis = Vector3.Cross(forward, new Vector3(1f, 0f, 0f));
        axis = axis / axis.magnitude;

        Vector3 f = forward / forward.magnitude;
        return Quaternion.AngleAxis(Mathf.Max(0f, maxAngleDeg), axis) * f * length;
    }

    /// <summary>Where the light manager culls lights around, and the last frame the spectate UI was shown.</summary>
    public static Transform lightCullTarget;
    public static int spectateUiFrame;

    public static void LightManagerSetCullTargetTransform(Transform target) => lightCullTarget = target;
    public static void UIShowSpectate() => spectateUiFrame = Time.frameCount;

    private static float mouseX, mouseY, scrollY;
    private static int mouseFrame = -1;

    /// <summary>Host entry: the player's mouse movement and scroll during the next frame only.</summary>
    public static void MoveMouse(float x, float y, float scroll = 0f)
    {
        mouseX = x;
        mouseY = y;
        scrollY = scroll;
        mouseFrame = Time.frameCount + 1;
    }

    public static float InputMouseX() => Time.frameCount == mouseFrame ? mouseX : 0f;
    public static float InputMouseY() => Time.frameCount == mouseFrame ? mouseY : 0f;
    public static float InputScrollY() => Time.frameCount == mouseFrame ? scrollY : 0f;

    /// <summary>The game's binding of jump is the Space key.</summary>
    public static bool InputDown(InputKey key) =>
        key == InputKey.Jump && UnityEngine.InputSystem.Keyboard.current[UnityEngine.InputSystem.Key.Space].wasPressedThisFrame;

    public static int LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "PhysGrabObjectHinge");
}
