using UnityEngine;
using UnityEngine.AI;

namespace GruffyAICompanion
{
    // Navmesh movement driven by our own tick rather than a NavMeshAgent.
    internal class GruffyNavigator
    {
        internal Vector3 Position { get; private set; }
        internal Vector3 Velocity { get; private set; }   // last tick, for animation
        internal bool HasPath => hasDestination && cornerIndex < corners.Length;
        internal bool PathFailed { get; private set; }
        internal bool HasDestination => hasDestination;
        internal Vector3 Destination => destination;
        internal int StuckCount { get; private set; }

        private int cornerIndex;
        private Vector3 destination;
        private bool hasDestination;
        private float repathTimer;
        private float progressTimer;
        private float bestDistance;
        private readonly NavMeshPath path = new NavMeshPath();
        private Vector3[] corners = new Vector3[0];

        // NavMesh.CalculatePath validates its filter's agentTypeID, so it must
        // match the agent type the level's mesh was baked for.
        private NavMeshQueryFilter filter;

        internal GruffyNavigator(Vector3 start)
        {
            // An areaMask of ~0 admits every navmesh area.
            filter = new NavMeshQueryFilter { agentTypeID = PickAgentType(start), areaMask = ~0 };
            // If no mesh lies within 4 units, he starts at the raw point, off the mesh.
            Position = Sample(start, 4f, out Vector3 onNav) ? onNav : start;
        }

        // The agent type with the smallest radius whose mesh lies near the start
        // point; the first registered type when none does.
        private static int PickAgentType(Vector3 near)
        {
            int chosen = -1;
            float smallestRadius = float.MaxValue;

            // Inactive agents count too. On a tie the first type found is kept, since only a
            // strictly smaller radius replaces it.
            foreach (NavMeshAgent agent in Object.FindObjectsOfType<NavMeshAgent>(true))
            {
                int id = agent.agentTypeID;
                NavMeshQueryFilter probe = new NavMeshQueryFilter { agentTypeID = id, areaMask = ~0 };
                if (!NavMesh.SamplePosition(near, out _, 4f, probe)) continue;

                float radius = NavMesh.GetSettingsByID(id).agentRadius;
                if (radius < smallestRadius)
                {
                    smallestRadius = radius;
                    chosen = id;
                }
            }

            if (chosen == -1)
                chosen = NavMesh.GetSettingsByIndex(0).agentTypeID;

            Plugin.Debug($"Navmesh agent type {chosen} (radius {NavMesh.GetSettingsByID(chosen).agentRadius:0.00})");
            return chosen;
        }

        internal bool Sample(Vector3 point, float radius, out Vector3 result)
        {
            if (NavMesh.SamplePosition(point, out NavMeshHit hit, radius, filter))
            {
                result = hit.position;
                return true;
            }
            result = point;
            return false;
        }

        internal bool CanReach(Vector3 target, float sampleRadius, out float pathLength)
            => TryPath(target, sampleRadius, out _, out pathLength);

        // Complete path from the current position to the target, with its corners
        // and length.
        internal bool TryPath(Vector3 target, float sampleRadius, out Vector3[] pathCorners, out float pathLength)
        {
            pathLength = 0f;
            pathCorners = null;
            if (!Sample(target, sampleRadius, out Vector3 onNav)) return false;

            // The result is ignored, so if the body isn't near the mesh, the path starts from its
            // raw position.
            Sample(Position, 2f, out Vector3 from);
            NavMeshPath probe = new NavMeshPath();
            // Only complete paths count as reachable here, unlike SetDestination, which also walks
            // partial ones.
            if (!NavMesh.CalculatePath(from, onNav, filter, probe) || probe.status != NavMeshPathStatus.PathComplete)
                return false;

            pathCorners = probe.corners;
            // The length is the sum of the segments. Corners (0,0,0), (3,0,0) and (3,0,4) give 3 +
            // 4 = 7, and a single corner gives 0.
            for (int i = 1; i < pathCorners.Length; i++)
                pathLength += Vector3.Distance(pathCorners[i - 1], pathCorners[i]);
            return true;
        }

        internal void SetDestination(Vector3 target, float sampleRadius = 3f)
        {
            // 0.36 is 0.6 squared, so a target that moved less than 0.6 units still counts as the
            // same target.
            bool retarget = !hasDestination || (target - destination).sqrMagnitude > 0.36f;

            // While already chasing this point, don't re-path every frame.
            if (!retarget && repathTimer > 0f) return;

            if (!Sample(target, sampleRadius, out Vector3 onNav))
            {
                // An off-mesh target still becomes the destination, so Tick retries it every 0.5
                // s.
                PathFailed = true;
                corners = new Vector3[0];
                cornerIndex = 0;
                destination = target;
                hasDestination = true;
                repathTimer = 0.5f;
                return;
            }

            Sample(Position, 2f, out Vector3 from);
            if (NavMesh.CalculatePath(from, onNav, filter, path)
                && path.status != NavMeshPathStatus.PathInvalid
                && path.corners.Length > 0)
            {
                corners = path.corners;
                // Corner 0 is the start point itself, so walking begins at corner 1.
                cornerIndex = corners.Length > 1 ? 1 : 0;
                PathFailed = false;
            }
            else
            {
                corners = new Vector3[0];
                cornerIndex = 0;
                PathFailed = true;
            }

            // Progress tracking resets only for a new target, so re-paths to the same point keep
            // the stuck timer running.
            if (retarget)
            {
                progressTimer = 0f;
                bestDistance = float.MaxValue;
            }
            destination = target;
            hasDestination = true;
            repathTimer = 0.5f;
        }

        // Walks straight toward a point instead of following a mesh path. Unless
        // exact, the point is first dropped onto the floor below it.
        internal void SetDirect(Vector3 target, bool exact = false)
        {
            Vector3 onFloor = target;
            // Casts from 0.5 above the point down 3 units on the Default layer, which finds floors
            // up to 2.5 below it. With no hit, the point is kept as given.
            if (!exact && Physics.Raycast(target + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 3f,
                LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                onFloor = hit.point;

            corners = new[] { Position, onFloor };
            cornerIndex = 1;
            destination = target;
            hasDestination = true;
            PathFailed = false;
            repathTimer = 1f;
            progressTimer = 0f;
            bestDistance = float.MaxValue;
        }

        internal bool PathIsPartial
        {
            // The final corner sitting away from the destination means the path
            // stops short of it.
            get
            {
                if (!hasDestination || corners.Length == 0) return false;
                // Measured against the raw target rather than its sampled point, so a target more
                // than 1.5 units off the mesh sideways also reads as partial.
                return Flat(corners[corners.Length - 1] - destination).magnitude > 1.5f;
            }
        }

        internal void Stop()
        {
            hasDestination = false;
            corners = new Vector3[0];
            cornerIndex = 0;
            Velocity = Vector3.zero;
            StuckCount = 0;
        }

        // Small position correction that stays on the mesh.
        internal void Nudge(Vector3 delta)
        {
            Vector3 desired = Position + delta;
            if (NavMesh.Raycast(Position, desired, out NavMeshHit hit, filter))
                desired = hit.position; // desired point is off the mesh: stop at the edge we hit
            else if (Sample(desired, 0.5f, out Vector3 snapped))
                desired = snapped;
            Position = desired;
            // Lets the next SetDestination re-path from the nudged spot straight away.
            repathTimer = 0f;
        }

        internal void Place(Vector3 position)
        {
            Position = position;
            Stop();
        }

        // Puts the body on the mesh near a point and drops the current walk.
        internal void Warp(Vector3 position)
        {
            Position = Sample(position, 4f, out Vector3 onMesh) ? onMesh : position;
            Stop();
        }

        // Remaining path length along the corners, measured the way the body moves.
        internal float RemainingDistance()
        {
            if (!HasPath)
                return hasDestination ? Flat(destination - Position).magnitude : 0f;

            // Full 3D distances here, while the arrival checks use flat ones.
            float total = Vector3.Distance(Position, corners[cornerIndex]);
            for (int i = cornerIndex + 1; i < corners.Length; i++)
                total += Vector3.Distance(corners[i - 1], corners[i]);
            return total;
        }

        // Moves toward the destination. Returns true once it's arrived (or has
        // nowhere to go), so callers can hand over to whatever happens next.
        internal bool Tick(float speed, float stopDistance)
        {
            float deltaTime = Time.deltaTime;
            repathTimer -= deltaTime;
            Velocity = Vector3.zero;

            if (!hasDestination)
                return true;

            // 2D distance: a destination snapped to the mesh can sit on another floor.
            if (Flat(destination - Position).magnitude <= stopDistance && cornerIndex >= corners.Length - 1)
            {
                Stop();
                return true;
            }

            if (!HasPath)
            {
                if (repathTimer <= 0f)
                    SetDestination(destination, 3f);
                return false;
            }

            // Walk corner by corner, carrying any leftover travel across the join, so a
            // waypoint never makes the frame stop and begin the next corner's move.
            float remaining = speed * deltaTime;
            Vector3 walked = Position;
            while (remaining > 0f && cornerIndex < corners.Length)
            {
                Vector3 corner = corners[cornerIndex];
                Vector3 delta = corner - walked;
                float distance = delta.magnitude;

                if (distance <= remaining)
                {
                    walked = corner;
                    remaining -= distance;
                    cornerIndex++;
                }
                else
                {
                    // At speed 3 and 0.1 s the budget is 0.3 units, so a corner 0.2 away is
                    // reached and the remaining 0.1 goes along the next segment.
                    walked += delta / distance * remaining;
                    remaining = 0f;
                }
            }

            // Max keeps the division defined when the frame time is 0.
            Velocity = (walked - Position) / Mathf.Max(deltaTime, 0.0001f);
            Position = walked;

            // Ran out of corners: close enough counts as arrived, otherwise re-path soon.
            if (cornerIndex >= corners.Length)
            {
                // 0.75 units of slack lets a partial path that ends near the target count as
                // arrival.
                if (Flat(destination - Position).magnitude <= stopDistance + 0.75f)
                {
                    Stop();
                    return true;
                }
                // Min keeps an earlier pending re-path from being pushed back.
                repathTimer = Mathf.Min(repathTimer, 0.25f);
            }

            // Going nowhere isn't being stuck.
            float flatRemaining = Flat(destination - Position).magnitude;
            if (speed < 0.05f)
            {
                progressTimer = 0f;
            }
            else if (flatRemaining < bestDistance - 0.3f)
            {
                bestDistance = flatRemaining;
                progressTimer = 0f;
            }
            else
            {
                progressTimer += deltaTime;
                if (progressTimer > 4f)
                {
                    // No real progress for a while: count it and re-path.
                    progressTimer = 0f;
                    // StuckCount returns to 0 only in Stop.
                    StuckCount++;
                    // Zeroing the timer lets SetDestination get past its 0.5 s gate for an
                    // unchanged target.
                    repathTimer = 0f;
                    SetDestination(destination, 3f);
                }
            }
            return false;
        }

        internal static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
