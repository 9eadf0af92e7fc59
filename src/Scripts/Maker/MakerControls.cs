/*
 * Drives a virtual cursor for the maker. Update adds Rewired mouse and joystick axes to the cursor
 * position, clamps it to the work area (or to the screen when none is set), and writes it to the
 * PlayerMouse. ResetCursor points the left button at the maker's click action and
 * RestoreMouseButtons puts back the action Awake saved, so these two are used as a pair. The
 * cursor can also be centred or moved onto the selected piece.
 */
using System.Collections.Generic;
using Dallalor.Core;
using Rewired.Components;
using UnityEngine;

namespace Dallalor.Maker
{
    public class MakerControls : MonoBehaviour
    {
        [HideInInspector] public Vector2 cursorPosition;
        [HideInInspector] public List<TransformType> disabledModes = new List<TransformType>();

        [SerializeField] private RectTransform workArea;
        [SerializeField] private GameObject changePopup;

        private Maker maker;
        private PlayerMouse playerMouse;
        private string defaultLeftAction;

        /// <summary>
        /// Read through maker.avatar on every access; Update checks the avatar before any read.
        /// </summary>
        public Rewired.Player rewiredPlayer => maker.avatar.rewiredPlayer;

        private void Awake()
        {
            maker = GetComponentInParent<Maker>();
            // Uses the first PlayerMouse found in the scene, and one must exist because the next
            // line reads from it.
            playerMouse = FindObjectOfType<PlayerMouse>();
            defaultLeftAction = playerMouse.leftButton.actionName;
        }

        private void Update()
        {
            if (!maker.avatar || maker.inMenu) return;

            // Mouse and joystick input are added together, each scaled by its own speed, so using
            // both at once adds their motion.
            cursorPosition.x += rewiredPlayer.GetAxis("maker cursor horizontal") * Globals.mouseSpeed
                + rewiredPlayer.GetAxis("maker cursor horizontal joystick") * Globals.joystickCursorSpeed;
            cursorPosition.y += rewiredPlayer.GetAxis("maker cursor vertical") * Globals.mouseSpeed
                + rewiredPlayer.GetAxis("maker cursor vertical joystick") * Globals.joystickCursorSpeed;
            ClampCursorToWorkArea();
            playerMouse.screenPosition = cursorPosition;
        }

        public void ResetCursor()
        {
            // Remains in effect until RestoreMouseButtons puts back the action saved in Awake.
            playerMouse.leftButton.actionName = "maker click left";
            CenterCursor();
        }

        public void RestoreMouseButtons()
        {
            playerMouse.leftButton.actionName = defaultLeftAction;
        }

        public void CenterCursor()
        {
            // Example: a 1920x1080 screen gives (960, 540).
            cursorPosition = new Vector2(Screen.width / 2f, Screen.height / 2f);
            playerMouse.screenPosition = cursorPosition;
        }

        public void ClampCursorToWorkArea()
        {
            Vector2 min = Vector2.zero;
            Vector2 max = new Vector2(Screen.width, Screen.height);
            if (workArea)
            {
                // Corner 0 is taken as the minimum and corner 2 as the maximum of the area the
                // cursor may reach.
                Vector3[] corners = Globals.GetRectTransformScreenPoints(workArea);
                min = corners[0];
                max = corners[2];
            }
            cursorPosition.x = Mathf.Clamp(cursorPosition.x, min.x, max.x);
            cursorPosition.y = Mathf.Clamp(cursorPosition.y, min.y, max.y);
        }

        public void SnapCursorToPiece()
        {
            GameObject piece = maker.picker.selectedPiece;
            if (!piece)
            {
                CenterCursor();
                return;
            }
            // The depth in z is dropped when assigned to a Vector2. The point is not clamped here;
            // the next Update clamps it to the work area.
            cursorPosition = maker.cameraController.cam.GetComponent<Camera>().WorldToScreenPoint(piece.transform.position);
            playerMouse.screenPosition = cursorPosition;
        }

        public void HideChangePopup()
        {
            changePopup.SetActive(false);
        }
    }
}
