/*
 * Orbit camera for the maker. It keeps a pivot, a yaw, a pitch and a distance, and Apply turns
 * them into the camera's pose. LateUpdate changes these values from Rewired axes only while the
 * camera is enabled and not locked. ResetCamera, Focus and SetPositionAndRotation each set the
 * values from somewhere else: this object's transform, the bounds of the creation's renderers, or
 * a pose given by the caller. Awake must run first, because it saves the culling mask that
 * SetRenderNothing later restores.
 */
using UnityEngine;

namespace Dallalor.Maker
{
    public class CreatorCameraController : MonoBehaviour
    {
        public GameObject cam;
        public HighlightPostEffect highlightPostEffect;
        public float camDefaultDistance = 3f;

        [SerializeField] private float defaultPitch = 20f;
        [SerializeField] private float defaultYaw;
        [SerializeField] private Vector2 pitchLimits = new Vector2(-10f, 85f);
        [SerializeField] private Vector2 distanceLimits = new Vector2(0.5f, 10f);
        [SerializeField] private float rotateSpeed = 120f;
        [SerializeField] private float zoomSpeed = 1f;

        [HideInInspector] public bool cameraEnabled;
        [HideInInspector] public bool cameraLocked;
        [HideInInspector] public bool cameraTutorialLocked;
        [HideInInspector] public Maker maker;
        [HideInInspector] public Rewired.Player rewiredPlayer;

        private Vector3 pivot;
        private float yaw;
        private float pitch;
        private float distance;
        private int renderMask;

        private void Awake()
        {
            // The mask is saved before anything can set it to 0, so SetRenderNothing(false) can
            // always restore the mask the camera started with.
            renderMask = cam.GetComponent<Camera>().cullingMask;
            ResetCamera();
        }

        private void LateUpdate()
        {
            // If any of the three lock flags is set or no player is assigned, input is skipped and
            // the camera stays where the last Apply put it.
            if (!cameraEnabled || cameraLocked || cameraTutorialLocked || rewiredPlayer == null) return;

            // Yaw is never clamped or wrapped, so it can keep growing as the player orbits.
            yaw += rewiredPlayer.GetAxis("maker camera horizontal") * rotateSpeed * Time.deltaTime;
            // Rotation is scaled by frame time and pitch is clamped every frame. Example: pitch
            // 84, axis 1, speed 120 and a 0.02 s frame give 84 - 2.4 = 81.6, which is inside the
            // default range of -10 to 85.
            pitch = Mathf.Clamp(pitch - rewiredPlayer.GetAxis("maker camera vertical") * rotateSpeed * Time.deltaTime, pitchLimits.x, pitchLimits.y);
            // Zoom is not scaled by frame time, so each unit of wheel input moves one zoomSpeed.
            // Example: distance 3, axis 1 and speed 1 give 2, clamped to the range 0.5 to 10.
            distance = Mathf.Clamp(distance - rewiredPlayer.GetAxis("maker camera zoom mouse") * zoomSpeed, distanceLimits.x, distanceLimits.y);
            Apply();
        }

        public void ResetCamera()
        {
            // The pivot is copied from this object now, so moving this object later does not move
            // the orbit until the next reset.
            pivot = transform.position;
            yaw = defaultYaw;
            pitch = defaultPitch;
            distance = camDefaultDistance;
            Apply();
        }

        public void Focus()
        {
            // Falls back to this object's own transform when there is no maker or no creation.
            Transform focus = maker && maker.creation ? maker.creation.transform : transform;
            Renderer[] renderers = focus.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
            {
                pivot = focus.position;
                Apply();
                return;
            }

            // Starts from the first renderer's bounds rather than an empty Bounds at the origin,
            // so the origin is not pulled into the box.
            Bounds bounds = renderers[0].bounds;
            foreach (Renderer r in renderers)
            {
                bounds.Encapsulate(r.bounds);
            }
            pivot = bounds.center;
            float halfFov = cam.GetComponent<Camera>().fieldOfView * 0.5f * Mathf.Deg2Rad;
            // Picks the distance at which a sphere of radius extents.magnitude fits in the
            // vertical field of view. Example: extents (1,1,1) give about 1.73, and a 60° FOV
            // gives sin 30° = 0.5, so 3.46, which beats the default of 3. The result is not
            // clamped to distanceLimits until the next LateUpdate.
            distance = Mathf.Max(camDefaultDistance, bounds.extents.magnitude / Mathf.Sin(halfFov));
            Apply();
        }

        public void SetRenderNothing(bool nothing)
        {
            // A culling mask of 0 renders no layers at all.
            cam.GetComponent<Camera>().cullingMask = nothing ? 0 : renderMask;
        }

        public void SetPositionAndRotation(Vector3 position, Vector3 angles)
        {
            // The Euler x angle is taken as the pitch and y as the yaw. Roll is used for this pose
            // only and is dropped by the next Apply. Pitch is not clamped here.
            pitch = angles.x;
            yaw = angles.y;
            cam.transform.SetPositionAndRotation(position, Quaternion.Euler(angles));
            // The pivot is placed distance units ahead of the new pose, so the next Apply with the
            // same angles gives back exactly this position.
            pivot = position + cam.transform.forward * distance;
        }

        private void Apply()
        {
            Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);
            // The camera sits distance units behind the pivot along its rotated forward axis and
            // looks at it. Example: pitch 0, yaw 0, distance 3 and a pivot at the origin give
            // (0,0,-3), facing +z.
            cam.transform.SetPositionAndRotation(pivot - rotation * Vector3.forward * distance, rotation);
        }
    }
}
