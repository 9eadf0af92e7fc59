/*
 * Drives the game camera through a transform chain built at startup: this object holds a
 * CameraMover, which holds a CameraZoomer, which holds the camera. Focus moves and dialog framing
 * move CameraMover and the camera's local z. Rotations turn CameraMover, player zoom offsets
 * CameraZoomer, and thud or shake briefly insert an extra parent between mover and camera.
 * Transitions run as coroutines whose handles are kept so a new request stops the running one, and
 * ReturnCamera blends position, rotation and field of view back to the values recorded in Start.
 * Each frame, Update sphere-casts between camera and player, and toward the camera from a fishing
 * bobber if one exists, and hides obstructing objects.
 */
using System.Collections;
using Dallalor.Cutscenes;
using Dallalor.Fishing;
using Dallalor.Player;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dallalor.Core
{
    public class GameCameraBase : MonoBehaviour
    {
        public float camVerticalOffset;

        [HideInInspector]
        public Transform cameraTransform;

        public Camera cam;

        /// <summary>
        /// True while a focus move or rotation coroutine runs; each clears its own handle on
        /// completion, and zoom, FOV, thud and shake are not counted.
        /// </summary>
        public bool transitioning
        {
            get { return cameraMoveRoutine != null || rotateRoutine != null; }
        }

        /// <summary>
        /// Target position read every frame by MoveFocus; FocusOn sets it and a completed return
        /// resets it to zero.
        /// </summary>
        protected Vector3 focussingLocation;

        Transform cameraMover;
        float cameraStartDistance;
        float cameraStartPitch;
        float cameraStartYaw;
        float startingFOV;

        /// <summary>
        /// Shared by MoveFocus and overwritten by FocusOn and ReturnCamera before each move starts.
        /// </summary>
        float transitionDuration = 2.0f;

        Coroutine cameraFOVRoutine;

        [SerializeField]
        float dialogRotation;

        [SerializeField]
        float dialogDistance;

        Coroutine cameraMoveRoutine;
        Coroutine rotateRoutine;

        Coroutine thudRoutine;

        [SerializeField]
        AnimationCurve thudCurve;

        Coroutine shakeRoutine;

        [SerializeField]
        AnimationCurve shakeCurveX;

        [SerializeField]
        AnimationCurve shakeCurveY;

        Transform playerTransform;
        Transform cameraZoomer;

        [SerializeField]
        AnimationCurve moveLerpCurve;

        float zoomDistance;

        [SerializeField]
        float zoomSpeed = 1.0f;

        [SerializeField]
        Vector2 zoomOffsetMinMax;

        /// <summary>
        /// Objects currently hidden by Update, kept so they can be shown again once they stop
        /// obstructing.
        /// </summary>
        List<GameObject> hiddenObjects;

        [SerializeField]
        protected Transform dialogCamTransform;

        [Header("Audio")]
        [SerializeField, FMODUnity.EventRef] string cameraZoomInAudio;
        [SerializeField, FMODUnity.EventRef] string cameraZoomOutAudio;

        /// <summary>
        /// While set, Update casts a 5-unit sphere instead of 0.4, so more scenery is hidden during
        /// cutscenes.
        /// </summary>
        [HideInInspector]
        public bool cutsceneMode;

        /// <summary>
        /// SetActive toggles this, and Update skips all obstruction handling when it is false.
        /// </summary>
        protected bool active = true;

        protected virtual void Awake()
        {
            // Awake only finds the camera; the mover and zoomer hierarchy exists only after Start,
            // so movement methods must not be called before then.
            cam = GetComponentInChildren<Camera>();
            cameraTransform = cam.gameObject.transform;
            startingFOV = cam.fieldOfView;

            hiddenObjects = new List<GameObject>();
        }

        public virtual void Start()
        {
            // The default target is the world origin raised by the vertical offset.
            focussingLocation = Vector3.zero + new Vector3(0.0f, camVerticalOffset, 0.0f);

            // CameraMover is the pivot that all focus and rotation moves act on, placed
            // camVerticalOffset above this object.
            cameraMover = new GameObject("CameraMover").transform;
            cameraMover.rotation = cameraTransform.rotation;
            cameraMover.position = transform.position;
            cameraMover.parent = transform;
            cameraMover.localPosition = new Vector3(0.0f, camVerticalOffset, 0.0f);

            // CameraZoomer sits between mover and camera so player zoom offsets stack on top of
            // the camera's own local z.
            cameraZoomer = new GameObject("CameraZoomer").transform;
            cameraZoomer.SetParent(cameraMover, false);

            cameraTransform.parent = cameraZoomer;
            // The camera's height is zeroed so it looks straight along its local z axis at the
            // pivot.
            cameraTransform.localPosition = new Vector3(cameraTransform.localPosition.x, 0.0f, cameraTransform.localPosition.z);
            cameraTransform.LookAt(cameraMover.position);
            // These start values are what ReturnCamera and zero-valued rotation arguments blend
            // back to; the pitch is read from this object's transform, the yaw from the mover.
            cameraStartDistance = cameraTransform.localPosition.z;
            cameraStartPitch = transform.eulerAngles.x;
            cameraStartYaw = cameraMover.localEulerAngles.y;
        }

        public void BlendFOV(float fov, float duration = 1.0f)
        {
            if (cameraFOVRoutine != null)
            {
                StopCoroutine(cameraFOVRoutine);
            }

            // A new blend stops the previous one and starts from the current field of view.
            cameraFOVRoutine = StartCoroutine(DoBlendFOV(fov, duration));
        }

        private IEnumerator DoBlendFOV(float fov, float duration)
        {
            float currentFOV = cam.fieldOfView;
            WaitForEndOfFrame wait = new WaitForEndOfFrame();

            float t = 0.0f;
            while (t < duration)
            {
                cam.fieldOfView = Mathf.Lerp(currentFOV, fov, t / duration);
                t += Time.deltaTime;
                yield return wait;
            }

            // The loop exits before t reaches the duration, so the exact target is set afterward.
            cam.fieldOfView = fov;

            cameraFOVRoutine = null;
        }

        public virtual void FocusOn(Vector3 location, float distance, float transitionLength = 2.0f)
        {
            if (cameraMoveRoutine != null)
            {
                StopCoroutine(cameraMoveRoutine);
            }

            // The duration is stored in a field because MoveFocus reads it every frame rather than
            // taking it as an argument.
            transitionDuration = transitionLength;
            focussingLocation = location;
            cameraMoveRoutine = StartCoroutine(MoveFocus(distance, false));
        }

        public void DialogFocusOn(GameObject participant0, GameObject participant1, float time, float positionBlend = 0.5f)
        {
            // A dedicated dialog transform overrides participant framing: the camera moves only
            // when the mover is over 0.5 units from it, and the participants are ignored.
            if (dialogCamTransform)
            {
                if (Vector3.Distance(cameraMover.position, dialogCamTransform.position) > 0.5f)
                {
                    FocusOn(dialogCamTransform.position, dialogDistance, time);
                }
                return;
            }

            // While any CutsceneTemplate exists in the scene, dialog framing leaves the camera
            // alone.
            if (FindObjectOfType<CutsceneTemplate>())
            {
                return;
            }

            Vector3 comparePosition = participant0.transform.position;
            Vector3 dirToPosition = participant1.transform.position - comparePosition;
            // positionBlend 0.5 focuses on the midpoint between the two participants, 0 on the
            // first and 1 on the second.
            Vector3 focusPosition = comparePosition + dirToPosition * positionBlend;

            // The cross product gives a horizontal direction perpendicular to the line between the
            // participants, from which the camera yaw is derived.
            Vector3 dir = Vector3.Cross(participant0.transform.up, dirToPosition).normalized;

            Vector3 localDir = (comparePosition + dir) - comparePosition;
            float pitchCorrection = Vector3.SignedAngle(Vector3.forward, localDir, Vector3.up);
            float pitchCorrection2 = Vector3.SignedAngle(Vector3.forward, -localDir, Vector3.up);

            // Of the two perpendicular directions, the one closer to world forward is used,
            // keeping the angle within 90 degrees of forward.
            if (Vector3.Angle(Vector3.forward, localDir) > Vector3.Angle(Vector3.forward, -localDir))
            {
                pitchCorrection = pitchCorrection2;
            }

            // The angle is scaled by the blend, so 90 degrees at blend 0.5 becomes 45. It is
            // passed as the yaw argument below, where RotateTo turns 45 into a yaw of 135.
            pitchCorrection *= positionBlend;

            if (rotateRoutine != null)
            {
                StopCoroutine(rotateRoutine);
                rotateRoutine = null;
            }

            // Rotation happens only outdoors. Passing 360 minus dialogRotation makes RotateTo
            // build an x angle equal to dialogRotation, so 20 becomes 340 and then 20 again.
            if (!FindObjectOfType<GameLocation>().locationData.indoors)
            {
                rotateRoutine = StartCoroutine(RotateTo(360.0f - dialogRotation, pitchCorrection, time));
            }
            // The focus point is raised one unit above the participants' blended position.
            FocusOn(focusPosition + new Vector3(0.0f, 1.0f, 0.0f), dialogDistance, time);
        }

        public void RotateToDialog(float time)
        {
            // Pitch -20 yields an Euler x of 380, the same orientation as DialogFocusOn's 20 for a
            // dialogRotation of 20.
            Rotate(-dialogRotation, time);
        }

        /// <summary>
        /// Yaw is left at 0, so RotateTo restores the starting yaw.
        /// </summary>
        public void Rotate(float pitch, float time = 2.0f)
        {
            if (rotateRoutine != null)
            {
                StopCoroutine(rotateRoutine);
            }

            rotateRoutine = StartCoroutine(RotateTo(pitch, time));
        }

        public void Rotate(float pitch, float yaw, float time)
        {
            if (rotateRoutine != null)
            {
                StopCoroutine(rotateRoutine);
            }

            rotateRoutine = StartCoroutine(RotateTo(pitch, yaw, time));
        }

        public float GetRotation()
        {
            return cameraMover.eulerAngles.x;
        }

        /// <summary>
        /// Position, rotation and field of view each restart toward their recorded start values
        /// over the same length.
        /// </summary>
        public virtual void ReturnCamera(float transitionLength = 2.0f)
        {
            transitionDuration = transitionLength;

            if (cameraMoveRoutine != null)
            {
                StopCoroutine(cameraMoveRoutine);
            }

            cameraMoveRoutine = StartCoroutine(MoveFocus(0.0f, true));

            if (rotateRoutine != null)
            {
                StopCoroutine(rotateRoutine);
            }

            // Zero pitch and yaw mean the starting pitch and yaw in RotateTo.
            rotateRoutine = StartCoroutine(RotateTo(0.0f, 0.0f, transitionLength));

            if (cameraFOVRoutine != null)
            {
                StopCoroutine(cameraFOVRoutine);
            }

            cameraFOVRoutine = StartCoroutine(DoBlendFOV(startingFOV, transitionLength));
        }

        /// <summary>
        /// The start position and distance are captured once, so each frame interpolates from where
        /// the move began rather than from the previous frame.
        /// </summary>
        private IEnumerator MoveFocus(float distance, bool returning)
        {
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            float timeTransitioning = 0.0f;
            Vector3 startLocation = cameraMover.position;
            float startDistance = cameraTransform.localPosition.z;

            while (timeTransitioning < transitionDuration)
            {
                float t = Mathf.Clamp01(timeTransitioning / transitionDuration);
                if (!returning)
                {
                    cameraMover.position = Vector3.Lerp(startLocation, focussingLocation, moveLerpCurve.Evaluate(t));
                    // The camera sits on negative local z, so a distance of 4 lerps local z toward
                    // -4, e.g. from -10 to -4.
                    cameraTransform.localPosition = new Vector3(cameraTransform.localPosition.x, cameraTransform.localPosition.y,
                        Mathf.Lerp(startDistance, -distance, moveLerpCurve.Evaluate(t)));
                }
                else
                {
                    // The return target is recomputed every frame from this object's position, so
                    // a moving owner is followed during the return.
                    cameraMover.position = Vector3.Lerp(startLocation,
                        transform.position + new Vector3(0.0f, camVerticalOffset, 0.0f), moveLerpCurve.Evaluate(t));
                    cameraTransform.localPosition = new Vector3(cameraTransform.localPosition.x, cameraTransform.localPosition.y,
                        Mathf.Lerp(startDistance, cameraStartDistance, moveLerpCurve.Evaluate(t)));
                }

                // The camera is re-aimed at the pivot each frame because its distance changes
                // along local z.
                cameraTransform.LookAt(cameraMover);

                timeTransitioning += Time.deltaTime;
                yield return wait;
            }

            if (!returning)
            {
                cameraMover.position = focussingLocation;
                cameraTransform.localPosition = new Vector3(cameraTransform.localPosition.x, cameraTransform.localPosition.y, -distance);
            }
            else
            {
                // After a return the mover is re-anchored in local space and the stored focus is
                // cleared to zero.
                focussingLocation = Vector3.zero;
                cameraMover.localPosition = new Vector3(0.0f, camVerticalOffset, 0.0f);
                cameraTransform.localPosition = new Vector3(cameraTransform.localPosition.x, cameraTransform.localPosition.y, cameraStartDistance);
            }

            cameraMoveRoutine = null;
        }

        private IEnumerator RotateTo(float pitch, float time)
        {
            // Delegates with yaw 0, which keeps the starting yaw.
            yield return StartCoroutine(RotateTo(pitch, 0.0f, time));
        }

        private IEnumerator RotateTo(float pitch, float yaw, float time)
        {
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            float t = 0.0f;

            // Zero means the recorded start angle. Any other yaw is mirrored as 180 minus yaw, so
            // a yaw of 30 becomes 150.
            float targetPitch = pitch == 0.0f ? cameraStartPitch : pitch;
            float targetYaw = yaw == 0.0f ? cameraStartYaw : 180.0f - yaw;

            // Pitch is stored inverted, so a pitch of 20 becomes an Euler x of 340.
            Quaternion dest = Quaternion.Euler(360.0f - targetPitch, targetYaw, 0.0f);
            Quaternion orig = cameraMover.rotation;

            while (t <= time)
            {
                // Slerp runs from the rotation captured at start, and the last frame may overshoot
                // t/time slightly before the exact destination is set below.
                cameraMover.rotation = Quaternion.Slerp(orig, dest, t / time);
                t += Time.deltaTime;
                yield return wait;
            }

            cameraMover.rotation = dest;
            rotateRoutine = null;
        }

        public void Zoom(float distance, float duration)
        {
            // The coroutine handle is not stored, so transitioning does not reflect zooms.
            StartCoroutine(BlendZoom(distance, duration));
        }

        private IEnumerator BlendZoom(float distance, float duration)
        {
            float timeTransitioning = 0.0f;
            float startDistance = cameraTransform.localPosition.z;

            while (timeTransitioning < duration)
            {
                float t = timeTransitioning / duration;
                // Local z moves linearly by distance times progress, so a zoom of 2 from -10 ends
                // near -12; there is no final snap to the exact value.
                cameraTransform.localPosition = new Vector3(cameraTransform.localPosition.x, cameraTransform.localPosition.y,
                    startDistance - distance * t);

                cameraTransform.LookAt(cameraMover);

                timeTransitioning += Time.deltaTime;
                yield return timeTransitioning;
            }
        }

        public void Thud(float thudOffset = 0.15f)
        {
            // A thud requested while one is running is ignored.
            if (thudRoutine != null)
            {
                return;
            }

            thudRoutine = StartCoroutine(DoThud(thudOffset));
        }

        private IEnumerator DoThud(float thudOffset = 0.15f)
        {
            // A temporary parent is inserted between mover and camera so the offset can be applied
            // without disturbing the camera's own local position.
            Transform thudObject = new GameObject().transform;
            thudObject.SetParent(cameraMover, false);
            cameraTransform.SetParent(thudObject, true);

            float duration = 0.25f;
            WaitForEndOfFrame wait = new WaitForEndOfFrame();

            float t = 0.0f;
            while (t < duration)
            {
                // The camera drops by thudOffset times the curve value: 0.15 at a curve value of
                // 1, over a fixed 0.25 seconds.
                thudObject.localPosition = new Vector3(0.0f, -thudOffset * thudCurve.Evaluate(t / duration), 0.0f);
                t += Time.deltaTime;
                yield return wait;
            }

            thudObject.localPosition = Vector3.zero;
            // The camera is returned to the zoomer with its world position kept, ending the
            // temporary parenting.
            cameraTransform.SetParent(cameraZoomer, true);

            thudRoutine = null;
        }

        public void Shake(float duration)
        {
            // Like Thud, a shake requested while one is running is ignored.
            if (shakeRoutine != null)
            {
                return;
            }

            shakeRoutine = StartCoroutine(DoShake(duration));
        }

        private IEnumerator DoShake(float duration)
        {
            Transform shakeObject = new GameObject().transform;
            shakeObject.SetParent(cameraMover, false);
            cameraTransform.SetParent(shakeObject, true);

            WaitForEndOfFrame wait = new WaitForEndOfFrame();

            float shakeOffset = 0.15f;

            float t = 0.0f;
            while (t < duration)
            {
                // Both axes use a fixed 0.15 amplitude scaled by their own curve, sampled at
                // normalized time.
                shakeObject.localPosition = new Vector3(shakeOffset * shakeCurveX.Evaluate(t / duration),
                    shakeOffset * shakeCurveY.Evaluate(t / duration), 0.0f);
                t += Time.deltaTime;
                yield return wait;
            }

            shakeObject.localPosition = Vector3.zero;
            cameraTransform.SetParent(cameraZoomer, true);

            shakeRoutine = null;
        }

        void Update()
        {
            if (!Camera.main || !active)
            {
                return;
            }

            // The player transform is fetched lazily on the first active frame and cached.
            if (!playerTransform)
            {
                playerTransform = Dallalor.Player.Avatar.player0.transform;
            }

            RaycastHit[] hits;
            // The cast direction runs from a point one unit above the camera to the player's
            // position.
            var dir = playerTransform.position - (cameraTransform.position + new Vector3(0, 1f, 0));
            var sphereSize = cutsceneMode ? 5f : 0.4f;

            // Cast length is the camera-to-chest distance minus 2 and minus the sphere radius: at
            // 10 units in normal mode the cast covers 7.6 units, and in cutscene mode 3.
            var distance = Vector3.Distance(cameraTransform.position, playerTransform.position + new Vector3(0, 1f, 0)) - 2f;
            distance -= sphereSize;

            // Find obstructing objects between the camera and the player
            hits = Physics.SphereCastAll(cameraTransform.position, sphereSize, dir.normalized, distance, Globals.GetLayerMaskInt("PlayerObstructor", true));

            var currentlyHiddenObjects = hits.Select(h => h.collider.gameObject).ToList();
            var rehide = new List<GameObject>();

            FishBob bobber = FindObjectOfType<FishBob>();
            if (bobber)
            {
                // With a bobber present, a 1-unit sphere is cast 100 units from it toward the
                // camera, and its hits are hidden as well.
                hits = Physics.SphereCastAll(bobber.transform.position, 1f, cameraTransform.position - bobber.transform.position, 100f, Globals.GetLayerMaskInt("PlayerObstructor", true));

                currentlyHiddenObjects.AddRange(hits.Select(h => h.collider.gameObject).ToList());
            }

            // turn off all the old things that aren't there anymore
            foreach (GameObject oldHidden in hiddenObjects)
            {
                // Objects no longer hit are shown again and collected first, because removing from
                // hiddenObjects inside its own foreach would throw.
                if (oldHidden && !currentlyHiddenObjects.Contains(oldHidden))
                {
                    oldHidden.GetComponent<HideOnObstruction>().UnHide();
                    rehide.Add(oldHidden);
                }
            }
            foreach (GameObject rehideObject in rehide)
            {
                hiddenObjects.Remove(rehideObject);
            }

            // Only hits carrying a HideOnObstruction component are hidden and tracked, and each
            // only once.
            foreach (GameObject newHidden in currentlyHiddenObjects)
            {
                if (!hiddenObjects.Contains(newHidden) && newHidden.GetComponent<HideOnObstruction>())
                {
                    newHidden.GetComponent<HideOnObstruction>().Hide();
                    hiddenObjects.Add(newHidden);
                }
            }
        }

        public float PlayerZoom(float amount)
        {
            Vector3 currentOffset = Vector3.zero;

            // The accumulated offset is clamped to zoomOffsetMinMax: with bounds -2 to 3, speed 1,
            // a current 2.5 and an amount of 1, it stops at 3.
            currentOffset.z = zoomDistance = Mathf.Clamp(zoomDistance + amount * zoomSpeed, zoomOffsetMinMax.x, zoomOffsetMinMax.y);
            cameraZoomer.localPosition = currentOffset;

            return zoomDistance;
        }

        /// <summary>
        /// Clamps the absolute value, then PlayerZoom(0) applies it to the zoomer without changing
        /// it.
        /// </summary>
        public void SetZoom(float newZoom)
        {
            zoomDistance = Mathf.Clamp(newZoom, zoomOffsetMinMax.x, zoomOffsetMinMax.y);
            PlayerZoom(0);
        }

        public void PlayZoomAudio(bool zoomIn)
        {
            string audio = zoomIn ? cameraZoomInAudio : cameraZoomOutAudio;
            // An unset event reference plays nothing.
            if (string.IsNullOrEmpty(audio)) return;
            Globals.audioManager.PlaySound(audio, gameObject, false);
        }

        /// <summary>
        /// Only pauses obstruction handling in Update; camera moves and rotations keep working.
        /// </summary>
        public void SetActive(bool follow)
        {
            active = follow;
        }
    }
}
