using System.Collections.Generic;
using UnityEngine;

namespace GruffyAICompanion;

// Carries and organizes items. The beam: the carried object sits in front and above Gruffy,
// smoothly servoed. It always goes for the object's center of mass - holding a single axis against a
// shifting center of mass is what made things flip. If something's jammed between aim and hold, it
// holds where it got and drifts as close as it can rather than shoving or clipping.
// The beam is drawn between Gruffy and the object for every held, towed, yanked, or hinge-pulled
// thing.
internal class GruffyCarrier : MonoBehaviour
{
    /// <summary>
    /// Reused by every SphereCastNonAlloc so the wall check allocates nothing; hits beyond the
    /// twelfth are not reported.
    /// </summary>
    private readonly RaycastHit[] castBuffer = new RaycastHit[12];
    /// <summary>
    /// Tow trail in flat travel order, oldest first: index 0 is nearest the cart and the last entry
    /// is nearest Gruffy. Capped at 120 entries.
    /// </summary>
    private readonly List<Vector3> crumbs = new();
    private LineRenderer beam;
    /// <summary>
    /// Kept as an empty array rather than null between carries.
    /// </summary>
    private Collider[] targetColliders = [];
    private Rigidbody hingeBody;
    private Vector3 hingeLocalPoint;
    private Vector3 hingePullTowards;
    private float hingeTimer;
    internal PhysGrabObject Target { get; private set; }
    internal ValuableObject TargetValuable { get; private set; }
    internal Vector3 HoldPoint { get; set; }
    internal Vector3 CarrierVelocity { get; set; }
    internal float ObjectRadius { get; private set; }
    internal float HoldError { get; private set; }
    internal Transform BeamOrigin { get; set; }
    internal bool IsCarrying => Target != null;

    internal bool IsPullingHinge => hingeBody != null && hingeTimer > 0f;
    internal bool IsBeamActive => IsCarrying || IsPullingHinge || TowCart != null || IsYanking || remoteBeam.HasValue;
    private Vector3? remoteBeam; // a beam end point set from outside - null when there is none
    private Rigidbody yankBody;   // a body Gruffy is holding with a strong servo
    private Vector3 yankHold;

    internal void SetRemoteBeam(Vector3? point)
    {
        remoteBeam = point;
        // Clearing the remote point keeps the beam of a carry, tow, yank or hinge pull.
        if (beam != null) beam.enabled = IsBeamActive;
    }

    internal bool IsYanking => yankBody != null;

    // Grabs a body and holds it at the hold point.
    internal void Yank(Rigidbody body, Vector3 holdPoint)
    {
        // Only one servo runs at a time: FixedUpdate handles a yank before tow, carry or hinge and
        // returns.
        if (body == null || IsCarrying) return;
        yankBody = body;
        yankHold = holdPoint;
        beam.enabled = true;
    }

    internal void SetYankHold(Vector3 holdPoint) => yankHold = holdPoint;

    // Lets go of the body with a shove.
    internal void Slam(Vector3 direction, float speed)
    {
        if (yankBody != null) yankBody.velocity = direction.normalized * speed;
        StopYank();
    }

    internal void StopYank()
    {
        yankBody = null;
        if (!IsCarrying && !IsPullingHinge && TowCart == null && beam != null) beam.enabled = false;
    }

    // Where the beam ends - whatever Gruffy is working on, if anything.
    internal Vector3? BeamPoint
    {
        get
        {
            // The beam follows the first match in this order: remote point, yank, tow, carry, then
            // hinge. Yank, tow, carry and hinge run in the same order in FixedUpdate.
            if (remoteBeam.HasValue) return remoteBeam;
            if (yankBody != null) return yankBody.worldCenterOfMass;
            if (TowCart != null) return TowCart.handlePoint != null
                ? TowCart.handlePoint.position
                : TowCart.transform.position + Vector3.up * 0.8f;
            if (IsCarrying && Target.rb != null) return Target.rb.worldCenterOfMass;
            if (IsPullingHinge) return hingeBody.transform.TransformPoint(hingeLocalPoint);
            return null;
        }
    }

    internal void PullHinge(Rigidbody body, Vector3 worldPoint, Vector3 pullTowards, float duration)
    {
        if (body == null || IsCarrying) return;
        hingeBody = body;
        // The grip is stored in the body's local space, so it turns with a swinging door.
        hingeLocalPoint = body.transform.InverseTransformPoint(worldPoint);
        hingePullTowards = pullTowards;
        hingeTimer = duration;
        beam.enabled = true;
    }

    internal void StopHinge()
    {
        hingeBody = null;
        hingeTimer = 0f;
        if (!IsCarrying && beam != null) beam.enabled = false;
    }

    /// <summary>
    /// Must run before Begin, Yank, PullHinge or BeginTow, which set beam.enabled with no null
    /// check.
    /// </summary>
    internal void Build(PlayerAvatar source)
    {
        GameObject g = new("Gruffy Grab Beam");
        g.transform.SetParent(transform, false);
        beam = g.AddComponent<LineRenderer>();
        beam.positionCount = 12;
        beam.useWorldSpace = true;
        beam.widthMultiplier = 0.05f;
        beam.numCapVertices = 2;
        beam.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        beam.receiveShadows = false;

        // Borrow the vanilla grab beam's material; without one, fall back to a plain sprite material.
        Material material = null;
        // Any exception while reading the vanilla beam leaves material null, which selects the
        // fallback below.
        try
        {
            PhysGrabBeam vanilla = source != null && source.physGrabber != null
                ? source.physGrabber.physGrabBeamComponent
                : null;
            if (vanilla != null && vanilla.lineRenderer != null) material = vanilla.lineRenderer.sharedMaterial;
        }
        catch
        {
            material = null;
        }
        if (material == null)
        {
            // Colors are set only for the fallback. A borrowed material keeps the renderer's own
            // colors.
            material = new Material(Shader.Find("Sprites/Default"));
            // Green, fading along its length.
            beam.startColor = new Color(0.4f, 1f, 0.6f, 0.8f);
            beam.endColor = new Color(0.4f, 1f, 0.6f, 0.4f);
        }

        beam.sharedMaterial = material;
        beam.enabled = false;
    }

    internal void Begin(ValuableObject valuable) => Begin(valuable.physGrabObject, valuable);

    /// <summary>
    /// Expects a target with a Rigidbody, which is read straight away. Starting a carry ends any
    /// hinge pull.
    /// </summary>
    internal void Begin(PhysGrabObject target, ValuableObject valuable = null)
    {
        StopHinge();
        TargetValuable = valuable; // null for things with no value
        Target = target;
        targetColliders = Target.GetComponentsInChildren<Collider>();
        // The bounds start as a point at the center of mass, so a target with only trigger
        // colliders still gets the 0.15 minimum. A 0.4 m cube has extents of 0.2 each, giving a
        // radius of about 0.35. A 2 m crate gives 1.73, which is clamped to 1.5.
        Bounds bounds = new(Target.rb.worldCenterOfMass, Vector3.zero);
        foreach (Collider collider in targetColliders)
            if (!collider.isTrigger) bounds.Encapsulate(collider.bounds);
        ObjectRadius = Mathf.Clamp(bounds.extents.magnitude, 0.15f, 1.5f);
        HoldError = 0f;
        beam.enabled = true;
    }

    internal void Release(bool stopObject)
    {
        if (Target != null && Target.rb != null && stopObject)
        {
            // Capping the speed at 0.5 m/s lets a dropped item settle instead of carrying on at
            // servo speed.
            Target.rb.velocity = Vector3.ClampMagnitude(Target.rb.velocity, 0.5f);
            Target.rb.angularVelocity = Vector3.zero;
        }

        Target = null;
        TargetValuable = null;
        targetColliders = [];
        if (beam != null && TowCart == null && !IsPullingHinge) beam.enabled = false;
    }

    internal bool TargetLost()
    {
        if (Target == null || Target.rb == null || Target.dead ||
            !Target.gameObject.activeInHierarchy ||
            Target.transform.position == AssetManager.instance.physDisabledPosition)
            return true;
        // A player's grab counts as lost, so Gruffy lets go instead of fighting the hold.
        return Target.playerGrabbing != null && Target.playerGrabbing.Count > 0;
    }

    private void FixedUpdate()
    {
        if (yankBody != null)
        {
            // Hanging on to a body: a strong servo toward the hold point.
            Vector3 error = yankHold - yankBody.worldCenterOfMass;
            // Gain 8, capped at 10 m/s. 0.5 m away gives 4 m/s, and anything past 1.25 m gets the
            // full 10 m/s.
            yankBody.velocity = Vector3.ClampMagnitude(error * 8f, 10f);
            yankBody.angularVelocity *= 0.9f;
            return;
        }

        if (TowCart != null) { TowStep(); return; } // a cart being towed is its own business
        if (Target == null) { PullHingeStep(); return; } // no carry - maybe a hinge being heaved open

        if (TargetLost()) { Release(false); return; }
        Rigidbody body = Target.rb;
        // A kinematic target is kept but not moved until it becomes dynamic again.
        if (body.isKinematic) return;
        // Held items float, and with ProtectCarriedItems on they can't break. Both overrides are short
        // timers re-applied every tick, so letting go puts the item back how the game left it.
        Target.OverrideZeroGravity(0.25f);
        if (Plugin.ProtectCarriedItems.Value) Target.OverrideIndestructible(0.25f);

        // Servo the center of mass toward the hold point.
        float dt = Time.fixedDeltaTime;
        Vector3 currentCom = body.worldCenterOfMass;
        Vector3 toHold = SafeHoldPoint(HoldPoint) - currentCom;
        HoldError = toHold.magnitude;
        // A bounded pull toward the hold point, plus the carrier's own velocity - all of it when close.
        Vector3 wanted = Vector3.ClampMagnitude(toHold * 5f, 3.5f) +
                         CarrierVelocity * (HoldError < 0.6f ? 1f : 0.3f);
        // At a 0.02 s step the velocity changes by at most 0.5 m/s per tick.
        body.velocity = Vector3.MoveTowards(body.velocity, wanted, 25f * dt);
        body.angularVelocity = Vector3.Lerp(body.angularVelocity, Vector3.zero, 0.3f);
    }


    // The hold spot, pulled back short of any wall in the way.
    private Vector3 SafeHoldPoint(Vector3 wanted)
    {
        Vector3 from = transform.position + Vector3.up * 1.1f;
        Vector3 dir = wanted - from;
        float dist = dir.magnitude;
        // Also keeps the division below away from a near-zero length.
        if (dist < 0.05f) return wanted;
        dir /= dist;
        // Smaller objects clear closer to the body than big ones need.
        float radius = Mathf.Clamp(ObjectRadius * 0.8f, 0.1f, 0.45f);
        int solidMask = LayerMask.GetMask("Default", "PhysGrabObjectHinge"); // level only - not players or enemies
        int hits = Physics.SphereCastNonAlloc(from, radius, dir, castBuffer, dist, solidMask,
            QueryTriggerInteraction.Ignore);
        float usable = dist;
        for (int i = 0; i < hits; i++)
        {
            RaycastHit hit = castBuffer[i];
            // A distance of zero means the sphere started overlapping. Skipping it stops a wall
            // touching the start from collapsing the hold point.
            if (hit.collider == null || hit.distance <= 0f) continue; // start inside itself
            PhysGrabObject other = hit.collider.GetComponentInParent<PhysGrabObject>();
            if (other != null && other == Target) continue;
            usable = Mathf.Min(usable, hit.distance);
        }

        if (usable >= dist) return wanted;
        // Stops 5 cm short of the hit, but never closer than 0.3 m to the cast origin. A wall at
        // 1.0 m gives 0.95.
        return from + dir * Mathf.Max(0.3f, usable - 0.05f); // pulled up against the wall
    }

    // ---- Towing: hook a cart, drag it around ----

    internal PhysGrabCart TowCart { get; private set; }
    internal float TowDistance { get; private set; }

    /// <summary>
    /// Kept across ticks so the tow speed ramps up instead of reading back the cart's own velocity.
    /// </summary>
    private Vector3 towVelocity;
    private Vector3 lastCartPos;
    private float cartStillTimer;
    private float unstickTimer;
    private Vector3 unstickDirection;

    // The leash is a path: a crumb trail of where Gruffy's been, so the cart follows his route around
    // corners instead of a straight line through walls.

    internal void BeginTow(PhysGrabCart cart)
    {
        StopHinge();
        Release(false); // can't carry and tow at once
        TowCart = cart;
        towVelocity = Vector3.zero;
        beam.enabled = cart != null;
        crumbs.Clear();
        UnstickAttempts = 0;
        unstickTimer = 0f;
        cartStillTimer = 0f;
        if (cart != null)
        {
            Vector3 cartStart = cart.transform.position;
            lastCartPos = cartStart;
            // Seeds a two-point trail from the cart to Gruffy, so TrailPoint has a segment on the
            // first tick.
            crumbs.Add(new Vector3(cartStart.x, transform.position.y, cartStart.z));
            crumbs.Add(transform.position);
        }
    }

    internal int UnstickAttempts { get; private set; }
    internal float TrailGap { get; private set; } // whole trail length, or direct to Gruffy if none

    private void RecordCrumb(Vector3 me)
    {
        // Adds a crumb only after 0.3 m of flat movement. With the 120 cap, at most about 36 m of
        // route is kept.
        if (crumbs.Count == 0 || FlatDistance(crumbs[crumbs.Count - 1], me) > 0.3f)
        {
            crumbs.Add(me);
            if (crumbs.Count > 120) crumbs.RemoveAt(0);
        }
    }

    private void TrimCrumbs(Vector3 cartPos)
    {
        // At least two crumbs always stay, so the trail keeps a segment. Crumbs the cart has come
        // within 0.6 m of are dropped.
        while (crumbs.Count > 2 && FlatDistance(crumbs[0], cartPos) < 0.6f)
            crumbs.RemoveAt(0);
    }

    /// <summary>
    /// Walks `behind` flat metres back from the newest crumb. With crumbs 1 m apart and 1.8
    /// requested, it lands 0.8 m along the second segment. A shorter trail returns the oldest
    /// crumb.
    /// </summary>
    private Vector3 TrailPoint(float behind)
    {
        if (crumbs.Count == 0) return transform.position;
        float remaining = behind;
        for (int i = crumbs.Count - 1; i > 0; i--)
        {
            float seg = FlatDistance(crumbs[i], crumbs[i - 1]);
            // The Max guards against zero-length segments.
            if (seg >= remaining) return Vector3.Lerp(crumbs[i], crumbs[i - 1], remaining / Mathf.Max(seg, 0.0001f));
            remaining -= seg;
        }

        return crumbs[0];
    }

    private float TrailLength(Vector3 cartPos)
    {
        if (crumbs.Count == 0) return FlatDistance(cartPos, transform.position);
        float total = FlatDistance(cartPos, crumbs[0]);
        for (int i = 1; i < crumbs.Count; i++) total += FlatDistance(crumbs[i - 1], crumbs[i]);
        return total;
    }

    /// <summary>
    /// Height is ignored, so slopes and stairs don't lengthen the leash.
    /// </summary>
    private static float FlatDistance(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    internal void StopTow(bool brake = false)
    {
        if (brake && TowCart != null && TowCart.rb != null && !TowCart.rb.isKinematic)
        {
            // Kill the cart's sliding before letting go.
            TowCart.rb.velocity = new Vector3(0f, TowCart.rb.velocity.y, 0f);
            TowCart.rb.angularVelocity = Vector3.zero;
        }
        TowCart = null;
        if (beam != null && !IsCarrying && !IsPullingHinge) beam.enabled = false;
    }

    private void TowStep()
    {
        Rigidbody body = TowCart != null ? TowCart.rb : null;
        bool grabbed = TowCart != null && TowCart.physGrabObject != null && TowCart.physGrabObject.playerGrabbing.Count > 0;
        if (body == null || body.isKinematic || !TowCart.gameObject.activeInHierarchy || grabbed)
        {
            StopTow(); // the cart's gone - or someone's hands are on it, and two riders fight
            return;
        }

        float dt = Time.fixedDeltaTime;
        Vector3 me = transform.position;
        Vector3 cart = body.position;
        Vector3 toCart = new(cart.x - me.x, 0f, cart.z - me.z);
        TowDistance = toCart.magnitude;
        // Skips the tick when Gruffy is almost on the cart's pivot.
        if (TowDistance < 0.01f) return;

        // Towed carts slide on a slippery material, so brushing against things doesn't stop them dead.
        if (TowCart.physGrabObject != null)
        {
            PhysicMaterial towMat = TowCart.physMaterialALilSlippery != null
                ? TowCart.physMaterialALilSlippery
                : TowCart.physMaterialSlippery;
            // The 0.3 s override is renewed every tick, so it lapses soon after towing stops.
            if (towMat != null) TowCart.physGrabObject.OverrideMaterial(towMat, 0.3f);
        }

        // Laid down behind Gruffy as he goes - the way for the cart to follow.
        RecordCrumb(me);
        TrimCrumbs(cart);

        // The cart heads for a point a little way back along the trail.
        Vector3 goal = TrailPoint(1.8f);
        TrailGap = TrailLength(cart);
        Vector3 run = new(goal.x - cart.x, 0f, goal.z - cart.z);

        // Still and not going anywhere: whatever's in the way, jink around it.
        float moved = new Vector3(cart.x - lastCartPos.x, 0f, cart.z - lastCartPos.z).magnitude / Mathf.Max(dt, 0.0001f);
        lastCartPos = cart;
        // Counts only while the cart should move (goal over 0.6 m away), is barely moving (under
        // 0.15 m/s), and no jink is already running.
        cartStillTimer = run.magnitude > 0.6f && moved < 0.15f && unstickTimer <= 0f
            ? cartStillTimer + dt
            : 0f;
        if (cartStillTimer > 0.8f)
        {
            cartStillTimer = 0f;
            UnstickAttempts++;
            Vector3 towDir = run.sqrMagnitude > 0.01f ? run.normalized : -toCart.normalized;
            // Flips sides on every attempt, so repeated jams try left and right in turn.
            Vector3 side = Vector3.Cross(Vector3.up, towDir) * (UnstickAttempts % 2 == 0 ? 1f : -1f);
            // The weights 0.6 back and 0.8 sideways already have length 1. At 1.5 m/s that is 0.9
            // back and 1.2 sideways.
            unstickDirection = (-towDir * 0.6f + side * 0.8f).normalized;
            unstickTimer = 0.6f;
        }

        if (unstickTimer > 0f)
        {
            unstickTimer -= dt;
            towVelocity = unstickDirection * 1.5f;
            // At least 0.8 m/s upward during a jink, to lift the cart over lips.
            body.velocity = new Vector3(towVelocity.x, Mathf.Max(body.velocity.y, 0.8f), towVelocity.z);
            body.WakeUp();
            return;
        }

        // Gain 4, capped at 3 m/s. At 6 m/s² the cart reaches full speed in 0.5 s.
        Vector3 target = Vector3.ClampMagnitude(run * 4f, 3f);
        towVelocity = Vector3.MoveTowards(towVelocity, target, 6f * dt); // accelerate, then ease off - reel in gently
        body.velocity = new Vector3(towVelocity.x, body.velocity.y, towVelocity.z);
        body.WakeUp();

        // Turn the cart so its handle points toward Gruffy.
        if (TowCart.handlePoint != null)
        {
            Vector3 towAxis = TowCart.handlePoint.position - cart; // which way the handle points
            towAxis.y = 0f;
            Vector3 wantDir = -toCart; // toward Gruffy
            float aim = Vector3.SignedAngle(towAxis, wantDir, Vector3.up);
            // 40 degrees off gives the 2 rad/s cap. Spin about x and z is cleared every tick.
            body.angularVelocity = new Vector3(0f, Mathf.Clamp(aim * 0.05f, -2f, 2f), 0f);
        }
    }

    private void PullHingeStep()
    {
        if (hingeBody == null) return;
        hingeTimer -= Time.fixedDeltaTime;
        if (hingeTimer <= 0f || hingeBody.isKinematic) { StopHinge(); return; }
        Vector3 grip = hingeBody.transform.TransformPoint(hingeLocalPoint);
        Vector3 toward = hingePullTowards - grip;
        // Within 0.2 m of the target (0.04 squared) no force is applied.
        if (toward.sqrMagnitude < 0.04f) return;
        // A steady acceleration at the grip.
        hingeBody.WakeUp();
        // Acceleration mode, so the pull is the same for any mass.
        hingeBody.AddForceAtPosition(toward.normalized * 6f, grip, ForceMode.Acceleration);
    }

    // One hinge shove: an acceleration applied at the given point.
    internal static void ShoveHinge(Rigidbody body, Vector3 point, Vector3 direction)
    {
        if (body == null || body.isKinematic) return;
        body.WakeUp();
        // A single step of 4 m/s², independent of mass.
        body.AddForceAtPosition(direction.normalized * 4f, point, ForceMode.Acceleration);
    }

    private void LateUpdate()
    {
        if (beam == null || !beam.enabled) return;
        Vector3? point = BeamPoint;
        if (point == null) { beam.enabled = false; return; }

        // A light sag, so the beam reads as a beam rather than a rod. It starts at BeamOrigin if one is
        // set, otherwise above Gruffy.
        Vector3 origin = BeamOrigin != null ? BeamOrigin.position : transform.position + Vector3.up * 1.2f;
        Vector3 target = point.Value;
        // Sag is 10% of the length, up to 0.25 m. A 1 m beam sags 0.1 m.
        Vector3 mid = (origin + target) * 0.5f + Vector3.down * Mathf.Min(0.25f, Vector3.Distance(origin, target) * 0.1f);
        int count = beam.positionCount;
        for (int i = 0; i < count; i++)
        {
            // Nested lerps trace a quadratic Bezier. t runs from 0 to 1, so the ends sit exactly
            // on the origin and the target. This needs at least two positions.
            float t = i / (float)(count - 1);
            Vector3 a = Vector3.Lerp(origin, mid, t);
            Vector3 b = Vector3.Lerp(mid, target, t);
            beam.SetPosition(i, Vector3.Lerp(a, b, t));

        }
    }

    private void OnDestroy()
    {
        // The float and indestructible overrides are not renewed after this, so they lapse on
        // their own timers.
        StopTow();
        Release(false);
    }
}
