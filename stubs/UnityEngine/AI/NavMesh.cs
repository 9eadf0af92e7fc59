// Stand-in for UnityEngine.AI (not Unity): navigation on a flat world (or on the tops of the colliders under NavMeshSurfaces); agents move straight to their destination, taken onto the surface.
using UnityEngine;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public struct NavMeshHit
    {
        public Vector3 position;
        public bool hit;
    }

    public class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, hit = true };
            NavMeshSurface[] surfaces = Object.FindObjectsOfType<NavMeshSurface>();
            // With no NavMeshSurface in the scene, every point counts as on the mesh whatever
            // maxDistance is. Unity returns false when no navmesh data is loaded.
            if (surfaces.Length == 0) return true;
            hit = default;
            float best = maxDistance;
            foreach (NavMeshSurface surface in surfaces)
                foreach (Collider c in surface.GetComponentsInChildren<Collider>())
                {
                    if (!c.enabled || c.isTrigger) continue;
                    Bounds b = c.bounds;
                    var top = new Vector3(Mathf.Clamp(sourcePosition.x, b.min.x, b.max.x), b.max.y, Mathf.Clamp(sourcePosition.z, b.min.z, b.max.z));
                    if (Vector3.Distance(top, sourcePosition) > best) continue;
                    best = Vector3.Distance(top, sourcePosition);
                    hit = new NavMeshHit { position = top, hit = true };
                }
            return hit.hit;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            // The path is always a straight line of two corners. Unity's paths bend around the
            // navmesh and its obstacles.
            bool found = SamplePosition(sourcePosition, out NavMeshHit from, 2f, areaMask) & SamplePosition(targetPosition, out NavMeshHit to, 2f, areaMask);
            path.corners = found ? new[] { from.position, to.position } : new Vector3[0];
            path.status = found ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
            return found;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        private Vector3 m_Destination;
        public float speed = 3.5f;
        public float angularSpeed = 120f;
        public float stoppingDistance;
        public bool updateRotation = true;
        public int avoidancePriority = 50;
        public bool isStopped;
        public bool hasPath { get; private set; }
        public bool pathPending => false;

        public Vector3 destination
        {
            get => hasPath ? m_Destination : transform.position;
            set => SetDestination(value);
        }

        public float remainingDistance => hasPath ? Vector3.Distance(transform.position, m_Destination) : 0f;

        public bool SetDestination(Vector3 target)
        {
            if (!NavMesh.SamplePosition(target, out NavMeshHit hit, 2f, NavMesh.AllAreas)) return false;
            m_Destination = hit.position;
            hasPath = true;
            return true;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) => NavMesh.CalculatePath(transform.position, targetPosition, NavMesh.AllAreas, path);

        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.SamplePosition(newPosition, out NavMeshHit hit, 2f, NavMesh.AllAreas)) return false;
            transform.position = hit.position;
            ResetPath();
            return true;
        }

        public void ResetPath() => hasPath = false;

        private void Update()
        {
            if (!hasPath || isStopped || remainingDistance <= stoppingDistance) return;
            Vector3 before = transform.position;
            // The agent glides in a straight line at constant speed and ignores other agents and
            // obstacles. Unity's agent also applies acceleration and avoidance.
            transform.position = Vector3.MoveTowards(before, m_Destination, speed * Time.deltaTime);
            Vector3 flat = new Vector3(transform.position.x - before.x, 0f, transform.position.z - before.z);
            if (updateRotation && flat.sqrMagnitude > 1e-6f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * Time.deltaTime);
        }
    }

    public class NavMeshObstacle : Behaviour
    {
        public Vector3 size = Vector3.one;
        public Vector3 center;
    }

    public class NavMeshSurface : Behaviour
    {
        public void BuildNavMesh() { }
        public void RemoveData() { }
    }
}
