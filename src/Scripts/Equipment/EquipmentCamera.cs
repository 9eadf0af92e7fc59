/*
 * A photo mode camera that takes over from the game camera. InteractStart copies the game camera's
 * position, rotation and field of view, disables it and seeds the target values. Update turns
 * Rewired input into clamped targets for position, zoom, pitch and yaw, and LateUpdate eases the
 * rig toward them. TakePicture saves a timestamped screenshot to a folder under the user's
 * documents with a screen flash, Whistle toggles every LookAround into staring at the camera, and
 * Close hands control back to the game camera and destroys this object.
 */
using System;
using System.Collections;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Player;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Random = UnityEngine.Random;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Equipment
{
    public class EquipmentCamera : MonoBehaviour
    {
        [SerializeField] private float maxZoomLowFOV = 40;
        [SerializeField] private Vector2 minMaxOffsetY;
        [SerializeField] private Vector2 minMaxFOV;
        [SerializeField] private float fovStep;
        [SerializeField] private Vector2 minMaxZoom;
        [SerializeField] private Vector2 minMaxPitch;
        [SerializeField] private Vector2 minMaxYaw;
        [SerializeField] private float moveSpeed = 1;
        [SerializeField] private float axisMoveSpeed = 1;
        [SerializeField] private float gamepadMoveSpeedMultiplier = 5;
        [SerializeField] private float gamepadPitchYawSpeedMultiplier = 5;
        [SerializeField] private Transform cameraMainTransform;
        [SerializeField] private Camera myCamera;
        /// <summary>
        /// The field of view on entry, used as the reference when widening the allowed zoom-out
        /// range.
        /// </summary>
        private float startFOV;
        private Vector3 targetPosition;
        /// <summary>
        /// The target local position of myCamera within the rig; zoom changes only its z.
        /// </summary>
        private Vector3 targetCamLocal;
        private float targetPitch;
        private float targetYaw;
        /// <summary>
        /// The yaw target from the previous Update, used as the start point of LateUpdate's yaw
        /// blend.
        /// </summary>
        private float lastFrameYaw = 0;
        private Avatar avatar;
        private GameCameraBase gameCam;
        /// <summary>
        /// Set at the end of InteractStart; LateUpdate does nothing until then.
        /// </summary>
        private bool initialised;
        
        [SerializeField] private GameObject eventObjectPrefab;
        /// <summary>
        /// True while Whistle has every LookAround locked onto the camera; the next Whistle call
        /// releases them.
        /// </summary>
        private bool lookLocked;

        [Header("UI")] 
        [SerializeField] private GameObject ui;
        [SerializeField] private Image flashImage;
        [SerializeField] private float flashSpeed;
        [SerializeField] private TextMeshProUGUI locationText;
        private Coroutine takingShotRoutine;

        public void InteractStart()
        {
            avatar = GetComponent<InputReceiver>().avatar;
            
            // Unparented so the rig moves independently of whatever it was attached to.
            transform.SetParent(null);

            gameCam = FindObjectOfType<GameCameraBase>();

            transform.position = gameCam.transform.position + 
                                 new Vector3(0, gameCam.camVerticalOffset,0);

            cameraMainTransform.rotation = gameCam.transform.rotation;

            cameraMainTransform.position = transform.position;

            Vector3 localPos = gameCam.cam.transform.localPosition;
            // Negates the game camera's local z offset for this rig's local space.
            localPos.z *= -1;
            myCamera.transform.localPosition = localPos;

            myCamera.fieldOfView = startFOV = gameCam.cam.fieldOfView;
            myCamera.transform.rotation = gameCam.cam.transform.rotation;
            // Only the game camera component is disabled here; Close re-enables it.
            gameCam.cam.enabled = false;

            targetPosition = transform.position;
            targetCamLocal = myCamera.transform.localPosition;
            targetPitch = cameraMainTransform.localEulerAngles.x;
            targetYaw = transform.eulerAngles.y;
            
            lastFrameYaw = targetYaw;

            avatar.hud.SetActive(false, true);
            
            flashImage.color = new Color(0, 0, 0, 0);
            locationText.text = "";

            initialised = true;
        }

        public void Close()
        {
            // Releases any looks still locked by Whistle before the game camera returns.
            foreach (LookAround look in FindObjectsOfType<LookAround>())
            {
                look.canLookAway = true;
                look.CancelLook();
            }

            ScreenSpaceCloudShadow cloud = FindObjectOfType<ScreenSpaceCloudShadow>();
            if (cloud)
            {
                cloud.transform.position = FindObjectOfType<GameCameraBase>().transform.position;
            }
            gameCam.cam.enabled = true;
            myCamera.enabled = false;
            
            avatar.StopAllInteraction();

            avatar.hud.SetActive(true, true);
            
            // Destroying the rig ends photo mode; another session needs InteractStart again.
            Destroy(gameObject);
        }

        public void TakePicture()
        {
            // UI visibility is remembered so TakeScreenshot can restore it after the capture.
            bool uiActive = ui.activeInHierarchy;
            ui.SetActive(false);

            if (!System.IO.Directory.Exists(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Dallalor Life")))
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Dallalor Life"));
            }

            // A new shot cancels the previous flash and clears its text before starting again.
            if (takingShotRoutine != null)
            {
                StopCoroutine(takingShotRoutine);
                flashImage.color = new Color(0, 0, 0, 0);
                locationText.text = "";
            }
            
            takingShotRoutine = StartCoroutine(TakeScreenshot(uiActive));
        }

        private IEnumerator TakeScreenshot(bool uiActive)
        {
            // Waits until the end of the frame so the hidden UI has taken effect before the
            // capture.
            yield return new WaitForEndOfFrame();
            string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Dallalor Life", System.DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss") + ".png");
            
            locationText.text = path;
            ScreenCapture.CaptureScreenshot(path);
            ui.SetActive(uiActive);
            
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            // Alpha follows the sine of t in degrees from 1 to 180, rising to full black at 90 and
            // falling back. flashSpeed is in degrees per second, so 360 gives half a second.
            float t = 1;
            while (t < 180)
            {
                flashImage.color = new Color(0, 0, 0, Mathf.Sin(t * Mathf.Deg2Rad));

                t += Time.deltaTime * flashSpeed;
                yield return wait;
            }
            
            flashImage.color = new Color(0, 0, 0, 0);
            yield return new WaitForSeconds(1f);

            locationText.text = "";
            takingShotRoutine = null;
        }

        public void StepFov(float direction)
        {
            // A positive direction widens the view by fovStep and a negative one narrows it, kept
            // within minMaxFOV.
            myCamera.fieldOfView = Mathf.Clamp(myCamera.fieldOfView + direction * fovStep, minMaxFOV.x, minMaxFOV.y);
        }

        private void Update()
        {
            // Gamepad input uses its own speed multipliers when Globals.gamePadMode is set.
            float gamepadMS = Globals.gamePadMode ? gamepadMoveSpeedMultiplier : 1;
            float gamepadPSMS = Globals.gamePadMode ? gamepadPitchYawSpeedMultiplier : 1;
            // Horizontal movement is accepted only if a NavMesh point lies within 0.1 of the
            // proposed spot, taken at the avatar's height and this object's z; x then snaps to
            // that point, otherwise it stays.
            if (NavMesh.SamplePosition(new Vector3(
                    targetPosition.x + avatar.rewiredPlayer.GetAxis("photo mode horizontal") * 
                    Time.deltaTime * -axisMoveSpeed * gamepadMS,
                    avatar.transform.position.y,
                    transform.position.z),
                out NavMeshHit hit, 0.1f, NavMesh.AllAreas))
            {
                targetPosition.x = hit.position.x;
            }

            targetPosition.y += avatar.rewiredPlayer.GetAxis("photo mode vertical") * Time.deltaTime * axisMoveSpeed * gamepadMS;
            // The height stays within minMaxOffsetY of the avatar's height, so the rig follows the
            // avatar vertically.
            targetPosition.y = Mathf.Clamp(targetPosition.y, avatar.transform.position.y + minMaxOffsetY.x, 
                avatar.transform.position.y + minMaxOffsetY.y);
            
            if (avatar.rewiredPlayer.GetButton("photo mode zoom in"))
            {
                targetCamLocal.z -= axisMoveSpeed * gamepadMS * Time.deltaTime;
            }

            if (avatar.rewiredPlayer.GetButton("photo mode zoom out"))
            {
                targetCamLocal.z += axisMoveSpeed * gamepadMS * Time.deltaTime;
            }

            // The more the field of view is narrowed, the further the camera may zoom out. For
            // example, startFOV 60, minimum 20 and current 40 give 0.5, so the limit sits halfway
            // between minMaxZoom.y and maxZoomLowFOV.
            float zoomMax = Mathf.Lerp(minMaxZoom.y, maxZoomLowFOV,
                Mathf.Clamp01((startFOV - myCamera.fieldOfView) / (startFOV - minMaxFOV.x)));

            targetCamLocal.z = Mathf.Clamp(targetCamLocal.z, minMaxZoom.x, zoomMax);

            targetPitch += avatar.rewiredPlayer.GetAxis("photo mode pitch") * Time.deltaTime * axisMoveSpeed * gamepadPSMS;
            targetPitch = Mathf.Clamp(targetPitch, minMaxPitch.x, minMaxPitch.y);

            lastFrameYaw = targetYaw;

            targetYaw += avatar.rewiredPlayer.GetAxis("photo mode yaw") * Time.deltaTime * axisMoveSpeed * gamepadPSMS;
            targetYaw = Mathf.Clamp(targetYaw, minMaxYaw.x, minMaxYaw.y);
        }

        private void LateUpdate()
        {
            if (!initialised) return;
            
            transform.position = Vector3.Lerp(transform.position, targetPosition, Time.deltaTime * moveSpeed);
            myCamera.transform.localPosition =
                Vector3.Lerp(myCamera.transform.localPosition, targetCamLocal, Time.deltaTime * moveSpeed);
            
            // Pitch eases from the current local x angle toward targetPitch by moveSpeed *
            // deltaTime each frame.
            cameraMainTransform.localRotation = Quaternion.Euler(
                    Mathf.Lerp(cameraMainTransform.localEulerAngles.x, targetPitch, Time.deltaTime * moveSpeed), 
                    0,
                    0);

            // Yaw is blended between the previous and current targets rather than from the current
            // angle.
            transform.eulerAngles = new Vector3(
                0,
                Mathf.Lerp(lastFrameYaw, targetYaw, Time.deltaTime * moveSpeed),
                0);
        }

        public void ToggleUI()
        {
            ui.SetActive(!ui.activeInHierarchy);
        }

        public void Whistle()
        {
            if (!lookLocked)
            {
                // The wave is sent from the camera with the facing check off and force set.
                GameObject wave = Instantiate(eventObjectPrefab, myCamera.transform.position, Quaternion.identity);
                wave.GetComponent<WaveBubble>().emotion = Emotion.wave;
                wave.GetComponent<WaveBubble>().sender = myCamera.gameObject;
                wave.GetComponent<WaveBubble>().checkFacing = false;
                wave.GetComponent<WaveBubble>().force = true;

                foreach (LookAround look in FindObjectsOfType<LookAround>())
                {
                    look.CancelReturn();
                    look.canLookAway = false;
                    // Each LookAround is pinned to a point 0.75 below the camera and cannot look
                    // away until released.
                    look.LookTarget(myCamera.gameObject, new Vector3(0, -0.75f, 0));
                }

                lookLocked = true;
            }
            else
            {
                foreach (LookAround look in FindObjectsOfType<LookAround>())
                {
                    look.canLookAway = true;
                    look.CancelLook();
                }

                lookLocked = false;
            }
        }
    }
}
