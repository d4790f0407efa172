// Stand-in for Unity's navigation (UnityEngine.AIModule): a navmesh of walkable axis-aligned rectangles laid by the
// stand-in level (AddRectangle, Clear). Rectangles that touch or overlap on XZ (within 5 cm, sharing an edge
// segment of at least 5 cm) and lie within 0.5 m in height are connected through the region they share.
// SamplePosition snaps to the nearest point of any rectangle; CalculatePath snaps both ends (within 1 m), searches
// the rectangles (Dijkstra through the shared regions) and pulls the corners tight inside those regions, so the
// path never leaves the rectangles; it is partial, ending at the reachable point nearest the target, when the
// target is off the mesh or unreachable, and invalid when the start is off the mesh. Raycast follows the segment
// on XZ through connected rectangles and stops at the edge. One agent type (id 0); filters and areas are ignored.
using System;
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
        private const float Touch = 0.05f, Step = 0.5f, Snap = 1f;

        // A walkable rectangle, or (for a link) the region two rectangles share.
        private sealed class Area
        {
            public float minX, maxX, minZ, maxZ, y;
            public readonly List<(Area to, Area shared)> links = new List<(Area, Area)>();
            public Vector3 Closest(Vector3 p) => new Vector3(Mathf.Clamp(p.x, minX, maxX), y, Mathf.Clamp(p.z, minZ, maxZ));
            public Vector3 Center => new Vector3((minX + maxX) * 0.5f, y, (minZ + maxZ) * 0.5f);
        }

        private static readonly List<Area> rects = new List<Area>();

        /// <summary>Host entry: removes every walkable rectangle (a level without navmesh).</summary>
        public static void Clear() => rects.Clear();

        /// <summary>
        /// Host entry: lays a walkable axis-aligned rectangle at height center.y, sizeX by sizeZ metres.
        /// Rectangles that touch or overlap are connected.
        /// </summary>
        public static void AddRectangle(Vector3 center, float sizeX, float sizeZ)
        {
            float hx = Math.Abs(sizeX) * 0.5f, hz = Math.Abs(sizeZ) * 0.5f;
            var r = new Area { minX = center.x - hx, maxX = center.x + hx, minZ = center.z - hz, maxZ = center.z + hz, y = center.y };
            foreach (Area o in rects)
            {
                if (Math.Abs(o.y - r.y) > Step) continue;
                float x0 = Math.Max(r.minX, o.minX), x1 = Math.Min(r.maxX, o.maxX);
                float z0 = Math.Max(r.minZ, o.minZ), z1 = Math.Min(r.maxZ, o.maxZ);
                if (x1 - x0 < -Touch || z1 - z0 < -Touch || Math.Max(x1 - x0, z1 - z0) < Touch) continue;
                if (x1 < x0) x0 = x1 = (x0 + x1) * 0.5f;
                if (z1 < z0) z0 = z1 = (z0 + z1) * 0.5f;
                var shared = new Area { minX = x0, maxX = x1, minZ = z0, maxZ = z1 };
                r.links.Add((o, shared));
                o.links.Add((r, shared));
            }
            rects.Add(r);
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            hit = default;
            if (!Nearest(sourcePosition, null, out _, out Vector3 p, out float d) || d > maxDistance) return false;
            hit = new NavMeshHit { position = p, normal = Vector3.up, distance = d, hit = true };
            return true;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) =>
            SamplePosition(sourcePosition, out hit, maxDistance, new NavMeshQueryFilter { areaMask = areaMask });

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
        {
            path.ClearCorners();
            if (!Nearest(sourcePosition, null, out Area first, out Vector3 start, out float ds) || ds > Snap) return false;

            // Dijkstra over the rectangles, each entered at the centre of the region it shares with the last.
            var cost = new Dictionary<Area, float> { [first] = 0f };
            var entry = new Dictionary<Area, Vector3> { [first] = start };
            var back = new Dictionary<Area, (Area from, Area shared)>();
            var open = new List<Area> { first };
            var done = new HashSet<Area>();
            while (open.Count > 0)
            {
                Area cur = open[0];
                foreach (Area a in open) if (cost[a] < cost[cur]) cur = a;
                open.Remove(cur);
                done.Add(cur);
                foreach ((Area to, Area shared) in cur.links)
                {
                    if (done.Contains(to)) continue;
                    Vector3 at = shared.Center;
                    at.y = to.y;
                    float c = cost[cur] + Vector3.Distance(entry[cur], at);
                    if (cost.TryGetValue(to, out float old) && old <= c) continue;
                    if (!cost.ContainsKey(to)) open.Add(to);
                    cost[to] = c;
                    entry[to] = at;
                    back[to] = (cur, shared);
                }
            }

            Nearest(targetPosition, null, out _, out _, out float anywhere);
            Nearest(targetPosition, done.Contains, out Area last, out Vector3 goal, out float reached);
            bool complete = reached <= Snap && reached <= anywhere + 1e-3f;

            var chain = new List<(Area shared, float y)>();
            for (Area a = last; a != first; a = back[a].from) chain.Insert(0, (back[a].shared, a.y));
            path.corners = Pull(start, goal, chain);
            path.status = complete ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }

        /// <summary>
        /// True when the segment (on XZ) leaves the mesh before reaching the target; hit.position is then the last
        /// walkable point. False when it stays on the mesh, with hit.position the target.
        /// </summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter)
        {
            if (!Nearest(sourcePosition, null, out Area r, out Vector3 from, out float ds) || ds > Snap)
            {
                hit = new NavMeshHit { position = sourcePosition, hit = true };
                return true;
            }
            Vector3 to = targetPosition;
            Clip(from, to, r, 1e-4f, out _, out float done);
            for (int guard = 0; guard <= rects.Count; guard++)
            {
                if (done >= 1f - 1e-5f)
                {
                    hit = new NavMeshHit { position = to, normal = Vector3.zero, distance = Flat(to - from), hit = false };
                    return false;
                }
                // On into the connected rectangle that carries the segment furthest from here.
                Area next = null;
                float furthest = done + 1e-4f;
                foreach ((Area other, Area _) in r.links)
                    if (Clip(from, to, other, Touch, out float n0, out float n1) && n0 <= done + 1e-4f && n1 > furthest)
                    {
                        furthest = n1;
                        next = other;
                    }
                if (next == null) break;
                r = next;
                done = Clip(from, to, r, 1e-4f, out _, out float exit) ? Math.Max(done, exit) : furthest;
            }
            Vector3 edge = Vector3.LerpUnclamped(from, to, done);
            edge.y = r.y;
            Vector3 normal = Math.Abs(edge.x - r.minX) < 1e-3f ? Vector3.left : Math.Abs(edge.x - r.maxX) < 1e-3f ? Vector3.right
                : Math.Abs(edge.z - r.minZ) < 1e-3f ? Vector3.back : Vector3.forward;
            hit = new NavMeshHit { position = edge, normal = -normal, distance = Flat(edge - from), hit = true };
            return true;
        }

        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) =>
            new NavMeshBuildSettings { agentTypeID = agentTypeID, agentRadius = 0.5f, agentHeight = 2f };

        public static NavMeshBuildSettings GetSettingsByIndex(int index) => GetSettingsByID(0);

        // --- helpers ---

        private static float Flat(Vector3 v) => new Vector3(v.x, 0f, v.z).magnitude;

        // The nearest point (3D) of any rectangle passing the test.
        private static bool Nearest(Vector3 p, Predicate<Area> accept, out Area best, out Vector3 point, out float distance)
        {
            best = null;
            point = p;
            distance = float.PositiveInfinity;
            foreach (Area r in rects)
            {
                if (accept != null && !accept(r)) continue;
                Vector3 q = r.Closest(p);
                float d = Vector3.Distance(p, q);
                if (d < distance) { best = r; point = q; distance = d; }
            }
            return best != null;
        }

        // The part [t0, t1] of the segment a-b (on XZ, 0 to 1) inside the rectangle grown by the margin.
        private static bool Clip(Vector3 a, Vector3 b, Area r, float margin, out float t0, out float t1)
        {
            t0 = 0f;
            t1 = 1f;
            return Slab(a.x, b.x - a.x, r.minX - margin, r.maxX + margin, ref t0, ref t1)
                   && Slab(a.z, b.z - a.z, r.minZ - margin, r.maxZ + margin, ref t0, ref t1);
        }

        private static bool Slab(float o, float d, float min, float max, ref float t0, ref float t1)
        {
            if (Math.Abs(d) < 1e-9f) return o >= min && o <= max;
            float a = (min - o) / d, b = (max - o) / d;
            t0 = Math.Max(t0, Math.Min(a, b));
            t1 = Math.Min(t1, Math.Max(a, b));
            return t0 <= t1;
        }

        // Corners from start to goal through one point in each shared region: each point in turn is moved to where
        // the way between its neighbours is shortest, until they settle; then points on a straight line are dropped.
        // Consecutive points always lie in one rectangle, so the path stays on the mesh.
        private static Vector3[] Pull(Vector3 start, Vector3 goal, List<(Area shared, float y)> chain)
        {
            var pts = new List<Vector3> { start };
            foreach ((Area s, float y) in chain)
            {
                Vector3 c = s.Center;
                c.y = y;
                pts.Add(c);
            }
            pts.Add(goal);
            for (int iteration = 0; iteration < 100; iteration++)
            {
                float moved = 0f;
                for (int i = 1; i < pts.Count - 1; i++)
                {
                    Vector3 p = Shortest(pts[i - 1], pts[i + 1], chain[i - 1].shared, pts[i]);
                    p.y = chain[i - 1].y;
                    moved = Math.Max(moved, Flat(p - pts[i]));
                    pts[i] = p;
                }
                if (moved < 1e-4f) break;
            }
            var corners = new List<Vector3> { start };
            for (int i = 1; i < pts.Count - 1; i++)
            {
                Vector3 a = corners[corners.Count - 1], b = pts[i + 1], ab = b - a;
                float t = ab.sqrMagnitude > 1e-12f ? Mathf.Clamp01(Vector3.Dot(pts[i] - a, ab) / ab.sqrMagnitude) : 0f;
                if (Vector3.Distance(a + ab * t, pts[i]) > 1e-3f) corners.Add(pts[i]);
            }
            corners.Add(goal);
            return corners.ToArray();
        }

        // The point x of the region (on XZ) making |a - x| + |x - b| least; where a-b crosses the region, the point of
        // that crossing nearest the current one.
        private static Vector3 Shortest(Vector3 a, Vector3 b, Area region, Vector3 current)
        {
            a.y = b.y = current.y = 0f;
            if (Clip(a, b, region, 0f, out float t0, out float t1))
            {
                Vector3 ab = b - a;
                float t = ab.sqrMagnitude > 1e-12f ? Vector3.Dot(current - a, ab) / ab.sqrMagnitude : t0;
                return Vector3.Lerp(a, b, Mathf.Clamp(t, t0, t1));
            }
            var corner = new[]
            {
                new Vector3(region.minX, 0f, region.minZ), new Vector3(region.maxX, 0f, region.minZ),
                new Vector3(region.maxX, 0f, region.maxZ), new Vector3(region.minX, 0f, region.maxZ),
            };
            Vector3 best = current;
            float bestLength = float.PositiveInfinity;
            for (int e = 0; e < 4; e++)
            {
                Vector3 x = OnEdge(a, b, corner[e], corner[(e + 1) % 4]);
                float length = Flat(x - a) + Flat(b - x);
                if (length < bestLength) { bestLength = length; best = x; }
            }
            return best;
        }

        // The point x of the edge p-q making |a - x| + |x - b| least: where a meets b mirrored to a's side of the
        // edge's line, kept within the edge (the length is convex along it).
        private static Vector3 OnEdge(Vector3 a, Vector3 b, Vector3 p, Vector3 q)
        {
            Vector3 e = q - p, n = new Vector3(-e.z, 0f, e.x);
            float length2 = e.sqrMagnitude;
            if (length2 < 1e-12f) return p;
            float da = Vector3.Dot(a - p, n), db = Vector3.Dot(b - p, n);
            if (da * db > 0f)
            {
                b -= n * (2f * db / n.sqrMagnitude);
                db = -db;
            }
            Vector3 x = Math.Abs(da - db) < 1e-12f ? a : a + (b - a) * (da / (da - db));
            return p + e * Mathf.Clamp01(Vector3.Dot(x - p, e) / length2);
        }
    }
}
