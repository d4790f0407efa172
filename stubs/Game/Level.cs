// Stand-in for the host game's level: LevelGenerator builds a plain level in code (a truck room, a corridor and
// four rooms with walls tagged Wall, room volumes, connected path points and navmesh rectangles joined through the
// doorways), a shop with navmesh, or a lobby without; plus the path points, room volumes and the checks that tell
// which room volume a thing stands in.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Builds a level in code from a list of rooms and doorways. For the plain kind there are six box
/// rooms, the truck room, a corridor, kitchen, library, bedroom and hall, and their walls are split
/// around the doorways. Each room also gets a trigger room volume and a navmesh rectangle. Linked
/// path points lead out from the truck, and the level holds two extraction points, a cart, a truck
/// screen, valuables, and cupboards with hinged doors in the kitchen and bedroom. The shop and
/// lobby get one room, and the lobby has no navmesh. RoomVolume.Contains tests a point against its
/// box collider in local space, and RoomVolumeCheck runs it every frame over the active room
/// volumes to set its extraction and truck flags.
/// </summary>
public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    public bool Generated;
    public LevelPoint LevelPathTruck;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    /// <summary>The rooms built, by name (host entry for the example and tests).</summary>
    public readonly Dictionary<string, RoomVolume> Rooms = new Dictionary<string, RoomVolume>();

    private void Awake() { Instance = this; }

    // A room: its floor rectangle, and the doorways in its walls.
    private struct RoomPlan
    {
        public string name;
        public float x0, x1, z0, z1;
        public bool truck;
        // A cupboard against the east wall at this z (0: none); the room's navmesh keeps clear of it.
        public float cupboardZ;
        public Vector3 Center => new Vector3((x0 + x1) * 0.5f, 0f, (z0 + z1) * 0.5f);
    }

    // A doorway: a gap in the walls on the line x = at (alongZ) or z = at, from a to b.
    private struct Door
    {
        public bool alongZ;
        public float at, a, b;
    }

    /// <summary>Builds the level of the given kind (Level.KindLevel, KindShop or KindLobby) around the player's start.</summary>
    public void Generate(string kind)
    {
        var rooms = new List<RoomPlan>();
        var doors = new List<Door>();
        if (kind == Level.KindLevel)
        {
            rooms.Add(new RoomPlan { name = "Truck", x0 = -4f, x1 = 4f, z0 = -6f, z1 = 4f, truck = true });
            rooms.Add(new RoomPlan { name = "Corridor", x0 = -2.5f, x1 = 2.5f, z0 = 4f, z1 = 34f });
            rooms.Add(new RoomPlan { name = "Kitchen", x0 = 2.5f, x1 = 12.5f, z0 = 6f, z1 = 14f, cupboardZ = 7.5f });
            rooms.Add(new RoomPlan { name = "Library", x0 = -12.5f, x1 = -2.5f, z0 = 6f, z1 = 14f });
            rooms.Add(new RoomPlan { name = "Bedroom", x0 = 2.5f, x1 = 12.5f, z0 = 18f, z1 = 26f, cupboardZ = 24f });
            rooms.Add(new RoomPlan { name = "Hall", x0 = -6f, x1 = 6f, z0 = 34f, z1 = 46f });
            doors.Add(new Door { alongZ = false, at = 4f, a = -2.5f, b = 2.5f });
            doors.Add(new Door { alongZ = true, at = 2.5f, a = 8f, b = 12f });
            doors.Add(new Door { alongZ = true, at = -2.5f, a = 8f, b = 12f });
            doors.Add(new Door { alongZ = true, at = 2.5f, a = 20f, b = 24f });
            doors.Add(new Door { alongZ = false, at = 34f, a = -2.5f, b = 2.5f });
        }
        else
        {
            rooms.Add(new RoomPlan { name = kind == Level.KindShop ? "Shop" : "Lobby", x0 = -6f, x1 = 6f, z0 = -6f, z1 = 6f });
        }

        HostGame.Box("Floor", transform, new Vector3(0f, -0.5f, 20f), new Vector3(120f, 1f, 120f), 0);
        foreach (RoomPlan room in rooms)
        {
            BuildWalls(room, doors);
            var volume = HostGame.Box("Room Volume " + room.name, transform, room.Center + Vector3.up * 1.5f,
                new Vector3(room.x1 - room.x0, 3f, room.z1 - room.z0), LayerMask.NameToLayer("RoomVolume"), trigger: true)
                .AddComponent<RoomVolume>();
            volume.Truck = room.truck;
            volume.name = room.name;
            Rooms[room.name] = volume;
            if (kind == Level.KindLobby) continue;
            float east = room.cupboardZ != 0f ? 1.2f : 0.4f;
            NavMesh.AddRectangle(new Vector3((room.x0 + 0.4f + room.x1 - east) * 0.5f, 0f, room.Center.z),
                room.x1 - room.x0 - 0.4f - east, room.z1 - room.z0 - 0.8f);
            if (room.cupboardZ != 0f) Cupboard(room.name, room.x1, room.cupboardZ);
        }
        if (kind != Level.KindLobby)
            foreach (Door d in doors)
            {
                // Paths keep 1.2 m from the door frame, so a towed cart clears it.
                float mid = (d.a + d.b) * 0.5f, width = d.b - d.a - 2.4f;
                if (d.alongZ) NavMesh.AddRectangle(new Vector3(d.at, 0f, mid), 1.4f, width);
                else NavMesh.AddRectangle(new Vector3(mid, 0f, d.at), width, 1.4f);
            }

        if (kind == Level.KindLevel)
        {
            LevelPoint truck = Point("Truck", new Vector3(0f, 0f, -2f), true);
            LevelPoint corridorSouth = Point("Corridor", new Vector3(0f, 0f, 10f), false);
            LevelPoint corridorNorth = Point("Corridor", new Vector3(0f, 0f, 22f), false);
            LevelPoint kitchen = Point("Kitchen", Rooms["Kitchen"].transform.position, false);
            LevelPoint library = Point("Library", Rooms["Library"].transform.position, false);
            LevelPoint bedroom = Point("Bedroom", Rooms["Bedroom"].transform.position, false);
            LevelPoint hall = Point("Hall", Rooms["Hall"].transform.position, false);
            Connect(truck, corridorSouth);
            Connect(corridorSouth, kitchen);
            Connect(corridorSouth, library);
            Connect(corridorSouth, corridorNorth);
            Connect(corridorNorth, bedroom);
            Connect(corridorNorth, hall);
            LevelPathTruck = truck;
            truck.inStartRoom = true;
            var spawn = new GameObject("Truck Safety Spawn Point");
            spawn.transform.SetParent(transform, false);
            spawn.transform.position = new Vector3(0f, 0f, -4f);
            spawn.AddComponent<TruckSafetySpawnPoint>();
        }
        else if (kind == Level.KindShop)
        {
            Point("Shop", Vector3.zero, false).inStartRoom = true;
        }
        if (kind == Level.KindLevel) Furnish();
        Generated = true;
    }

    // The loot, the cart by the truck, and what the cupboards hold.
    private void Furnish()
    {
        new GameObject("Valuable Director").AddComponent<ValuableDirector>().transform.SetParent(transform, false);
        var round = new GameObject("Round Director").AddComponent<RoundDirector>();
        round.transform.SetParent(transform, false);
        Extraction("Extraction Library", new Vector3(-8.5f, 0f, 8.5f), 2000, round);
        Extraction("Extraction Hall", new Vector3(0f, 0f, 43f), 2500, round);
        var screen = new GameObject("Truck Screen") { layer = 0 };
        screen.transform.SetParent(transform, false);
        screen.transform.position = new Vector3(0f, 1.5f, -5.5f);
        // A scene view: the same id on every client.
        var view = screen.AddComponent<Photon.Pun.PhotonView>();
        view.ViewID = view.sceneViewId = 1;
        screen.AddComponent<TruckScreenText>().photonView = view;
        Cart(new Vector3(2.5f, 0f, -2f));
        ValuableObject.Create("Gold Watch", ValuableVolume.Tiny, 350, new Vector3(4.5f, 0f, 7.5f), transform);
        ValuableObject.Create("Porcelain Vase", ValuableVolume.Small, 1200, new Vector3(7.5f, 0f, 12.5f), transform);
        ValuableObject.Create("Silver Goblet", ValuableVolume.Small, 950, new Vector3(11.95f, 0.05f, 7.5f), transform);
        ValuableObject.Create("Oil Painting", ValuableVolume.Medium, 1800, new Vector3(-5f, 0f, 8f), transform);
        ValuableObject.Create("Grandfather Clock", ValuableVolume.Big, 4800, new Vector3(-9.5f, 0f, 12f), transform);
        ValuableObject.Create("Jewelry Box", ValuableVolume.Tiny, 700, new Vector3(5f, 0f, 19.5f), transform);
        ValuableObject.Create("Music Box", ValuableVolume.Small, 900, new Vector3(11.95f, 0.05f, 24f), transform);
        ValuableObject.Create("Marble Bust", ValuableVolume.Medium, 2400, new Vector3(3f, 0f, 40f), transform);
        ValuableObject.Create("Grand Mirror", ValuableVolume.Tall, 3000, new Vector3(-4f, 0f, 42f), transform);
    }

    // An extraction point: its volume (a 4 x 2.5 x 4 m box on the floor) and its haul goal.
    private void Extraction(string name, Vector3 at, int goal, RoundDirector round)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.transform.position = at;
        var point = go.AddComponent<ExtractionPoint>();
        point.haulGoal = goal;
        point.volume = HostGame.Box("Extraction Volume", go.transform, at + Vector3.up * 1.25f, new Vector3(4f, 2.5f, 4f),
            LayerMask.NameToLayer("RoomVolume"), trigger: true).AddComponent<RoomVolume>();
        point.volume.Extraction = true;
        round.extractionPointList.Add(go);
        round.extractionPoints++;
    }

    /// <summary>Host entry: a cart (body, loading box, handle, slippery materials) standing at the point.</summary>
    public PhysGrabCart Cart(Vector3 at)
    {
        var go = new GameObject("Cart") { layer = LayerMask.NameToLayer("PhysGrabObjectCart") };
        go.SetActive(false);
        go.transform.SetParent(transform, false);
        go.transform.position = at + Vector3.up * 0.26f;
        go.AddComponent<BoxCollider>().size = new Vector3(1f, 0.5f, 1.4f);
        // The basket's four walls around the loading box.
        foreach ((Vector3 center, Vector3 size) in new[]
                 {
                     (new Vector3(0.475f, 0.5f, 0f), new Vector3(0.05f, 0.5f, 1.4f)), (new Vector3(-0.475f, 0.5f, 0f), new Vector3(0.05f, 0.5f, 1.4f)),
                     (new Vector3(0f, 0.5f, 0.675f), new Vector3(1f, 0.5f, 0.05f)), (new Vector3(0f, 0.5f, -0.675f), new Vector3(1f, 0.5f, 0.05f)),
                 })
        {
            var wall = new GameObject("Cart Wall") { layer = go.layer };
            wall.transform.SetParent(go.transform, false);
            wall.transform.localPosition = center;
            wall.AddComponent<BoxCollider>().size = size;
        }
        var cart = go.AddComponent<PhysGrabCart>();
        cart.rb = go.AddComponent<Rigidbody>();
        cart.rb.mass = 8f;
        cart.physGrabObject = go.AddComponent<PhysGrabObject>();
        cart.physGrabObject.rb = cart.rb;
        cart.physGrabObject.roomVolumeCheck = go.AddComponent<RoomVolumeCheck>();
        cart.inCart = new GameObject("In Cart").transform;
        cart.inCart.SetParent(go.transform, false);
        cart.inCart.localPosition = new Vector3(0f, 0.55f, 0f);
        cart.inCart.localScale = new Vector3(0.9f, 0.6f, 1.3f);
        cart.handlePoint = new GameObject("Handle").transform;
        cart.handlePoint.SetParent(go.transform, false);
        cart.handlePoint.localPosition = new Vector3(0f, 0.65f, -0.85f);
        cart.physMaterialALilSlippery = new PhysicMaterial { name = "A Lil Slippery", dynamicFriction = 0.2f, staticFriction = 0.2f };
        cart.physMaterialSlippery = new PhysicMaterial { name = "Slippery", dynamicFriction = 0.05f, staticFriction = 0.05f };
        go.SetActive(true);
        return cart;
    }

    // A cupboard against the east wall at x = wall, facing west: a small closed space with a hinged door.
    private void Cupboard(string room, float wall, float z)
    {
        const float depth = 1.1f, width = 1.1f, height = 1.1f;
        float mid = wall - depth * 0.5f;
        HostGame.Box("Cupboard Floor " + room, transform, new Vector3(mid, 0.025f, z), new Vector3(depth, 0.05f, width + 0.1f), 0);
        HostGame.Box("Cupboard Top " + room, transform, new Vector3(mid, height - 0.025f, z), new Vector3(depth, 0.05f, width + 0.1f), 0);
        HostGame.Box("Cupboard Side " + room, transform, new Vector3(mid, height * 0.5f, z - width * 0.5f - 0.025f), new Vector3(depth, height, 0.05f), 0);
        HostGame.Box("Cupboard Side " + room, transform, new Vector3(mid, height * 0.5f, z + width * 0.5f + 0.025f), new Vector3(depth, height, 0.05f), 0);

        var door = new GameObject("Cupboard Door " + room) { layer = LayerMask.NameToLayer("PhysGrabObjectHinge") };
        door.SetActive(false);
        door.transform.SetParent(transform, false);
        door.transform.position = new Vector3(wall - depth - 0.03f, height * 0.5f, z - width * 0.5f);
        var panel = HostGame.Box("Door Panel", door.transform, door.transform.position + new Vector3(0f, 0f, width * 0.5f),
            new Vector3(0.05f, height - 0.1f, width), door.layer);
        var body = door.AddComponent<Rigidbody>();
        body.mass = 4f;
        body.SetHinge(door.transform.position, Vector3.up, -110f, 0f);
        door.AddComponent<PhysGrabHinge>();
        door.SetActive(true);
    }

    private void BuildWalls(RoomPlan room, List<Door> doors)
    {
        Edge(room, doors, false, room.z0, room.x0, room.x1);
        Edge(room, doors, false, room.z1, room.x0, room.x1);
        Edge(room, doors, true, room.x0, room.z0, room.z1);
        Edge(room, doors, true, room.x1, room.z0, room.z1);
    }

    // One side of a room, with the doorways on it left open.
    private void Edge(RoomPlan room, List<Door> doors, bool alongZ, float at, float from, float to)
    {
        var gaps = doors.FindAll(d => d.alongZ == alongZ && Mathf.Approximately(d.at, at) && d.b > from && d.a < to);
        gaps.Sort((p, q) => p.a.CompareTo(q.a));
        float start = from;
        foreach (Door gap in gaps)
        {
            Wall(room, alongZ, at, start, gap.a);
            start = gap.b;
        }
        Wall(room, alongZ, at, start, to);
    }

    private void Wall(RoomPlan room, bool alongZ, float at, float from, float to)
    {
        if (to - from < 0.05f) return;
        float mid = (from + to) * 0.5f, length = to - from;
        Vector3 center = alongZ ? new Vector3(at, 1.5f, mid) : new Vector3(mid, 1.5f, at);
        Vector3 size = alongZ ? new Vector3(0.2f, 3f, length) : new Vector3(length, 3f, 0.2f);
        HostGame.Box("Wall " + room.name, transform, center, size, 0).tag = "Wall";
    }

    private LevelPoint Point(string room, Vector3 position, bool truck)
    {
        var go = new GameObject("Level Point " + room);
        go.transform.SetParent(transform, false);
        go.transform.position = new Vector3(position.x, 0f, position.z);
        var point = go.AddComponent<LevelPoint>();
        point.Truck = truck;
        point.Room = Rooms[room];
        LevelPathPoints.Add(point);
        return point;
    }

    private static void Connect(LevelPoint a, LevelPoint b)
    {
        a.ConnectedPoints.Add(b);
        b.ConnectedPoints.Add(a);
    }
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
    public bool inStartRoom;
    public RoomVolume Room;
    public List<LevelPoint> ConnectedPoints = new List<LevelPoint>();
}

public class RoomVolume : MonoBehaviour
{
    public bool Truck;
    public bool Extraction;

    /// <summary>True when the point lies inside this volume's box.</summary>
    public bool Contains(Vector3 point)
    {
        var box = GetComponent<BoxCollider>();
        if (box == null) return false;
        Vector3 local = transform.InverseTransformPoint(point) - box.center;
        Vector3 half = box.size * 0.5f;
        return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z;
    }
}

/// <summary>Tells whether the object it sits on stands in an extraction point's or the truck's room volume.</summary>
public class RoomVolumeCheck : MonoBehaviour
{
    public bool inExtractionPoint;
    public bool inTruck;
    /// <summary>The point checked; the object's own position unless set.</summary>
    public Transform checkPoint;

    private void Update()
    {
        Vector3 p = (checkPoint != null ? checkPoint : transform).position;
        bool extraction = false, truck = false;
        foreach (RoomVolume volume in FindObjectsOfType<RoomVolume>())
        {
            if (!volume.Contains(p)) continue;
            extraction |= volume.Extraction;
            truck |= volume.Truck;
        }
        inExtractionPoint = extraction;
        inTruck = truck;
    }
}
