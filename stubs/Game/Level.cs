// Stand-in for the host game's level layout types (generator, path points, room volumes and the checks that
// tell which room volume a thing is in), written from how the mod calls them; plain data for now.
using System.Collections.Generic;
using UnityEngine;

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    public bool Generated;
    public LevelPoint LevelPathTruck;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();

    private void Awake() { Instance = this; }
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
}

public class RoomVolumeCheck : MonoBehaviour
{
    public bool inExtractionPoint;
    public bool inTruck;
}
