// Stand-in for UnityEngine (not Unity): renderers and mesh filters that keep their values; nothing is drawn.
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] private Material[] m_Materials = new Material[0];
        private bool instanced;
        public bool enabled = true;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set
            {
                m_Materials = (Material[])value.Clone();
                instanced = false;
            }
        }

        public Material material
        {
            get => materials.FirstOrDefault();
            set => materials = new[] { value };
        }

        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    m_Materials = m_Materials.Select(m => m ? new Material(m) { name = m.name + " (Instance)" } : null).ToArray();
                    instanced = true;
                }
                return (Material[])m_Materials.Clone();
            }
            set
            {
                m_Materials = (Material[])value.Clone();
                instanced = true;
            }
        }

        protected virtual Mesh BoundsMesh
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                return filter ? filter.sharedMesh : null;
            }
        }

        public Bounds bounds
        {
            get
            {
                Mesh mesh = BoundsMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                var b = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z);
                    b.Encapsulate(transform.TransformPoint(corner));
                }
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private float[] blendShapeWeights = new float[0];
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;

        protected override Mesh BoundsMesh => sharedMesh;

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index >= blendShapeWeights.Length) System.Array.Resize(ref blendShapeWeights, index + 1);
            blendShapeWeights[index] = value;
        }
    }

    public class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;
        private bool instanced;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set
            {
                m_Mesh = value;
                instanced = false;
            }
        }

        public Mesh mesh
        {
            get
            {
                if (!instanced && m_Mesh)
                {
                    Mesh copy = new Mesh { name = m_Mesh.name + " Instance", indexFormat = m_Mesh.indexFormat, subMeshCount = m_Mesh.subMeshCount };
                    copy.vertices = m_Mesh.vertices;
                    copy.normals = (Vector3[])m_Mesh.normals.Clone();
                    copy.uv = (Vector2[])m_Mesh.uv.Clone();
                    copy.colors = (Color[])m_Mesh.colors.Clone();
                    for (int i = 0; i < m_Mesh.subMeshCount; i++) copy.SetTriangles(m_Mesh.GetTriangles(i), i);
                    m_Mesh = copy;
                    instanced = true;
                }
                return m_Mesh;
            }
            set
            {
                m_Mesh = value;
                instanced = true;
            }
        }
    }

    /// <summary>
    /// This ParticleSystem has no members, unlike Unity's, so code can only find it as a component
    /// and cannot play or configure it.
    /// </summary>
    public class ParticleSystem : Component
    {
    }
}
