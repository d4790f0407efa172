// Stand-in for the host game's grabbable physics objects: PhysGrabObject with its timed overrides (zero gravity,
// indestructible, material) and Teleport; the player's grab beam, which the host uses to grab and drop; the impact
// detector that knows whether its object lies in a cart; carts that count and carry what lies in their loading box;
// hinged doors and lids that read closed near their rest pose; and valuables that the player discovers by coming
// near and that break on hard impacts unless indestructible.
using System.Collections.Generic;
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public bool dead;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public RoomVolumeCheck roomVolumeCheck;
    public PhysGrabObjectImpactDetector impactDetector;

    private float zeroGravityTimer, indestructibleTimer, materialTimer;
    private PhysicMaterial overrideMaterial;
    private readonly Dictionary<Collider, PhysicMaterial> ownMaterials = new Dictionary<Collider, PhysicMaterial>();

    public bool Indestructible => indestructibleTimer > 0f;

    private void Awake()
    {
        if (rb == null) rb = GetComponent<Rigidbody>();
    }

    public void OverrideZeroGravity(float time) => zeroGravityTimer = Mathf.Max(zeroGravityTimer, time);
    public void OverrideIndestructible(float time) => indestructibleTimer = Mathf.Max(indestructibleTimer, time);

    public void OverrideMaterial(PhysicMaterial material, float time)
    {
        overrideMaterial = material;
        materialTimer = Mathf.Max(materialTimer, time);
    }

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (rb == null) return;
        rb.velocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        zeroGravityTimer -= dt;
        indestructibleTimer -= dt;
        materialTimer -= dt;
        if (rb != null) rb.useGravity = zeroGravityTimer <= 0f;
        foreach (Collider c in GetComponentsInChildren<Collider>())
        {
            if (!ownMaterials.ContainsKey(c)) ownMaterials[c] = c.sharedMaterial;
            c.sharedMaterial = materialTimer > 0f ? overrideMaterial : ownMaterials[c];
        }
    }
}

/// <summary>Knows whether its object lies in a cart's loading box.</summary>
public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool inCart;
    public PhysGrabCart cart;
}

/// <summary>
/// The player's grab beam: the host grabs the nearest grabbable object within 3 m of the player, which is then in
/// its playerGrabbing list and carried in front of the player until the host drops it (or the player dies).
/// </summary>
public class PhysGrabber : MonoBehaviour
{
    public const float Reach = 3f;

    public PhysGrabBeam physGrabBeamComponent;
    public PhysGrabObject grabbed;

    private PlayerAvatar Player => GetComponentInParent<PlayerAvatar>();

    /// <summary>
    /// Host entry: grabs the nearest grabbable object in reach (not a hinged door or lid); null when none is or the
    /// player is dead.
    /// </summary>
    public PhysGrabObject Grab()
    {
        Release();
        if (Player.isDisabled) return null;
        Vector3 from = Player.transform.position;
        float best = Reach;
        foreach (PhysGrabObject grab in FindObjectsOfType<PhysGrabObject>())
        {
            if (grab.rb == null || grab.rb.isKinematic || grab.dead || grab.GetComponent<PhysGrabHinge>() != null) continue;
            Vector3 to = grab.rb.worldCenterOfMass - from;
            to.y = 0f;
            if (to.magnitude > best) continue;
            best = to.magnitude;
            grabbed = grab;
        }
        if (grabbed != null) grabbed.playerGrabbing.Add(this);
        return grabbed;
    }

    /// <summary>Host entry: lets the held object go where it is.</summary>
    public void Release()
    {
        if (grabbed != null) grabbed.playerGrabbing.Remove(this);
        grabbed = null;
    }

    // A held object is pulled to a point in front of the player, at chest height, below the speed that breaks
    // valuables; a cart stays on its wheels.
    private void FixedUpdate()
    {
        if (grabbed == null) return;
        if (Player.isDisabled || !grabbed.gameObject.activeInHierarchy) { Release(); return; }
        bool cart = grabbed.GetComponent<PhysGrabCart>() != null;
        Transform player = Player.transform;
        Vector3 error = player.position + player.forward * (cart ? 1.5f : 1f) + Vector3.up - grabbed.rb.worldCenterOfMass;
        Vector3 velocity = Vector3.ClampMagnitude(error * 10f, 4f);
        if (cart) velocity.y = grabbed.rb.velocity.y;
        else grabbed.OverrideZeroGravity(0.1f);
        grabbed.rb.velocity = velocity;
    }
}

public class PhysGrabBeam : MonoBehaviour
{
    public LineRenderer lineRenderer;
}

/// <summary>
/// A cart: things lying in its loading box (inCart, whose localScale is the box size) are counted and carried
/// along, resting on the box's floor.
/// </summary>
public class PhysGrabCart : MonoBehaviour
{
    public Transform inCart;
    public int itemsInCartCount;
    public int haulCurrent;
    public PhysGrabObject physGrabObject;
    public Transform handlePoint;
    public Rigidbody rb;
    public PhysicMaterial physMaterialALilSlippery;
    public PhysicMaterial physMaterialSlippery;

    private Vector3 lastPosition;

    /// <summary>True when the point lies in the loading box (or a little below its floor, where a dropped thing lands).</summary>
    public bool Holds(Vector3 point)
    {
        Vector3 local = Quaternion.Inverse(inCart.rotation) * (point - inCart.position);
        Vector3 half = inCart.localScale * 0.5f;
        return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.z) <= half.z && local.y <= half.y && local.y >= -half.y - 0.5f;
    }

    private void Start() => lastPosition = transform.position;

    private void FixedUpdate()
    {
        Vector3 moved = transform.position - lastPosition;
        lastPosition = transform.position;
        float floor = inCart.position.y - inCart.localScale.y * 0.5f;
        int count = 0, haul = 0;
        foreach (PhysGrabObject grab in FindObjectsOfType<PhysGrabObject>())
        {
            if (grab == physGrabObject || grab.rb == null || grab.rb.isKinematic || grab.GetComponent<PhysGrabCart>() != null) continue;
            PhysGrabObjectImpactDetector item = grab.impactDetector;
            if (!Holds(grab.rb.worldCenterOfMass))
            {
                if (item != null && item.cart == this) { item.cart = null; item.inCart = false; }
                continue;
            }
            if (item != null) { item.cart = this; item.inCart = true; }
            count++;
            ValuableObject valuable = grab.GetComponent<ValuableObject>();
            if (valuable != null) haul += valuable.dollarValueCurrent;
            // Resting on the cart's floor, riding along with it.
            if (grab.playerGrabbing.Count > 0 || !grab.rb.useGravity) continue;
            Bounds b = grab.GetComponent<Collider>() != null ? grab.GetComponent<Collider>().bounds : new Bounds(grab.transform.position, Vector3.zero);
            grab.transform.position += moved;
            if (b.min.y < floor)
            {
                grab.transform.position += Vector3.up * (floor - b.min.y);
                if (grab.rb.velocity.y < 0f) grab.rb.velocity = new Vector3(grab.rb.velocity.x * 0.5f, 0f, grab.rb.velocity.z * 0.5f);
            }
        }
        itemsInCartCount = count;
        haulCurrent = haul;
    }
}

/// <summary>A door or lid turning on its hinge (a hinged Rigidbody); closed near its rest pose.</summary>
public class PhysGrabHinge : MonoBehaviour
{
    public bool dead;
    public bool broken;
    public bool closed = true;
    public Quaternion restRotation;
    public Vector3 restPosition;

    private void Awake()
    {
        restRotation = transform.rotation;
        restPosition = transform.position;
    }

    private void Update() => closed = Quaternion.Angle(transform.rotation, restRotation) < 5f;
}

public enum ValuableVolume
{
    Tiny,
    Small,
    Medium,
    Big,
    Wide,
    Tall,
    VeryTall,
}

/// <summary>
/// A valuable: discovered once the player has come within 6 m; a hit harder than 6 m/s (a fall from 1.8 m) against the level, while
/// not indestructible, costs it value, and at nothing left it breaks apart.
/// </summary>
public class ValuableObject : MonoBehaviour
{
    public const float DiscoverDistance = 6f, BreakSpeed = 6f;

    public PhysGrabObject physGrabObject;
    public RoomVolumeCheck roomVolumeCheck;
    public ValuableVolume volumeType;
    public bool discovered;
    public int dollarValueOriginal;
    public int dollarValueCurrent;

    private void Start()
    {
        if (physGrabObject != null && physGrabObject.rb != null) physGrabObject.rb.Collided += (_, speed) => Impact(speed);
    }

    private void Update()
    {
        PlayerAvatar player = PlayerAvatar.instance;
        if (!discovered && player != null && !player.isDisabled
            && Vector3.Distance(player.transform.position, transform.position) < DiscoverDistance)
            discovered = true;
    }

    /// <summary>A hit of the given speed: above BreakSpeed it costs value unless the object is indestructible.</summary>
    public void Impact(float speed)
    {
        if (speed < BreakSpeed || physGrabObject == null || physGrabObject.Indestructible || physGrabObject.dead) return;
        int lost = Mathf.Max(1, Mathf.RoundToInt(dollarValueOriginal * Mathf.Clamp01(0.1f + (speed - BreakSpeed) * 0.1f)));
        dollarValueCurrent = Mathf.Max(0, dollarValueCurrent - lost);
        if (dollarValueCurrent > 0)
        {
            Debug.Log($"{name} took a hit at {speed:0.0} m/s: -${lost}, worth ${dollarValueCurrent} now.");
            return;
        }
        Debug.Log($"{name} broke into pieces.");
        physGrabObject.dead = true;
        ValuableDirector.instance?.valuableList.Remove(this);
        Destroy(gameObject);
    }

    /// <summary>Host entry: a valuable of the given size and value at a point, registered with the director.</summary>
    public static ValuableObject Create(string name, ValuableVolume size, int value, Vector3 position, Transform parent)
    {
        Vector3 extent;
        switch (size)
        {
            case ValuableVolume.Tiny: extent = new Vector3(0.15f, 0.15f, 0.15f); break;
            case ValuableVolume.Small: extent = new Vector3(0.3f, 0.3f, 0.3f); break;
            case ValuableVolume.Medium: extent = new Vector3(0.5f, 0.5f, 0.5f); break;
            case ValuableVolume.Big: extent = new Vector3(0.9f, 0.9f, 0.9f); break;
            case ValuableVolume.Wide: extent = new Vector3(1.4f, 0.5f, 0.6f); break;
            default: extent = new Vector3(0.5f, size == ValuableVolume.Tall ? 1.4f : 2f, 0.5f); break;
        }
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("PhysGrabObject") };
        go.SetActive(false);
        go.transform.SetParent(parent, false);
        go.transform.position = position + Vector3.up * (extent.y * 0.5f + 0.01f);
        go.AddComponent<BoxCollider>().size = extent;
        var rb = go.AddComponent<Rigidbody>();
        rb.mass = extent.x * extent.y * extent.z * 20f + 0.5f;
        var grab = go.AddComponent<PhysGrabObject>();
        grab.rb = rb;
        grab.impactDetector = go.AddComponent<PhysGrabObjectImpactDetector>();
        grab.roomVolumeCheck = go.AddComponent<RoomVolumeCheck>();
        var valuable = go.AddComponent<ValuableObject>();
        valuable.physGrabObject = grab;
        valuable.roomVolumeCheck = grab.roomVolumeCheck;
        valuable.volumeType = size;
        valuable.dollarValueOriginal = valuable.dollarValueCurrent = value;
        ValuableDirector.instance.valuableList.Add(valuable);
        go.SetActive(true);
        return valuable;
    }
}
