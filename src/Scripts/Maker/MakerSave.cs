/*
 * Runs the save screen that follows designing an object in the maker. Show locks the maker and
 * fills the name and creator labels. A save action then runs PerformSave, which writes a PNG
 * thumbnail, rebuilds the mesh while a second coroutine drives the progress bar, and writes the
 * object data. It then updates the inventory, stats, settings and tutorial quests. Creations taken
 * from a placed world object are saved by SaveAsCopy or SaveAndUpdateAll, and other creations by
 * SaveSingle; each path ends in Cancel, which hands control back to the maker. currentObjectGuid
 * is shared by Show, the populate methods, PerformSave and Reset, and lets a reopened unsaved
 * design keep its name.
 */
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Dallalor.Maker
{
    public class MakerSave : MonoBehaviour
    {
        /// <summary>
        /// Found once in Awake; AddToBackpack uses it to look up the saved object by guid.
        /// </summary>
        ContentManager contentManager;

        [SerializeField]
        GameObject cam;
        [SerializeField]
        Camera camera;
        [SerializeField]
        Image backPanel;

        [SerializeField]
        TextMeshProUGUI nameText;

        [SerializeField]
        TextMeshProUGUI creatorText;

        [SerializeField]
        RawImage objectImage;

        [SerializeField]
        GameObject renamePanel;

        [SerializeField]
        UI_TextInputPrompt renameInputPrompt;

        [SerializeField]
        TMP_InputField newNameInput;

        MakerCreation creation;
        Maker maker;

        List<GameObject> stats;
        /// <summary>
        /// Guid of the creation whose name fields were last filled. Show compares against it so a
        /// new design keeps its name when the screen is reopened, and PerformSave and Reset clear
        /// it.
        /// </summary>
        string currentObjectGuid = null;

        [Header("World Updating")]
        [SerializeField]
        GameObject updatingWorldUIPrefab;
        /// <summary>
        /// Created after a placed object is saved; it receives the replacement objects in its
        /// toUpdate list.
        /// </summary>
        MakerWorldRefreshUI updatingWorldUI;

        [SerializeField]
        GameObject savingPopup;
        [SerializeField]
        Image savingProgressBar;

        void Awake()
        {
            contentManager = FindObjectOfType<ContentManager>();
            // The rename panel starts hidden; ShowRenamePanel opens it and HideRenamePanel closes
            // it.
            renamePanel.SetActive(false);
        }

        public void Show(Maker maker)
        {
            this.maker = maker;
            savingProgressBar.fillAmount = 0;
            savingPopup.SetActive(false);
            backPanel.color = maker.makingLocation.backgroundColor;

            // A creation with no child pieces destroys this screen instead of showing it, and the
            // maker is not locked in that case.
            if (!WorthSaving(maker.creation.gameObject))
            {
                Destroy(gameObject);
                return;
            }

            creation = maker.creation;
            
            maker.PieceClicked(null, true);
            maker.picker.allowSelection = false;
            maker.locked = true;
            maker.inMenu = true;

            // Edited existing objects keep their stored name. A new design gets a generated name
            // only when its guid differs from the last one shown, so a rename survives closing and
            // reopening the screen before saving.
            if (creation.originalObject != null)
            {
                PopulateCreation();
            }
            else if (currentObjectGuid != creation.objectData.guid)
            {
                ConfigureCreation();
            }

            creatorText.text = Globals.username;

            maker.SetUIVisibility(false);

            if (Globals.gamePadMode)
            {
                Globals.gameCursor.visible = false;
            }

            // UI navigation events are switched off and left click is mapped to the menu action
            // while the screen is up.
            FindObjectOfType<UnityEngine.EventSystems.EventSystem>().sendNavigationEvents = false;
            FindObjectOfType<Rewired.Components.PlayerMouse>().leftButton.actionName = "menu left click";

            maker.avatar.SetInteractObject(gameObject);
            maker.avatar.StartInteraction();
        }

        /// <summary>
        /// Counts only direct children of the creation root; for example, a root with zero children
        /// returns false and Show discards the screen.
        /// </summary>
        bool WorthSaving(GameObject editingObject)
        {
            if (editingObject.transform.childCount > 0)
            {
                return true;
            }

            return false;
        }

        public void ConfigureCreation()
        {
            // The chained assignment stores the generated name in the object data and shows it in
            // the label in one step.
            nameText.text = creation.objectData.data.customName = maker.creation.GetCustomName();
            currentObjectGuid = creation.objectData.guid;
            newNameInput.text = creation.objectData.data.customName;
        }

        void PopulateCreation()
        {
            nameText.text = creation.objectData.data.customName;
            currentObjectGuid = creation.objectData.guid;
            newNameInput.text = nameText.text;
        }

        void StopSnapshot()
        {
            cam.gameObject.SetActive(false);
        }

        /// <summary>
        /// Copies the preview render texture into a 512x512 ARGB32 texture and scales it to
        /// 256x256. It then encodes the result as PNG and writes it as "&lt;guid&gt;.wobt" under
        /// the player content path, or under the bundled path when saveToBundled is set.
        /// </summary>
        void SaveThumbnail()
        {
            RenderTexture currentRenderTexture = objectImage.texture as RenderTexture;
            Texture2D tex = new Texture2D(512, 512, TextureFormat.ARGB32, false);
            // ReadPixels reads from RenderTexture.active, so the preview texture has to be made
            // active first.
            RenderTexture.active = currentRenderTexture;
            tex.ReadPixels(new Rect(0, 0, currentRenderTexture.width, currentRenderTexture.height), 0, 0);
            tex.Apply();
            TextureScale.Bilinear(tex, 256, 256);

            byte[] bytes = tex.EncodeToPNG();

            string guid = creation.objectData.guid;
            string path = ContentManager.manager.playerContentPath + guid + ".wobt";

            if (maker.saveToBundled)
            {
                path = ContentManager.manager.bundledContentPath + guid + ".wobt";
            }

            // The content folder is created if absent; otherwise File.WriteAllBytes would throw
            // for a missing directory.
            if (!Directory.Exists(Path.GetDirectoryName(path)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            }

            File.WriteAllBytes(path, bytes);
        }

        /// <summary>
        /// Runs until PerformSave stops it and maps the mesh build progress onto the first 80% of
        /// the bar: a build progress of 0.5 fills 0.4. PerformSave later sets 0.9 and 1 for the
        /// remaining steps.
        /// </summary>
        IEnumerator UpdateBuildProgressBar()
        {
            savingProgressBar.fillAmount = 0;
            WaitForEndOfFrame wait = new WaitForEndOfFrame();

            while(true) {
                yield return wait;
                savingProgressBar.fillAmount = creation.meshBuilder.buildProgress * 0.8f;
            }
        }

        IEnumerator PerformSave()
        {
            TutorialManager.instance.Message("design_tool_save");
            maker.loadingScreen.Reset();
            savingPopup.SetActive(true);
            // Yields a frame so the popup is drawn before the thumbnail is written synchronously.
            yield return null;
            SaveThumbnail();
            yield return null;
            Coroutine progressBarRoutine = StartCoroutine(UpdateBuildProgressBar());
            // The mesh is built with the creation at the origin and turned 180 degrees about Y.
            // Afterwards the position is restored, but the rotation is set to identity.
            Vector3 initialPosition = creation.transform.position;
            creation.transform.position = Vector3.zero;
            creation.transform.localEulerAngles = new Vector3(0, 180, 0);

            yield return StartCoroutine(creation.meshBuilder.BuildWSMesh((WOBJMesh result) =>
            {
                creation.objectData.SetMesh(result);
            }));

            // Stopping the bar coroutine here keeps it from overwriting the fill values set later
            // in this method.
            StopCoroutine(progressBarRoutine);

            creation.transform.position = initialPosition;
            creation.transform.rotation = Quaternion.identity;

            // Only designs with no originalObject are marked as originals.
            if (creation.originalObject == null)
            {
                creation.objectData.data.isOriginal = true;
            }

            // Player saves get their creator code from the lootLocker coroutine, and bundled saves
            // get fixed creator fields instead.
            if (!maker.saveToBundled)
            {
                yield return StartCoroutine(Globals.lootLocker.AssignCreatorCode(creation.objectData));
            }
            else
            {
                creation.objectData.data.creator = "<villager_carpenter>";
                creation.objectData.data.originalCreator = "Dallalor";
            }

            // The label holds the latest accepted rename, so it is the source of the stored name.
            creation.objectData.data.customName = nameText.text;
            creation.objectData.ConfigureRecipe(creation.gameObject);
            creation.objectData.SetTimeTaken(creation.gameObject);
            // The recipe and time taken are set before SaveToFile so that both are written into
            // the file.
            creation.objectData.SaveToFile(maker.saveToBundled);

            savingProgressBar.fillAmount = 0.9f;
            yield return null;

            // timeSpent is in seconds and is rounded to whole minutes; for example, 100 s gives
            // 1.67, which is recorded as 2.
            GameStats.IncrementStat("minutes_designing", Mathf.RoundToInt(maker.creation.timeSpent / 60f));
            creation.TakePaints();

            // Editing an inventory item uses up one copy of the original.
            if (maker.creation.originalObject != null)
            {
                maker.avatar.inventory.DecreaseItem(maker.creation.originalObject, 1);
            }

            string guid = creation.objectData.guid;

            // Only player content is reloaded into the custom lookup, which lets AddToBackpack's
            // Search find the new guid.
            if (!maker.saveToBundled)
            {
                ContentManager.manager.customContentLookup.LoadCustomObject(guid, false);
            }

            if (creation.originalObject == null)
            {
                GameStats.IncrementStat("designs_made", 1);
            }

            savingProgressBar.fillAmount = 1;
            yield return null;

            if (creation.inWorldObject == null)
            {
                // Started on the avatar so that it keeps running after Cancel deactivates this
                // object, which would stop coroutines started here.
                maker.avatar.StartCoroutine(AddToBackpack(guid));
            }

            foreach (SettingChange change in creation.blueprint.GetComponent<MakerBlueprint>().settingsChangesOnSave)
            {
				Globals.instanceSettings.Set(change);
            }

            // Clearing the guid makes the next Show generate a fresh name for a new design.
            currentObjectGuid = null;
            savingPopup.SetActive(false);

			// The unlock progress is read once. Stages "2" to "5" each finish their tutorial quest
			// when that quest is at its save stage and, except at stage "4", the original item is
			// the tutorial's item. The saved guid is stored in a settings key before the quest
			// completes.
			string progress = Globals.instanceSettings.Get("making_unlock_progress");

			if (progress == "2" && maker.spruceUpQuest.stage == maker.spruceUpSaveStage && creation.originalObject != null && creation.originalObject.GetComponent<Item>().guid == TutorialManager.instance.spruceUpItemGUID.value)
			{
				Globals.instanceSettings.Set("spruce_up_item_guid", creation.objectData.guid);
				yield return maker.avatar.StartCoroutine(maker.avatar.CompleteQuest(maker.spruceUpQuest));
			}
			if (progress == "3" && maker.reworkQuest.stage == maker.reworkSaveStage && creation.originalObject != null && creation.originalObject.GetComponent<Item>().guid == TutorialManager.instance.reworkItemGUID.value)
			{
				Globals.instanceSettings.Set("rework_item_guid", creation.objectData.guid);
				yield return maker.avatar.StartCoroutine(maker.avatar.CompleteQuest(maker.reworkQuest));
			}
			if (progress == "4" && maker.makeNewQuest.stage == maker.makeNewSaveStage)
			{
				Globals.instanceSettings.Set("makenew_item_guid", creation.objectData.guid);
				yield return maker.avatar.StartCoroutine(maker.avatar.CompleteQuest(maker.makeNewQuest));
			}
			if (progress == "5" && maker.paintItemQuest.stage == maker.paintItemSaveStage && creation.originalObject != null && creation.originalObject.GetComponent<Item>().guid == TutorialManager.instance.paintItemGUID.value)
			{
				Globals.instanceSettings.Set("repainted_item_guid", creation.objectData.guid);
				yield return maker.avatar.StartCoroutine(maker.avatar.CompleteQuest(maker.paintItemQuest));
			}
		}

        /// <summary>
        /// A creation from a placed world object is saved under a new guid, and only the held
        /// object is replaced. Other creations take the single-save path.
        /// </summary>
        public void SaveClicked()
        {
            if (creation.inWorldObject != null)
            {
                SaveAsCopy();
                return;
            }

            StartCoroutine(SaveSingle());
        }

        /// <summary>
        /// After the save, Cancel restores the maker state before the maker ends editing and the
        /// loading screen transitions.
        /// </summary>
        public IEnumerator SaveSingle()
        {
            yield return StartCoroutine(PerformSave());
            maker.loadingScreen.Reset();
            Cancel();
            maker.EndMaking(false);
            maker.loadingScreen.Transition(true, false);
        }

        /// <summary>
        /// Waits half a second, flashes the backpack and adds one of the saved object, looked up by
        /// guid.
        /// </summary>
        IEnumerator AddToBackpack(string guid)
        {
            yield return new WaitForSeconds(0.5f);
            maker.avatar.hud.FlashBackpack();
            GameObject item = contentManager.Search(guid);
            maker.avatar.inventory.Add(item, 1, false);
        }

        /// <summary>
        /// Undoes the locks, hidden UI and cursor changes made by Show, hides this screen, and
        /// unloads unused assets with a garbage collection before the transition.
        /// </summary>
        public void Cancel()
        {
            maker.cameraController.ResetCamera();
            maker.inMenu = false;
            maker.picker.allowSelection = true;
            maker.locked = false;
            gameObject.SetActive(false);
            maker.SetUIVisibility(true);
            Globals.gameCursor.visible = true;
            maker.controls.ResetCursor();
            maker.avatar.StopInteraction(gameObject, true);
            maker.loadingScreen.Reset();
            Resources.UnloadUnusedAssets();
            GC.Collect();
            maker.loadingScreen.Transition(true, false);
        }

        public void Reset()
        {
            currentObjectGuid = null;
        }

        public void SaveAndUpdateAll()
        {
            StartCoroutine(DoSaveAndUpdateAll());
        }

        /// <summary>
        /// Saves under the existing guid, then replaces each non-template placed object with that
        /// guid, one per frame. Null replacements are skipped. The held inWorldObject is replaced
        /// last, and all new objects are handed to the refresh UI.
        /// </summary>
        private IEnumerator DoSaveAndUpdateAll()
        {
            yield return StartCoroutine(PerformSave());
            updatingWorldUI = Instantiate(updatingWorldUIPrefab).GetComponent<MakerWorldRefreshUI>();
            updatingWorldUI.maker = maker;
            updatingWorldUI.Wait();
            List<PlaceableItem> inWorldObjects = FindObjectsOfType<PlaceableItem>().Where(i => i.guid == creation.objectData.guid && !i.templateObject).ToList();
            List<GameObject> newObjects = new List<GameObject>();

            foreach (PlaceableItem i in inWorldObjects)
            {
                GameObject newObject = i.ReplaceWith(creation.objectData.guid);

                if (newObject != null)
                {
                    newObjects.Add(newObject);
                }

                yield return null;
            }

            GameObject heldObject = creation.inWorldObject.GetComponent<PlaceableItem>().ReplaceWith(creation.objectData.guid);
            newObjects.Add(heldObject);
            updatingWorldUI.toUpdate.AddRange(newObjects);

            maker.EndMaking(false);
            Cancel();
            maker.loadingScreen.Transition(true, false);
        }

        public void SaveAsCopy()
        {
            StartCoroutine(DoSaveAsCopy());
        }

        IEnumerator DoSaveAsCopy()
        {
            // The fresh guid is assigned before PerformSave so the thumbnail, data file and lookup
            // all use the copy's id.
            creation.objectData.guid = Guid.NewGuid().ToString();
            yield return StartCoroutine(PerformSave());
            updatingWorldUI = Instantiate(updatingWorldUIPrefab).GetComponent<MakerWorldRefreshUI>();
            updatingWorldUI.maker = maker;
            updatingWorldUI.Wait();
            GameObject heldObject = creation.inWorldObject.GetComponent<PlaceableItem>().ReplaceWith(creation.objectData.guid);
            updatingWorldUI.toUpdate = new List<GameObject>() { heldObject };
            maker.EndMaking(false);
            Cancel();
            maker.loadingScreen.Transition(true, false);
        }

        public void ShowRenamePanel()
        {
            Globals.gameCursor.visible = true;
            renamePanel.SetActive(true);
            renamePanel.GetComponent<MakerUIElement>().Hover(true);
        }

        /// <summary>
        /// With save true, an unvalidated or empty prompt returns early and leaves the panel open.
        /// With save false, the label is reset from the stored name.
        /// </summary>
        public void HideRenamePanel(bool save)
        {
            if (save && !renameInputPrompt.validated) return;
            if (save && string.IsNullOrEmpty(renameInputPrompt.Text)) return;

            if (save)
            {
                creation.objectData.data.customName = renameInputPrompt.Text;
            }

            nameText.text = creation.objectData.data.customName;
            renamePanel.SetActive(false);

            if (Globals.gamePadMode)
            {
                Globals.gameCursor.visible = false;
            }
        }

        /// <summary>
        /// Ignored while the maker is loading. An open rename panel is confirmed first; otherwise
        /// this follows the same choice as SaveClicked.
        /// </summary>
        public void ConfirmPressed()
        {
            if (maker.isLoading) return;

            if (renamePanel.activeInHierarchy)
            {
                HideRenamePanel(true);
                renamePanel.GetComponent<MakerUIElement>().Hover(false);
                return;
            }

            if (creation.inWorldObject != null)
            {
                SaveAsCopy();
                return;
            }

            StartCoroutine(SaveSingle());
        }

        /// <summary>
        /// Ignored while loading; an open rename panel is closed without keeping its text, and
        /// otherwise the whole screen is cancelled.
        /// </summary>
        public void CancelPressed()
        {
            if (maker.isLoading) return;

            if (renamePanel.activeInHierarchy)
            {
                HideRenamePanel(false);
                renamePanel.GetComponent<MakerUIElement>().Hover(false);

                if (Globals.gamePadMode)
                {
                    Globals.gameCursor.visible = false;
                }

                return;
            }

            Cancel();
        }

        public void SetTextEntryMode(bool enabled)
        {
            // Keyboard maps are turned off while text is being typed, so keys do not also trigger
            // game actions.
            maker.avatar.rewiredPlayer.controllers.maps.SetAllMapsEnabled(!enabled, Rewired.ControllerType.Keyboard);
        }
    }
}
