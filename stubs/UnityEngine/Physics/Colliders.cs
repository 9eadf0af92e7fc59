// Stand-in for UnityEngine (not Unity): colliders with world bounds, Rigidbody, and trigger messages when bounds of two bodies meet, after each fixed step.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Collider : Component
    {
        private static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public bool enabled = true;
        public bool isTrigger;

        static Collider()
        {
            Host.fixedHooks.Add(TriggerStep);
        }

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        internal bool Live => this && enabled && gameObject.activeInHierarchy;

        internal static Bounds WorldBox(Transform t, Vector3 center, Vector3 size)
        {
            Vector3 h = size * 0.5f;
            var b = new Bounds(t.TransformPoint(center - h), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(t.TransformPoint(center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)));
            return b;
        }

        internal static List<Collider> All()
        {
            var list = new List<Collider>();
            foreach (Collider c in FindObjectsOfType<Collider>())
                if (c.Live) list.Add(c);
            return list;
        }

        /// <summary>
        /// Triggers fire when the axis-aligned world bounds of two colliders overlap. Unity tests
        /// the actual collider shapes, and it sends trigger messages only when at least one of the
        /// pair has a Rigidbody; this stub does not require one.
        /// </summary>
        private static void TriggerStep()
        {
            var now = new HashSet<(Collider, Collider)>();
            List<Collider> all = All();
            for (int i = 0; i < all.Count; i++)
                for (int j = i + 1; j < all.Count; j++)
                    if ((all[i].isTrigger || all[j].isTrigger) && all[i].gameObject != all[j].gameObject && all[i].bounds.Intersects(all[j].bounds) && !OneBody(all[i], all[j]))
                        now.Add((all[i], all[j]));
            foreach (var pair in now)
                Send(pair, touching.Contains(pair) ? "OnTriggerStay" : "OnTriggerEnter");
            foreach (var pair in touching)
                if (!now.Contains(pair) && pair.Item1.Live && pair.Item2.Live) Send(pair, "OnTriggerExit");
            touching = now;
        }

        private static bool OneBody(Collider a, Collider b)
        {
            Rigidbody body = a.GetComponentInParent<Rigidbody>();
            return body && body == b.GetComponentInParent<Rigidbody>();
        }

        private static void Send((Collider a, Collider b) pair, string message)
        {
            Send(pair.a.gameObject, message, pair.b);
            if (pair.a && pair.b) Send(pair.b.gameObject, message, pair.a);
        }

        private static void Send(GameObject target, string message, Collider other)
        {
            if (!target) return;
            foreach (MonoBehaviour mb in target.GetComponents<MonoBehaviour>())
            {
                if (!mb) continue;
                var key = (mb.GetType(), message);
                if (!messages.TryGetValue(key, out MethodInfo m))
                {
                    for (Type t = key.Item1; m == null && t != null; t = t.BaseType)
                        m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { typeof(Collider) }, null);
                    messages[key] = m;
                }
                m?.Invoke(mb, new object[] { other });
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public override Bounds bounds => WorldBox(transform, center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
                return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * r));
            }
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;

        public override Bounds bounds
        {
            get
            {
                Vector3 size = Vector3.one * (2f * radius);
                size[direction] = Mathf.Max(height, 2f * radius);
                return WorldBox(transform, center, size);
            }
        }
    }

    public class MeshCollider : Collider
    {
        private Mesh m_Mesh;
        private bool meshSet;

        public Mesh sharedMesh
        {
            get
            {
                if (!meshSet)
                {
                    MeshFilter filter = GetComponent<MeshFilter>();
                    m_Mesh = filter ? filter.sharedMesh : null;
                    meshSet = true;
                }
                return m_Mesh;
            }
            set
            {
                m_Mesh = value;
                meshSet = true;
            }
        }

        public override Bounds bounds
        {
            get
            {
                Mesh mesh = sharedMesh;
                return mesh ? WorldBox(transform, mesh.bounds.center, mesh.bounds.size) : base.bounds;
            }
        }
    }

    /// <summary>
    /// Holds only the enabled flag and the capsule list and simulates nothing, unlike Unity's
    /// Cloth.
    /// </summary>
    public class Cloth : Component
    {
        public bool enabled = true;
        public CapsuleCollider[] capsuleColliders = new CapsuleCollider[0];
    }

    /// <summary>
    /// Empty here: there is no mass, velocity or motion simulation, unlike Unity's Rigidbody; it
    /// only groups colliders into one body for trigger checks.
    /// </summary>
    public class Rigidbody : Component
    {
    }
}
