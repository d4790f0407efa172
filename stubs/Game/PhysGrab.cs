// Stand-in for the host game's grabbable physics objects (objects, their impact detectors, the player's grabber
// and beam, carts, hinged doors, valuables and their size classes), written from how the mod calls them; plain
// data for now.
using System.Collections.Generic;
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public bool dead;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public RoomVolumeCheck roomVolumeCheck;
    public PhysGrabObjectImpactDetector impactDetector;

    public void OverrideZeroGravity(float time) { }
    public void OverrideIndestructible(float time) { }
    public void OverrideMaterial(PhysicMaterial material, float time) { }
    public void Teleport(Vector3 position, Quaternion rotation) { }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool inCart;
}

public class PhysGrabber : MonoBehaviour
{
    public PhysGrabBeam physGrabBeamComponent;
}

public class PhysGrabBeam : MonoBehaviour
{
    public LineRenderer lineRenderer;
}

public class PhysGrabCart : MonoBehaviour
{
    /// <summary>The loading volume; its localScale is the box size.</summary>
    public Transform inCart;
    public int itemsInCartCount;
    public int haulCurrent;
    public PhysGrabObject physGrabObject;
    public Transform handlePoint;
    public Rigidbody rb;
    public PhysicMaterial physMaterialALilSlippery;
    public PhysicMaterial physMaterialSlippery;
}

public class PhysGrabHinge : MonoBehaviour
{
    public bool dead;
    public bool broken;
    public bool closed;
    public Quaternion restRotation;
    public Vector3 restPosition;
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

public class ValuableObject : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public RoomVolumeCheck roomVolumeCheck;
    public ValuableVolume volumeType;
    public bool discovered;
}
