// Stand-in for the host game's player types (avatar, controller, health, death head, visuals and rig parts,
// eyes, materials, cosmetics), written from how the mod calls them; plain data for now.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    /// <summary>The local player.</summary>
    public static PlayerAvatar instance;

    public bool isDisabled;
    public bool isTumbling;
    public bool isCrouching;
    public bool isCrawling;
    public bool isSprinting;
    public bool isLocal;
    public string playerName;

    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerDeathHead playerDeathHead;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    public Sound deathSound;
    public GameObject deathSpot;
    public CameraTarget localCamera;

    private void Awake() { instance = this; }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    public PlayerAvatar playerAvatarScript;

    private void Awake() { instance = this; }
}

public class PlayerHealth : MonoBehaviour
{
    public int health;
}

public class PlayerDeathHead : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public RoomVolumeCheck roomVolumeCheck;
    public PlayerAvatar playerAvatar;

    public bool triggered;
    public bool inExtractionPoint;
    public bool setup;
    public bool overrideSpectated;

    public Vector3 triggeredPosition;
    public Quaternion triggeredRotation;

    public void Trigger() { }

    public void SpectatedSet(bool spectated) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupDone() { }
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public Transform leanTransform;
    public Transform tiltTransform;
    public Transform legTwistTransform;
    public Transform headLookAtTransform;
    public Transform headUpTransform;
    public Transform headSideTransform;
    public Transform bodyTopUpTransform;
    public Transform bodyTopSideTransform;
    public Transform TTSTransform;

    public SpringQuaternion bodySpring = new SpringQuaternion();
    public SpringQuaternion leanSpring = new SpringQuaternion();
    public SpringQuaternion tiltSpring = new SpringQuaternion();
    public SpringQuaternion legTwistSpring = new SpringQuaternion();
    public SpringQuaternion lookSideSpring = new SpringQuaternion();
    public SpringFloat lookUpSpring = new SpringFloat();

    public PlayerCosmetics playerCosmetics;
}

public class PlayerAvatarLeftArm : MonoBehaviour
{
    public Transform leftArmTransform;
    public AnimationCurve poseCurve;
    public float poseSpeed;
    public Vector3 basePose;
    public SpringQuaternion poseSpring = new SpringQuaternion();
}

public class PlayerAvatarRightArm : MonoBehaviour
{
    public Transform rightArmTransform;
    public Transform rightArmParentTransform;
    public Transform grabberTransform;
    public Transform grabberTransformTarget;
    public Transform grabberAimTarget;
    public Transform grabberClawParent;
    public Transform grabberOrb;

    public AnimationCurve poseCurve;
    public AnimationCurve grabberClawHideCurve;
    public AnimationCurve grabberClawChildCurve;

    public float poseSpeed;
    public Vector3 basePose;
    public Vector3 grabberPose;

    public SpringQuaternion grabberClawSpring = new SpringQuaternion();
    public SpringQuaternion grabberSteerSpring = new SpringQuaternion();

    public Transform[] grabberClawChildren;
    public Light grabberLight;
}

public class PlayerAvatarTalkAnimation : MonoBehaviour
{
    /// <summary>The jaw.</summary>
    public GameObject objectToRotate;
}

public class PlayerEyes : MonoBehaviour
{
    public Transform eyeLeft;
    public Transform eyeRight;
    public SpringQuaternion springQuaternionLeft = new SpringQuaternion();
    public SpringQuaternion springQuaternionRight = new SpringQuaternion();
}

public class PlayerMaterial : MonoBehaviour
{
    public enum TintType
    {
        Albedo,
        Emission,
        Both,
    }

    public bool tintable;
    public bool tintFresnel;
    public TintType tintType;
}

/// <summary>Marker on a cosmetic item worn by a player.</summary>
public class Cosmetic : MonoBehaviour
{
}

public class PlayerCosmetics : MonoBehaviour
{
    public List<CosmeticParent> cosmeticParents = new List<CosmeticParent>();
}

[System.Serializable]
public class CosmeticParent
{
    public List<GameObject> baseMeshes = new List<GameObject>();
}
