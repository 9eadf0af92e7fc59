/*
 * Runs the design table's entry menu, from the moment the table is used to the hand-off into the
 * Maker. InteractStart creates the Maker once and gates entry on the "making_unlock_progress"
 * setting. Show then opens the menu, and SetUpButtons reads that setting and the tutorial quest
 * stages to decide which entry paths are visible, clickable and preselected, and whether the
 * player may leave. The paths are new from blueprint, pick an item from the backpack, and browse
 * existing designs; they lead to the Maker through NewFrom, Edit or MakeCopy. Cancel and
 * ConfirmPressed route controller input by checking which panel is active. The paths share state:
 * editObject, editingFromBackpack, copying and the canQuit flags.
 */
namespace Dallalor.Maker {
    using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;
    using TMPro;
    using Dallalor.Core;
    using Rewired;
    using Dallalor.Core.DataObjects;
    using Player;
    using UICore;
    using Quests;
    using Character;
    using Dallalor.UI;

    public class MakerChooser : MonoBehaviour {

        /// <summary>
        /// String key/value store read with Get and compared as strings; this class uses the keys
        /// "making_unlock_progress", "talked_to_carpenter" and "crafted_first_bridge".
        /// </summary>
        [SerializeField] SettingsList instanceSettings;

        [SerializeField] GameObject makerPrefab;
        /// <summary>
        /// Created from makerPrefab in InteractStart and reused afterwards; SetUpButtons calls into
        /// it straight away, so Show relies on InteractStart having run first.
        /// </summary>
        Maker maker;

        ContentManager contentManager;
        /// <summary>
        /// Reassigned on every InteractStart from the InputReceiver on this object.
        /// </summary>
        Dallalor.Player.Avatar avatar;

        //Main panel
        [SerializeField] GameObject canvas;

        GameObject selected;
        /// <summary>
        /// Keeps values that were serialized under the field name mainPanel.
        /// </summary>
        [FormerlySerializedAs("mainPanel")]
        [SerializeField] GameObject editPanel;
        [SerializeField] GameObject waitingForItemOverlay;


        //New or edit

        [Header("New or Edit")]
        [SerializeField] GameObject newOrEditPopup;
        public GameObject fromNewButton;
        [SerializeField] GameObject fromBackpackButton;
        [SerializeField] GameObject fromBackpackBlockedUI;
        [SerializeField] GameObject chooseExistingButton;
        [SerializeField] GameObject fromExistingBlockedUI;
        [SerializeField] TextMeshProUGUI buttonDescriptionText;
        [SerializeField] List<StringObject> newButtonLocStrings;

        /// <summary>
        /// Overwritten by each CanCraft call, so it holds the costs of the item checked last.
        /// </summary>
        Dictionary<GameObject, int> craftRequirements = new Dictionary<GameObject, int>();

        [Header("Crafted feedback")]
        Coroutine craftedPopupRoutine = null;

        //Blueprint selector
        [Header("Blueprint selector")]
        [SerializeField] BlueprintSelector blueprintSelector;

        //Reinit/edit panel
        [Header("Edit Info Panel")]
        GameObject editObject;
        /// <summary>
        /// Decides which edit-panel buttons appear, whether copying counts toward the stat, and
        /// where EditScreenCancel returns to.
        /// </summary>
        bool editingFromBackpack;
        [SerializeField] ItemAreaFillerResources resourceFiller;
        [SerializeField] TextMeshProUGUI itemNameText;
        [SerializeField] TextMeshProUGUI creatorText;
        [SerializeField] RawImage itemThumb;
        /// <summary>
        /// Set while a copy is being charged and its progress bar plays; MakeCopy and Edit do
        /// nothing while it is true.
        /// </summary>
        bool copying = false;
        [SerializeField] GameObject copyButton;
        [SerializeField] GameObject editButton;
        [SerializeField] GameObject customizeButton;
        [SerializeField] List<StringObject> editButtonLocStrings;
        [SerializeField] TextMeshProUGUI editButtonDescriptionText;
        [SerializeField] UI_Item blueprintInfo;

        //Choose existing

        [Header("Existing Design Selection")]
        [SerializeField] ExistingDesignSelector _existingDesignSelector;
        [SerializeField] GameObject existingSelector;

        /// <summary>
        /// Stat key raised by one for each copy made from an existing design; copies of backpack
        /// items are not counted.
        /// </summary>
        [SerializeField] StringValue statIncrementOnCopy;
        [SerializeField] List<MakerBlueprint> statIgnoreBlueprints;


        [Header("Copy Progress")]
        [SerializeField] GameObject copyProgressUI;
        [SerializeField] Image copyProgressBar;
        /// <summary>
        /// Maps normalised time 0..1 of the copy animation to the bar's fill amount.
        /// </summary>
        [SerializeField] AnimationCurve progressBarFillCurve;

        [Header("Autosave Prompt")]
        [SerializeField] GameObject autoSavePrompt;


        [Header("Intro & Tutorials")]
        [SerializeField] StringValue brokenChairGUID;
        [SerializeField] StringValue spruceUpItemGUID;
        [SerializeField] UI.TutorialStep makerTutorial0;
        [SerializeField] UI.TutorialStep makerTutorial1;
        [SerializeField] UI.TutorialStep makeNewTutorial;

        [SerializeField] Quests.Quest introQuest;
        /// <summary>
        /// Quest stage of introQuest during which the bridge design can be copied by paying planks
        /// instead of its listed costs.
        /// </summary>
        [SerializeField] int bridgeQuestStage;
        [SerializeField] StringValue bridgeDesign;
        [SerializeField] GameObject lightPlank;

        /// <summary>
        /// Gate for closing the whole menu in Cancel; tutorial stages turn it off to keep the
        /// player at the table.
        /// </summary>
        bool canQuit = false;
        /// <summary>
        /// Gate for leaving the edit panel; checked both by Cancel and by EditScreenCancel itself.
        /// </summary>
        bool canQuitEdit = false;
        /// <summary>
        /// When true, Edit proceeds even with a full backpack; the tutorial stages set it and
        /// completed progression clears it.
        /// </summary>
        bool ignoreFullBackpack = false;

        [Header("Debug")]
        public bool skipProgression;
        private EventSystem _eventSystem;

        // On boot up
        void Start() {
            // Hides every panel so nothing shows until Show is called.
            canvas.SetActive(false);
            newOrEditPopup.SetActive(false);
            waitingForItemOverlay.SetActive(false);
            editPanel.SetActive(false);
            blueprintSelector.gameObject.SetActive(false);
            autoSavePrompt.SetActive(false);
        }

        // When the make menu appears
        public void Show() {
            canQuit = true;
            // Looked up again on every Show rather than cached at Start.
            contentManager = FindObjectOfType<ContentManager>();
            _eventSystem = FindObjectOfType<EventSystem>();

            canvas.SetActive(true);

            editPanel.SetActive(false);
            newOrEditPopup.SetActive(true);
            newOrEditPopup.GetComponent<AppearAnimation>().Show();
            blueprintSelector.gameObject.SetActive(false);
            existingSelector.SetActive(false);

            fromBackpackButton.SetActive(true);
            fromNewButton.SetActive(true);
            Core.Globals.gameCursor.visible = true;

            // Navigation may still be off from the autosave prompt, so it is turned back on here.
            _eventSystem.sendNavigationEvents = true;
            SetUpButtons();
            // SetUpButtons may have moved the selection, so the description text is refreshed for
            // whatever is selected now.
            NewEditButtonSelected(_eventSystem.currentSelectedGameObject);

            TutorialManager.instance.Message("design_tool_opened");
        }

        // When the make menu appears, or you exit another menu
        void SetUpButtons() {
            // Resets to the permissive defaults and tutorial setup 5; the progress branches below
            // then override them.
            canQuit = true;
            canQuitEdit = true;
            maker.SetupForTutorial(5);

            // When progression is skipped, the buttons keep the state Show gave them: new and
            // backpack active, with nothing blocked or disabled.
            if (!skipProgression || !Application.isEditor) {

                fromBackpackBlockedUI.SetActive(false);
                fromExistingBlockedUI.SetActive(false);

                string unlockProgress = instanceSettings.Get("making_unlock_progress");
                // Any value of 5 or more counts as complete progression. Below that, the exact
                // strings "0" to "4" each pick one stage; for example "3" parses to 3, enters this
                // branch, and only the "3" block below matches.
                int progress = int.Parse(unlockProgress);
                if (progress < 5) {
                    // Make and explore
                    if (unlockProgress == "0") {
                        fromNewButton.SetActive(false);
                        fromBackpackButton.SetActive(false);
                        _eventSystem.SetSelectedGameObject(chooseExistingButton);

                        // During the bridge quest, with enough planks and room for the bridge
                        // design, the player cannot close the menu until the bridge is made.
                        if (introQuest.stage == bridgeQuestStage &&
                            avatar.inventory.GetCount(lightPlank) >= NarrativeManager.instance.bridgePlankAmount &&
                            avatar.inventory.HasSpace(bridgeDesign.value)) {
                            canQuit = false;
                            maker.SetupForTutorial(0);
                        }
                        else {
                            canQuit = true;
                            canQuitEdit = true;
                        }
                    }

                    // Quest
                    if (unlockProgress == "1" || unlockProgress == "2" || unlockProgress == "3") {
                        if (unlockProgress == "1") {
                            // The broken-chair quest is either not yet at its start stage or
                            // cannot be completed yet, so the backpack path is not the forced one.
                            if (maker.brokenChairQuest.stage != maker.brokenChairStartStage || !maker.questList.CanCompleteStage(maker.brokenChairQuest, maker.brokenChairStartStage, avatar.gameObject)) {
                                fromNewButton.SetActive(false);
                                // Past the start stage the backpack button stays visible but
                                // blocked, with its click handlers disabled.
                                if (maker.brokenChairQuest.stage > maker.brokenChairStartStage) {
                                    fromBackpackButton.SetActive(true);
                                    fromBackpackBlockedUI.SetActive(true);
                                    fromBackpackButton.GetComponent<EventTrigger>().enabled = false;
                                    fromBackpackButton.GetComponent<Button>().enabled = false;

                                    chooseExistingButton.GetComponent<EventTrigger>().enabled = true;
                                    chooseExistingButton.GetComponent<Button>().enabled = true;
                                    _eventSystem.SetSelectedGameObject(chooseExistingButton);

                                    canQuit = true;
                                    canQuitEdit = true;
                                } else {
                                    fromBackpackButton.SetActive(false);
                                    _eventSystem.SetSelectedGameObject(chooseExistingButton);

                                    chooseExistingButton.GetComponent<EventTrigger>().enabled = true;
                                    chooseExistingButton.GetComponent<Button>().enabled = true;

                                    canQuit = true;
                                    canQuitEdit = true;
                                }
                            }
                            else {
                                // The chair quest is ready: only the backpack path is clickable,
                                // quitting is locked, and the full-backpack check in Edit is
                                // waived.
                                fromNewButton.SetActive(false);
                                fromBackpackButton.SetActive(true);

                                chooseExistingButton.GetComponent<EventTrigger>().enabled = false;
                                chooseExistingButton.GetComponent<Button>().enabled = false;

                                _eventSystem.SetSelectedGameObject(fromBackpackButton);

                                canQuit = false;
                                canQuitEdit = false;

                                maker.SetupForTutorial(1);
                                ignoreFullBackpack = true;
                            }
                        }
                        if (unlockProgress == "2") {
                            // Same pattern as stage 1, using the spruce-up quest and its save
                            // stage.
                            if (maker.spruceUpQuest.stage != maker.spruceUpSaveStage || !maker.questList.CanCompleteStage(maker.spruceUpQuest, maker.spruceUpSaveStage, avatar.gameObject)) {
                                fromNewButton.SetActive(false);
                                fromBackpackButton.SetActive(true);
                                fromBackpackBlockedUI.SetActive(true);
                                fromBackpackButton.GetComponent<EventTrigger>().enabled = false;
                                fromBackpackButton.GetComponent<Button>().enabled = false;

                                chooseExistingButton.GetComponent<EventTrigger>().enabled = true;
                                chooseExistingButton.GetComponent<Button>().enabled = true;
                                _eventSystem.SetSelectedGameObject(chooseExistingButton);

                                canQuit = true;
                                canQuitEdit = true;

                                // Past the save stage, delete and duplicate are disabled in the
                                // Maker controls, and their widget buttons are hidden.
                                if (maker.spruceUpQuest.stage > maker.spruceUpSaveStage) {
                                    maker.controls.disabledModes = new List<TransformType> { TransformType.Delete, TransformType.Duplicate };
                                    maker.transformWidget.HideWidgetButtons(maker.controls.disabledModes);
                                }
                            } else {
                                // The spruce-up quest is ready: the backpack path is forced and
                                // quitting is locked.
                                fromNewButton.SetActive(false);
                                fromBackpackButton.SetActive(true);

                                chooseExistingButton.GetComponent<EventTrigger>().enabled = false;
                                chooseExistingButton.GetComponent<Button>().enabled = false;

                                fromBackpackButton.GetComponent<EventTrigger>().enabled = true;
                                fromBackpackButton.GetComponent<Button>().enabled = true;

                                _eventSystem.SetSelectedGameObject(fromBackpackButton);

                                canQuit = false;
                                canQuitEdit = false;
                                ignoreFullBackpack = true;

                                maker.SetupForTutorial(2);
                            }
                        }
                        // Stage 3 opens the backpack and existing paths, preselects the backpack,
                        // and keeps the new path hidden.
                        if (unlockProgress == "3") {
                            fromNewButton.SetActive(false);
                            fromBackpackButton.SetActive(true);

                            chooseExistingButton.GetComponent<EventTrigger>().enabled = true;
                            chooseExistingButton.GetComponent<Button>().enabled = true;

                            fromBackpackButton.GetComponent<EventTrigger>().enabled = true;
                            fromBackpackButton.GetComponent<Button>().enabled = true;

                            _eventSystem.SetSelectedGameObject(fromBackpackButton);
                            canQuit = true;
                            canQuitEdit = true;
                            ignoreFullBackpack = true;

                            maker.SetupForTutorial(3);
                        }
                    }

                    //Quest 02 complete
                    if (unlockProgress == "4") {
                        // Stage 4 shows all three paths, but only new is clickable; the other two
                        // show their blocked overlays.
                        fromNewButton.SetActive(true);
                        fromBackpackButton.SetActive(true);
                        fromBackpackBlockedUI.SetActive(true);
                        fromExistingBlockedUI.SetActive(true);

                        chooseExistingButton.GetComponent<EventTrigger>().enabled = false;
                        fromBackpackButton.GetComponent<EventTrigger>().enabled = false;

                        chooseExistingButton.GetComponent<Button>().enabled = false;
                        fromBackpackButton.GetComponent<Button>().enabled = false;

                        _eventSystem.SetSelectedGameObject(fromNewButton);
                        maker.SetupForTutorial(4);
                    }
                }
                //Progression Complete
                else {
                    // Completed progression clears every block and selects existing designs first.
                    fromNewButton.SetActive(true);
                    fromBackpackButton.SetActive(true);
                    chooseExistingButton.SetActive(true);

                    fromBackpackBlockedUI.SetActive(false);
                    fromExistingBlockedUI.SetActive(false);

                    chooseExistingButton.GetComponent<EventTrigger>().enabled = true;
                    fromBackpackButton.GetComponent<EventTrigger>().enabled = true;

                    chooseExistingButton.GetComponent<Button>().enabled = true;
                    fromBackpackButton.GetComponent<Button>().enabled = true;

                    _eventSystem.SetSelectedGameObject(chooseExistingButton);
                    canQuit = true;
                    canQuitEdit = true;
                    ignoreFullBackpack = false;
                    maker.SetupForTutorial(5);
                }
            }
        }

        //When the designer table is used
        public void InteractStart() {
            avatar = GetComponent<InputReceiver>().avatar;
            // The Unity null check also treats a destroyed Maker as missing, so one would be
            // created again.
            if (!maker) {
                maker = Instantiate(makerPrefab).GetComponent<Maker>();
                maker.avatar = avatar;
            }

            if (!skipProgression || !Application.isEditor) {
                string unlockProgress = instanceSettings.Get("making_unlock_progress");
                // The literal string "null" means the table is not unlocked yet. The interaction
                // ends and the carpenter starts a warning dialog, whose key depends on whether the
                // player has talked to him.
                if (unlockProgress == "null") {
                    GameObject carpenter = GameObject.Find("Carpenter");
                    avatar.StopInteraction(gameObject, true);
                    string dialogGUI = instanceSettings.Get("talked_to_carpenter") == "true" ? "dont_touch_friend" : "dont_touch";
                    carpenter.GetComponent<Villager>().StartForcedDialog(avatar, dialogGUI);
                    return;
                }
                else {
                    // Tutorial steps show only while the matching quest sits at its stage and can
                    // be completed, which is the same test SetUpButtons uses to force the backpack
                    // path.
                    if (unlockProgress == "1") {
                        if (maker.brokenChairQuest.stage == maker.brokenChairStartStage &&
                            maker.questList.CanCompleteStage(maker.brokenChairQuest, maker.brokenChairStartStage, avatar.gameObject)) {
                            TutorialManager.instance.ShowStep(makerTutorial0);
                        }
                    }

                    if (unlockProgress == "2") {
                        if (maker.spruceUpQuest.stage == maker.spruceUpSaveStage &&
                            maker.questList.CanCompleteStage(maker.spruceUpQuest, maker.spruceUpSaveStage, avatar.gameObject)) {
                            TutorialManager.instance.ShowStep(makerTutorial1);
                        }
                    }

                    if (unlockProgress == "4") {
                        TutorialManager.instance.ShowStep(makeNewTutorial);
                    }
                }
            }

            // The copy bar may have been left visible, so it is hidden before the HUD is hidden
            // and the menu opens.
            copyProgressUI.SetActive(false);
            avatar.hud.SetActive(false, true);
            Show();
        }

        // When the B button is pushed, generally
        public void Cancel(bool fullCancel) {
            //If autosave prompt is open first close
            if (autoSavePrompt.activeInHierarchy && !fullCancel) {
                // With the prompt open, a normal cancel only closes the prompt and goes no
                // further.
                HideResumePrompt();
                return;
            }
            //Close edit/redo design
            if (editPanel.activeInHierarchy && !fullCancel) {
                // If editing cannot be left, nothing happens here; the menu does not fall through
                // to closing.
                if (canQuitEdit) EditScreenCancel();
            }
            //Close existing design list
            else if (existingSelector.activeInHierarchy && !fullCancel) {
                // Returns from the design list to the entry menu and rebuilds its buttons.
                existingSelector.SetActive(false);
                newOrEditPopup.SetActive(true);
                ReturnFromSelecting();
            }
            //Close make menu
            else {
                // Reached directly when fullCancel is true, skipping every inner panel; closing
                // still needs canQuit.
                if (canQuit) {
                    TutorialManager.instance.Message("maker_chooser_closed");
                    avatar.StopAllInteraction();
                    avatar.hud.SetActive(true, true);
                    canvas.SetActive(false);
                    Core.Globals.gameCursor.visible = false;
                }
            }
        }

        //AUTOSAVE PROMPT

        // Show autosave-related options
        void ShowAutoSaveQuestion() {
            autoSavePrompt.SetActive(true);

            // Navigation is turned off while the prompt is open; HideResumePrompt and DontResume
            // turn it back on.
            _eventSystem.sendNavigationEvents = false;

            if (Core.Globals.gamePadMode) {
                Core.Globals.gameCursor.visible = false;
            }
        }

        // Confirm: Resume from autosave
        public void ConfirmResume() {
            autoSavePrompt.SetActive(false);

            // Resumes the first matching autosave found. NewFromBlueprint opens this prompt only
            // after finding at least one.
            string[] files = Directory.GetFiles(ContentManager.manager.playerContentPath, "*_autosave.*");
            maker.ResumeAutoSave(files[0]);

            // The Maker takes over after resuming, so the whole menu is hidden.
            newOrEditPopup.SetActive(false);
            canvas.SetActive(false);
        }

        // Cancel
        public void HideResumePrompt() {
            autoSavePrompt.SetActive(false);
            _eventSystem.sendNavigationEvents = true;

            if (Core.Globals.gamePadMode) {
                Core.Globals.gameCursor.visible = true;
            }
        }

        // Decide: Don't resume
        public void DontResume() {
            // Deletes every autosave in the content folder, then opens the blueprint selector
            // without repeating the checks.
            foreach (string file in Directory.GetFiles(ContentManager.manager.playerContentPath, "*_autosave.*")) {
                File.Delete(file);
            }

            autoSavePrompt.SetActive(false);
            _eventSystem.sendNavigationEvents = true;

            NewFromBlueprint(false);
        }

        //When a(NEW) AMD B is pressed
        public void NewFromBlueprint(bool checkAutosave = true) {
            //Check for fulll inventory
            if (checkAutosave) {
                // The space check comes first, so with a full backpack the autosave prompt never
                // appears.
                if (!avatar.inventory.HasSpace()) {
                    avatar.hud.ShowMessage(Loc.Translate("maker_needs_space"));
                    return;
                }
                //Check for autosave. This takes precedence.
                if (Directory.Exists(ContentManager.manager.playerContentPath) && Directory.GetFiles(ContentManager.manager.playerContentPath, "*_autosave.*").Any()) {
                    ShowAutoSaveQuestion();
                    return;
                }
            }

            //If there's no autosave or we've confirmed we've dealt with it already, continue
            blueprintSelector.Show(this);
            // The entry buttons are hidden and the avatar's interaction moves to the selector; the
            // selector is expected to call NewFrom with the chosen blueprint.
            fromBackpackButton.SetActive(false);
            fromNewButton.SetActive(false);
            blueprintSelector.gameObject.SetActive(true);
            avatar.SetInteractObject(blueprintSelector.gameObject);
            avatar.StartInteraction();
            TutorialManager.instance.Message("design_tool_new_selected");
        }

        // Reset cursor position/setup when returning to this menu
        public void ReturnFromSelecting() {
            SetUpButtons();
            NewEditButtonSelected(_eventSystem.currentSelectedGameObject);
        }

        //When A'Choose existing' is pressed
        public void BrowseExisting(bool returningFromEdit) {
            newOrEditPopup.SetActive(false);
            existingSelector.SetActive(true);
            _existingDesignSelector.Show(this, returningFromEdit);
            TutorialManager.instance.Message("design_tool_browse_existing");
        }

        //Return from blueprint selector & start the arrange screen
        public void NewFrom(GameObject blueprint) {
            // Checked again before any Maker setup; on failure the canvas stays open and nothing
            // is set up.
            if (!avatar.inventory.HasSpace()) {
                avatar.hud.ShowMessage(Loc.Translate("maker_needs_space"));
                return;
            }
            // The Maker's location is set before the avatar interacts with it, and the blueprint
            // is loaded after that.
            maker.SetupLocation();
            avatar.InteractWith(maker.gameObject);
            maker.creation.SetupBlueprint(blueprint);

            //Disappear
            canvas.SetActive(false);
            maker.SetLock(false);
        }

        //BACKPACK SELECTION

        //Browse backpack
        public void SelectFromBackpack() {
            // Runs the backpack request as a coroutine because choosing an item waits on the
            // player.
            StartCoroutine(WaitforItem());
        }

        IEnumerator WaitforItem() {
            // The overlay covers the menu while the backpack request is open.
            waitingForItemOverlay.SetActive(true);
            List<ObjectAmount> received = new List<ObjectAmount>();
            string unlockProgress = instanceSettings.Get("making_unlock_progress");

            TutorialManager.instance.Message("design_tool_browse_backpack");

            // Stages 1 and 2 accept only their one tutorial item, chosen by GUID. Any other stage
            // accepts one furniture or decoration item.
            if (unlockProgress == "1") {
                yield return StartCoroutine(avatar.RequestItem(new StringInt(brokenChairGUID.value, 1), received, false));
            }
            else if (unlockProgress == "2") {
                yield return StartCoroutine(avatar.RequestItem(new StringInt(spruceUpItemGUID.value, 1), received, false));
            }
            else {
                yield return StartCoroutine(avatar.RequestItem(new TypeListInt(1, new List<Item.Type> { Item.Type.Furniture, Item.Type.Decoration }), received, false, true));
            }

            if (!Core.Globals.gamePadMode) Core.Globals.gameCursor.visible = true;
            waitingForItemOverlay.SetActive(false);

            // An empty list means no item was picked; the backpack button is selected again and
            // the flow ends.
            if (received.Count == 0) {
                _eventSystem.SetSelectedGameObject(fromBackpackButton);
                Core.Globals.gameCursor.visible = true;
                yield break;
            }

            avatar.hud.SetActive(false, true);
            // Only the first item received is edited, and it is marked as coming from the
            // backpack.
            EditObject(received[0].item, true);
        }

        //Show the selected result
        public void EditObject(GameObject toEdit, bool fromBackpack) {
            if (Core.Globals.gamePadMode) {
                Core.Globals.gameCursor.visible = true;
            }
            newOrEditPopup.SetActive(false);
            // Fills the panel before editObject is replaced, using the item passed in.
            PopulateInfo(toEdit);

            editObject = toEdit;
            editingFromBackpack = fromBackpack;

            bool canCraft = CanCraft(toEdit);

            string unlockProgress = instanceSettings.Get("making_unlock_progress");
            // Customize shows only for an existing design the player can afford; edit shows only
            // for a backpack item. Stage 0 shows neither, which leaves copy as the only action.
            customizeButton.SetActive(!editingFromBackpack && canCraft && unlockProgress != "0");
            editButton.SetActive(editingFromBackpack && unlockProgress != "0");

            EventTrigger copyButtonTrigger = copyButton.GetComponent<EventTrigger>();
            Button copyButtonScript = copyButton.GetComponent<Button>();

            if (unlockProgress == "1" || unlockProgress == "2") {
                if (unlockProgress == "1") {
                    // At stages 1 and 2, copy is disabled while the quest sits at its stage or
                    // could be completed. It is enabled again only once the quest has moved past
                    // that stage. At other stages the copy button keeps whatever enabled state it
                    // already had.
                    if (maker.brokenChairQuest.stage == maker.brokenChairStartStage || maker.questList.CanCompleteStage(maker.brokenChairQuest, maker.brokenChairStartStage, avatar.gameObject)) {
                        copyButtonTrigger.enabled = false;
                        copyButtonScript.enabled = false;
                    } else if (maker.brokenChairQuest.stage > maker.brokenChairStartStage) {
                        copyButtonTrigger.enabled = true;
                        copyButtonScript.enabled = true;
                    }
                }
                if (unlockProgress == "2") {
                    if (maker.spruceUpQuest.stage == maker.spruceUpSaveStage || maker.questList.CanCompleteStage(maker.spruceUpQuest, maker.spruceUpSaveStage, avatar.gameObject)) {
                        copyButtonTrigger.enabled = false;
                        copyButtonScript.enabled = false;
                    } else if (maker.spruceUpQuest.stage > maker.spruceUpSaveStage) {
                        copyButtonTrigger.enabled = true;
                        copyButtonScript.enabled = true;
                    }
                }
            }

            editPanel.SetActive(true);
            // Initial selection order: copy (or edit at stage 3) when copy is enabled, then edit,
            // then customize, otherwise nothing.
            if (copyButtonTrigger.enabled) {
                if (unlockProgress == "3") {
                    _eventSystem.SetSelectedGameObject(editButton);
                }
                else {
                    _eventSystem.SetSelectedGameObject(copyButton);
                }
            } else if (editButton.activeInHierarchy) {
                _eventSystem.SetSelectedGameObject(editButton);
            } else if (customizeButton.activeInHierarchy) {
                _eventSystem.SetSelectedGameObject(customizeButton);
            } else {
                _eventSystem.SetSelectedGameObject(null);
            }
            _eventSystem.sendNavigationEvents = true;
            // Runs after the selection is set; it accepts null and then clears the description.
            EditButtonSelected(_eventSystem.currentSelectedGameObject);
            TutorialManager.instance.Message("design_tool_design_selected");
        }

        void PopulateInfo(GameObject fromItem) {
            itemNameText.text = Loc.Translate(fromItem);
            ItemBase itemBase = fromItem.GetComponent<ItemBase>();

            // The item's design is looked up by GUID in the custom content; its creator text
            // replaces the carpenter placeholder with the translated name.
            WUserCreatedObject userCreation = contentManager.customContentLookup.Find(itemBase.guid);
            creatorText.text = userCreation.data.creator.Replace("<villager_carpenter>", Loc.Translate("carpenter"));
            // The cost list is drawn against the avatar, so calling this again after a copy
            // refreshes it against the new inventory.
            resourceFiller.Fill(userCreation.data.GetCosts(), avatar);

            itemThumb.texture = contentManager.GetThumbnail(fromItem);
            itemThumb.GetComponent<AppearAnimation>().Show();

            if (!string.IsNullOrEmpty(itemBase.blueprintID)) {
                // The blueprint label key is "bp_" plus the ID, so a blueprintID of "chair" is
                // translated from "bp_chair"; with no ID the label is hidden.
                blueprintInfo.SetText(Loc.Translate("bp_" + itemBase.blueprintID));
                blueprintInfo.gameObject.SetActive(true);
            } else { blueprintInfo.gameObject.SetActive(false); }
        }

        bool CanCraft(GameObject furniture) {
            ItemBase itemBase = furniture.GetComponent<ItemBase>();

            WUserCreatedObject userCreation = contentManager.customContentLookup.Find(itemBase.guid);
            // Stores the costs in craftRequirements as a side effect.
            craftRequirements = userCreation.data.GetCosts();

            // Fails on the first resource that falls short. For example, a cost of 4 planks with 3
            // held returns false, and an empty cost list returns true.
            foreach (KeyValuePair<GameObject, int> resource in craftRequirements) {
                if (avatar.inventory.GetCount(resource.Key) < resource.Value) {
                    return false;
                }
            }
            return true;
        }

        public void MakeCopy() {
            if (copying) return;

            // The bridge exception applies only at progress "0", with the intro quest at the
            // bridge stage and the bridge design being copied. In that case the affordability
            // check is skipped and planks are charged instead.
            bool isBridgeQuest = introQuest.stage == bridgeQuestStage &&
                editObject.GetComponent<Item>().guid == bridgeDesign.value &&
                instanceSettings.Get("making_unlock_progress") == "0";

            if (!isBridgeQuest && !CanCraft(editObject)) {
                avatar.hud.ShowMessage(Loc.Translate("insufficient_resources"));
                return;
            }
            // Set before the space check so a second press cannot slip in, and cleared again if
            // that check fails.
            copying = true;
            WUserCreatedObject userCreation = contentManager.customContentLookup.Find(editObject.GetComponent<Item>().guid);

            if (!avatar.inventory.HasSpace(editObject)) {
                avatar.hud.ShowMessage(Loc.Translate("inventory_full"));
                copying = false;
                return;
            }

            if (!isBridgeQuest) {
                // Costs are taken first, then one copy of the design is added to the inventory.
                foreach (KeyValuePair<GameObject, int> resource in userCreation.data.GetCosts()) {
                    avatar.inventory.DecreaseItem(resource.Key, resource.Value);
                }
            }
            else {
                avatar.inventory.DecreaseItem(lightPlank, NarrativeManager.instance.bridgePlankAmount);
            }

            avatar.inventory.Add(editObject, 1, false);

            if (!editingFromBackpack) {
                GameStats.IncrementStat(statIncrementOnCopy.value, 1);
            }

            // Restarts the progress bar if an earlier one is still running; copying stays true
            // until the bar finishes.
            if (craftedPopupRoutine != null) StopCoroutine(craftedPopupRoutine);
            craftedPopupRoutine = StartCoroutine(ShowCraftingProgress());
            TutorialManager.instance.Message("design_tool_copy_crafted");

            // Refreshes the panel so the cost display matches the inventory after payment.
            PopulateInfo(editObject);
        }

        IEnumerator ShowCraftingProgress() {
            copyProgressUI.SetActive(true);
            float t = 0.0f;
            float duration = 0.8f;
            WaitForEndOfFrame wait = new WaitForEndOfFrame();

            // Fills the bar over 0.8 seconds through the curve; at t = 0.4 the curve is evaluated
            // at 0.5. The loop can stop just short of full, so the bar is set to 1 afterwards.
            while (t < duration ) {
                copyProgressBar.fillAmount = progressBarFillCurve.Evaluate(t / duration);
                t += Time.deltaTime;
                yield return wait;
            }

            copyProgressBar.fillAmount = 1.0f;
            yield return new WaitForSeconds(0.2f);
            copyProgressUI.SetActive(false);
            // copying is cleared only here, so MakeCopy and Edit stay blocked until the bar
            // completes.
            copying = false;
            craftedPopupRoutine = null;

            // The first copy finished while "crafted_first_bridge" is unset records the flag,
            // forces the menu closed even when quitting was locked, and fires the narrative event.
            if (instanceSettings.Get("crafted_first_bridge") != "true") {
                instanceSettings.Set("crafted_first_bridge", "true");
                canQuit = true;
                Cancel(true);
                NarrativeManager.instance.TriggerEvent("made_first_bridge", gameObject);
            }

            // Reopens the edit panel for the same item, so the buttons are judged again against
            // the new inventory.
            EditObject(editObject, editingFromBackpack);
        }

        public void Edit() {
            if (copying) return;
            // Refused only when more than one of the item is held and the backpack has no free
            // space, unless a tutorial stage waives this.
            if (avatar.inventory.GetCount(editObject) > 1 && !avatar.inventory.HasSpace() && !ignoreFullBackpack) {
                avatar.hud.ShowMessage(Loc.Translate("inventory_full"));
                return;
            }
            // Started on the avatar so the edit coroutine is tied to the avatar rather than to
            // this menu.
            avatar.StartCoroutine(maker.EditFrom(editObject, false));
            canvas.SetActive(false);
        }

        public void ConfirmPressed() {
            // Checks panels in the same order as Cancel, so Confirm acts on whatever is in front.
            if (autoSavePrompt.activeInHierarchy) {
                ConfirmResume();
            }
            //Close edit/redo design
            else if (editPanel.activeInHierarchy) {
                if (_eventSystem.currentSelectedGameObject != null) {
                    // Presses the selected edit-panel button by calling its EventTrigger click
                    // with no event data.
                    _eventSystem.currentSelectedGameObject.GetComponent<EventTrigger>().OnPointerClick(null);
                }
            }
            //Close existing design list
            else if (existingSelector.activeInHierarchy) {
                _existingDesignSelector.ConfirmPressed();
            }
            //Close make menu
            else {
                GameObject chosenButton = _eventSystem.currentSelectedGameObject;
                // In the entry menu, the selected button decides the path; any other selection
                // does nothing.
                if (chosenButton == fromNewButton) NewFromBlueprint();
                else if (chosenButton == fromBackpackButton) SelectFromBackpack();
                else if (chosenButton == chooseExistingButton) BrowseExisting(false);
            }
        }

        public void EditScreenCancel() {
            // Also checked here because buttons can call this directly, without going through
            // Cancel.
            if (!canQuitEdit) return;
            editPanel.SetActive(false);
            // Returns to where the item came from: the entry menu for backpack items, the design
            // list otherwise.
            if (editingFromBackpack) {
                newOrEditPopup.SetActive(true);
                ReturnFromSelecting();
            }
            else {
                BrowseExisting(true);
            }
        }

        public void NewEditButtonSelected(GameObject sender) {
            // Finds the first entry whose value is the sender and translates its key; with no
            // match the description is left empty.
            var loc = newButtonLocStrings.Where(l => l.value == sender).ToList();
            string textResult = "";
            if (loc.Count > 0) textResult = Loc.Translate(loc[0].key);
            buttonDescriptionText.text = textResult;
        }
        public void EditButtonSelected(GameObject sender) {
            // A null sender clears the text; EditObject can pass null when no edit button is
            // selectable.
            if (!sender) {
                editButtonDescriptionText.text = "";
                return;
            }
            var loc = editButtonLocStrings.Where(l => l.value == sender).ToList();
            string textResult = "";
            if (loc.Count > 0) textResult = Loc.Translate(loc[0].key);
            editButtonDescriptionText.text = textResult;
        }
    }
}
