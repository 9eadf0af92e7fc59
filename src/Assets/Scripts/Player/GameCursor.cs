/*
 * Draws a software cursor on its own canvas, hides and locks the system cursor, and tracks whether
 * input comes from a gamepad or from mouse and keyboard. On every frame Update checks Rewired's
 * last active controller, and on a switch it refreshes action icons, the tutorial and
 * gamepad-dependent UI. In gamepad mode, OnGUI keeps snapping the PlayerMouse onto the selected UI
 * element, and OnScreenPositionChanged moves the drawn cursor to a given screen point. Setters
 * apply size and speed settings, the sprite, sort order and the left-click action.
 */
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.UI;
using Dallalor.World;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Rewired;
using Rewired.Components;

namespace Dallalor.Player
{
    public class GameCursor : MonoBehaviour
    {
        [SerializeField]
        private SettingsList gameSettings;

        [SerializeField]
        private Canvas canvas;
        [SerializeField]
        private RectTransform _canvasRect;
        [SerializeField]
        private RectTransform _selectionCursor;
        private Image _cursorSprite;
        [SerializeField]
        private float cursorWidthMultiplier = 0.1f;
        [SerializeField]
        private Sprite spriteNormal;
        [SerializeField]
        private Sprite spritePaint;
        public enum CursorSprite { Normal, Paint };

        private GameObject previouslySelected;
        private EventSystem _eventSystem;
        private PlayerMouse _playerMouse;
        /// <summary>
        /// Captured in Start so that ResetLeftClickAction can restore it.
        /// </summary>
        private string mouseDefaultLeftClickAction;

        private Rewired.Player rewiredPlayer;

        /// <summary>
        /// Mirrors whether the cursor rect's object is active, and is set only through the visible
        /// setter.
        /// </summary>
        private bool _visible;

        /// <summary>
        /// Cursor size computed in Awake; SetSize always scales from this value, so repeated calls
        /// do not compound.
        /// </summary>
        private Vector2 defaultSize;
        private int startCanvasOrder;

        #region Unity Methods

        public bool visible
        {
            get
            {
                return _visible;
            }

            set
            {
                _canvasRect.gameObject.SetActive(value);
                _visible = value;
            }
        }

        private void Awake()
        {
            // The count includes this instance, so any second GameCursor destroys its own object.
            if (FindObjectsOfType<GameCursor>().Length > 1)
            {
                //enforce singleton pattern
                Destroy(this.gameObject);
                return;
            }

            // Outside the editor, the system cursor is hidden and locked.
            if (!Application.isEditor)
            {
                Cursor.visible = false;
                Cursor.lockState = CursorLockMode.Locked;
            }

            _eventSystem = FindObjectOfType<EventSystem>();
            _playerMouse = FindObjectOfType<PlayerMouse>();
            rewiredPlayer = ReInput.players.GetPlayer(Globals.rewiredPlayerID);
            visible = false;
            _cursorSprite = _selectionCursor.GetComponent<Image>();
            // The square cursor is sized from the screen width: 1920 * 0.1 gives 192.
            _selectionCursor.sizeDelta = new Vector2(Screen.width * cursorWidthMultiplier, Screen.width * cursorWidthMultiplier);
            defaultSize = _selectionCursor.sizeDelta;
            startCanvasOrder = canvas.sortingOrder;
        }

        private void Start()
        {
            Cursor.visible = false;
            // Read in Start, after Awake has found the PlayerMouse.
            mouseDefaultLeftClickAction = _playerMouse.leftButton.actionName;
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            // When the window loses focus the system cursor is shown; when focus returns it is
            // hidden and locked again.
            Cursor.visible = !hasFocus; //hides the normal cursor icon when tabbing out of window game 
            if (hasFocus)
            {
                Cursor.lockState = CursorLockMode.Locked;
            }
        }

        private void Update()
        {
            // The EventSystem is found again whenever the stored reference is missing or
            // destroyed.
            if (!_eventSystem)
            {
                _eventSystem = FindObjectOfType<EventSystem>();
            }

            CheckForControllerSwitch();
        }

        private void OnGUI()
        {
            // In gamepad mode the pointer follows the UI selection on every GUI event.
            if (Globals.gamePadMode && _eventSystem.currentSelectedGameObject)
            {
                SnapCursorTo(_eventSystem.currentSelectedGameObject);
            }
        }

        #endregion 

        public void SnapCursorTo(GameObject uiItem)
        {
            RectTransform r = uiItem.GetComponent<RectTransform>();
            if (!r) return;
            //get where the item is on screen
            Vector3[] corners = Globals.GetRectTransformScreenPoints(r);
            //slightly right/down from center  works for most cases
            Vector2 point = new Vector2(((corners[2].x - corners[0].x) * 0.9f) + corners[0].x, ((corners[2].y - corners[0].y) * 0.2f) + corners[0].y); //2 = top right //0 = bottom
            _playerMouse.screenPosition = point;
        }

        // Controls for setting interactables based on mouse hover position.
        public void OnScreenPositionChanged(Vector2 screenPosition)
        {
            Vector2 localPoint = Vector2.zero;
            // The local point is relative to the canvas rect's pivot; adding half the screen size
            // measures it from the lower-left when that pivot is centred.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvasRect, screenPosition, null, out localPoint);
            _selectionCursor.anchoredPosition = localPoint + new Vector2(Screen.width / 2, Screen.height / 2);
        }

        private void CheckForControllerSwitch()
        {
            //Catch controller swap
            Rewired.Controller currentController = rewiredPlayer.controllers.GetLastActiveController();
            bool changeInController = false;
            // Nothing changes until Rewired reports an active controller.
            if (currentController != null)
            {
                // Any joystick counts as a gamepad, and every other controller type counts as
                // mouse and keyboard.
                if (currentController.type == ControllerType.Joystick)
                {
                    if (!Globals.gamePadMode)
                    {
                        changeInController = true;
                    }

                    Globals.gamePadMode = true;
                }
                else
                {
                    if (Globals.gamePadMode)
                    {
                        changeInController = true;
                    }

                    Globals.gamePadMode = false; // mouse keyboard
                }

                // The refresh work runs once per switch rather than on every frame.
                if (changeInController)
                {
                    GameManager gameManager = FindObjectOfType<GameManager>();
                    if (gameManager)
                    {
                        gameManager.actionIconLookup.Refresh();
                    }

                    if (TutorialManager.instance.showingTutorial)
                    {
                        TutorialManager.instance.ControllerSwitch();
                    }

                    UI_GamepadVisible[] uiGamepadVisibles = FindObjectsOfType<UI_GamepadVisible>();
                    foreach (UI_GamepadVisible uiVisibility in uiGamepadVisibles)
                    {
                        uiVisibility.InputChanged();
                    }
                }
            }
        }

        public void SetSprite(CursorSprite mode)
        {
            switch (mode)
            {
                case CursorSprite.Normal:
                    _cursorSprite.sprite = spriteNormal;
                    break;

                case CursorSprite.Paint:
                    _cursorSprite.sprite = spritePaint;
                    break;
            }
        }

        public void SetSize()
        {
            // The literal "null" means unset and leaves the size alone; otherwise the value is
            // parsed with invariant culture, so "1.5" gives 1.5 times defaultSize, and a
            // non-numeric value makes float.Parse throw.
            string val = gameSettings.Get("cursor_size");
            if (val != "null")
                _selectionCursor.sizeDelta = defaultSize * float.Parse(val, CultureInfo.InvariantCulture);
        }

        public void SetSpeed()
        {
            string val = gameSettings.Get("cursor_speed");
            // Same rule as SetSize: the factor scales the default Rewired cursor speed.
            if (val != "null")
                _playerMouse.pointerSpeed = Globals.defaultRewiredCursorSpeed * float.Parse(val, CultureInfo.InvariantCulture);
        }

        public void SetCanvasOrder(int order)
        {
            canvas.sortingOrder = order;
        }

        public void ResetCanvasOder()
        {
            // Restores the order read from the canvas in Awake.
            canvas.sortingOrder = startCanvasOrder;
        }

        /// <summary>
        /// Change the mouse left click rewired action assigned to the given action name
        /// </summary>
        /// <param name="actionName"></param>
        public void SetLeftClickAction(string actionName)
        {
            _playerMouse.leftButton.actionName = actionName;
        }

        /// <summary>
        /// Sets back the default left click action
        /// </summary>

        public void ResetLeftClickAction()
        {
            _playerMouse.leftButton.actionName = mouseDefaultLeftClickAction;
        }

        /// <summary>
        /// Generic thing for tutorial
        /// </summary>
        public void MouseButtonAction()
        {
            // Only sends the tutorial message; no input is read here.
            TutorialManager.instance.Message("input_mouse_clicked");
        }
    }
}
