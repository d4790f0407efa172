// Stand-in for the host game's player types (avatar, controller, health, death head, visuals and rig parts,
// eyes, materials, cosmetics), written from how the mod calls them. PlayerAvatar.Spawn builds an avatar shaped like
// the game's prefab; WalkTo, Teleport and Crouch are the host entries that move it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    /// <summary>The local player.</summary>
    public static PlayerAvatar instance;
    public const float WalkSpeed = 3f, SprintSpeed = 5f, EyeHeight = 1.5f;

    public bool isDisabled;
    public bool isTumbling;
    public bool isCrouching;
    public bool isCrawling;
    public bool isSprinting;
    public bool isLocal;
    public string playerName;
    /// <summary>Index of the player's colour in MetaManager.colors.</summary>
    public int colorIndex;
    /// <summary>The player's actor number in a multiplayer room (0 offline).</summary>
    public int actorNumber;

    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerDeathHead playerDeathHead;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    public Sound deathSound;
    public GameObject deathSpot;
    public CameraTarget localCamera;

    private readonly List<Vector3> route = new List<Vector3>();

    private void Awake()
    {
        if (isLocal) instance = this;
    }

    /// <summary>Host entry: builds a player avatar shaped like the game's prefab at the given pose.</summary>
    public static PlayerAvatar Spawn(string name, Vector3 position, Quaternion rotation, bool local, int actor = 0)
    {
        var root = new GameObject(name) { layer = LayerMask.NameToLayer("Player") };
        root.SetActive(false);
        root.transform.SetPositionAndRotation(position, rotation);
        var avatar = root.AddComponent<PlayerAvatar>();
        avatar.isLocal = local;
        avatar.playerName = name;
        avatar.actorNumber = actor;
        avatar.colorIndex = actor > 0 && MetaManager.instance != null ? (actor - 1) % MetaManager.instance.colors.Count : 0;
        var body = root.AddComponent<Rigidbody>();
        body.isKinematic = true;
        var collider = root.AddComponent<BoxCollider>();
        collider.center = new Vector3(0f, 0.9f, 0f);
        collider.size = new Vector3(0.6f, 1.8f, 0.6f);
        avatar.playerHealth = root.AddComponent<PlayerHealth>();
        avatar.playerHealth.health = 100;
        avatar.deathSound = new Sound();

        var grabber = new GameObject("Grabber");
        grabber.transform.SetParent(root.transform, false);
        avatar.physGrabber = grabber.AddComponent<PhysGrabber>();
        var beam = new GameObject("Grab Beam");
        beam.transform.SetParent(grabber.transform, false);
        avatar.physGrabber.physGrabBeamComponent = beam.AddComponent<PhysGrabBeam>();
        var line = beam.AddComponent<LineRenderer>();
        line.sharedMaterial = new Material(Shader.Find("Beam")) { name = "Grab Beam" };
        line.enabled = false;
        avatar.physGrabber.physGrabBeamComponent.lineRenderer = line;

        avatar.playerAvatarVisuals = PlayerAvatarVisuals.Build(avatar, local);
        avatar.playerDeathHead = PlayerDeathHead.Build(avatar);
        if (local)
        {
            Camera main = GameDirector.instance != null ? GameDirector.instance.MainCamera : null;
            if (main != null) avatar.localCamera = main.gameObject.AddComponent<CameraTarget>();
        }
        root.SetActive(true);
        return avatar;
    }

    /// <summary>Host entry: walks (or sprints) to the point along the navmesh, or straight where there is none.</summary>
    public void WalkTo(Vector3 target, bool sprint = false)
    {
        route.Clear();
        var path = new UnityEngine.AI.NavMeshPath();
        var filter = new UnityEngine.AI.NavMeshQueryFilter { areaMask = ~0 };
        if (UnityEngine.AI.NavMesh.CalculatePath(transform.position, target, filter, path) && path.corners.Length > 1)
            for (int i = 1; i < path.corners.Length; i++) route.Add(path.corners[i]);
        else route.Add(target);
        isSprinting = sprint;
    }

    /// <summary>Host entry: places the player at once, facing the given yaw.</summary>
    public void Teleport(Vector3 position, float yaw)
    {
        route.Clear();
        transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
    }

    public bool IsWalking => route.Count > 0;

    /// <summary>Host entry: crouches or stands up.</summary>
    public void Crouch(bool on) => isCrouching = on;

    /// <summary>Host entry: takes damage; at no health left the player dies.</summary>
    public void Hurt(int damage)
    {
        if (isDisabled) return;
        playerHealth.health = Mathf.Max(0, playerHealth.health - damage);
        Debug.Log($"{playerName} took {damage} damage ({playerHealth.health} left).");
        if (playerHealth.health == 0) Die();
    }

    /// <summary>Host entry: the player dies: the avatar is hidden and its death head drops where the head was.</summary>
    public void Die()
    {
        if (isDisabled) return;
        isDisabled = true;
        playerHealth.health = 0;
        route.Clear();
        playerAvatarVisuals.gameObject.SetActive(false);
        playerDeathHead.triggeredPosition = transform.position + Vector3.up * EyeHeight;
        playerDeathHead.triggeredRotation = transform.rotation;
        playerDeathHead.Trigger();
        Debug.Log($"{playerName} died.");
    }

    /// <summary>The player comes back to life at the point, with a quarter of their health.</summary>
    public void Revive(Vector3 at)
    {
        if (!isDisabled) return;
        isDisabled = false;
        playerHealth.health = 25;
        Teleport(at, transform.eulerAngles.y);
        playerAvatarVisuals.gameObject.SetActive(true);
        playerDeathHead.Park();
        Debug.Log($"{playerName} was revived.");
        NetworkGame.Revived(this, at);
    }

    private void Update()
    {
        bool moving = false;
        if (route.Count > 0 && !isDisabled)
        {
            float speed = isCrouching ? WalkSpeed * 0.5f : isSprinting ? SprintSpeed : WalkSpeed;
            Vector3 next = route[0];
            next.y = transform.position.y;
            Vector3 step = next - transform.position;
            if (step.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(step);
            transform.position = Vector3.MoveTowards(transform.position, next, speed * Time.deltaTime);
            if ((transform.position - next).sqrMagnitude < 1e-4f) route.RemoveAt(0);
            moving = true;
        }
        if (route.Count == 0) isSprinting = false;
        if (playerAvatarVisuals != null) playerAvatarVisuals.Follow(moving, isSprinting && moving, isCrouching);
    }

    private void LateUpdate()
    {
        if (!isLocal || isDisabled || GameDirector.instance == null || GameDirector.instance.MainCamera == null) return;
        Transform cam = GameDirector.instance.MainCamera.transform;
        cam.SetPositionAndRotation(transform.position + Vector3.up * (isCrouching ? EyeHeight * 0.6f : EyeHeight), transform.rotation);
    }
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

/// <summary>
/// A player's death head: parked out of the world while the player lives; dropped (triggered) as a grabbable head
/// when they die. It sets itself up (its player's colour in its eyes) shortly after it wakes, and lights its eyes again
/// when it comes into an extraction point or the truck.
/// </summary>
public class PlayerDeathHead : MonoBehaviour
{
    public const float SetupTime = 0.2f;

    public PhysGrabObject physGrabObject;
    public RoomVolumeCheck roomVolumeCheck;
    public PlayerAvatar playerAvatar;

    public bool triggered;
    public bool inExtractionPoint;
    [System.NonSerialized] public bool setup;
    public bool overrideSpectated;
    public bool spectated;
    public Color eyeColor;

    public Vector3 triggeredPosition;
    public Quaternion triggeredRotation;
    [System.NonSerialized] private float setupTimer;
    [System.NonSerialized] private bool wasInZone;

    internal static PlayerDeathHead Build(PlayerAvatar avatar)
    {
        var go = new GameObject(avatar.playerName + " Death Head") { layer = LayerMask.NameToLayer("PhysGrabObject") };
        go.SetActive(false);
        go.AddComponent<SphereCollider>().radius = 0.25f;
        var rb = go.AddComponent<Rigidbody>();
        rb.mass = 1f;
        var head = go.AddComponent<PlayerDeathHead>();
        head.playerAvatar = avatar;
        head.physGrabObject = go.AddComponent<PhysGrabObject>();
        head.physGrabObject.rb = rb;
        head.roomVolumeCheck = go.AddComponent<RoomVolumeCheck>();
        head.physGrabObject.roomVolumeCheck = head.roomVolumeCheck;
        // Each player's head has the same view id on every client.
        go.AddComponent<Photon.Pun.PhotonView>().ViewID = avatar.actorNumber > 0 ? avatar.actorNumber * 1000 + 1 : 0;
        head.Park();
        go.SetActive(true);
        return head;
    }

    private void Update()
    {
        if (!setup)
        {
            setupTimer += Time.deltaTime;
            if (setupTimer >= SetupTime)
            {
                setup = true;
                SetupDone();
            }
        }
        inExtractionPoint = triggered && roomVolumeCheck != null && roomVolumeCheck.inExtractionPoint;
        // Coming into an extraction point or the truck lights its eyes in its player's colour.
        bool inZone = inExtractionPoint || (triggered && roomVolumeCheck != null && roomVolumeCheck.inTruck);
        if (inZone && !wasInZone) eyeColor = SemiFunc.PlayerGetColorMain(playerAvatar);
        wasInZone = inZone;
    }

    /// <summary>Drops the head, live and grabbable, at its triggered pose.</summary>
    public void Trigger()
    {
        triggered = true;
        physGrabObject.rb.isKinematic = false;
        physGrabObject.Teleport(triggeredPosition, triggeredRotation);
    }

    /// <summary>Takes the head out of the world again.</summary>
    public void Park()
    {
        triggered = false;
        inExtractionPoint = false;
        physGrabObject.rb.isKinematic = true;
        physGrabObject.Teleport(AssetManager.instance.physDisabledPosition, Quaternion.identity);
    }

    public void SpectatedSet(bool value) => spectated = value;

    /// <summary>Finishes the head's set-up for its player: their colour in its eyes and their name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupDone()
    {
        eyeColor = SemiFunc.PlayerGetColorMain(playerAvatar);
        name = playerAvatar.playerName + " Death Head";
    }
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
    /// <summary>The avatar these visuals follow.</summary>
    public PlayerAvatar playerAvatar;

    /// <summary>Keeps the model on its avatar and drives the animator's locomotion parameters.</summary>
    public void Follow(bool moving, bool sprinting, bool crouching)
    {
        transform.SetPositionAndRotation(playerAvatar.transform.position, playerAvatar.transform.rotation);
        var animator = GetComponent<Animator>();
        animator.SetBool("Moving", moving);
        animator.SetBool("Sprinting", sprinting);
        animator.SetBool("Crouching", crouching);
    }

    // The model, shaped like the game's player prefab: a root with the animator, a body with tintable materials,
    // a head with jaw, eyes, a cosmetic hiding a base mesh and the TTS point, two arms with the grabber parts,
    // top-layer parts seen only by the player, and physics, audio and scripts for a copy's strip pass to remove.
    internal static PlayerAvatarVisuals Build(PlayerAvatar avatar, bool local)
    {
        var root = new GameObject(avatar.playerName + " Visuals");
        root.layer = LayerMask.NameToLayer(local ? "PlayerVisualsLocal" : "PlayerVisuals");
        root.transform.SetPositionAndRotation(avatar.transform.position, avatar.transform.rotation);
        var visuals = root.AddComponent<PlayerAvatarVisuals>();
        visuals.playerAvatar = avatar;
        var animator = root.AddComponent<Animator>();
        animator.Declare(AnimatorControllerParameterType.Bool, "Moving", "Sprinting", "Turning", "Crouching", "Crawling",
            "Sliding", "Jumping", "Falling", "Tumbling", "TumblingMove", "Grabbing");
        animator.Declare(AnimatorControllerParameterType.Trigger, "SprintingImpulse", "TumblingImpulse");
        root.AddComponent<AudioSource>();
        root.AddComponent<SphereCollider>().radius = 0.3f;
        root.AddComponent<Rigidbody>().isKinematic = true;

        Color color = MetaManager.instance != null && MetaManager.instance.colors.Count > 0
            ? MetaManager.instance.colors[0].color : Color.white;
        Transform Part(string name, Transform parent, Vector3 local, bool mesh = false, bool tint = false,
            PlayerMaterial.TintType tintType = PlayerMaterial.TintType.Albedo, bool fresnel = false)
        {
            var go = new GameObject(name) { layer = root.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            if (mesh)
            {
                var material = new Material(Shader.Find("Player")) { name = name };
                material.SetColor(Shader.PropertyToID("_AlbedoColor"), color);
                material.SetColor(Shader.PropertyToID("_EmissionColor"), new Color(0f, 0f, 0f, 1f));
                material.SetColor(Shader.PropertyToID("_FresnelColor"), Color.black);
                go.AddComponent<MeshRenderer>().sharedMaterial = material;
                var tintable = go.AddComponent<PlayerMaterial>();
                tintable.tintable = tint;
                tintable.tintType = tintType;
                tintable.tintFresnel = fresnel;
            }
            return go.transform;
        }

        visuals.legTwistTransform = Part("ANIM BOT", root.transform, Vector3.zero);
        Part("mesh_legs", visuals.legTwistTransform, new Vector3(0f, 0.3f, 0f), true, true);
        visuals.leanTransform = Part("ANIM LEAN", visuals.legTwistTransform, new Vector3(0f, 0.6f, 0f));
        visuals.tiltTransform = Part("ANIM TILT", visuals.leanTransform, Vector3.zero);
        visuals.bodyTopUpTransform = Part("ANIM BODY TOP UP", visuals.tiltTransform, new Vector3(0f, 0.2f, 0f));
        visuals.bodyTopSideTransform = Part("ANIM BODY TOP SIDE", visuals.bodyTopUpTransform, Vector3.zero);
        Part("mesh_body", visuals.bodyTopSideTransform, new Vector3(0f, 0.2f, 0f), true, true, PlayerMaterial.TintType.Both);
        visuals.headLookAtTransform = Part("ANIM HEAD LOOK", visuals.bodyTopSideTransform, new Vector3(0f, 0.45f, 0f));
        visuals.headUpTransform = Part("ANIM HEAD UP", visuals.headLookAtTransform, Vector3.zero);
        visuals.headSideTransform = Part("ANIM HEAD SIDE", visuals.headUpTransform, Vector3.zero);
        Transform head = visuals.headSideTransform;
        Part("mesh_head", head, new Vector3(0f, 0.15f, 0f), true, true, PlayerMaterial.TintType.Albedo, true);
        Transform jaw = Part("mesh_jaw", head, new Vector3(0f, 0.02f, 0.05f), true, true);
        head.gameObject.AddComponent<PlayerAvatarTalkAnimation>().objectToRotate = jaw.gameObject;
        visuals.TTSTransform = Part("TTS", head, new Vector3(0f, 0.2f, 0.1f));
        var eyes = head.gameObject.AddComponent<PlayerEyes>();
        eyes.eyeLeft = Part("eye_left", head, new Vector3(-0.06f, 0.2f, 0.12f), true);
        eyes.eyeRight = Part("eye_right", head, new Vector3(0.06f, 0.2f, 0.12f), true);

        // A hat worn as a cosmetic hides the head's top mesh.
        Transform top = Part("mesh_head_top", head, new Vector3(0f, 0.3f, 0f), true, true);
        top.gameObject.SetActive(false);
        Transform hat = Part("cosmetic_hat", head, new Vector3(0f, 0.35f, 0f), true, true);
        hat.gameObject.AddComponent<Cosmetic>();
        visuals.playerCosmetics = root.AddComponent<PlayerCosmetics>();
        var parent = new CosmeticParent();
        parent.baseMeshes.Add(top.gameObject);
        visuals.playerCosmetics.cosmeticParents.Add(parent);

        var curve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        Transform rightParent = Part("ARM R PARENT", visuals.bodyTopSideTransform, new Vector3(0.25f, 0.3f, 0f));
        var right = rightParent.gameObject.AddComponent<PlayerAvatarRightArm>();
        right.rightArmParentTransform = rightParent;
        right.rightArmTransform = Part("ARM R", rightParent, Vector3.zero, true, true);
        right.grabberTransform = Part("Grabber", right.rightArmTransform, new Vector3(0f, -0.1f, 0.45f));
        right.grabberTransformTarget = Part("Grabber Target", rightParent, new Vector3(0f, -0.1f, 0.45f));
        right.grabberAimTarget = Part("Grabber Aim Target", rightParent, new Vector3(0f, 0f, 2f));
        right.grabberClawParent = Part("Claw", right.grabberTransform, Vector3.zero);
        right.grabberClawChildren = new[]
        {
            Part("Claw 1", right.grabberClawParent, new Vector3(0.03f, 0f, 0.05f), true),
            Part("Claw 2", right.grabberClawParent, new Vector3(-0.03f, 0f, 0.05f), true),
            Part("Claw 3", right.grabberClawParent, new Vector3(0f, 0.03f, 0.05f), true),
        };
        right.grabberOrb = Part("Orb", right.grabberTransform, new Vector3(0f, 0f, 0.08f), true);
        right.grabberLight = right.grabberOrb.gameObject.AddComponent<Light>();
        right.grabberLight.range = 1f;
        right.grabberLight.intensity = 0f;
        right.poseCurve = curve;
        right.grabberClawHideCurve = curve;
        right.grabberClawChildCurve = curve;
        right.poseSpeed = 2f;
        right.basePose = new Vector3(10f, 0f, 0f);
        right.grabberPose = new Vector3(-70f, 0f, 0f);
        Transform leftParent = Part("ARM L PARENT", visuals.bodyTopSideTransform, new Vector3(-0.25f, 0.3f, 0f));
        var left = leftParent.gameObject.AddComponent<PlayerAvatarLeftArm>();
        left.leftArmTransform = Part("ARM L", leftParent, Vector3.zero, true, true);
        left.poseCurve = curve;
        left.poseSpeed = 2f;
        left.basePose = new Vector3(10f, 0f, 0f);

        // Parts only the player's own camera shows, and a second light.
        Transform overlay = Part("Local Arm Overlay", root.transform, new Vector3(0f, 1.2f, 0.4f), true);
        overlay.gameObject.layer = LayerMask.NameToLayer("TopLayer");
        Part("Flashlight", visuals.bodyTopSideTransform, new Vector3(0.1f, 0.3f, 0.2f)).gameObject.AddComponent<Light>();
        return visuals;
    }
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
