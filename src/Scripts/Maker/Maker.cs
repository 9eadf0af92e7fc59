/*
 * Runs the in-game design mode for building and editing objects. StartMaking swaps the game camera
 * and HUD for the maker's own camera, spawns a loading screen and a fresh MakerCreation, and locks
 * input until an edit session is loaded by EditFrom or ResumeAutoSave. While making, UI and input
 * call the selection, paint, duplicate, undo, delete, save and cancel/confirm handlers, which
 * coordinate the picker, transform widget and current creation. Camera and picking locks are
 * shared state: SetLock toggles both, while HoverUI and AllowPicking release them only for the
 * object that last imposed them. Settings and quest stages drive tutorial restrictions on
 * quitting, saving and transform modes, and EndMaking undoes the setup and destroys the maker.
 */
using System.Collections;
using TMPro;
using System.Collections.Generic;
using FMODUnity;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using System.Linq;
using FMOD.Studio;
using Dallalor.UI;
using Dallalor.Player;
using Dallalor.Quests;
using Dallalor.World;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Dallalor.Maker
{
    /// <summary>
    /// Expects MakerPicker and InputReceiver components on the same object, since Awake and
    /// StartMaking fetch them with GetComponent.
    /// </summary>
    public class Maker : MonoBehaviour
    {
        public SettingsList instanceSettings;
        public CreatorCameraController cameraController;
        /// <summary>
        /// Game camera found through Camera.main in StartMaking, disabled while making and
        /// re-enabled in EndMaking.
        /// </summary>
        private GameObject mainCamera;
        public MakerControls controls;
        [SerializeField] private GameObject canvas;

        /// <summary>
        /// Current design being edited; NewCreation replaces it and destroys the previous creation
        /// and its blueprint.
        /// </summary>
        [HideInInspector] public MakerCreation creation;

        /// <summary>
        /// Changed only through SetLock here; while true, Duplicate, Undo and Delete return without
        /// acting.
        /// </summary>
        [HideInInspector] public bool locked;
        [HideInInspector] public bool inMenu;

        [HideInInspector] public Dallalor.Player.Avatar avatar;

        public MakerPieceSelector pieceSelector;
        public MakerTransformWidget transformWidget;

        /// <summary>
        /// Last UI object that reported a hover; only a hover exit from this same object unlocks
        /// the camera, so leaving an older element cannot cancel a newer hover.
        /// </summary>
        private GameObject lastHover;
        /// <summary>
        /// Object that most recently disabled picking; only an AllowPicking(true) call from this
        /// same object re-enables it and clears the record.
        /// </summary>
        private GameObject lastPickBlocker;

        private Vector3 avatarStartPosition;
        private Quaternion avatarStartRotation;

        private UnityEngine.EventSystems.EventSystem _eventSystem;

        [Header("UI")]
        [HideInInspector]
        public MakerPicker picker;
        public MakerUI makerUI;
        [SerializeField] private GameObject loadingScreenPrefab;
        [HideInInspector]
        public UI_ScreenTransition loadingScreen;
        [SerializeField] private List<Image> backgroundFillImages;
        [SerializeField] private TextMeshProUGUI titleText;
        [Header("Saving")]
        [SerializeField] private GameObject saveUIPrefab;
        private GameObject saveUI;
        [SerializeField] private GameObject makerLight;
        [SerializeField] private GameObject quitPanel;

        [Header("Blueprint")]
        [SerializeField] private BlueprintSelector blueprintSelector;
        public bool dontCheckRules;

        [Header("Maker Environments")]
        [SerializeField] private List<MakerLocation> makerLocations;
        /// <summary>
        /// Built in Awake from makerLocations; Dictionary.Add throws if two entries share a
        /// location type.
        /// </summary>
        private Dictionary<GameLocationData.LocationType, GameObject> _makerLocations;
        [HideInInspector]
        public MakerLocationPrefab makingLocation;

        private bool guidesVisible;

        [SerializeField] private GameObject rulesReminderPanel;

        [Header("Thumbnail UI")]
        [FormerlySerializedAs("_thumbnailCapture")] public MakerThumbnailCapture thumbnailCapture;
        
        [Header("Audio")]
        [SerializeField] [EventRef] private string useSnapshot;
        /// <summary>
        /// FMOD snapshot started in StartMaking only when useSnapshot is non-empty, and stopped
        /// with fade-out in EndMaking when it is valid.
        /// </summary>
        private EventInstance interactSnapshot;
        
        // Stuff for the introduction tutorial
        [Header("Tutorial & Intro")]
        public QuestList questList;

        [SerializeField] public Vector3 brokenChairCameraPosition;

        [SerializeField] public Vector3 brokenChairCameraAngle;
        
        public Quest brokenChairQuest;
        [SerializeField] private int brokenChairSaveSkipStage;
        public int brokenChairStartStage;
        public StringValue brokenChairFixedVersion;
        [SerializeField] private string brokenChairPostDialog;

        public Quest spruceUpQuest;

        public Quest reworkQuest;
        
        public Quest makeNewQuest;
        
        public Quest paintItemQuest;

        [SerializeField] private TutorialStep deleteDuplicateTutorial;

        [SerializeField] private TutorialStep paintPiecesTutorial;

        public TutorialStep fabricTutorial;

        public int spruceUpSaveStage;

        public int reworkSaveStage;

        public int makeNewSaveStage;

        public int paintItemSaveStage;

        [SerializeField] private StringValue paintItemGUID;
        
        /// <summary>
        /// Set by SetupForTutorial and passed on to the creation only at the end of EditFrom.
        /// </summary>
        private bool brokenChairTutorial;
        
        private bool spruceUpTutorial;
        
        [HideInInspector]
        public bool allowQuit;
        
        [HideInInspector]
        public bool allowSave;

        /// <summary>
        /// True while a loading screen exists and its object is active in the hierarchy.
        /// </summary>
        [HideInInspector]
        public bool isLoading => loadingScreen && loadingScreen.gameObject.activeInHierarchy;

        private Pattern currentPaint;

        /// <summary>
        /// Paint mode is on whenever a pattern is selected, which makes PieceClicked paint pieces
        /// instead of selecting them.
        /// </summary>
        private bool painting => currentPaint != null;

        public MeshFilter debugMesh;

        [Header("Developer")]
        [SerializeField] private GameObject saveToBundledButton;
        [HideInInspector]
        public bool saveToBundled;

        /// <summary>
        /// Places the maker at a fixed height of 999, wires child components back to this maker,
        /// builds the location lookup and deactivates the object until StartMaking. NewCreation and
        /// SetupLocation place the creation and location at this same position.
        /// </summary>
        private void Awake()
        {
            transform.position = new Vector3(0, 999, 0);

            cameraController = GetComponentInChildren<CreatorCameraController>();
            cameraController.cameraEnabled = false;
            cameraController.maker = this;

            transformWidget.maker = this;

            picker = GetComponent<MakerPicker>();
            
            quitPanel.SetActive(false);

            blueprintSelector.gameObject.SetActive(false);

            _makerLocations = new Dictionary<GameLocationData.LocationType, GameObject>();
            foreach (MakerLocation loc in makerLocations)
            {
                _makerLocations.Add(loc.locationType, loc.locationPrefab);
            }
            this.gameObject.SetActive(false);
        }

        /// <summary>
        /// Needs the InputReceiver's avatar to be set. The loading screen is created once and
        /// reused. NewCreation runs before the camera is enabled and before the piece selector is
        /// initialised with the avatar's inventory.
        /// </summary>
        public void StartMaking()
        {
            avatar = GetComponent<InputReceiver>().avatar;
            cameraController.rewiredPlayer = avatar.rewiredPlayer;

            titleText.text = Loc.Translate("designer_title");
            
            if (!loadingScreen)
            {
                loadingScreen = Instantiate(loadingScreenPrefab).GetComponent<UI_ScreenTransition>();
            }

            loadingScreen.Reset();

            if (!string.IsNullOrEmpty(useSnapshot))
            {
                // The snapshot is optional; with no event reference nothing is created, and
                // EndMaking checks isValid before stopping it.
                interactSnapshot = RuntimeManager.CreateInstance(useSnapshot);
                interactSnapshot.start();
            }

            // The main camera is looked up while it is still active, before it is switched off and
            // the maker object is switched on.
            mainCamera = Camera.main.gameObject;
            mainCamera.SetActive(false);
            gameObject.SetActive(true);

            NewCreation();

            cameraController.cameraEnabled = true;

            pieceSelector.maker = this;
            pieceSelector.inventory = avatar.inventory;
            pieceSelector.Init();

            FindObjectOfType<GameHUD>().SetActive(false);

            thumbnailCapture.gameObject.SetActive(false);

            // The avatar's navigation agent stays off for the whole session; EndMaking turns it
            // back on.
            avatar.GetComponent<NavMeshAgent>().enabled = false;

            // Input stays locked until an edit is loaded; ResumeAutoSave and EditFrom call
            // SetLock(false).
            SetLock(true);

            RenderSettings.fog = false;

            controls.ResetCursor();
            loadingScreen.Transition(true);

            _eventSystem = FindObjectOfType<UnityEngine.EventSystems.EventSystem>();

            makerUI.ResetUI();

            controls.HideChangePopup();
            FindObjectOfType<GameLocation>().characterLight.enabled = false;
            
            Globals.making = true;
            
            TutorialManager.instance.Message("design_tool_editor_opened");
            
            saveToBundled = false;

            // The save-to-bundled button stays visible only when the process was started with the
            // MakerDevMode command-line argument.
            if (!System.Environment.GetCommandLineArgs().Contains("MakerDevMode"))
            {
                saveToBundledButton.SetActive(false);
            }
        }

        public void ExitClicked()
        {
            makerUI.PlayAudio("ui_submenu_out");
            loadingScreen.Reset();
            EndMaking(true);
        }

        /// <summary>
        /// Reverses StartMaking's setup and finally destroys the loading screen and this maker
        /// object, so a maker is not reused after this call. returnResources is passed on to the
        /// creation: ExitClicked passes true, while the tutorial fake save passes false.
        /// </summary>
        public void EndMaking(bool returnResources)
        {
            makerUI.HidePiecesPanel();

            picker.Reset();

            if (mainCamera)
            {
                mainCamera.SetActive(true);
            }

            // The setting stores the inverse of gridSnap: with gridSnap true it writes "false".
            // NewCreation reads it back and turns snapping off when it is "true".
            instanceSettings.Set("maker_snapping_off", transformWidget.gridSnap ? "false" : "true");

            gameObject.SetActive(false);

            FindObjectOfType<GameCameraFollow>().MoveCam(1000);

            FindObjectOfType<GameHUD>().SetActive(true);

            avatar.GetComponent<NavMeshAgent>().enabled = true;

            avatar.StopAllInteraction();
            if (returnResources)
            {
                creation.ReturnResources();
            }
            
            creation.StopAutoSave();
            
            if (saveUI)
            {
                saveUI.GetComponent<MakerSave>().Reset();
                saveUI.SetActive(false);
            }
            
            if (makingLocation) Destroy(makingLocation.gameObject);

            controls.RestoreMouseButtons();

            Globals.gameCursor.visible = false;

            if (makerLight) makerLight.SetActive(false);

            FindObjectOfType<GameLocation>().characterLight.enabled = true;
            RenderSettings.fog = true;

            // Blueprint rules remove the objects they placed in the scene before the blueprint and
            // creation objects are destroyed.
            if (creation)
            {
                creation.meshBuilder.CleanUp();

                foreach (BlueprintRule rule in creation.blueprint.GetComponent<MakerBlueprint>().rules)
                {
                    rule.CleanUpScene();
                }

                Destroy(creation.blueprint);
                Destroy(creation.gameObject);
            }

            if (interactSnapshot.isValid())
            {
                interactSnapshot.stop(STOP_MODE.ALLOWFADEOUT);
                interactSnapshot.release();
            }

            Destroy(cameraController.highlightPostEffect.highlightEffectCamera.gameObject);

            picker.EndMaking();
            transformWidget.EndMaking();

            Globals.making = false;
            FindObjectOfType<Rewired.Components.PlayerMouse>().leftButton.actionName = "menu left click";

            // Unloads assets no longer referenced and forces a garbage collection once the
            // creation's meshes and objects have been released.
            Resources.UnloadUnusedAssets();
            System.GC.Collect();
            
            loadingScreen.Transition(true);
            
            TutorialManager.instance.Message("maker_closed");
            
            Destroy(loadingScreen.gameObject);
            Destroy(gameObject);
        }

        /// <summary>
        /// Replaces the current creation with an empty one at the maker's position.
        /// DestroyImmediate removes the old blueprint and object at once rather than at frame end,
        /// so they are gone before the new creation's Init runs.
        /// </summary>
        public MakerCreation NewCreation(bool returnResources = false)
        {
            if (creation)
            {
                DestroyImmediate(creation.blueprint);
                DestroyImmediate(creation.gameObject);
            }

            GameObject obj = new();
            creation = obj.AddComponent<MakerCreation>();
            creation.maker = this;
            creation.transform.position = gameObject.transform.position;
            creation.Init();

            cameraController.ResetCamera();

            SetGuidesVisible(false);

            // Restores the snapping preference saved by EndMaking; this only turns snapping off
            // and never turns it back on.
            if (instanceSettings.Get("maker_snapping_off") == "true") transformWidget.gridSnap = false;

            return creation;
        }

        /// <summary>
        /// Sets the camera lock directly, without the sender bookkeeping that HoverUI and
        /// AllowPicking do.
        /// </summary>
        public void SetLockCamera(bool locked, Object sender)
        {
            cameraController.cameraLocked = locked;
        }

        /// <summary>
        /// Hover entry always locks the camera and blocks picking for sender. Hover exit undoes
        /// both only when sender is the last hovered object. Example: hover A, then B, then leave
        /// A, and the camera stays locked until B is left.
        /// </summary>
        public void HoverUI(bool hover, GameObject sender)
        {
            if (hover)
            {
                SetLockCamera(true, this);
                AllowPicking(false, sender);
                lastHover = sender;
            }
            else
            {
                if (lastHover == sender)
                {
                    SetLockCamera(false, this);
                    // Selection is turned back on here regardless of lastPickBlocker; the
                    // following AllowPicking call only clears the blocker record when sender holds
                    // it.
                    picker.allowSelection = true;
                    AllowPicking(true, sender);
                }
            }
        }

        /// <summary>
        /// Disabling always takes effect and records sender. Enabling works only for that recorded
        /// sender. Example: after the tutorial blocks with the maker's own object,
        /// AllowPicking(true, someButton) leaves picking off.
        /// </summary>
        public void AllowPicking(bool allow, GameObject sender)
        {
            if (!allow)
            {
                picker.allowSelection = false;
                lastPickBlocker = sender;
            }
            else
            {
                if (sender == lastPickBlocker)
                {
                    picker.allowSelection = true;
                    lastPickBlocker = null;
                }
            }
        }

        /// <summary>
        /// Applies the selection at the end of the current frame rather than during the click that
        /// caused it.
        /// </summary>
        private IEnumerator TransformPiece(GameObject piece)
        {
            yield return new WaitForEndOfFrame();

            transformWidget.isEnabled = true;
            transformWidget.editingPieces = new List<GameObject> { piece };
            picker.selectedPiece = piece;
        }

        /// <summary>
        /// Central click handler where a null piece means a click on empty space. Outside paint
        /// mode a piece is selected for transforming, optionally with a pulse, and null deselects.
        /// In paint mode a piece receives currentPaint, and null deselects and leaves paint mode.
        /// Undo, Delete and CancelPressed call this with null to clear the selection.
        /// </summary>
        public void PieceClicked(GameObject piece, bool pulse = true)
        {
            makerUI.HidePiecesPanel();
            
            if (!painting)
            {
                if (piece)
                {
                    makerUI.PlayAudio("design_sub_selection");
                    StartCoroutine(TransformPiece(piece));
                    if (pulse) creation.Pulse(piece);
                    TutorialManager.instance.Message("design_tool_piece_selected");
                }
                else
                {
                    StartCoroutine(DelayedDeselect());
                }
                
                Globals.gameCursor.SetSprite(GameCursor.CursorSprite.Normal);
            }
            else
            {
                if (piece)
                {
                    makerUI.PlayAudio("design_sub_selection");
                    creation.PaintPiece(piece, currentPaint, true);
                    TutorialManager.instance.Message("design_tool_painted_piece");
                }
                else
                {
                    StartCoroutine(DelayedDeselect());
                    DeselectPaint();
                }
            }
        }

        /// <summary>
        /// At end of frame, clears the picker's selection, the widget's piece list and any paint.
        /// It then calls SetLock(false), which also unlocks the camera and re-enables picking.
        /// </summary>
        private IEnumerator DelayedDeselect()
        {
            yield return new WaitForEndOfFrame();

            picker.selectedPiece = null;
            transformWidget.editingPieces.Clear();
            transformWidget.isEnabled = false;
            currentPaint = null;

            SetLock(false);
        }

        public void DeselectPaint()
        {
            currentPaint = null;
            Globals.gameCursor.SetSprite(GameCursor.CursorSprite.Normal);
        }

        /// <summary>
        /// Returns false when locked or when nothing is being edited. With one piece in the widget
        /// it duplicates the picker's selected piece and succeeds if a copy comes back; with more
        /// it delegates to DuplicateMultiple. Paint mode is cleared first.
        /// </summary>
        public bool Duplicate()
        {
            if (locked) return false;

            if (transformWidget.editingPieces.Count == 0) return false;

            DeselectPaint();

            if (transformWidget.editingPieces.Count == 1) return creation.Duplicate(picker.selectedPiece) != null;
            return creation.DuplicateMultiple();
        }

        /// <summary>
        /// The widget is disabled and highlights are cleared before PieceClicked(null) queues the
        /// end-of-frame deselect, and then the creation is reverted. Picking is re-enabled
        /// immediately, and the queued deselect later unlocks through SetLock(false).
        /// </summary>
        public void Undo()
        {
            if (locked) return;
            
            transformWidget.isEnabled = false;
            
            picker.ClearHighlighting();
            
            PieceClicked(null);
            
            creation.Undo();
            
            makerUI.PlayAudio("design_undo");
            
            picker.allowSelection = true;
            
            TutorialManager.instance.Message("design_tool_undo");
        }

        /// <summary>
        /// Does nothing without a selection. The picker's reference is cleared right after the
        /// creation deletes, and PieceClicked(null) queues the end-of-frame deselect.
        /// </summary>
        public void Delete()
        {
            if (locked) return;

            if (transformWidget.editingPieces.Count == 0) return;

            transformWidget.isEnabled = false;

            creation.Delete();
            picker.selectedPiece = null;
            picker.ClearHighlighting();

            PieceClicked(null);
            picker.allowSelection = true;
        }

        /// <summary>
        /// Passing null leaves paint mode but keeps the current cursor sprite; DeselectPaint is the
        /// path that resets the sprite.
        /// </summary>
        public void SetPaint(Pattern paint)
        {
            picker.ClearHighlighting();
            
            currentPaint = paint;

            if (paint)
            {
                Globals.gameCursor.SetSprite(GameCursor.CursorSprite.Paint);
            }
            
            TutorialManager.instance.Message("design_tool_paint_selected");
        }

        public void ShowToolHint(string locString)
        {
            Globals.ShowTooltip(Loc.Translate(locString), gameObject);
        }

        public void HideToolHint()
        {
            Globals.HideTooltip(gameObject);
        }

        /// <summary>
        /// Checks run in order: allowSave, then the broken-chair fake save, then the blueprint
        /// rules. With progress "1" and the broken-chair quest at brokenChairSaveSkipStage, a fake
        /// save closes the maker. With progress "2" the rules still run, but a failure no longer
        /// shows the reminder or stops the save. Success opens the thumbnail capture as the
        /// avatar's interaction.
        /// </summary>
        public void Save()
        {
            if (!allowSave) return;
            
            string progress = instanceSettings.Get("making_unlock_progress");
            
            // Check to see if we're saving a fake broken chair
            if (progress == "1" && brokenChairQuest.stage == brokenChairSaveSkipStage)
            {
                TutorialFakeSave(1);
                return;
            }
            
            bool showReminder = true;
            if (progress == "2") showReminder = false;

            if (!creation.blueprint.GetComponent<MakerBlueprint>().CheckRules(creation) && showReminder)
            {
                makerUI.ShowRulesReminder();
                return;
            }
            
            TutorialManager.instance.Message("design_tool_save_ui_opened");

            thumbnailCapture.Show(this);
            avatar.InteractWith(thumbnailCapture.gameObject);
        }

        /// <summary>
        /// Only stage 1 does anything. Starting the quest coroutine on the avatar keeps it running
        /// after EndMaking destroys this object. Resources are kept, then the post-chair dialogue
        /// event, found by object name, is triggered.
        /// </summary>
        private void TutorialFakeSave(int tutorialStage)
        {
            loadingScreen.Reset();
            TutorialManager.instance.Message("design_tool_fake_saved");

            if (tutorialStage == 1)
            {
                avatar.StartCoroutine(avatar.CompleteQuest(brokenChairQuest));
                EndMaking(false);
                GameObject.Find("TriggerDialogue_PostBrokenChair").GetComponent<GameEvent>().TriggerEvents();
            }
        }

        /// <summary>
        /// The flag stays set for the rest of the session; StartMaking clears it.
        /// </summary>
        public void SaveToBundled()
        {
            saveToBundled = true;
            Save();
        }

        /// <summary>
        /// The save UI is instantiated on first use and reactivated afterwards; EndMaking resets
        /// and deactivates it.
        /// </summary>
        public void ShowSaveUI()
        {
            if (!saveUI)
            {
                saveUI = Instantiate(saveUIPrefab);
                saveUI.GetComponent<MakerSave>().Show(this);
            }
            else
            {
                saveUI.SetActive(true);
                saveUI.GetComponent<MakerSave>().Show(this);
            }
            
            makerUI.PlayAudio("ui_notification_pos");
        }

        public void StartAgain()
        {
            StartCoroutine(creation.StartAgain());
        }

        /// <summary>
        /// Single switch for modal states: locking blocks picking and camera movement and marks
        /// inMenu, and unlocking re-enables them. It does not read or clear lastPickBlocker, so
        /// unlocking reopens picking even after an AllowPicking block.
        /// </summary>
        public void SetLock(bool locked)
        {
            this.locked = locked;
            picker.allowSelection = !locked;
            cameraController.cameraLocked = locked;
            inMenu = locked;
        }

        /// <summary>
        /// Ignored while allowQuit is false, as in tutorial stages 1 and 2. HoverUI(false,
        /// quitPanel) unlocks the camera only if the quit panel was the last hovered object.
        /// </summary>
        public void SetQuitPanelVisibility(bool visible)
        {
            if (!allowQuit) return;

            makerUI.HidePiecesPanel();
            
            SetLock(visible);
            quitPanel.SetActive(visible);
            HoverUI(false, quitPanel);

            if (visible) makerUI.PlayAudio("ui_submenu_in");
        }

        public void SetUIVisibility(bool visible)
        {
            canvas.SetActive(visible);
        }

        /// <summary>
        /// Returns without showing anything when the making_unlocked setting is "1". Otherwise it
        /// opens the selector as an avatar interaction, blocks camera and picking through HoverUI,
        /// and switches mouse clicks and the event system to menu navigation.
        /// </summary>
        public void ShowBlueprintSelection()
        {
            if (instanceSettings.Get("making_unlocked") == "1") return;

            makerUI.PlayAudio("ui_submenu_in");
            
            blueprintSelector.gameObject.SetActive(true);
            blueprintSelector.Show(this);
            HoverUI(true, blueprintSelector.gameObject);
            avatar.SetInteractObject(blueprintSelector.gameObject);
            avatar.StartInteraction();
            FindObjectOfType<Rewired.Components.PlayerMouse>().leftButton.actionName = "menu left click";
            _eventSystem.sendNavigationEvents = true;
        }

        /// <summary>
        /// The first makerLocations entry is the fallback when the current game location's type has
        /// no mapping, so the list must not be empty. The maker camera's background and every fill
        /// image take the location's background colour.
        /// </summary>
        public void SetupLocation()
        {
            GameLocationData.LocationType currentLocation = FindObjectOfType<GameLocation>().locationData.locationType;
            
            GameObject chosenLocation = makerLocations[0].locationPrefab;
            
            if (_makerLocations.ContainsKey(currentLocation))
            {
                chosenLocation = _makerLocations[currentLocation];
            }
            
            makingLocation = Instantiate(chosenLocation).GetComponent<MakerLocationPrefab>();
            makingLocation.gameObject.transform.position = transform.position;
            cameraController.cam.GetComponent<Camera>().backgroundColor = makingLocation.backgroundColor;
            foreach (Image im in backgroundFillImages)
            {
                im.color = makingLocation.backgroundColor;
            }
        }
        
        /// <summary>
        /// Synchronous counterpart of EditFrom that restores an autosaved object from path.
        /// </summary>
        public void ResumeAutoSave(string path)
        {
            if (!loadingScreen)
            {
                loadingScreen = Instantiate(loadingScreenPrefab).GetComponent<UI_ScreenTransition>();
            }

            loadingScreen.Reset();
            
            SetupLocation();

            avatar.InteractWith(gameObject);

            // With no creation, only the loading transition runs and the method returns before
            // unlocking.
            if (!creation)
            {
                loadingScreen.Transition(true);
                return;
            }
            
            WUserCreatedObject o = new WUserCreatedObject(path, false, true);

            creation.EditObject(o, true);
            
            titleText.text = creation.objectData.data.customName;
            
            SetLock(false);

            gameObject.SetActive(true);
        }

        /// <summary>
        /// Coroutine that loads editObject into the current creation, yielding one frame after
        /// location setup and again after EditObject. When inWorld is true, the source object is
        /// hidden once loading is done. Tutorial hooks run last.
        /// </summary>
        public IEnumerator EditFrom(GameObject editObject, bool inWorld = false)
        {
            if (!loadingScreen)
            {
                loadingScreen = Instantiate(loadingScreenPrefab).GetComponent<UI_ScreenTransition>();
            }

            loadingScreen.Reset();
            
            yield return null;
            
            SetupLocation();

            yield return null;
            
            avatar.InteractWith(gameObject);

            if (!creation)
            {
                loadingScreen.Transition(true);
                yield break;
            }
            
            creation.EditObject(editObject);

            yield return null;
            
            titleText.text = creation.objectData.data.customName;
            
            SetLock(false);

            if (inWorld) editObject.SetActive(false);
            
            gameObject.SetActive(true);
            
            // Tutorial stuff
            if (instanceSettings.Get("making_unlock_progress") == "1")
            {
                // Progress "1" pins the camera to the preset broken-chair view and locks it for
                // the tutorial.
                cameraController.cameraTutorialLocked = true;
                cameraController.SetPositionAndRotation(brokenChairCameraPosition, brokenChairCameraAngle);
            }

            if (reworkQuest.stage == 1)
            {
                TutorialManager.instance.ShowStep(deleteDuplicateTutorial);
            }

            // Reads the Item component of the creation's original object; the paint tutorial
            // appears only for the item whose guid matches paintItemGUID.
            if (paintItemQuest.stage == 1 && creation.originalObject.GetComponent<Item>().guid == paintItemGUID.value)
            {
                TutorialManager.instance.ShowStep(paintPiecesTutorial);
            }

            // Tutorial flags from SetupForTutorial reach the creation only here, after EditObject
            // has run.
            if (brokenChairTutorial)
            {
                creation.brokenChairTutorial = true;
            }

            if (spruceUpTutorial)
            {
                creation.spruceUpTutorial = true;
            }
            
            TutorialManager.instance.Message("design_tool_edit_started");
        }

        /// <summary>
        /// Cancel steps back one layer at a time: quit panel, rules reminder, paint mode,
        /// selection, and with nothing open it shows the quit panel. It is ignored while the
        /// loading screen is active.
        /// </summary>
        public void CancelPressed()
        {
            if (loadingScreen.gameObject.activeInHierarchy)
                return;

            if (quitPanel.activeInHierarchy)
            {
                SetQuitPanelVisibility(false);
            }
            else if (rulesReminderPanel.activeInHierarchy)
            {
                makerUI.HideRulesReminder();
            }
            else if (currentPaint)
            {
                PieceClicked(null);
            }
            else if (transformWidget.editingPieces.Count > 0)
            {
                PieceClicked(null);
            }

            else
            {
                SetQuitPanelVisibility(true);
            }
        }

        public void MenuModeCancel()
        {
            if (makerUI.isSelectingTool)
            {
                makerUI.SetToolSelection(false, false);
            }
        }

        /// <summary>
        /// Simulates a click on the event system's selected object, which must carry an
        /// EventTrigger.
        /// </summary>
        public void MenuModeConfirm()
        {
            if (makerUI.isSelectingTool)
            {
                _eventSystem.currentSelectedGameObject.GetComponent<UnityEngine.EventSystems.EventTrigger>().OnPointerClick(null);
            }
        }

        /// <summary>
        /// Confirming while the quit panel is open exits through ExitClicked, which returns
        /// resources.
        /// </summary>
        public void ConfirmPressed()
        {
            if (loadingScreen.gameObject.activeInHierarchy)
                return;

            if (quitPanel.activeInHierarchy)
            {
                SetQuitPanelVisibility(false);
                ExitClicked();
            }

            if (rulesReminderPanel.activeInHierarchy)
            {
                makerUI.HideRulesReminder();
            }
        }

        /// <summary>
        /// The location's avatar guide is first set to visible, then hidden again when the
        /// blueprint has its own avatar guide, so the blueprint's guide takes precedence.
        /// </summary>
        private void SetGuidesVisible(bool visible)
        {
            makingLocation.SetAvatarGuideVisible(visible);
            
            if (creation && creation.blueprint)
            {
                MakerBlueprint bp = creation.blueprint.GetComponent<MakerBlueprint>();
                bp.SetGuideMeshVisibility(visible);

                if (bp.hasAvatarGuide)
                {
                    makingLocation.SetAvatarGuideVisible(false);
                }
            }
            
            makingLocation.SetGuidesVisible(visible);
        }
        
        /// <summary>
        /// Does nothing while TransformType.All is disabled, as in tutorial stages 0 to 2. The
        /// stored flag flips only after the new visibility is applied.
        /// </summary>
        public void ToggleGuides()
        {
            if (controls.disabledModes.Contains(TransformType.All)) return;
            
            SetGuidesVisible(!guidesVisible);
            
            guidesVisible = !guidesVisible;
            
            makerUI.PlayAudio("ui_toggle");
        }

        /// <summary>
        /// Stage 0 only disables every transform mode. Stages 1 and 2 also block quitting, saving
        /// and picking. Stages 3 to 5 set the same permissive state. An index outside 0 to 5
        /// changes nothing but still refreshes the widget buttons.
        /// </summary>
        public void SetupForTutorial(int tutorialIndex)
        {
            switch (tutorialIndex)
            {
                // All inactive at the start
                case 0:
                    controls.disabledModes = new List<TransformType> { TransformType.All };
                    break;
                
                // Broken chair stage
                case 1:
                    allowQuit = false;
                    // Blocks picking with the maker's own object as the blocker, so only the
                    // matching AllowPicking(true, gameObject) in stages 3 to 5 releases it.
                    AllowPicking(false, this.gameObject);
                    picker.tutorialBlock = true;
                    controls.disabledModes = new List<TransformType> { TransformType.All };

                    brokenChairTutorial = true;
                    allowSave = false;
                    break;
                
                // Spruce up stage
                case 2:
                    allowQuit = false;
                    AllowPicking(false, this.gameObject);
                    picker.tutorialBlock = true;
                    controls.disabledModes = new List<TransformType> { TransformType.All };

                    spruceUpTutorial = true;
                    allowSave = false;
                    break;
                
                // Rework stage
                case 3:
                    allowQuit = true;
                    AllowPicking(true, this.gameObject);
                    picker.tutorialBlock = false;
                    controls.disabledModes = new List<TransformType>();
                    allowSave = true;
                    break;
                
                // Make new from kit stage
                case 4:
                    allowQuit = true;
                    AllowPicking(true, this.gameObject);
                    picker.tutorialBlock = false;
                    controls.disabledModes = new List<TransformType>();
                    allowSave = true;
                    break;
                
                // Paint item stage
                case 5:
                    allowQuit = true;
                    AllowPicking(true, this.gameObject);
                    picker.tutorialBlock = false;
                    controls.disabledModes = new List<TransformType>();
                    allowSave = true;
                    break;
            }
            
            transformWidget.HideWidgetButtons(controls.disabledModes);
        }
    }
}
