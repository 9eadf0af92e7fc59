/*
 * Handles one shop slot. LoadFrom, called by OnlineShopController, builds a 3D preview of a
 * downloaded or local creation at a spawn point and fills the name, creator and thumbnail UI.
 * Patterns also get an extra wearable, floor or wall preview mesh. ShowUI and HideUI move the
 * avatar out of view, swing the camera, spin the preview and show or hide the panel. The download,
 * upload and visit actions are all gated by readyForInteraction, which is cleared while the camera
 * moves or an operation runs. The localStore property chooses between the local and online button
 * sets.
 */
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.UICore;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Dallalor.Online
{
    public class OnlineShopItemLocation : MonoBehaviour
    {
        [SerializeField]
        Transform spawnLocation = default;
        [SerializeField]
        float rotateSpeed = 1;

        /// <summary>
        /// Preview instance of the creation. A null value is treated as an empty slot by ShowUI and
        /// DownloadClicked.
        /// </summary>
        GameObject myObject;
        /// <summary>
        /// Extra preview that shows a pattern on a wearable mesh or on a floor or wall piece; it is
        /// destroyed when the slot reloads.
        /// </summary>
        GameObject patternPreviewMesh;
        OnlineShopController _onlineShopController;

        [Header("UI")]
        [SerializeField]
        GameObject ui = default;
        [SerializeField]
        TextMeshProUGUI creationNameText = default;
        [SerializeField]
        TextMeshProUGUI creatorNameText = default;
        [SerializeField]
        RawImage itemThumb = default;

        /// <summary>
        /// Enabled for other players' stores and disabled for the viewer's own store by the
        /// localStore setter; ShowUI also hides them for the viewer's own creations.
        /// </summary>
        [SerializeField]
        List<GameObject> onlineStoreItemButtons = default;
        [SerializeField]
        List<GameObject> localStoreItemButtons = default;
        /// <summary>
        /// Shown by ShowUI only for an online item that has a preview; LoadFrom hides them for
        /// local items.
        /// </summary>
        [SerializeField]
        List<GameObject> downloadItemButtons = default;

        [SerializeField]
        Texture2D noItemThumbnail = default;

        [SerializeField]
        GameLocationData visitPlayerLevel = default;

        Coroutine rotateRoutine;

        [SerializeField]
        GameObject wallPreview = default;
        [SerializeField]
        GameObject floorPreview = default;

        /// <summary>
        /// Kept so DownloadClicked can pass it to Keep together with the creation.
        /// </summary>
        [HideInInspector]
        public Texture2D itemThumbnail;

        WUserCreationBase creation;
        /// <summary>
        /// Base name of the downloaded files; a later Keep uses it.
        /// </summary>
        string fileName;

        int slotIndex;
        /// <summary>
        /// Uploader's ID for online items and the viewer's own ID for local ones. VisitPlayer
        /// passes it on as the next store to open.
        /// </summary>
        string creatorID;

        /// <summary>
        /// True when the creation comes from the player's own content rather than a download.
        /// </summary>
        bool localItem;

        /// <summary>
        /// Saved before the avatar is moved out of view in ShowUI, and restored by HideUI and
        /// VisitPlayer.
        /// </summary>
        Vector3 avatarOriginalPosition;
        /// <summary>
        /// Cleared while the camera moves and while a keep or upload runs, so repeated clicks in
        /// that time are ignored.
        /// </summary>
        bool readyForInteraction;

        /// <summary>
        /// The setter shows the local button set and hides the online one, or the reverse, each
        /// time it is assigned.
        /// </summary>
        public bool localStore
        {
            get
            {
                return _localStore;
            }

            set
            {
                _localStore = value;
                foreach (GameObject button in onlineStoreItemButtons)
                {
                    button.SetActive(!_localStore);
                }

                foreach (GameObject button in localStoreItemButtons)
                {
                    button.SetActive(_localStore);
                }
            }
        }

        bool _localStore;

        private void Awake()
        {
            // The panel stays hidden until WaitForReady shows it.
            ui.SetActive(false);
            readyForInteraction = false;
        }

        /// <summary>
        /// Returns false only when no preview object could be built. An empty online slot counts as
        /// success. localAsset true means the creation is already in local content; otherwise
        /// llAsset and fileName must describe the download.
        /// </summary>
        public bool LoadFrom(WUserCreationBase userCreation, int slotIndex, bool localAsset, OnlineShopController shopController, LootLocker.Requests.LootLockerCommonAsset llAsset = null, string fileName = "")
        {
            _onlineShopController = shopController;
            this.slotIndex = slotIndex;
            localItem = localAsset;

            //delete previous item preview
            if (myObject)
            {
                // Clears any earlier preview so a reload, e.g. after an upload, does not stack
                // objects at the spawn point.
                Destroy(myObject);
            }

            //delete current patternmesh
            if (patternPreviewMesh)
            {
                Destroy(patternPreviewMesh);
            }

            if(!localAsset)
            {
                // An empty online slot shows a placeholder with the viewer's own ID as creator. It
                // returns before creatorID or creation are set. Outside the viewer's own store,
                // the prompt is removed so the slot cannot be opened.
                if (userCreation == null || llAsset == null)
                {
                    creationNameText.text = Loc.Translate("online_slot_empty");
                    creatorNameText.text = Globals.ConvertLootLockerID(Globals.lootLocker.playerID);
                    itemThumb.texture = noItemThumbnail;

                    if (!localStore)
                    {
                        Destroy(GetComponent<InteractPrompt>());
                    }

                    return true;
                }
            }

            // The as casts give null for the other type, so only the branch matching the creation
            // runs. With neither type, myObject stays unset and the method can return false.
            WUserCreatedObject creationObject = userCreation as WUserCreatedObject;

            //instantiate custom object
            if (creationObject != null)
            {
                creationNameText.text = creationObject.data.customName;

                //instantiate object
                myObject = ContentManager.manager.CreateCustomObject(creationObject, true);

                if (!localAsset)
                {
                    creationObject.data.downloadedItem = true;

                    // Downloaded copies get an "_o" suffix once; the EndsWith check keeps a reload
                    // from adding it twice, e.g. "abc" becomes "abc_o" and stays that.
                    if (!creationObject.data.guid.EndsWith("_o"))
                    {
                        creationObject.data.guid += "_o";
                    }
                }
            }

            GameObject player0WearableMesh = null;
            PatternType areaType = PatternType.None;

            WUserPattern creationPattern = userCreation as WUserPattern;

            if (creationPattern != null)
            {
                if (!localItem)
                {
                    //instantiate prefab
                    var customPattern = ContentManager.manager.customContentLookup.LoadCustomPattern(Path.Combine(_onlineShopController.catalogActions.tempPath, fileName + ContentManager.manager.customPatternExtension), true);

                    myObject = Instantiate(customPattern.Item2);

                    creationPattern.data.downloadedItem = true;

                    if (!creationPattern.data.guid.EndsWith("_o"))
                    {
                        creationPattern.data.guid += "_o";
                    }
                }
                else
                {
                    // Local patterns are looked up by GUID in the content manager.
                    myObject = Instantiate(ContentManager.manager.Search(creationPattern.data.guid));
                }

                Pattern patternComp = myObject.GetComponent<Pattern>();

                // The pattern's wearable mesh and area decide which extra preview is built below.
                player0WearableMesh = patternComp.wearableMesh;
                areaType = patternComp.area;

                //change name to pattern data name
                creationNameText.text = creationPattern.data.customName;
            }

            //check if object exists
            if (myObject == null)
            {
                return false;
            }

            //instantiate mesh preview
            if (player0WearableMesh)
            {
                PlayerWearableFromMesh player0WearableMeshPart = player0WearableMesh.GetComponent<PlayerWearableFromMesh>();

                if (player0WearableMeshPart)
                {
                    //spawn wearable mesh
                    GameObject chosenObject = player0WearableMeshPart.meshObject.gameObject;

                    // A dedicated shop preview prefab is used when it is set; otherwise the raw
                    // wearable mesh object is copied.
                    if (player0WearableMeshPart.meshObject.shopPreviewPrefab)
                    {
                        chosenObject = player0WearableMeshPart.meshObject.shopPreviewPrefab;
                    }

                    patternPreviewMesh = Instantiate(chosenObject);

                    // The two sources carry different components, PlayerWearableMesh or
                    // PlayerWearableMeshPreview. Either way the pattern's material goes to the
                    // mesh renderer if present, otherwise to the skinned one.
                    if (!player0WearableMeshPart.meshObject.shopPreviewPrefab)
                    {

                        PlayerWearableMesh shopWearableMesh = patternPreviewMesh.GetComponent<PlayerWearableMesh>();

                        //set correct material
                        //get part renderer
                        if (shopWearableMesh.meshRenderer)
                        {
                            shopWearableMesh.meshRenderer.material = (myObject.GetComponent<Pattern>().patternMaterial);
                        }
                        else
                        {
                            shopWearableMesh.skinnedMeshRenderer.material = (myObject.GetComponent<Pattern>().patternMaterial);
                        }
                    }
                    else
                    {
                        PlayerWearableMeshPreview shopWearableMesh = patternPreviewMesh.GetComponent<PlayerWearableMeshPreview>();

                        //set correct material
                        //get part renderer
                        if (shopWearableMesh.meshRenderer)
                        {
                            shopWearableMesh.meshRenderer.material = (myObject.GetComponent<Pattern>().patternMaterial);
                        }
                        else
                        {
                            shopWearableMesh.skinnedMeshRenderer.material = (myObject.GetComponent<Pattern>().patternMaterial);
                        }
                    }

                    patternPreviewMesh.transform.position = spawnLocation.transform.position;
                    patternPreviewMesh.transform.rotation = spawnLocation.transform.rotation;
                    // Parented to the spawn point so the preview turns with it.
                    patternPreviewMesh.transform.SetParent(spawnLocation);

                    if (!player0WearableMeshPart.meshObject.shopPreviewPrefab)
                    {
                        // The painting tool rotation is applied only to the raw mesh, not to the
                        // dedicated preview prefab.
                        patternPreviewMesh.transform.localEulerAngles = player0WearableMeshPart.meshObject.paintingToolRotation;
                    }
                }
            }

            //floor
            if (areaType == PatternType.Floor)
            {
                // Floor and wall patterns are shown on a flat piece with the pattern material. Any
                // spin is stopped and reset, since these previews are not rotated.
                patternPreviewMesh = Instantiate(floorPreview, spawnLocation);
                patternPreviewMesh.transform.position = spawnLocation.transform.position;
                patternPreviewMesh.transform.rotation = spawnLocation.transform.rotation;
                patternPreviewMesh.GetComponent<MeshRenderer>().sharedMaterial = myObject.GetComponent<Pattern>().patternMaterial;
                if (rotateRoutine != null)
                {
                    StopCoroutine(rotateRoutine);
                    spawnLocation.rotation = Quaternion.identity;
                    rotateRoutine = null;
                }
            }

            //wall
            if (areaType == PatternType.Wall)
            {
                patternPreviewMesh = Instantiate(wallPreview, spawnLocation);
                patternPreviewMesh.transform.position = spawnLocation.transform.position;
                patternPreviewMesh.transform.rotation = spawnLocation.transform.rotation;
                patternPreviewMesh.GetComponent<MeshRenderer>().sharedMaterial = myObject.GetComponent<Pattern>().patternMaterial;
                if (rotateRoutine != null)
                {
                    StopCoroutine(rotateRoutine);
                    spawnLocation.rotation = Quaternion.identity;
                    rotateRoutine = null;
                }
            }

            myObject.transform.position = spawnLocation.transform.position;
            myObject.transform.rotation = spawnLocation.transform.rotation;
            // The main preview is parented to the spawn point as well, so RotateRoutine turns it
            // together with any extra mesh.
            myObject.transform.SetParent(spawnLocation);

            //change number of lights, NPCs etc
            Globals.StripGameObjectForShop(myObject);

            // Online thumbnails are read from the downloaded thumb file; local ones come from the
            // content manager for the built object.
            if (!localAsset)
            {
                //load thumb
                itemThumbnail = shopController.catalogActions.LoadThumb(fileName + ContentManager.manager.customObjectThumbExtension);
            }
            else
            {
                itemThumbnail = ContentManager.manager.GetThumbnail(myObject);

            }

            itemThumb.texture = itemThumbnail;

            this.fileName = fileName;
            creation = userCreation;

            if(!localAsset)
            {
                // Online items take the uploader from the asset, which requires llAsset for any
                // non-empty online slot.
                creatorID = llAsset.asset_candidate.created_by_player_uid;
            }
            else
            {
                creatorID = Globals.lootLocker.playerID;
            }

            creatorNameText.text = Globals.ConvertLootLockerID(creatorID);

            // Local items already exist in the player's content, so the download buttons are
            // hidden.
            if(localAsset)
            {
                foreach(GameObject item in downloadItemButtons)
                {
                    item.SetActive(false);
                }
            }

            return true;
        }

        /// <summary>
        /// Opens the inspection view. It moves the avatar far below the scene and disables the HUD,
        /// focuses the camera on the spawn point, shows the panel after a delay, and spins the
        /// preview unless it is a floor or wall pattern.
        /// </summary>
        public void ShowUI()
        {
            //check for empty
            if (myObject == null && !_localStore)
            {
                Avatar.player0.StopAllInteraction();
                return;
            }

            //prevent upload button if this is my store
            if (creatorID == _onlineShopController.playerID)
            {
                foreach (GameObject button in onlineStoreItemButtons)
                {
                    button.SetActive(false);
                }
            }

            //prevent download button if this is an object in player inventory already
            foreach (GameObject button in downloadItemButtons)
            {
                if(myObject == null || localItem)
                {
                    button.SetActive(false);
                }
                else
                {
                    button.SetActive(true);
                }
            }

            // Stays false until WaitForReady has shown the panel, so HideUI and the buttons ignore
            // input during the camera move.
            readyForInteraction = false;

            avatarOriginalPosition = Avatar.player0.animator.transform.position;
            // Moves the avatar far below the scene so it is out of the inspection view; the saved
            // position is restored later.
            Avatar.player0.animator.transform.position = new Vector3(0, -999, 0);

            Avatar.player0.hud.SetActive(false, true);

            //turn camera towards spawn
            FindObjectOfType<GameCameraBase>().FocusOn(spawnLocation.position + new Vector3(-0.5f, 0.5f, 0), _onlineShopController.viewCameraDistance, 0.5f);

            StartCoroutine(WaitForReady());

            // Stops any running spin before a new one may start, so two routines never turn the
            // spawn point at once.
            if(rotateRoutine != null)
            {
                StopCoroutine(rotateRoutine);
            }

            if (myObject == null)
            {
                return;
            }

            //only rotate object if its an object without a specific placement purpose
            Pattern patternComp = myObject.GetComponent<Pattern>();

            // Everything except floor and wall patterns spins, including objects without a Pattern
            // component.
            if (!patternComp || patternComp && (patternComp.area != PatternType.Floor && patternComp.area != PatternType.Wall))
            {
                rotateRoutine = StartCoroutine(RotateRoutine());
            }
        }

        /// <summary>
        /// Shows the panel 0.4 seconds after ShowUI and only then enables interaction.
        /// </summary>
        IEnumerator WaitForReady()
        {
            //wait for cam to get in position before showing ui
            yield return new WaitForSeconds(0.4f);

            ui.SetActive(true);
            ui.GetComponent<AppearAnimation>().Show();

            // The cursor is shown only outside gamepad mode.
            if (!Globals.gamePadMode)
            {
                Globals.gameCursor.visible = true;
            }

            readyForInteraction = true;
        }

        /// <summary>
        /// Ignored until the panel is ready, so the view cannot close during the camera move or
        /// while a keep or upload runs.
        /// </summary>
        public void HideUI()
        {
            if (!readyForInteraction)
            {
                return;
            }

            //stop rotating
            if (rotateRoutine != null)
            {
                StopCoroutine(rotateRoutine);
                spawnLocation.rotation = Quaternion.identity;
                rotateRoutine = null;
            }

            Avatar.player0.animator.transform.position = avatarOriginalPosition;
            ui.SetActive(false);
            Globals.gameCursor.visible = false;
            // Clears the UI selection and navigation so gamepad input stops driving the hidden
            // panel.
            EventSystem current = FindObjectOfType<EventSystem>();
            current.sendNavigationEvents = false;
            current.SetSelectedGameObject(null);

            Avatar.player0.StopAllInteraction();
            Avatar.player0.hud.SetActive(true, true);

            FindObjectOfType<GameCameraBase>().ReturnCamera(0.5f);

            readyForInteraction = false;
        }

        /// <summary>
        /// Runs until stopped, turning the spawn point by rotateSpeed times the frame time after
        /// each frame.
        /// </summary>
        private IEnumerator RotateRoutine()
        {
            WaitForEndOfFrame wait = new WaitForEndOfFrame();

            while (true)
            {
                spawnLocation.Rotate(0, rotateSpeed * Time.deltaTime, 0);
                yield return wait;
            }
        }

        /// <summary>
        /// Keeps an online item in the player's content and blocks interaction until catalogActions
        /// reports keepIsBusy false; for local items only the wait runs.
        /// </summary>
        public void DownloadClicked()
        {
            if(!readyForInteraction)
            {
                return;
            }

            if (!myObject)
            {
                return;
            }

            readyForInteraction = false;

            //check if online
            if (!localItem)
            {
                _onlineShopController.catalogActions.Keep(fileName, creation, itemThumbnail, false);
            }

            StartCoroutine(WaitForKeepProcessComplete());
        }

        private IEnumerator WaitForKeepProcessComplete()
        {
            // Waits until the end of the current frame before checking keepIsBusy.
            yield return new WaitForEndOfFrame();

            while (_onlineShopController.catalogActions.keepIsBusy)
            {
                yield return null;
            }

            readyForInteraction = true;
        }

        public void UploadClicked()
        {
            if (!readyForInteraction)
            {
                return;
            }

            StartCoroutine(Upload());
        }

        /// <summary>
        /// Blocks interaction while the controller uploads this slot, then re-enables it and shows
        /// the cursor outside gamepad mode. The status is not read here, and a success reloads the
        /// slot through RefreshItemAfterUpload.
        /// </summary>
        IEnumerator Upload()
        {
            readyForInteraction = false;

            OnlineActionStatus onlineActionStatus = new OnlineActionStatus();
            yield return StartCoroutine(_onlineShopController.Upload(slotIndex, onlineActionStatus));

            readyForInteraction = true;

            Avatar.player0.hud.SetActive(false, true);
            
            if (!Globals.gamePadMode)
            {
                Globals.gameCursor.visible = true;
            }
        }

        /// <summary>
        /// One button serves both actions: upload in the viewer's own store, visit the creator's
        /// store elsewhere.
        /// </summary>
        public void UploadVisitPressed()
        {
            if (localStore)
            {
                UploadClicked();

                return;
            }

            VisitPlayer();
        }

        /// <summary>
        /// Restores the avatar and hands creatorID to levelManager.playerStoreID, which
        /// OnlineShopController.Start reads and clears, before moving to visitPlayerLevel.
        /// </summary>
        public void VisitPlayer()
        {
            if (!readyForInteraction)
            {
                return;
            }

            Avatar.player0.animator.transform.position = avatarOriginalPosition;
            Globals.gameCursor.visible = false;
            EventSystem current = FindObjectOfType<EventSystem>();
            current.sendNavigationEvents = false;
            Globals.levelManager.playerStoreID = creatorID;
            Globals.levelManager.GoToLocation(visitPlayerLevel);
        }
    }
}
