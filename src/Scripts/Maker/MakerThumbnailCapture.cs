/*
 * Lets the player frame a thumbnail. Show hides the maker UI, stops the maker camera's rendering
 * and activates a capture camera. Update keeps that capture camera on the maker camera's pose.
 * Confirm renders one frame on a transparent background, restores the maker and opens the save
 * screen. Cancel restores the maker without rendering.
 */
using Dallalor.Core;
using Dallalor.UI;
using UnityEngine;

namespace Dallalor.Maker
{
    public class MakerThumbnailCapture : MonoBehaviour
    {
        [SerializeField]
        private Transform cameraTransform;
        private Maker maker;

        Color previewBackColor;

        [SerializeField]
        private TutorialStep firstUseTutorial;

        void Awake()
        {
            gameObject.SetActive(false);
            // Stores the camera's starting background color so Show can put it back after Confirm
            // makes it transparent.
            previewBackColor = cameraTransform.GetComponent<Camera>().backgroundColor;
        }

        public void Show(Maker maker)
        {
            cameraTransform.GetComponent<Camera>().backgroundColor = previewBackColor;
            this.maker = maker;

            maker.cameraController.Focus();
            maker.cameraController.SetRenderNothing(true);
            maker.makerUI.SetActive(false);
            cameraTransform.position = maker.cameraController.cam.transform.position;
            cameraTransform.rotation = maker.cameraController.cam.transform.rotation;
            maker.PieceClicked(null, true);
            maker.picker.allowSelection = false;
            maker.picker.enabled = false;
            gameObject.SetActive(true);
            TutorialManager.instance.ShowStep(firstUseTutorial);
        }

        void Update()
        {
            // maker is only set by Show, so this object must stay inactive until Show runs.
            cameraTransform.position = maker.cameraController.cam.transform.position;
            cameraTransform.rotation = maker.cameraController.cam.transform.rotation;
        }

        public void Confirm()
        {
            maker.picker.enabled = true;
            Camera cam = cameraTransform.GetComponent<Camera>();
            // A fully transparent background is set just before Render, which draws a single frame
            // immediately.
            cam.backgroundColor = new Color(0, 0, 0, 0);
            cam.Render();
            maker.cameraController.SetRenderNothing(false);
            maker.makerUI.SetActive(true);
            maker.avatar.StopInteraction(gameObject, true);
            gameObject.SetActive(false);
            maker.ShowSaveUI();
            TutorialManager.instance.Message("design_tool_thumbnail_captured");
        }

        public void Cancel()
        {
            maker.picker.enabled = true;
            maker.cameraController.SetRenderNothing(false);
            maker.makerUI.SetActive(true);
            maker.inMenu = false;
            maker.picker.allowSelection = true;
            maker.locked = false;
            gameObject.SetActive(false);
            maker.SetUIVisibility(true);
            Globals.gameCursor.visible = true;
            maker.controls.ResetCursor();
            maker.avatar.StopInteraction(gameObject, true);
        }
    }
}
