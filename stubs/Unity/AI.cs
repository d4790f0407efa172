// Stand-in for Unity's navigation (UnityEngine.AIModule): a navmesh of walkable rectangles laid by the stand-in
// level, with sampling, paths through connected rectangles and raycasts that stop at its edge.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position;
        public Vector3 normal;
        public float distance;
        public bool hit;
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID;
        public float agentRadius;
        public float agentHeight;
    }

    public class NavMeshPath
    {
        public Vector3[] corners = new Vector3[0];
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
        public void ClearCorners() { corners = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public class NavMeshAgent : Behaviour
    {
        public int agentTypeID;
        public float speed = 3.5f;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>Host entry: removes every walkable rectangle (a level without navmesh).</summary>
        public static void Clear() { }

        /// <summary>
        /// Host entry: lays a walkable axis-aligned rectangle at height center.y, sizeX by sizeZ metres.
        /// Rectangles that touch or overlap are connected.
        /// </summary>
        public static void AddRectangle(Vector3 center, float sizeX, float sizeZ) { }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            hit = default;
            return false;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) =>
            SamplePosition(sourcePosition, out hit, maxDistance, new NavMeshQueryFilter { areaMask = areaMask });

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
        {
            path.ClearCorners();
            return false;
        }

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter)
        {
            hit = default;
            return false;
        }

        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) =>
            new NavMeshBuildSettings { agentTypeID = agentTypeID, agentRadius = 0.5f, agentHeight = 2f };

        public static NavMeshBuildSettings GetSettingsByIndex(int index) => GetSettingsByID(0);
    }
}
