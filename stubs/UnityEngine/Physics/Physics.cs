// Stand-in for UnityEngine (not Unity): ray, sphere, box and overlap queries against the colliders' world bounds (mesh colliders by triangle).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Vector2 textureCoord;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
    }

    public static class Physics
    {
        private const int DefaultRaycastLayers = ~(1 << 2);

        private static bool InMask(Collider c, int layerMask) => (layerMask & (1 << c.gameObject.layer)) != 0;

        private static bool RayBox(Vector3 origin, Vector3 dir, Bounds b, out float t, out Vector3 normal)
        {
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            t = 0f;
            normal = Vector3.zero;
            for (int a = 0; a < 3; a++)
            {
                if (Mathf.Abs(dir[a]) < 1e-8f)
                {
                    if (origin[a] < b.min[a] || origin[a] > b.max[a]) return false;
                    continue;
                }
                float t1 = (b.min[a] - origin[a]) / dir[a], t2 = (b.max[a] - origin[a]) / dir[a];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tMin)
                {
                    tMin = t1;
                    normal = Vector3.zero;
                    normal[a] = dir[a] > 0f ? -1f : 1f;
                }
                tMax = Mathf.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            t = tMin;
            return tMax >= 0f;
        }

        private static bool RayMesh(Vector3 origin, Vector3 dir, MeshCollider mc, ref RaycastHit hit)
        {
            Mesh mesh = mc.sharedMesh;
            Transform tr = mc.transform;
            Vector3[] v = mesh.vertices;
            Vector2[] uv = mesh.uv;
            int[] tris = mesh.triangles;
            bool found = false;
            hit.distance = float.PositiveInfinity;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = tr.TransformPoint(v[tris[i]]), b = tr.TransformPoint(v[tris[i + 1]]), c = tr.TransformPoint(v[tris[i + 2]]);
                Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(dir, e2);
                float det = Vector3.Dot(e1, p);
                // Both faces of each triangle are hit, with the normal turned toward the ray.
                // Unity by default does not hit back faces of mesh colliders.
                if (Mathf.Abs(det) < 1e-10f) continue;
                Vector3 s = origin - a;
                float u = Vector3.Dot(s, p) / det;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(dir, q) / det;
                if (w < 0f || u + w > 1f) continue;
                float t = Vector3.Dot(e2, q) / det;
                if (t < 0f || t >= hit.distance) continue;
                found = true;
                hit.distance = t;
                hit.point = origin + dir * t;
                Vector3 n = Vector3.Cross(e1, e2).normalized;
                hit.normal = Vector3.Dot(n, dir) > 0f ? -n : n;
                hit.textureCoord = uv.Length == v.Length ? uv[tris[i]] * (1f - u - w) + uv[tris[i + 1]] * u + uv[tris[i + 2]] * w : Vector2.zero;
            }
            return found;
        }

        /// <summary>
        /// Sphere and box casts sweep each collider's world bounds grown by the half extents, and
        /// rays test boxes rather than shapes, except on mesh colliders. A sphere cast therefore
        /// behaves like a box cast and can hit near corners where Unity's real sphere sweep would
        /// miss.
        /// </summary>
        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, Vector3 halfExtents, float maxDistance, int layerMask, bool all = false)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return hits;
            bool ray = halfExtents == Vector3.zero;
            foreach (Collider c in Collider.All())
            {
                if (!InMask(c, layerMask)) continue;
                var hit = new RaycastHit { collider = c };
                if (ray && c is MeshCollider mc && mc.sharedMesh)
                {
                    if (!RayMesh(origin, dir, mc, ref hit)) continue;
                }
                else
                {
                    Bounds b = c.bounds;
                    b.extents += halfExtents;
                    if (!RayBox(origin, dir, b, out float t, out Vector3 normal)) continue;
                    if (t < 0f && (ray || !all)) continue;
                    hit.distance = Mathf.Max(t, 0f);
                    hit.normal = t < 0f ? -dir : normal;
                    hit.point = t < 0f ? Vector3.zero : c.bounds.ClosestPoint(origin + dir * t);
                }
                if (hit.distance <= maxDistance) hits.Add(hit);
            }
            // Hits are sorted nearest first, whereas Unity does not guarantee any order for the
            // All variants.
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        private static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
            => Cast(origin, direction, Vector3.zero, maxDistance, layerMask).Count > 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
            => First(Cast(origin, direction, Vector3.zero, maxDistance, layerMask), out hitInfo);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
            => Cast(origin, direction, Vector3.zero, maxDistance, layerMask).ToArray();

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
            => First(Cast(origin, direction, Vector3.one * radius, maxDistance, layerMask), out hitInfo);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
            => Cast(origin, direction, Vector3.one * radius, maxDistance, layerMask, true).ToArray();

        private static Vector3 Extents(Vector3 halfExtents, Quaternion orientation)
        {
            Vector3 e = Vector3.zero;
            for (int a = 0; a < 3; a++)
            {
                Vector3 axis = Vector3.zero;
                axis[a] = halfExtents[a];
                Vector3 r = orientation * axis;
                e += new Vector3(Mathf.Abs(r.x), Mathf.Abs(r.y), Mathf.Abs(r.z));
            }
            return e;
        }

        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
            => First(Cast(center, direction, Extents(halfExtents, orientation), maxDistance, layerMask), out hitInfo);

        public static RaycastHit[] BoxCastAll(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
            => Cast(center, direction, Extents(halfExtents, orientation), maxDistance, layerMask, true).ToArray();

        /// <summary>
        /// Distance is measured to each collider's bounding box rather than to its real shape as in
        /// Unity.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = ~0)
            => Collider.All().Where(c => InMask(c, layerMask) && c.bounds.SqrDistance(position) <= radius * radius).ToArray();
    }
}
