using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GruffyAICompanion;

// The companion's visible body. The model is borrowed: a clone of the local player's own
// avatar visuals, stripped of everything that could physically affect the game, optionally
// tinted, and driven with the player's animator parameters and body rig (GruffyRig) off a
// yaw that lives only here.
internal class GruffyBody : MonoBehaviour
{
    internal Transform Visual { get; private set; }
    internal Transform HeadPoint { get; private set; }
    internal Transform HandPoint { get; private set; }

    private Animator animator;
    private Transform jaw;
    private readonly HashSet<string> animParams = new();
    private float footOffset;
    private float visualY;
    private bool visualYInitialized;
    private float yaw;
    private float previousYaw;
    private float turningTimer;
    private bool sprintingPrevious;
    private float mouthLoudness;
    private GruffyRig rig;

    // Loudness fed through SetMouthLoudness drives the jaw, which is turned in LateUpdate so
    // it lands after the animator writes the pose.
    internal float Yaw => yaw;
    /// <summary>
    /// activeSelf, so the flag reflects SetVisible even if a parent is inactive.
    /// </summary>
    internal bool IsVisible => Visual != null && Visual.gameObject.activeSelf;
    /// <summary>
    /// Built from the yaw alone, so the tumble roll never tilts it.
    /// </summary>
    internal Vector3 Forward => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;

    // Roll over while tumbling. The visual tilts around its own sideways axis on top of the
    // yaw, pivoting on a point RollRadius above the feet.
    private const float RollRadius = 0.45f;
    private float tumbleTimer;
    private float rollAngle;

    // Turn-lean state. turnDifference holds the most recent nonzero change of the target yaw
    // (eased to zero while settling); turnDirection = -sign of that change. previousTargetYaw
    // watches the target angle, not the visual yaw.
    private float turnDifference;
    private float turnDirection;
    private float previousTargetYaw;

    // what this body was last driven with
    internal Vector3 LastPosition { get; private set; }
    internal float LastTargetYaw { get; private set; }
    internal Vector3 LastVelocity { get; private set; }
    internal bool LastSprinting { get; private set; }
    internal bool LastCrouching { get; private set; }
    internal bool LastGrabbing { get; private set; }
    internal Vector3? LastLook { get; private set; }
    internal Vector3? LastGrabPoint { get; private set; }

    internal bool Build(PlayerAvatar source, Color? tint, out string error)
    {
        error = null;
        var sourceVisuals = source != null ? source.playerAvatarVisuals : null;
        if (sourceVisuals == null)
        {
            error = "the local player has no visuals to copy";
            return false;
        }

        // Clone under an inactive holder so the copy's own scripts stay asleep while it is
        // being taken apart.
        var holder = new GameObject("GruffyBuildHolder");
        holder.SetActive(false);
        GameObject clone;
        try
        {
            clone = Instantiate(sourceVisuals.gameObject, holder.transform);
        }
        catch (Exception e)
        {
            Destroy(holder);
            error = "couldn't copy the player model: " + e.Message;
            return false;
        }

        clone.name = "Gruffy Visuals";
        // Still inactive in the hierarchy under the holder. It only wakes once it is reparented
        // below.
        clone.SetActive(true);

        var visuals = clone.GetComponent<PlayerAvatarVisuals>();
        var talk = clone.GetComponentInChildren<PlayerAvatarTalkAnimation>(true);
        var rightArm = clone.GetComponentInChildren<PlayerAvatarRightArm>(true);
        jaw = talk != null && talk.objectToRotate != null ? talk.objectToRotate.transform : null;
        HeadPoint = visuals != null
            ? (visuals.TTSTransform != null ? visuals.TTSTransform : visuals.headLookAtTransform)
            : null;
        HandPoint = rightArm != null
            ? (rightArm.grabberTransform != null ? rightArm.grabberTransform : rightArm.grabberClawParent)
            : null;

        // The rig is captured from the clone's own visuals, arm and eye components.
        rig = new GruffyRig();
        rig.Capture(visuals, rightArm, clone.GetComponentInChildren<PlayerAvatarLeftArm>(true),
            clone.GetComponentInChildren<PlayerEyes>(true));

        if (!Plugin.CopyPlayerCosmetics.Value)
        {
            RemoveCosmetics(clone, visuals);
        }

        // Tintable materials outside of cosmetics are collected for the tint.
        var tintedMaterials = new List<PlayerMaterial>();
        foreach (var material in clone.GetComponentsInChildren<PlayerMaterial>(true))
        {
            // The inactive-inclusive parent search leaves out tintable parts inside a cosmetic
            // even when that cosmetic is hidden.
            if (material.tintable && material.GetComponentInParent<Cosmetic>(true) == null)
            {
                tintedMaterials.Add(material);
            }
        }

        // Layer ids are found by name; the world layer is the player visuals' own unless
        // that is the local-only one.
        int localLayer = LayerMask.NameToLayer("PlayerVisualsLocal");
        int topLayer = LayerMask.NameToLayer("TopLayer");
        int worldLayer = sourceVisuals.gameObject.layer;
        // This keeps renderers moved off the local-only layer below from being put back onto it.
        if (worldLayer == localLayer)
        {
            worldLayer = LayerMask.NameToLayer("Default");
        }

        foreach (var t in clone.GetComponentsInChildren<Transform>(true))
        {
            // Top-layer content is only meant for the player's own view; hide it.
            if (t != clone.transform && t.gameObject.layer == topLayer)
            {
                t.gameObject.SetActive(false);
            }
        }

        // Tint with the same material properties the game uses (albedo/emission keep their
        // alpha, fresnel is overwritten).
        if (tint.HasValue)
        {
            ApplyTint(tintedMaterials, tint.Value);
        }

        // Keep one light on the body (the grabber's) — then remove the rest, and the
        // audio, physics and input machinery the clone drags along.
        StripComponents(clone, rig.GrabberLight);

        foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
        {
            // particle renderers are left as they are
            if (renderer is ParticleSystemRenderer)
            {
                continue;
            }

            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            if (renderer.gameObject.layer == localLayer || renderer.gameObject.layer == topLayer)
            {
                renderer.gameObject.layer = worldLayer;
            }
        }

        // The clone's animator keeps running wherever the body is.
        animator = clone.GetComponent<Animator>();
        if (animator == null)
        {
            // The clone is a child of the holder, so both go. Until then, animParams and the
            // fields set above still hold this attempt's values.
            Destroy(holder);
            Destroy(clone);
            error = "the player model has no Animator";
            return false;
        }

        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        animator.applyRootMotion = false;
        foreach (var param in animator.parameters)
        {
            animParams.Add(param.name);
        }

        // Added after stripping, so it is the one script left on the clone.
        clone.AddComponent<GruffyAnimationEvents>();

        // How far the model's origin sits above the ground, measured with a ray from just
        // above the player's visuals — added every frame.
        footOffset = 0f;
        var sourcePosition = sourceVisuals.transform.position;
        if (Physics.Raycast(sourcePosition + Vector3.up * 0.5f, Vector3.down, out var ground, 3f,
                LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
        {
            // The ray starts 0.5 above and reaches 3, so ground up to 2.5 below the visuals is
            // found. A miss leaves the offset at 0. The result is held to -0.2..0.6.
            footOffset = Mathf.Clamp(sourcePosition.y - ground.point.y, -0.2f, 0.6f);
        }

        var sourceScale = sourceVisuals.transform.lossyScale;
        clone.transform.SetParent(transform, false);
        clone.transform.localScale = sourceScale;
        clone.transform.position = transform.position + Vector3.up * footOffset;
        clone.transform.rotation = transform.rotation;

        // Only after the clone has been moved under this transform; destroying the holder earlier
        // would take the clone with it.
        Destroy(holder);
        rig.Activate();
        Visual = clone.transform;
        // Starting previousYaw and previousTargetYaw equal to yaw makes the first frame's turn
        // step and turn difference zero.
        yaw = previousYaw = previousTargetYaw = transform.eulerAngles.y;
        // The fallback sits 1.5 up in the visual's local space, so it scales with the copied
        // model.
        if (HeadPoint == null)
        {
            var head = new GameObject("GruffyHeadPoint").transform;
            head.SetParent(Visual, false);
            head.localPosition = new Vector3(0f, 1.5f, 0f);
            HeadPoint = head;
        }

        if (HandPoint == null)
        {
            // With no arm found, grab aim falls back to the head point.
            HandPoint = HeadPoint;
        }

        if (Plugin.HeadLight.Value)
        {
            AddHeadLight();
        }

        Plugin.Debug(
            $"Body built: animator params [{string.Join(", ", animParams)}], footOffset {footOffset:0.00}, jaw {jaw != null}, hand {HandPoint != null}");

        return true;
    }

    // Cosmetics: when the player's cosmetics aren't copied, the cloned cosmetic objects are
    // removed and the base meshes they hid are shown again.
    private static void RemoveCosmetics(GameObject clone, PlayerAvatarVisuals visuals)
    {
        // DestroyImmediate, not Destroy: the cosmetics must be gone before the tint and the
        // strip passes look at the clone.
        foreach (var cosmetic in clone.GetComponentsInChildren<Cosmetic>(true))
        {
            // Destroying a cosmetic's object also destroys cosmetics nested under it. Those later
            // entries then compare equal to null.
            if (cosmetic != null)
            {
                DestroyImmediate(cosmetic.gameObject);
            }
        }

        // Base meshes are only restored when the cosmetics component belongs to the clone.
        var cosmetics = visuals != null ? visuals.playerCosmetics : null;
        // IsChildOf is also true for the clone's own transform.
        if (cosmetics == null || !cosmetics.transform.IsChildOf(clone.transform) || cosmetics.cosmeticParents == null)
        {
            return;
        }

        foreach (var parent in cosmetics.cosmeticParents)
        {
            if (parent?.baseMeshes == null)
            {
                continue;
            }

            foreach (var mesh in parent.baseMeshes)
            {
                if (mesh == null)
                {
                    continue;
                }

                mesh.gameObject.SetActive(true);
                foreach (var renderer in mesh.GetComponentsInChildren<Renderer>(true))
                {
                    renderer.enabled = true;
                }
            }
        }
    }

    private static void ApplyTint(List<PlayerMaterial> targets, Color color)
    {
        int albedo = Shader.PropertyToID("_AlbedoColor");
        int emission = Shader.PropertyToID("_EmissionColor");
        int fresnel = Shader.PropertyToID("_FresnelColor");
        foreach (var material in targets)
        {
            var renderer = material.GetComponent<Renderer>();
            if (renderer == null)
            {
                continue;
            }

            // Reading .material gives this renderer its own material instance, so the player's
            // shared material is not recolored.
            var instance = renderer.material;
            if (material.tintType == PlayerMaterial.TintType.Albedo ||
                material.tintType == PlayerMaterial.TintType.Both)
            {
                if (instance.HasProperty(albedo))
                {
                    instance.SetColor(albedo,
                        new Color(color.r, color.g, color.b, instance.GetColor(albedo).a));
                }
            }

            if (material.tintType == PlayerMaterial.TintType.Emission ||
                material.tintType == PlayerMaterial.TintType.Both)
            {
                if (instance.HasProperty(emission))
                {
                    instance.SetColor(emission,
                        new Color(color.r, color.g, color.b, instance.GetColor(emission).a));
                }
            }

            if (material.tintFresnel && instance.HasProperty(fresnel))
            {
                instance.SetColor(fresnel, color);
            }
        }
    }

    // Scripts, joints, colliders, rigidbodies, cameras, listeners and spare lights are
    // destroyed; audio sources are only disabled.
    private static void StripComponents(GameObject clone, Light keepLight)
    {
        // Several passes: a script another one depends on can't go before its dependant.
        for (int pass = 0; pass < 4; pass++)
        {
            var behaviours = clone.GetComponentsInChildren<MonoBehaviour>(true);
            if (behaviours.Length == 0)
            {
                break;
            }

            // Within a pass, components are destroyed from the last found to the first.
            for (int i = behaviours.Length - 1; i >= 0; i--)
            {
                if (behaviours[i] != null)
                {
                    DestroyImmediate(behaviours[i]);
                }
            }
        }

        // Joints before the rigidbodies they depend on.
        foreach (var joint in clone.GetComponentsInChildren<Joint>(true))
        {
            DestroyImmediate(joint);
        }

        foreach (var collider in clone.GetComponentsInChildren<Collider>(true))
        {
            DestroyImmediate(collider);
        }

        foreach (var body in clone.GetComponentsInChildren<Rigidbody>(true))
        {
            DestroyImmediate(body);
        }

        foreach (var camera in clone.GetComponentsInChildren<Camera>(true))
        {
            DestroyImmediate(camera);
        }

        foreach (var listener in clone.GetComponentsInChildren<AudioListener>(true))
        {
            DestroyImmediate(listener);
        }

        foreach (var light in clone.GetComponentsInChildren<Light>(true))
        {
            if (light != keepLight)
            {
                DestroyImmediate(light);
            }
        }

        foreach (var source in clone.GetComponentsInChildren<AudioSource>(true))
        {
            source.enabled = false;
        }
    }

    // A warm white point light, a child of the head point just in front of it.
    private void AddHeadLight()
    {
        var holder = new GameObject("GruffyHeadLight");
        holder.transform.SetParent(HeadPoint, false);
        holder.transform.localPosition = new Vector3(0f, 0.1f, 0.15f);

        var light = holder.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = 3.5f;
        light.intensity = 0.6f;
        light.color = new Color(1f, 0.85f, 0.6f);
        light.shadows = LightShadows.None;
    }

    // Called every frame with what the companion did and wants to do: the player's
    // locomotion animator parameters (driven explicitly, since the clone has no controller
    // of its own), and the body-rotation and rig layers (GruffyRig) for everything else.
    internal void Drive(Vector3 groundPosition, float targetYaw, Vector3 velocity, bool sprinting, bool crouching,
        bool grabbing, Vector3? lookTarget = null, Vector3? grabPoint = null)
    {
        // Before a successful Build, nothing runs, the Last* values are not recorded, and animator
        // is never touched.
        if (Visual == null)
        {
            return;
        }

        LastPosition = groundPosition;
        LastTargetYaw = targetYaw;
        LastVelocity = velocity;
        LastSprinting = sprinting;
        LastCrouching = crouching;
        LastGrabbing = grabbing;
        LastLook = lookTarget;
        LastGrabPoint = grabPoint;

        float deltaTime = Time.deltaTime;
        float speed = new Vector3(velocity.x, 0f, velocity.z).magnitude;

        // Retried every frame until the set fills while the animator is active. Until then,
        // SetBool and SetTrigger skip every name.
        if (animParams.Count == 0 && animator.isActiveAndEnabled)
        {
            foreach (var param in animator.parameters)
            {
                animParams.Add(param.name);
            }

            Plugin.Debug("Animator parameters: " + string.Join(", ", animParams));
        }

        // Ground this frame: the level's collider under the position when there is one,
        // the position's own y otherwise. The visual eases there instead of snapping.
        float groundY = groundPosition.y;
        // The ray starts 0.35 above and is 1.35 long. It picks up a step up to 0.35 above, or
        // ground up to 1 below the position.
        if (Physics.Raycast(groundPosition + Vector3.up * 0.35f, Vector3.down, out var ground, 1.35f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
        {
            groundY = ground.point.y;
        }

        float targetY = groundY + footOffset;
        // 1 - exp(-15·dt) makes the easing independent of frame rate. At 60 fps the factor is
        // about 0.22, and half the gap closes in about 0.046 s. The first frame, and the first
        // after SetVisible changes state, snaps straight to the target.
        visualY = visualYInitialized
            ? Mathf.Lerp(visualY, targetY, 1f - Mathf.Exp(-15f * deltaTime))
            : targetY;
        visualYInitialized = true;
        Visual.position = new Vector3(groundPosition.x, visualY, groundPosition.z);

        // Body rotation toward the target yaw follows the rig's rule.
        var currentRotation = Quaternion.Euler(0f, yaw, 0f);
        var targetRotation = Quaternion.Euler(0f, targetYaw, 0f);
        var newRotation = rig.BodyRotation(currentRotation, targetRotation, deltaTime);
        // eulerAngles.y comes back in 0..360. The DeltaAngle below treats a wrap from 359 to 1 as
        // a 2° step.
        yaw = newRotation.eulerAngles.y;

        bool moving = speed > 0.15f;
        // Read before the timer is decremented, so the frame on which the tumble runs out still
        // counts as tumbling.
        bool tumbling = tumbleTimer > 0f;

        // Roll: while tumbling and moving, the visual turns over as if rolling along the
        // ground; once the tumble ends it unwinds to upright.
        if (tumbling)
        {
            tumbleTimer -= deltaTime;
            if (moving)
            {
                // Rolling without slipping: arc length equals angle times radius, so angular speed
                // is speed / RollRadius in radians, converted to degrees. At 2 m/s that is 2 /
                // 0.45 ≈ 4.44 rad/s, about 255° per second.
                rollAngle += speed / RollRadius * Mathf.Rad2Deg * deltaTime;
            }
        }
        else if (Mathf.Abs(Mathf.DeltaAngle(rollAngle, 0f)) > 0.5f)
        {
            rollAngle = Mathf.MoveTowardsAngle(rollAngle, 0f, 540f * deltaTime);
        }
        else
        {
            rollAngle = 0f;
        }

        // roll as its own quaternion on top of the yaw: adding the angle to euler.x only
        // tilts around the world-x axis while the body faces a new heading.
        var roll = Quaternion.Euler(rollAngle, 0f, 0f);
        Visual.rotation = newRotation * roll;
        if (rollAngle != 0f)
        {
            // keep the pivot, RollRadius above the feet, in place while rolled.
            var p = Visual.position + Vector3.up * RollRadius;
            // The offset is taken from the rotated up axis, so the origin swings around the pivot.
            // At a 180° roll the rotated offset points down by 0.45, and the origin ends 0.9 above
            // its unrolled height while the pivot stays 0.45 above it.
            Visual.position = p - Visual.rotation * (Vector3.up * RollRadius);
        }

        // turning in place: set while the visual yaw still changes.
        float turnStep = Mathf.Abs(Mathf.DeltaAngle(previousYaw, yaw));
        previousYaw = yaw;
        if (turnStep > 0.5f)
        {
            // Turning stays set for 0.2 s after the last frame that turned more than 0.5°,
            // bridging frames where the rig barely moves the yaw.
            turningTimer = 0.2f;
        }
        else
        {
            turningTimer -= deltaTime;
        }

        // TurnDifference = target yaw delta (> 0.01 updates, else MoveTowards zero at
        // 20/s), TurnDirection = -sign of that delta.
        float targetYawDelta = Mathf.DeltaAngle(previousTargetYaw, targetYaw);
        if (Mathf.Abs(targetYawDelta) > 0.01f)
        {
            // For example, a target going from 350 to 10 gives a delta of 20: turnDifference
            // becomes 20 and turnDirection -1. With no further change it eases to 0 in one second.
            turnDifference = Mathf.Abs(targetYawDelta);
            turnDirection = -Mathf.Sign(targetYawDelta);
        }
        else
        {
            turnDifference = Mathf.MoveTowards(turnDifference, 0f, deltaTime * 20f);
        }

        previousTargetYaw = targetYaw;

        // sprinting only while moving, upright and not tumbling; the impulse fires on entry
        bool sprintingNow = sprinting && moving && !crouching && !tumbling;
        if (sprintingNow && !sprintingPrevious)
        {
            SetTrigger("SprintingImpulse");
        }

        sprintingPrevious = sprintingNow;
        SetBool("Moving", moving);
        SetBool("Sprinting", sprintingNow);
        SetBool("Turning", !moving && !tumbling && turningTimer > 0f);
        // A tumble or a crawl also holds the crouch state, since both drive the low pose.
        SetBool("Crouching", crouching || tumbling || Crawl);
        SetBool("Crawling", tumbling || Crawl);

        // no collider physics on a clone, so none of these ever play — cleared every
        // frame so a stray true can't pin a state
        SetBool("Sliding", false);
        SetBool("Jumping", false);
        SetBool("Falling", false);
        SetBool("Tumbling", tumbling);
        SetBool("TumblingMove", tumbling && moving);
        SetBool("Grabbing", grabbing);

        animator.speed = 1f;

        // head, hands, arms, eyes and the rest of the pose (GruffyRig).
        rig.Tick(Visual, velocity, moving, sprintingNow, crouching, grabbing, lookTarget, grabPoint,
            turnDifference, turnDirection, deltaTime);
    }

    // Tumble: a fresh start fires the tumbling impulse; a re-request while already tumbling
    // just extends it.
    internal bool IsTumbling => tumbleTimer > 0f;

    // Crawl: the body stays in the crouching/crawling state while set.
    internal bool Crawl { get; set; }

    internal void StartTumble(float duration)
    {
        // Only a start from idle fires the impulse. Max keeps a shorter request from cutting an
        // ongoing tumble short. Tumbled is raised on every call with the requested duration, not
        // the remaining one.
        if (tumbleTimer <= 0f)
        {
            SetTrigger("TumblingImpulse");
        }

        tumbleTimer = Mathf.Max(tumbleTimer, duration);
        Tumbled?.Invoke(duration);
    }

    internal Action<float> Tumbled;

    internal void SetVisible(bool visible)
    {
        if (Visual != null && Visual.gameObject.activeSelf != visible)
        {
            Visual.gameObject.SetActive(visible);
            // Forces the next Drive to snap to the ground height instead of easing from where the
            // body was hidden.
            visualYInitialized = false;
        }
    }

    // unsmoothed loudness of the speech being played
    internal void SetMouthLoudness(float loudness)
    {
        mouthLoudness = loudness;
    }

    // After the animator's pose is written: open the jaw with the loudness (fully open,
    // -45, at a quarter of full loudness), closed when silent, eased so it doesn't snap.
    private void LateUpdate()
    {
        if (jaw == null)
        {
            return;
        }

        // The Lerp clamps its t to 1, so any loudness from 0.25 up holds the jaw at -45. For
        // example, 0.1 gives -18. At 60 fps the Slerp factor is about 0.49 per frame.
        float mouthTarget = mouthLoudness > 0.005f ? Mathf.Lerp(0f, -45f, mouthLoudness * 4f) : 0f;
        jaw.localRotation = Quaternion.Slerp(jaw.localRotation, Quaternion.Euler(mouthTarget, 0f, 0f), 1f - Mathf.Exp(-40f * Time.deltaTime));
    }

    /// <summary>
    /// Only parameters the controller declares are set, so a controller lacking one of these names
    /// gets no call for it.
    /// </summary>
    private void SetBool(string name, bool value)
    {
        if (animParams.Contains(name))
        {
            animator.SetBool(name, value);
        }
    }

    private void SetTrigger(string name)
    {
        if (animParams.Contains(name))
        {
            animator.SetTrigger(name);
        }
    }
}

// Receiver for the animator's events: the clips call these names, and a missing one logs
// errors. They no-op except for footsteps, which play a Materials.Impulse step sound so the
// clone feels like it has weight in the level.
internal class GruffyAnimationEvents : MonoBehaviour
{
    private float lastStep;
    private readonly Materials.MaterialTrigger materialTrigger = new();

    public void FootstepLight() => Step(Materials.SoundType.Light);

    public void FootstepMedium() => Step(Materials.SoundType.Medium);

    public void FootstepHeavy() => Step(Materials.SoundType.Heavy);

    public void StandToCrouch() { }

    public void CrouchToStand() { }

    public void CrouchToCrawl() { }

    public void CrawlToCrouch() { }

    public void RightFootUp() { }

    public void RightFootUpSlow() { }

    public void RightFootDown() { }

    public void RightFootDownSlow() { }

    public void LeftFootUp() { }

    public void LeftFootUpSlow() { }

    public void LeftFootDown() { }

    public void LeftFootDownSlow() { }

    private void Step(Materials.SoundType type)
    {
        // Step events less than 0.12 s apart play only once, so clips that fire overlapping
        // footsteps don't double the sound or the noise.
        if (Time.time - lastStep < 0.12f || Materials.Instance == null)
        {
            return;
        }

        lastStep = Time.time;
        try
        {
            var point = transform.position + Vector3.up * 0.1f;
            Materials.Instance.Impulse(point, Vector3.down, type, true, true, materialTrigger, Materials.HostType.OtherPlayer);

            // Medium and heavy steps also make a noise enemies investigate (master only).
            if (EnemyDirector.instance != null && SemiFunc.IsMasterClientOrSingleplayer())
            {
                if (type == Materials.SoundType.Heavy)
                {
                    EnemyDirector.instance.SetInvestigate(point + Vector3.up * 0.2f, 5f, false);
                }
                else if (type == Materials.SoundType.Medium)
                {
                    EnemyDirector.instance.SetInvestigate(point + Vector3.up * 0.2f, 1f, false);
                }
            }
        }
        catch
        {
            // cosmetic only
        }
    }
}
