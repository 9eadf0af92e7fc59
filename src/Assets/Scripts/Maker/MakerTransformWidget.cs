using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Dallalor.Core;
using Dallalor.Core.DataObjects;

namespace Dallalor.Maker {
    /// <summary>
    /// Component that controls transformations of gameobject from mouse input.
    /// Allows for translations, rotations, and scaling.
    /// </summary>
    public class MakerTransformWidget : MonoBehaviour {

        /// <summary>
        /// Controls when the widget is active or inactive.
        /// </summary>
        /// <value><c>true</c> if widget is enabled; otherwise, <c>false</c>.</value>
        public bool isEnabled {
            get { return _isEnabled; }
            // The setter shows or hides before storing the flag. Setting true again also restarts
            // the position coroutine and replays the mode audio and tutorial message.
            set {
                ShowHide(value); //change the visibility of the widget
                _isEnabled = value;
            }
        }

        private Coroutine moveWidgetsRoutine; //used to stop existing moving coroutine on the mouse

        [SerializeField]
        private float controlDeadZone = 0.4f; //deadzone size for joystick/touch controls

        /// <summary>
        /// Serializable Transform object grouping.
        /// </summary>
        [System.Serializable]
        public class TransformObject {
            public TransformType mode; //transform mode (translate, rotate, scale)
            public GameObject widget; //widget gameobject to show
        }
        [HideInInspector]
        public Maker maker; //current maker scene
        private Camera makerCam; //current maker camera
        [SerializeField]
        private List<TransformObject> widgets; //list showing which widgets/colliders are used for which transform types
        [HideInInspector]
        public List<GameObject> editingPieces; //current piece pieces to transform
        private Vector3 selectionCenter; //center of selected pieces
        private Transform groupedSelectionHelper; //gameobject to use for transforms with multiple pieces selected
        private TransformInfo groupSelectionTransformInfo; //for moving multiple pieces around, store their pre-positions.
        private TransformType mode; //current transform mode
        private bool _isEnabled;

        [Header("Transform UI")]
        [SerializeField]
        private GameObject transformAmountUI; //UI Prefab to show info for translations/rotations.
        [SerializeField]
        private RectTransform transformAmountMarker; //small marker of transformation amounts.
        [SerializeField]
        private RectTransform transformAmountArea; //marker box area that moves around based on translation as a guide.
        [SerializeField]
        private float transformDistanceMultiplier; //multiplier for marker moving based on transform

        private MakerControls _controls; //maker controls instance

        private bool mouseDown; //flag to detect mouse being held down.
        private List<TransformInfo> preTransforms; //transform information before a transformation happens.  Cached for restoring if needed.

        private float totalRotation; //total amount rotated
        private bool clampedRotation; //detect being at rotation limit

        private Vector2 mouseDownCoords; //mouse screen position upon pressing down on a widget/axis arrow
        private Vector2 mouseTravel; //amount mouse travels in screen space with no restriction
        private float mouseDownTime; //time at which the mouse button went down.  Used for detecting double-taps.
        private Vector2 mouseMovement; //difference in mouse position this frame compaired to last
        private Vector2 lastFrameTravel; //used to clamp transformations when going beyond blueprint borders.

        private InteractAxis interactingAxis; //target axis that is being interacted with
        private MakerWidget activeWidget; //current widget being used to transform
        private Vector3 activeWidgetCenter; //target center of active widget.  Used for snapping the mouse to the widget's center
        private bool dragging; //detect dragging around (currently only used for translating)

        #region UI
        [SerializeField]
        private GameObject modeSwitcher; //UI to switch between transform modes

        private Coroutine uiAnimation; //current animation for tools menu (hover show/hide)
        private Coroutine toolsPanelAnimation; //current animation for the tools panel sliding open/closed
        #endregion

        private MakerWidget highlightedWidget; //the currently highlighted widget from the mouse hovering over it.

        /// <summary>
        /// Flag detecting if grid snap is enabled or not.
        /// </summary>
        public bool gridSnap;
        [SerializeField]
        private List<Material> widgetMaterials; //materials to setup on the widgets
        private Transform scaleHelper; //transform to setup when scaling multiple pieces, parented to the creation
        private Vector3 lastAudioClickLocation; //last audio registery point for the multi piece translation
        private float lastAudioClickScale; //last audio registry point for the multi piece scaling.

        #region Audio
        FMOD.Studio.EventInstance rotateEvent; //Fmod rotation loop event -- keep track because it alters audio parameters in real-time based on the rotation speed.
        private float lastRotateAmount; //used to detect speed of the rotation and setting audio values
        #endregion
        /// <summary>
        /// Global grid step amount for snapping to the grid.
        /// </summary>
        private float gridStep = 0.1f;
        /// <summary>
        /// Global rotation step amount for snapping to rotations.
        /// </summary>
        private float rotationStep = 5f; //used instead of 90 because of gravity spin. Allows for 18 different rotations per complete transform.
        /// <summary>
        /// Multiplier for uniform scaling across all axis
        /// </summary>
        private float uniformScaleMultiplier = 0.01f;
        /// <summary>
        /// Maxmimum allowed bounds of the blueprint.
        /// </summary>
        private Vector3 blueprintExtents = new Vector3(10, 10, 10);

        private GameObject groupSelector;

        [SerializeField]
        private List<TransformObject> buttonModes;
        private Dictionary<TransformType, GameObject> buttonModeLookup;

        [SerializeField]
        private float rotateAudioMaxSpeed = 50f;

        /// <summary>
        /// Inits the widget.
        /// </summary>
        void Awake() {
            //create a sclae helper for more accurate scaling transformations when scaling multiple pieces/groups.
            scaleHelper = new GameObject().transform;
            scaleHelper.gameObject.name = "MakerScaleHelper";

            //hide the widget ui
            transformAmountUI.SetActive(false);
            // Dictionary.Add throws if buttonModes lists the same mode twice.
            buttonModeLookup = new Dictionary<TransformType, GameObject>();
            foreach (TransformObject button in buttonModes) {
                buttonModeLookup.Add(button.mode, button.widget);
            }
        }

        /// <summary>
        /// Sets up the blueprint with the widget
        /// </summary>
        /// <param name="blueprint">Blueprint.</param>
        public void SetupBlueprint(MakerBlueprint blueprint) {
            //look for a rule setting the minimum/maximum bounds for pieces
            List<BlueprintRule> rules = blueprint.rules.Where(r => r.GetType() == typeof(BlueprintRuleSize)).ToList();
            // Only an exact BlueprintRuleSize counts, and only the first one. Other modes leave
            // the default 10x10x10 extents in place.
            if (rules.Count > 0) {
                BlueprintRuleSize sizer = rules[0] as BlueprintRuleSize;
                if (sizer.mode == BlueprintRuleSize.Mode.SizeLimit) {
                    blueprintExtents = sizer.scaleLimits;
                }
            }
        }

        // Use this for initialization
        void Start() {
            //set to false at the start
            isEnabled = false;

            //setup controls instance
            _controls = maker.controls;
        }

        /// <summary>
        /// Sets the transform mode.
        /// </summary>
        /// <param name="newMode">New mode.</param>
        public void SetMode(TransformType newMode) {
            //loop through widgets, set the mode-appropriate one visible.
            foreach (TransformObject widgetMode in widgets) {
                widgetMode.widget.SetActive(widgetMode.mode == newMode);
            }
            //update mode
            mode = newMode;

            //hide the widget ui
            transformAmountUI.SetActive(false);

            maker.makerUI.PlayAudio("design_selection");

            //FTUE
            UI.TutorialManager.instance.Message("design_tool_mode_switch_" + newMode.ToString().ToLowerInvariant());
        }

        /// <summary>
        /// Sets the transform mode based on its string.
        /// </summary>
        /// <param name="newMode">New mode.</param>
        public void SetMode(string newMode) {
            // TransformStart sets maker.locked, so UI mode switches are ignored while a transform
            // is under way.
            if (maker.locked) {
                return;
            }
            // Parsing ignores case and throws on a name that is not a TransformType. The local
            // mode hides the field, which SetMode then sets.
            TransformType mode = (TransformType)System.Enum.Parse(typeof(TransformType), newMode, true);
            SetMode(mode);
        }

        /// <summary>
        /// Shows or hides the widget and enables respective input.
        /// </summary>
        /// <param name="visible">If set to <c>true</c> visible.</param>
        void ShowHide(bool visible) {
            if (visible) {
                //show widget for current mode (in case we changed Pieces)
                SetMode(mode);

                //start up position updater for the widget
                if (moveWidgetsRoutine != null) StopCoroutine(moveWidgetsRoutine);
                // Any earlier updater is stopped first, so only one coroutine moves the widget.
                moveWidgetsRoutine = StartCoroutine(UpdateWidgetPosition());

                modeSwitcher.SetActive(true);
            }
            else //not visible, so hide all of them.
            {
                foreach (TransformObject widgetMode in widgets) {
                    widgetMode.widget.SetActive(false);
                }
                //stop widget moving routine
                if (moveWidgetsRoutine != null) {
                    StopCoroutine(moveWidgetsRoutine);
                }
                // Clears the hover state before hiding, so the switcher does not reappear still
                // highlighted.
                modeSwitcher.GetComponent<MakerUIElement>().Hover(false);
                modeSwitcher.SetActive(false);
            }
        }

        /// <summary>
        /// Used when a mode menu is used.  Detects 2 dedicated states to stop the tools menu from being open.
        /// </summary>
        void StopAnimating() {
            if (toolsPanelAnimation != null) {
                StopCoroutine(toolsPanelAnimation);
            }
            if (uiAnimation != null) {
                StopCoroutine(uiAnimation);
            }
        }

        /// <summary>
        /// Starts a drag with mouse dragging (e.g. holding down mouse button and moving around)
        /// </summary>
        /// <param name="mouseDownPosition">Mouse down position in screen space.</param>
        public void StartDrag(Vector2 mouseDownPosition) {
            mouseDownCoords = mouseDownPosition;
            // A drag does not set mouseDown, so Update moves it through DragTranslate instead of
            // MouseUpdate.
            dragging = true;
            SetMode(TransformType.Translate);
            TransformStart();
        }

        /// <summary>
        /// Coroutine that moves the widget to the editingPiece's center based on the transform mode.
        /// </summary>
        IEnumerator UpdateWidgetPosition() {
            while (true) {
                // With no pieces, the widget stays where it was last placed.
                if (editingPieces.Count > 0) {
                    //update position
                    if (editingPieces.Count > 1) {
                        if (groupedSelectionHelper) {
                            transform.position = groupedSelectionHelper.position;
                        }
                        else {
                            transform.position = selectionCenter;
                        }
                    }
                    else {
                        // A single piece is centred on its renderer bounds, so it needs a
                        // MeshRenderer on itself or a child.
                        transform.position = editingPieces[0].GetComponentInChildren<MeshRenderer>().bounds.center;
                    }

                    //update rotation based on correct mode
                    if (mode != TransformType.Scale) {
                        if (editingPieces.Count == 1) {
                            transform.rotation = editingPieces[0].transform.rotation;
                        }
                        else if (groupedSelectionHelper) {
                            transform.rotation = groupedSelectionHelper.transform.rotation;
                        }
                        else {
                            transform.rotation = Quaternion.identity;
                        }
                    }
                    else {
                        // In Scale mode the widget stays world-aligned whatever the pieces'
                        // rotation.
                        transform.rotation = Quaternion.identity;
                    }
                }

                yield return null;
            }
        }

        /// <summary>
        /// Updates the widget UI to show translational helper.
        /// </summary>
        /// <param name="offset">Offset.</param>
        void UpdateTransformAmountUI(float offset) {
            // The offset is expected in -1..1. With an area 200 wide, 0.5 puts the marker at x =
            // 50.
            transformAmountMarker.anchoredPosition = new Vector2((transformAmountArea.sizeDelta.x / 2f) * offset, 0f);
        }

        /// <summary>
        /// Update this instance.
        /// </summary>
        public void Update() {
            //if not enabled, skip Update()
            if (!isEnabled) {
                return;
            }

            if (!mouseDown) {
                DetectWidgetHover();
            }
            //detect mouse cursor controls
            if (_controls.rewiredPlayer.GetButtonDown("maker click left")) {
                // Returning here means the pressing frame adds no travel and runs no transform.
                MouseDown();
                return;
            }
            //reset travel with horizontal and vertical axis.
            mouseTravel.x += _controls.rewiredPlayer.GetAxis("maker cursor horizontal") * Globals.mouseSpeed;
            mouseTravel.y += _controls.rewiredPlayer.GetAxis("maker cursor vertical") * Globals.mouseSpeed;

            //update mouse movement amount for certain transformations.
            mouseMovement.x = _controls.rewiredPlayer.GetAxis("maker cursor horizontal") * Globals.mouseSpeed;
            // mouseTravel builds up from zero since TransformStart, while mouseMovement holds only
            // this frame's input. Joystick input is added to both below.
            mouseMovement.y = _controls.rewiredPlayer.GetAxis("maker cursor vertical") * Globals.mouseSpeed;
            //add joystick cursor speed
            mouseTravel.x += _controls.rewiredPlayer.GetAxis("maker cursor horizontal joystick") * Globals.joystickCursorSpeed;
            mouseTravel.y += _controls.rewiredPlayer.GetAxis("maker cursor vertical joystick") * Globals.joystickCursorSpeed;

            mouseMovement.x += _controls.rewiredPlayer.GetAxis("maker cursor horizontal joystick") * Globals.joystickCursorSpeed;
            mouseMovement.y += _controls.rewiredPlayer.GetAxis("maker cursor vertical joystick") * Globals.joystickCursorSpeed;

            if (mouseDown) {
                MouseUpdate(Time.deltaTime);
            }

            if (editingPieces.Count > 0) {
                //update scale helper
                if (editingPieces.Count == 1) {
                    // For one piece the scale helper follows that piece. For groups it follows the
                    // creation, which sets the axes ScaleUpdate measures along.
                    scaleHelper.position = editingPieces[0].transform.position;
                    scaleHelper.rotation = editingPieces[0].transform.rotation;
                }
                else {
                    scaleHelper.position = maker.creation.transform.position;
                    scaleHelper.rotation = maker.creation.transform.rotation;
                }

                //update widget materials
                foreach (Material m in widgetMaterials) {
                    //pass distance from widget to camera to shader parameter
                    m.SetFloat("_CamDistance", Vector3.Distance(editingPieces[0].transform.position, makerCam.transform.position));
                }
            }

            // Drag mode comes from StartDrag with mouseDown false, so this is its only per-frame
            // update.
            if (dragging) {
                DragTranslate();
            }
        }

        /// <summary>
        /// Detects the mouse button being released.
        /// </summary>
        public void LateUpdate() {
            // Runs in LateUpdate so the release is handled after this frame's transform in Update.
            if (_controls.rewiredPlayer.GetButtonUp("maker click left")) {
                MouseUp();
            }
        }

        /// <summary>
        /// Detects widget hover for outlines/construct hover helpers
        /// </summary>
        private void DetectWidgetHover() {
            //save camera if none exist already from maker instance.
            if (!makerCam) {
                makerCam = maker.cameraController.cam.GetComponent<Camera>();
            }
            RaycastHit hit;
            // Only the MakerWidget layer is hit, up to 100 units away.
            if (Physics.Raycast(makerCam.ScreenPointToRay(new Vector3(_controls.cursorPosition.x, _controls.cursorPosition.y, 1f)), out hit, 100f, Globals.GetLayerMaskInt("MakerWidget", true))) {
                MakerWidget widget = hit.collider.gameObject.GetComponent<MakerWidget>();
                if (widget) {
                    if (highlightedWidget && highlightedWidget != widget) {
                        highlightedWidget.Highlight(false);
                    }
                    widget.Highlight(true);
                    highlightedWidget = widget;
                    // Picking pieces is turned off while a widget is under the cursor, so a click
                    // there grabs the widget rather than the piece behind it.
                    maker.AllowPicking(false, gameObject);
                    return;
                }
            }
            // highlightedWidget keeps its value, so it is unhighlighted again every frame nothing
            // is hovered.
            if (highlightedWidget) {
                highlightedWidget.Highlight(false);
            }
            maker.AllowPicking(true, gameObject);
        }

        /// <summary>
        /// Starts mouse tracking upon the mouse button going down on a transform sphere.
        /// </summary>
        void MouseDown() {
            //save camera if none exist already from maker instance.
            if (!makerCam) {
                makerCam = maker.cameraController.cam.GetComponent<Camera>();
            }
            RaycastHit hit;
            if (Physics.Raycast(makerCam.ScreenPointToRay(new Vector3(_controls.cursorPosition.x, _controls.cursorPosition.y, 1f)), out hit, 100f, Globals.GetLayerMaskInt("MakerWidget", true))) {
                MakerWidget widget = hit.collider.gameObject.GetComponent<MakerWidget>();
                if (widget) {
                    activeWidget = widget;

                    //save widget mesh center off the BoxCollider, if it exists
                    BoxCollider boxColl = activeWidget.GetComponent<BoxCollider>();
                    // Reset so a widget without a BoxCollider does not reuse the previous widget's
                    // centre.
                    activeWidgetCenter = Vector3.zero;
                    if (boxColl) {
                        activeWidgetCenter = boxColl.center;
                    }

                    //mark mouse as being held down
                    mouseDown = true;

                    //store time
                    mouseDownTime = Time.time;

                    //store mouse position
                    mouseDownCoords = _controls.cursorPosition;

                    //store the selected axis
                    interactingAxis = widget.axis;

                    //highlight
                    activeWidget.Highlight(true);

                    // The press point is saved before the cursor snaps to the widget, so travel is
                    // measured from where the user clicked.
                    TransformStart();

                    //snap cursor to widget
                    SnapCursorToWidget();
                }
            }
        }

        private void TransformStart() {
            //show widget ui
            if (mode == TransformType.Rotate) {
                // Only rotation shows the amount UI and starts the looping rotate sound.
                transformAmountUI.SetActive(true);
                rotateEvent = maker.makerUI.PlayAudio("design_rotate_loop");
            }

            //hide cursor
            Globals.gameCursor.visible = false;

            //store mouse travel is no control are being used
            mouseTravel = Vector2.zero;

            //store pre-transforms for re-transforming to a good state.
            preTransforms = new List<TransformInfo>();
            // Snapshots are taken before any regrouping. preTransforms[i] matches
            // editingPieces[i], and translation and scaling rebuild from them.
            foreach (GameObject g in editingPieces) {
                preTransforms.Add(new TransformInfo(g));
            }
            //reset total rotation
            totalRotation = 0f;
            //tell the creation we're modifying
            maker.creation.TransformStart(editingPieces);
            //freeze the camera while transforming
            maker.cameraController.cameraLocked = true;
            //reset UI location
            transformAmountMarker.anchoredPosition = Vector2.zero;
            //reset clamp flag
            clampedRotation = false;

            maker.AllowPicking(false, gameObject);
            // While locked, SetMode(string) ignores mode changes from the UI, so the mode cannot
            // change in the middle of a transform.
            maker.locked = true;
            //check for multiple selections and group them for transforming around
            if (editingPieces.Count > 1) {
                // A new helper is made on every start and destroyed in MouseUp.
                groupedSelectionHelper = new GameObject("Group Helper").GetComponent<Transform>();
                groupedSelectionHelper.position = selectionCenter;
                // Parenting with worldPositionStays true keeps the creation and the pieces where
                // they are. The helper sits at selectionCenter, so group rotation and scaling
                // happen around that point.
                groupedSelectionHelper.SetParent(maker.creation.transform, true);
                foreach (GameObject g in editingPieces) {
                    g.transform.SetParent(groupedSelectionHelper, true);
                }

                // Captured after the pieces are parented, so it holds the helper's own starting
                // position and scale for group moves.
                groupSelectionTransformInfo = new TransformInfo(groupedSelectionHelper);

            }
        }

        /// <summary>
        /// Handles widget cleanup upon the mouse button being released, and triggers single clicks.
        /// </summary>
        void MouseUp() {
            if (mouseDown || dragging) {
                //detect single click
                if (Mathf.Abs(mouseTravel.x) + Mathf.Abs(mouseTravel.y) < 10 && Time.time - mouseDownTime < 0.1f) {
                    // This is a click only when travel totals under 10 (|x| + |y|) and the button
                    // was held under 0.1 s. Travel (4, 5) adds up to 9 and counts, while (6, 5)
                    // does not.
                    MouseSingleClick();
                }

                // The 5-degree end snap runs after any click rotation and only for a single piece
                // with grid snap on.
                if (mode == TransformType.Rotate && gridSnap == true && editingPieces.Count == 1) {
                    RotationEndSnap();
                }


                // The loop event is only started in TransformStart for Rotate, so it is stopped
                // and released under the same condition.
                if (mode == TransformType.Rotate) {
                    rotateEvent.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                    rotateEvent.release();
                }
                //remove group transform
                if (groupedSelectionHelper) {
                    // The pieces go back under the creation with their world transforms kept,
                    // which bakes in the group move, rotation and scale before the helper is
                    // destroyed.
                    foreach (GameObject g in editingPieces) {
                        g.transform.SetParent(maker.creation.transform, true);
                    }
                    // Keeps the final group position as the centre, so the next group transform
                    // starts where this one ended.
                    selectionCenter = groupedSelectionHelper.position;
                    Destroy(groupedSelectionHelper.gameObject);
                }

                //reset mouse flag
                mouseDown = false;
                //unfreeze camera
                maker.cameraController.cameraLocked = false;
                //show cursor
                Globals.gameCursor.visible = true;
                //unhighlight widget
                if (activeWidget) {
                    activeWidget.Highlight(false);
                }
                //show modes
                if (editingPieces.Count > 0) {
                    modeSwitcher.SetActive(true);
                }

                // Build all that changed -- redundant with MeshBuilder.PieceUpdated, but keeping just in case
                maker.creation.TransformEnd(editingPieces);

                // Unlocks the maker so picking and mode switches work again.
                maker.SetLock(false);

                //reset mouse travel
                mouseTravel = Vector2.zero;

                //unset transforming flag
                dragging = false;

                foreach (GameObject g in editingPieces) {
                    maker.creation.meshBuilder.PieceUpdated(g);
                }

                maker.makerUI.UpdateRuleUI();


                //update cursor
                SnapCursorToWidget();


                transformAmountUI.SetActive(false);
            }
        }

        /// <summary>
        /// Stops locking of various things in the maker scene (raycasting, zoom-in/out with double-clicking)
        /// </summary>
        IEnumerator DelayedMouseUp() {
            yield return new WaitForEndOfFrame();
            maker.AllowPicking(true, gameObject);
            maker.locked = false;
        }

        /// <summary>
        /// Detects a single click for rotation transform for rotating 90 degrees in the desired plane.
        /// </summary>
        private void MouseSingleClick() {
            if (mode == TransformType.Rotate) {
                SnapRotate();
            }
        }

        /// <summary>
        /// Upate transform calculations based on mode and axis.
        /// </summary>
        /// <param name="deltaTime">Delta time.</param>
        private void MouseUpdate(float deltaTime) {
            switch (mode) {
                case TransformType.Translate:
                    TranslateUpdate();
                    break;
                case TransformType.Rotate:
                    RotateUpdate(deltaTime);
                    break;
                case TransformType.Scale:
                    ScaleUpdate();
                    break;
            }
        }

        /// <summary>
        /// Handles translation calculations by moving the object based on travel and the target axis.
        /// </summary>
        void TranslateUpdate() {
            switch (interactingAxis) {
                case InteractAxis.X:
                    Translate(Vector3.right);
                    break;
                case InteractAxis.Y:
                    Translate(Vector3.up);
                    break;
                case InteractAxis.Z:
                    Translate(Vector3.forward);
                    break;
                case InteractAxis.All:
                    DragTranslate();
                    break;
            }

            // A move click plays for every gridStep of movement of the first piece, which also
            // follows the group helper.
            if (Vector3.Distance(lastAudioClickLocation, editingPieces[0].transform.position) >= gridStep) {
                lastAudioClickLocation = editingPieces[0].transform.position;
                maker.makerUI.PlayAudio("design_move_oneshot");
            }

            UI.TutorialManager.instance.Message("design_tool_translate");
        }

        /// <summary>
        /// Snaps the mouse cursor to the currently active widget.
        /// </summary>
        void SnapCursorToWidget() {
            if (!activeWidget) return;
            // The box centre offset is rotated by the widget's transform but not scaled.
            _controls.cursorPosition = makerCam.WorldToScreenPoint(activeWidget.transform.position + activeWidget.transform.TransformDirection(activeWidgetCenter));
        }

        /// <summary>
        /// Translates the editing pieces towards a direction, based on mouse travel.
        /// </summary>
        /// <param name="direction">Direction.</param>
        void Translate(Vector3 direction) {
            //get center
            Vector3 center = editingPieces[0].transform.position;
            if (editingPieces.Count > 1) {
                center = selectionCenter;
            }
            //transform screen coords to world coords (delta accounts for mouse travel)
            Vector3 origin = makerCam.ScreenToWorldPoint(new Vector3(mouseDownCoords.x,
                                                                     mouseDownCoords.y,
                                                                     Vector3.Distance(makerCam.transform.position, center)));
            // Both points are projected at the camera's distance to the selection centre, so
            // screen travel becomes world travel on the plane through the selection. The result is
            // measured from the press point, not from the last frame.
            Vector3 delta = makerCam.ScreenToWorldPoint(new Vector3(mouseDownCoords.x + mouseTravel.x,
                                                                    mouseDownCoords.y + mouseTravel.y,
                                                                    Vector3.Distance(makerCam.transform.position, center))) - origin;

            // The world-axis mask keeps only the component along the dragged axis, for example (1,
            // 0, 0) for X.
            delta = new Vector3(direction.x * delta.x, direction.y * delta.y, direction.z * delta.z);


            if (editingPieces.Count == 1) {
                // The position is rebuilt from the pre-transform snapshot plus the total delta
                // each frame, so running this more than once in a frame does not build up
                // movement.
                editingPieces[0].transform.position = preTransforms[0].position + delta;

                if (gridSnap) {
                    editingPieces[0].transform.localPosition = SnapPosition(editingPieces[0]);
                }
                // Clamping runs after snapping, so the snapped value is pulled back inside the
                // blueprint and the final position always stays within the bounds.
                editingPieces[0].transform.localPosition = ClampPosition(editingPieces[0]);
            }


            if (editingPieces.Count > 1) {
                // Only the helper moves. The pieces follow because TransformStart parented them to
                // it.
                groupedSelectionHelper.transform.position = groupSelectionTransformInfo.position + delta;
                if (gridSnap) {
                    groupedSelectionHelper.localPosition = SnapPosition(groupedSelectionHelper.gameObject);
                }
                groupedSelectionHelper.localPosition = ClampPosition(groupedSelectionHelper.gameObject);
            }

            SnapCursorToWidget();
        }

        /// <summary>
        /// Translates the editing pieces freely, based on mouse travel.
        /// </summary>
        void DragTranslate() {
            //get center
            Vector3 center = editingPieces[0].transform.position;
            if (editingPieces.Count > 1) {
                center = selectionCenter;
            }
            //transform screen coords to world coords
            Vector3 origin = makerCam.ScreenToWorldPoint(new Vector3(mouseDownCoords.x,
                                                                     mouseDownCoords.y,
                                                                     Vector3.Distance(makerCam.transform.position, center)));
            Vector3 delta = makerCam.ScreenToWorldPoint(new Vector3(mouseDownCoords.x + mouseTravel.x,
                                                                    mouseDownCoords.y + mouseTravel.y,
                                                                    Vector3.Distance(makerCam.transform.position, center))) - origin;


            //remove Y component if looking towards the platform
            float flatness = Mathf.Abs(Vector3.Dot(makerCam.transform.forward, Vector3.up));
            // Mathf.Round(1 - flatness) is 1 while the camera is close to level and 0 once it
            // looks steeply up or down, which drops vertical movement. Level camera: flatness 0,
            // so Y is kept. Looking 60 degrees down: flatness is about 0.87 and Round(0.13) is 0,
            // so Y is removed. Mathf.Round rounds a halfway value to the even number, so a camera
            // pitched exactly 30 degrees (flatness 0.5) also drops Y.
            delta = new Vector3(delta.x * 1, delta.y * Mathf.Round(1 - flatness), delta.z * 1);


            if (editingPieces.Count == 1) {
                editingPieces[0].transform.position = preTransforms[0].position + delta;
                if (gridSnap) {
                    editingPieces[0].transform.localPosition = SnapPosition(editingPieces[0]);
                }
                editingPieces[0].transform.localPosition = ClampPosition(editingPieces[0]);
            }


            if (editingPieces.Count > 1) {
                groupedSelectionHelper.transform.position = groupSelectionTransformInfo.position + delta;
                if (gridSnap) {
                    groupedSelectionHelper.localPosition = SnapPosition(groupedSelectionHelper.gameObject);
                }
                groupedSelectionHelper.localPosition = ClampPosition(groupedSelectionHelper.gameObject);
            }

            SnapCursorToWidget();
        }

        /// <summary>
        /// Clamps pieces to the bounds of the blueprint
        /// </summary>
        /// <returns>The position.</returns>
        /// <param name="piece">Piece.</param>
        private Vector3 ClampPosition(GameObject piece) {
            bool hitClamp = false;

            if (piece.transform.localPosition.x < -blueprintExtents.x / 2f || piece.transform.localPosition.x > blueprintExtents.x / 2f) {
                hitClamp = true;
            }
            if (piece.transform.localPosition.y < 0f || piece.transform.localPosition.y > blueprintExtents.y) {
                hitClamp = true;
            }
            if (piece.transform.localPosition.z < -blueprintExtents.z / 2f || piece.transform.localPosition.z > blueprintExtents.z / 2f) {
                hitClamp = true;
            }
            // On leaving the bounds, mouseTravel is rolled back to the last in-bounds value, so
            // moving further outward does not build up travel that would have to be undone before
            // the piece comes back. ScaleUpdate uses the same lastFrameTravel.
            if (hitClamp) {
                mouseTravel = lastFrameTravel;
            }
            else {
                lastFrameTravel = mouseTravel;
            }
            // X and Z are centred on the creation and Y runs up from 0. With extents (10, 10, 10)
            // the local position is held to x in [-5, 5], y in [0, 10] and z in [-5, 5].
            return new Vector3(Mathf.Clamp(piece.transform.localPosition.x, -blueprintExtents.x / 2f, blueprintExtents.x / 2f),
                                           Mathf.Clamp(piece.transform.localPosition.y, 0f, blueprintExtents.y),
                                           Mathf.Clamp(piece.transform.localPosition.z, -blueprintExtents.z / 2f, blueprintExtents.z / 2f));



        }

        /// <summary>
        /// Snaps the position of the piece to the nearest grid step.
        /// </summary>
        /// <returns>The position.</returns>
        /// <param name="piece">Piece.</param>
        public Vector3 SnapPosition(GameObject piece)
        {
            // With gridStep 0.1 the multiplier is 10, so 1.234 rounds to 1.2. Y is also held to
            // -1..100.
            float multiplier = 1f / gridStep;
            Vector3 pos = piece.transform.localPosition;
            pos = new Vector3(Mathf.Round(pos.x * multiplier) / multiplier,
                              Mathf.Clamp(Mathf.Round(pos.y * multiplier) / multiplier, -1f, 100f), //-1 indicates ground level
                              Mathf.Round(pos.z * multiplier) / multiplier);

            return pos;
        }

        /// <summary>
        /// Handles rotation calculations based on mouse travel and the target axis.
        /// </summary>
        void RotateUpdate(float deltaTime) {
            //deadzone check first
            if (Mathf.Abs(mouseMovement.x) < controlDeadZone) {
                // A horizontal movement below the dead zone this frame (0.4 by default) does no
                // rotation and sets the rotation audio speed to zero.
                rotateEvent.setParameterByName("Design_Rotate_Speed", 0f);
                return;
            }
            // Rotation is driven only by horizontal movement this frame, scaled by frame time.
            // Movement 10 with multiplier 100 at 0.016 s gives 16 degrees.
            float amount = mouseMovement.x * transformDistanceMultiplier * deltaTime;

            // Audio speed is the change in amount between frames divided by rotateAudioMaxSpeed
            // and clamped to 0..1. With a change of 25 and max 50 this gives 0.5.
            float rotateSpeed = Mathf.Abs(amount - lastRotateAmount);
            rotateEvent.setParameterByName("Design_Rotate_Speed", Mathf.Clamp01(rotateSpeed / rotateAudioMaxSpeed));
            lastRotateAmount = amount;

            bool isClamping = false;



            //clamp the rotation so it doesn't go more than 180 degrees
            if (Mathf.Abs(totalRotation + amount) > 180) {
                // A frame whose amount would carry the running total past ±180 degrees does not
                // rotate, which limits one drag to half a turn either way.
                if (!clampedRotation && Mathf.Abs(totalRotation) - 180 > 1) {

                    float clamped = Mathf.Abs(totalRotation + amount) - 180;
                    amount = amount > 0 ? clamped : -clamped;
                    clampedRotation = true;
                    isClamping = true;
                }
                else {
                    // The whole frame is dropped here, including the tutorial message and the
                    // update to the running total.
                    return;
                }
            }
            float dir = 1;
            switch (interactingAxis) {
                case InteractAxis.X:
                    if (groupedSelectionHelper) {
                        //flip X rotation if mouse is behind piece
                        if (Vector3.Dot(groupedSelectionHelper.right, makerCam.transform.forward) > 0) {
                            // The sign flips when the axis points away from the camera, so
                            // dragging right turns the piece the same way on screen from either
                            // side.
                            dir = -1;
                        }
                        groupedSelectionHelper.transform.Rotate(amount * dir, 0f, 0f, Space.Self);
                    }
                    else {
                        //flip X rotation if mouse is behind piece
                        if (Vector3.Dot(editingPieces[0].transform.right, makerCam.transform.forward) > 0) {
                            dir = -1;
                        }
                        editingPieces[0].transform.Rotate(amount * dir, 0f, 0f, Space.Self);
                    }
                    // The marker shows the total before this frame's amount is added. -180..180
                    // maps to -1..1.
                    UpdateTransformAmountUI(totalRotation / 180f);
                    break;
                case InteractAxis.Y:
                    if (groupedSelectionHelper) {
                        //flip Y rotation if mouse is behind piece
                        if (Vector3.Dot(groupedSelectionHelper.up, makerCam.transform.forward) > 0) {
                            dir = -1;
                        }
                        groupedSelectionHelper.transform.Rotate(0f, amount * dir, 0f, Space.Self);
                    }
                    else {
                        //flip Y rotation if mouse is behind piece
                        if (Vector3.Dot(editingPieces[0].transform.up, makerCam.transform.forward) > 0) {
                            dir = -1;
                        }
                        editingPieces[0].transform.Rotate(0f, amount * dir, 0f, Space.Self);
                    }
                    UpdateTransformAmountUI(totalRotation / 180f);
                    break;
                case InteractAxis.Z:
                    if (groupedSelectionHelper) {
                        //flip Z rotation if mouse is behind piece
                        if (Vector3.Dot(groupedSelectionHelper.forward, makerCam.transform.forward) > 0) {
                            dir = -1;
                        }
                        groupedSelectionHelper.transform.Rotate(0f, 0f, amount * dir, Space.Self);
                    }
                    else {
                        //flip Z rotation if mouse is behind piece
                        if (Vector3.Dot(editingPieces[0].transform.forward, makerCam.transform.forward) > 0) {
                            dir = -1;
                        }
                        editingPieces[0].transform.Rotate(0f, 0f, amount * dir, Space.Self);
                    }
                    UpdateTransformAmountUI(totalRotation / 180f);
                    break;
            }
            if (!isClamping) {
                clampedRotation = false;
            }

            // The total stores the unsigned amount, without dir, and stays clamped to ±180.
            UI.TutorialManager.instance.Message("design_tool_rotation");

            //update total rotation for clamping
            totalRotation = Mathf.Clamp(totalRotation + amount, -180, 180);
        }

        /// <summary>
        /// Snaps the rotation upon releasing the mouse down, based on the given rotation step.
        /// New function because of inconsistencies with Rotations between gravity/collider snapping/moving multiple objects into gravity
        /// </summary>
        void RotationEndSnap() {
            Vector3 eulerRotations = editingPieces[0].transform.localEulerAngles;

            // Each local Euler angle snaps to a multiple of rotationStep. 47.6 becomes 50.
            eulerRotations.x = Mathf.Round(eulerRotations.x / rotationStep) * rotationStep;
            eulerRotations.y = Mathf.Round(eulerRotations.y / rotationStep) * rotationStep;
            eulerRotations.z = Mathf.Round(eulerRotations.z / rotationStep) * rotationStep;

            editingPieces[0].transform.localEulerAngles = eulerRotations;
        }

        /// <summary>
        /// Rotates the single editing piece by 90 degrees around the interacting axis, snapping to the nearest 90 degree offset when grid snap is on.
        /// </summary>
        void SnapRotate() {
            // Click rotation only applies to a single piece.
            if (editingPieces.Count != 1) {
                return;
            }

            Vector3 eulerRotations = editingPieces[0].transform.localEulerAngles;

            switch (interactingAxis) {
                case InteractAxis.X:
                    editingPieces[0].transform.Rotate(new Vector3(90, 0, 0), Space.Self);
                    eulerRotations = editingPieces[0].transform.localEulerAngles;
                    // After the 90-degree turn, only that axis is rounded to a multiple of 90. A Y
                    // of 95 becomes 90.
                    if (gridSnap) {
                        eulerRotations.x = Mathf.Round(eulerRotations.x / 90f) * 90f;
                    }
                    break;
                case InteractAxis.Y:
                    editingPieces[0].transform.Rotate(new Vector3(0, 90, 0), Space.Self);
                    eulerRotations = editingPieces[0].transform.localEulerAngles;
                    if (gridSnap) {
                        eulerRotations.y = Mathf.Round(eulerRotations.y / 90f) * 90f;
                    }
                    break;
                case InteractAxis.Z:
                    editingPieces[0].transform.Rotate(new Vector3(0, 0, 90), Space.Self);
                    eulerRotations = editingPieces[0].transform.localEulerAngles;
                    if (gridSnap) {
                        eulerRotations.z = Mathf.Round(eulerRotations.z / 90f) * 90f;
                    }
                    break;
            }
            editingPieces[0].transform.localEulerAngles = eulerRotations;

            maker.makerUI.PlayAudio("design_rotate_oneshot");
        }

        /// <summary>
        /// Handles scale calculations based on mouse travel and the target axis.
        /// </summary>
        void ScaleUpdate() {
            //get center
            Vector3 center = editingPieces[0].transform.position;
            if (editingPieces.Count > 1) {
                center = selectionCenter;
            }
            //transform screen coords to world coords
            Vector3 origin = makerCam.ScreenToWorldPoint(new Vector3(mouseDownCoords.x,
                                                                     mouseDownCoords.y,
                                                                     Vector3.Distance(makerCam.transform.position, center)));
            Vector3 delta = makerCam.ScreenToWorldPoint(new Vector3(mouseDownCoords.x + mouseTravel.x,
                                                                    mouseDownCoords.y + mouseTravel.y,
                                                                    Vector3.Distance(makerCam.transform.position, center)));

            Vector3 transformVector = Vector3.zero;
            // Both points go into scaleHelper space. That space follows the single piece's
            // position and rotation, or the creation for groups, so an axis drag is measured along
            // those local axes.
            Vector3 origPosition = scaleHelper.transform.InverseTransformPoint(origin);
            Vector3 deltaPosition = scaleHelper.transform.InverseTransformPoint(delta);


            switch (interactingAxis) {
                case InteractAxis.X:
                    transformVector.x = deltaPosition.x - origPosition.x;
                    break;
                case InteractAxis.Y:
                    transformVector.y = deltaPosition.y - origPosition.y;
                    break;
                case InteractAxis.Z:
                    transformVector.z = deltaPosition.z - origPosition.z;
                    break;
                case InteractAxis.All:
                    // Uniform scaling uses only vertical travel. 50 up adds 0.5 to every axis at
                    // 0.01 per unit.
                    transformVector.x = transformVector.y = transformVector.z = mouseTravel.y * uniformScaleMultiplier;
                    break;
            }

            //one piece, move normally
            if (editingPieces.Count == 1) {
                Vector3 newScale = preTransforms[0].scale + transformVector;
                // The limit defaults to 1 on each axis. ItemMakerPiece.maxScale replaces it, and
                // an ItemBase's makerMaxScale replaces both when present.
                Vector3 maxScale = Vector3.one;
                ItemMakerPiece itemPiece = editingPieces[0].GetComponent<ItemMakerPiece>();
                if (itemPiece) {
                    maxScale = itemPiece.maxScale;
                }
                ItemBase rawItem = editingPieces[0].GetComponent<ItemBase>();
                if (rawItem) {
                    maxScale = new Vector3(rawItem.makerMaxScale, rawItem.makerMaxScale, rawItem.makerMaxScale);
                }

                //grid-snap
                if (gridSnap) {
                    // Rounds to gridStep before clamping. With step 0.1, 1.234 becomes 1.2.
                    float multiplier = 1f / gridStep;
                    newScale = new Vector3(Mathf.Round(newScale.x * multiplier) / multiplier,
                                        Mathf.Round(newScale.y * multiplier) / multiplier,
                                        Mathf.Round(newScale.z * multiplier) / multiplier);

                }

                //check for max scale
                bool hitClamp = false;
                // Every axis must stay between 0.05 and its max. Going past either end rolls the
                // travel back the same way ClampPosition does.
                if (newScale.x < 0.05f || newScale.x > maxScale.x) {
                    hitClamp = true;
                }
                if (newScale.y < 0.05f || newScale.y > maxScale.y) {
                    hitClamp = true;
                }
                if (newScale.z < 0.05f || newScale.z > maxScale.z) {
                    hitClamp = true;
                }
                if (hitClamp) {
                    mouseTravel = lastFrameTravel;
                }
                else {
                    lastFrameTravel = mouseTravel;
                }
                newScale.x = Mathf.Clamp(newScale.x, 0.05f, maxScale.x);
                newScale.y = Mathf.Clamp(newScale.y, 0.05f, maxScale.y);
                newScale.z = Mathf.Clamp(newScale.z, 0.05f, maxScale.z);

                editingPieces[0].transform.localScale = newScale;

                // The resize click plays each time the largest axis change moves by a grid step
                // (0.1) from the last click.
                float amount2 = Mathf.Max(Mathf.Max(Mathf.Abs(transformVector.x), Mathf.Abs(transformVector.y)), Mathf.Abs(transformVector.z));
                if (Mathf.Abs(amount2 - lastAudioClickScale) >= gridStep) {
                    maker.makerUI.PlayAudio("design_resize_oneshot");
                    lastAudioClickScale = amount2;
                }
            }

            // The helper only exists when more than one piece is selected, so this block and the
            // single-piece block never both run.
            if (groupedSelectionHelper) {
                //multiple pieces, scale pieces down
                Vector3 newScale = groupSelectionTransformInfo.scale + transformVector;
                //clamp scale between half and 1.5
                newScale = new Vector3(Mathf.Clamp(newScale.x, 0.5f, 1.5f),
                                       Mathf.Clamp(newScale.y, 0.5f, 1.5f),
                                       Mathf.Clamp(newScale.z, 0.5f, 1.5f));

                // Group scale is the starting scale plus the drag, limited to 0.5..1.5 on each
                // axis.
                groupedSelectionHelper.localScale = newScale;
            }

            UI.TutorialManager.instance.Message("design_tool_scale");

            //snap cursor
            SnapCursorToWidget();
        }

        /// <summary>
        /// Destroys the widget upon exiting the maker scene.
        /// </summary>
        public void EndMaking() {
            // scaleHelper is a separate root object, so it has to be destroyed explicitly when
            // making ends.
            Destroy(scaleHelper.gameObject);
        }

        /// <summary>
        /// Toggles the grid on and off.  Called from UI.
        /// </summary>
        public void ToggleSnap() {
            // Snapping cannot be toggled while every transform mode is disabled.
            if (maker.controls.disabledModes.Contains(TransformType.All)) {
                return;
            }
            gridSnap = !gridSnap;
            if (!gridSnap) {
                // The flag is only ever set to true here and is not cleared when snapping is
                // turned back on.
                maker.creation.objectData.data.snappingOff = true;
            }
            // The setting stores the inverse of gridSnap, with "true" meaning snapping is off.
            Globals.instanceSettings.Set("maker_snapping_off", !gridSnap ? "true" : "false");
        }

        /// <summary>
        /// Selects multiple pieces.  If parameter is empty, selects every piece in the creation.  This is so undoing a selection with only one item does not unselect everything.
        /// </summary>
        /// <param name="pieces">Pieces.</param>
        public void SelectMultiple(List<GameObject> pieces = null) {
            //clear out current editingPieces
            editingPieces.Clear();

            // The centre is the midpoint of the bounding box of piece pivots, not their average.
            // Pieces at x = 0, 1 and 10 give x = 5.
            float xMax = float.NegativeInfinity;
            float xMin = float.PositiveInfinity;
            float yMax = float.NegativeInfinity;
            float yMin = float.PositiveInfinity;
            float zMax = float.NegativeInfinity;
            float zMin = float.PositiveInfinity;
            //search for maxes/mins of the current selection and group them together.
            if (pieces == null) {//default to everything if we havent set a list.
                // A null list selects every direct child of the creation. Children without
                // ItemMakerPiece are skipped below.
                pieces = new List<GameObject>();
                foreach (Transform child in maker.creation.transform) {
                    pieces.Add(child.gameObject);
                }
            }
            foreach (GameObject piece in pieces) {
                if (piece.GetComponent<ItemMakerPiece>()) {
                    editingPieces.Add(piece);
                    Vector3 pos = piece.transform.position;
                    if (pos.x > xMax) {
                        xMax = pos.x;
                    }
                    if (pos.x < xMin) {
                        xMin = pos.x;
                    }
                    if (pos.y > yMax) {
                        yMax = pos.y;
                    }
                    if (pos.y < yMin) {
                        yMin = pos.y;
                    }
                    if (pos.z > zMax) {
                        zMax = pos.z;
                    }
                    if (pos.z < zMin) {
                        zMin = pos.z;
                    }
                }
            }

            // Only set edit state if there is a change (prevents excessive audio playback)
            if (editingPieces.Count > 0) {
                // Get Center
                selectionCenter = Vector3.Lerp(new Vector3(xMin, yMin, zMin), new Vector3(xMax, yMax, zMax), 0.5f);
                // With nothing kept, editingPieces is left empty and the enabled state is not
                // changed.
                isEnabled = true;
            }
        }


        public void HideWidgetButtons(List<TransformType> transforms) {
            // Builds the lookup if this runs before Awake.
            if (buttonModeLookup == null) {
                buttonModeLookup = new Dictionary<TransformType, GameObject>();
                foreach (TransformObject button in buttonModes) {
                    buttonModeLookup.Add(button.mode, button.widget);
                }
            }
            foreach (KeyValuePair<TransformType, GameObject> b in buttonModeLookup) {
                // TransformType.All hides every button. Otherwise listed modes are hidden and all
                // others are shown.
                if (transforms.Contains(TransformType.All)) {
                    b.Value.SetActive(false);
                    continue;
                }
                if (transforms.Contains(b.Key)) {
                    buttonModeLookup[b.Key].SetActive(false);
                    continue;
                }
                else {
                    buttonModeLookup[b.Key].SetActive(true);
                    continue;
                }
            }
        }
    }
}
