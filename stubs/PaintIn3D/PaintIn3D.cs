// Stand-in for Paint in 3D (not PaintIn3D): paintable textures with a real pixel buffer, decal and fill painters at a mesh's uv, and undo states.
using System.Collections.Generic;
using UnityEngine;

namespace PaintIn3D
{
    public enum P3dChannel { R, G, B, A }

    /// <summary>
    /// Empty here: a texture takes paint once it is enabled, while in Paint in 3D this component is
    /// what activates the paintable textures on its object.
    /// </summary>
    public class P3dPaintable : MonoBehaviour { }

    /// <summary>
    /// Does nothing here, unlike Paint in 3D, where it gives the renderer its own copies of its
    /// materials so painting leaves the shared ones unchanged.
    /// </summary>
    public class P3dMaterialCloner : MonoBehaviour { }

    public struct P3dHit
    {
        public Transform Root;
        public Vector3 Position;

        public P3dHit(RaycastHit hit)
        {
            Root = hit.transform;
            Position = hit.point;
        }
    }

    public class P3dPaintableTexture : MonoBehaviour
    {
        public enum UndoRedoType { None, LocalCommandCopy }

        private static readonly List<P3dPaintableTexture> all = new List<P3dPaintableTexture>();

        public int Width = 512;
        public int Height = 512;
        public Color Color = Color.white;
        public Texture Texture;
        public UndoRedoType UndoRedo;

        /// <summary>
        /// Pixels live in a CPU-side Texture2D here, whereas Paint in 3D paints into a render
        /// texture on the GPU.
        /// </summary>
        private Texture2D current;
        private readonly List<Color[]> states = new List<Color[]>();

        internal bool CanUndo => states.Count > 0;

        internal Texture2D Current
        {
            get
            {
                if (current == null)
                {
                    current = new Texture2D(Width, Height);
                    if (Texture is Texture2D source) Load(source);
                    else Fill(Color, 1f);
                }
                return current;
            }
        }

        internal static List<P3dPaintableTexture> Live()
        {
            all.RemoveAll(t => !t);
            return new List<P3dPaintableTexture>(all);
        }

        private void OnEnable() => all.Add(this);

        private void OnDisable() => all.Remove(this);

        public Texture2D GetReadableCopy(bool convertBack = false)
        {
            var copy = new Texture2D(Current.width, Current.height);
            copy.SetPixels(Current.GetPixels());
            return copy;
        }

        public void LoadTexture(Texture2D texture) => Load(texture);

        public void StoreState()
        {
            // Any undo type other than None saves a full copy of the pixels here, while Paint in
            // 3D's LocalCommandCopy records the paint commands instead.
            if (UndoRedo != UndoRedoType.None) states.Add(Current.GetPixels());
        }

        internal void Undo()
        {
            Current.SetPixels(states[states.Count - 1]);
            states.RemoveAt(states.Count - 1);
        }

        internal void ClearStates() => states.Clear();

        internal void Fill(Color color, float pressure)
        {
            Color[] pixels = Current.GetPixels();
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.Lerp(pixels[i], color, color.a * pressure);
            current.SetPixels(pixels);
        }

        internal void Stamp(Vector2 uv, float radiusU, float radiusV, float angle, Color color, Texture2D shape, P3dChannel channel, float pressure)
        {
            int w = Current.width, h = Current.height;
            float rx = radiusU * w, ry = radiusV * h, cx = uv.x * w, cy = uv.y * h;
            Quaternion turn = Quaternion.Euler(0f, 0f, -angle);
            for (int y = Mathf.FloorToInt(cy - Mathf.Max(rx, ry)); y <= Mathf.CeilToInt(cy + Mathf.Max(rx, ry)); y++)
                for (int x = Mathf.FloorToInt(cx - Mathf.Max(rx, ry)); x <= Mathf.CeilToInt(cx + Mathf.Max(rx, ry)); x++)
                {
                    if (x < 0 || y < 0 || x >= w || y >= h) continue;
                    Vector3 local = turn * new Vector3((x + 0.5f - cx) / rx, (y + 0.5f - cy) / ry, 0f);
                    if (Mathf.Abs(local.x) > 1f || Mathf.Abs(local.y) > 1f) continue;
                    float strength = shape == null ? (local.x * local.x + local.y * local.y <= 1f ? 1f : 0f)
                        : shape.GetPixel((int)((local.x + 1f) * 0.5f * shape.width), (int)((local.y + 1f) * 0.5f * shape.height))[(int)channel];
                    if (strength > 0f) current.SetPixel(x, y, Color.Lerp(current.GetPixel(x, y), color, strength * color.a * pressure));
                }
        }

        internal bool TryGetUv(Vector3 worldPoint, out Vector2 uv, out Vector2 uvPerUnit)
        {
            uv = uvPerUnit = Vector2.zero;
            MeshFilter filter = GetComponent<MeshFilter>();
            SkinnedMeshRenderer skinned = GetComponent<SkinnedMeshRenderer>();
            Mesh mesh = filter ? filter.sharedMesh : skinned ? skinned.sharedMesh : null;
            if (mesh == null || mesh.uv.Length == 0) return false;
            Vector3[] vertices = mesh.vertices;
            int[] triangles = mesh.triangles;
            Vector3 p = transform.InverseTransformPoint(worldPoint);
            float best = float.MaxValue;
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
                Vector3 n = Vector3.Cross(b - a, c - a);
                if (n.sqrMagnitude == 0f) continue;
                float distance = Mathf.Abs(Vector3.Dot(p - a, n.normalized));
                Vector3 q = p - n.normalized * Vector3.Dot(p - a, n.normalized);
                float area = n.magnitude;
                float wa = Vector3.Dot(Vector3.Cross(c - b, q - b), n) / (area * area);
                float wb = Vector3.Dot(Vector3.Cross(a - c, q - c), n) / (area * area);
                float wc = 1f - wa - wb;
                if (wa < -0.001f || wb < -0.001f || wc < -0.001f || distance >= best) continue;
                best = distance;
                Vector2 ua = mesh.uv[triangles[i]], ub = mesh.uv[triangles[i + 1]], uc = mesh.uv[triangles[i + 2]];
                uv = ua * wa + ub * wb + uc * wc;
                Vector3 scale = transform.lossyScale;
                float edge = Vector3.Scale(b - a, scale).magnitude;
                uvPerUnit = Vector2.one * (edge > 0f ? (ub - ua).magnitude / edge : 0f);
            }
            return best < float.MaxValue;
        }

        private void Load(Texture2D texture)
        {
            Color[] pixels = new Color[Width * Height];
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    pixels[y * Width + x] = texture.GetPixel(x * texture.width / Width, y * texture.height / Height);
            if (current == null) current = new Texture2D(Width, Height);
            current.SetPixels(pixels);
        }
    }

    public class P3dPaintDecal : MonoBehaviour
    {
        public Color Color = Color.white;
        public float Radius = 0.1f;
        public float Angle;
        public Texture Shape;
        public P3dChannel ShapeChannel = P3dChannel.A;
        public Texture Texture;

        public void HandleHitPoint(bool predict, int priority, float pressure, int seed, Vector3 position, Quaternion rotation)
        {
            if (predict) return;
            foreach (P3dPaintableTexture target in P3dPaintableTexture.Live())
                if (target.TryGetUv(position, out Vector2 uv, out Vector2 uvPerUnit))
                    target.Stamp(uv, Radius * uvPerUnit.x, Radius * uvPerUnit.y, Angle, Color, Shape as Texture2D, ShapeChannel, pressure);
        }

        public void HandleHitLine(bool predict, int priority, float pressure, int seed, Vector3 position, Vector3 endPosition, Quaternion rotation)
        {
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(position, endPosition) / Mathf.Max(Radius * 0.5f, 0.0001f)));
            for (int i = 0; i <= steps; i++) HandleHitPoint(predict, priority, pressure, seed, Vector3.Lerp(position, endPosition, (float)i / steps), rotation);
        }
    }

    public class P3dPaintFill : MonoBehaviour
    {
        public Color Color = Color.white;

        public void HandleHitCoord(bool predict, int priority, float pressure, int seed, P3dHit hit, Quaternion rotation)
        {
            if (predict || hit.Root == null) return;
            foreach (P3dPaintableTexture target in hit.Root.GetComponentsInChildren<P3dPaintableTexture>()) target.Fill(Color, pressure);
        }
    }

    public static class P3dStateManager
    {
        public static bool CanUndo => P3dPaintableTexture.Live().Exists(t => t.CanUndo);

        public static void UndoAll()
        {
            foreach (P3dPaintableTexture target in P3dPaintableTexture.Live())
                if (target.CanUndo) target.Undo();
        }

        public static void ClearAllStates()
        {
            foreach (P3dPaintableTexture target in P3dPaintableTexture.Live()) target.ClearStates();
        }
    }
}
