// Stand-in for UnityEngine (not Unity): Camera with its projection maths, renderers' bounds filled with their id colour when rendering to a texture, and Light; nothing else is drawn.
namespace UnityEngine
{
    /// <summary>
    /// Camera maps points between world, viewport and screen space, and Render paints each visible
    /// renderer's projected bounds from far to near.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public bool orthographic;
        public float orthographicSize = 5f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public int cullingMask = -1;
        public Color backgroundColor = Color.black;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public RenderTexture targetTexture;

        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsOfType<Camera>())
                    if (c.enabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        /// <summary>
        /// Always null here; Unity gives the camera that is rendering at that moment.
        /// </summary>
        public static Camera current => null;

        public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight;

        static Camera() => Host.frameHooks.Add(RenderImageEffects);

        /// <summary>
        /// Unity passes source and destination render textures to OnRenderImage; here it is called
        /// each frame with two null arguments, and only on enabled, started behaviours of enabled
        /// cameras without a target texture.
        /// </summary>
        private static void RenderImageEffects()
        {
            foreach (Camera c in FindObjectsOfType<Camera>())
                if (c.enabled && !c.targetTexture)
                    foreach (MonoBehaviour effect in c.GetComponents<MonoBehaviour>())
                        if (effect.enabled && effect.started) Runtime.Call(effect, "OnRenderImage", null, null);
        }

        public void Render()
        {
            if (!targetTexture) return;
            Color[] target = targetTexture.pixels;
            int w = targetTexture.width, h = targetTexture.height;
            // Unlike Unity, clearFlags is ignored and the texture is always filled with
            // backgroundColor, and farClipPlane never culls a renderer.
            System.Array.Fill(target, backgroundColor);
            var drawn = new System.Collections.Generic.List<Renderer>();
            foreach (Renderer r in FindObjectsOfType<Renderer>())
                if (r.enabled && (cullingMask & (1 << r.gameObject.layer)) != 0) drawn.Add(r);
            drawn.Sort((a, b) => (b.bounds.center - transform.position).sqrMagnitude.CompareTo((a.bounds.center - transform.position).sqrMagnitude));
            foreach (Renderer r in drawn)
            {
                Bounds box = r.bounds;
                float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
                bool visible = true;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = WorldToScreenPoint(new Vector3((i & 1) == 0 ? box.min.x : box.max.x, (i & 2) == 0 ? box.min.y : box.max.y, (i & 4) == 0 ? box.min.z : box.max.z));
                    visible &= p.z > nearClipPlane;
                    x0 = Mathf.Min(x0, p.x); y0 = Mathf.Min(y0, p.y); x1 = Mathf.Max(x1, p.x); y1 = Mathf.Max(y1, p.y);
                }
                if (!visible) continue;
                Color color = r.sharedMaterial ? r.sharedMaterial.GetColor("_IDColor") : Color.white;
                for (int y = Mathf.Max(0, Mathf.FloorToInt(y0)); y < Mathf.Min(h, Mathf.CeilToInt(y1)); y++)
                    for (int x = Mathf.Max(0, Mathf.FloorToInt(x0)); x < Mathf.Min(w, Mathf.CeilToInt(x1)); x++)
                        target[y * w + x] = color;
            }
        }

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            cullingMask = other.cullingMask;
            backgroundColor = other.backgroundColor;
            clearFlags = other.clearFlags;
            targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            transform.localScale = other.transform.localScale;
        }

        private Vector2 HalfExtentAt(float depth)
        {
            float h = orthographic ? orthographicSize : depth * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector2(h * aspect, h);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            Vector2 half = HalfExtentAt(local.z);
            if (half.x == 0f || half.y == 0f) return new Vector3(0.5f, 0.5f, local.z);
            return new Vector3(0.5f + 0.5f * local.x / half.x, 0.5f + 0.5f * local.y / half.y, local.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Vector2 half = HalfExtentAt(position.z);
            Vector3 local = new Vector3((position.x - 0.5f) * 2f * half.x, (position.y - 0.5f) * 2f * half.y, position.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            return ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            Vector3 v = new Vector3(position.x / pixelWidth, position.y / pixelHeight, nearClipPlane);
            Vector3 origin = ViewportToWorldPoint(v);
            Vector3 direction = orthographic ? transform.forward : origin - transform.position;
            return new Ray(origin, direction);
        }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
    }
}
