/*
 * Drives a challenge submission screen. On start it waits for the global LootLocker controller and
 * a challenge index, fills in the theme and deadline, then lists the player's earlier submissions
 * for that challenge. ChooseItem lets the player pick an item, checks ownership, version and time
 * spent, uploads it tagged with the challenge index, and adds a button for it. The ready flag
 * gates Cancel and ChooseItem so that only one load or upload runs at a time. Errors spawn an
 * error popup as the player's interaction object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.UICore;
using LootLocker.Requests;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Dallalor.Online
{
    public class UI_ChallengeUploader : MonoBehaviour
    {
        [SerializeField] private GameObject ui;
        [SerializeField] private GameObject loadingUI;
        [SerializeField] private Transform uploadsContainer;
        [SerializeField] private GameObject uploadPrefab;
        /// <summary>
        /// Buttons created for listed submissions. Awake replaces any serialized contents with an
        /// empty list.
        /// </summary>
        [SerializeField] private List<GameObject> uploadsButtons;
        [SerializeField] private TextMeshProUGUI currentTheme;
        [SerializeField] private TextMeshProUGUI currentDeadlineMonth;
        [SerializeField] private TextMeshProUGUI currentDeadlineDay;
        [SerializeField] private GameObject progressUI;
        [SerializeField] private Image progressBar;
        
        private LootLockerController _lootLockerController;
        private CatalogActions _catalogActions;
        [SerializeField] private GameObject errorObjectPrefab;
        /// <summary>
        /// False while the first load or an upload runs; Cancel and ChooseItem do nothing until it
        /// is true.
        /// </summary>
        private bool ready;
        private void Awake()
        {
            uploadsButtons = new List<GameObject>();
        }

        private void Start()
        {
            ready = false;
            // The loading screen stays up until Init has listed the submissions.
            loadingUI.SetActive(true);
            ui.SetActive(false);
            StartCoroutine(Init());
        }

        private IEnumerator Init()
        {
            _lootLockerController = Globals.lootLocker;
            // Polls once per frame until the global controller exists, then waits while the
            // challenge index is still -1.
            while (_lootLockerController == null)
            {
                _lootLockerController = Globals.lootLocker;
                yield return null;
            }
            while (_lootLockerController.currentChallengeIndex == -1)
            {
                yield return null;
            }
            currentTheme.text = Loc.Translate(_lootLockerController.currentChallengeTheme);
            currentDeadlineDay.text = _lootLockerController.currentChallengeDeadlineDay.ToString();
            // The month number forms a localization key; for example, 3 gives month_3.
            currentDeadlineMonth.text = Loc.Translate("month_" + _lootLockerController.currentChallengeDeadlineMonth.ToString());
            // Existing submissions must be listed before ready is set and the loading screen is
            // hidden.
            yield return StartCoroutine(GetCurrentSubmissions());
            ready = true;
            loadingUI.SetActive(false);
        }
        
        public void InteractStart()
        {
            // Hides the HUD and shows the cursor only outside gamepad mode.
            Avatar.player0.hud.SetActive(false, true);
            if (!Globals.gamePadMode)
                Globals.gameCursor.visible = true;
            ui.SetActive(true);
            ui.GetComponent<AppearAnimation>().Show();
        }

        public void Cancel()
        {
            // Closing is ignored while loading or uploading.
            if (!ready)
                return;
            ui.SetActive(false);
            Avatar.player0.StopAllInteraction();
            Avatar.player0.hud.SetActive(true, true);
            Globals.gameCursor.visible = false;
        }

        public void ChooseItem()
        {
            if (!ready)
                return;
            // Cleared so a second call can't start a parallel upload. Every exit path of the
            // upload sets it back.
            ready = false;
            StartCoroutine(UploadPlayerContribution());
        }

        private IEnumerator UploadPlayerContribution()
        {
            List<ObjectAmount> received = new List<ObjectAmount>();
            // Asks the player for an item of the listed types and collects the choice into
            // received. An empty list ends the upload quietly.
            yield return StartCoroutine(Avatar.player0.RequestItem( 
                new TypeListInt(1, new List<Item.Type>{Item.Type.Furniture, Item.Type.Decoration, Item.Type.Clothing}),
                received, false, true));

            if (received.Count == 0)
            {
                if (!Globals.gamePadMode)
                    Globals.gameCursor.visible = true;
                ready = true;
                yield break;
            }

            if (Globals.gamePadMode)
                Globals.gameCursor.visible = false;
            
            // The guid is looked up first as a custom object, and only if that finds nothing is it
            // looked up as a pattern.
            var guid  = received[0].item.GetComponent<Item>().guid;

            WUserCreatedObject itemInfo = Globals.contentManager.customContentLookup.Find(guid);
            WObjectData item = itemInfo?.data;
            
            WUserPattern pattern = null;
            if (item == null)
                pattern = ContentManager.manager.customContentLookup.FindPattern(guid);

            if (itemInfo != null && itemInfo.data.downloadedItem)
            {
                // Downloaded content is accepted only when originalCreator is set and equals the
                // current player ID; an empty creator is treated as another player's content.
                if (string.IsNullOrEmpty(itemInfo.data.originalCreator) || (!string.IsNullOrEmpty(itemInfo.data.originalCreator) && itemInfo.data.originalCreator != Globals.lootLocker.playerID))
                {
                    ShowError(Loc.Translate("wrong_players_content"), false);
                    ready = true;
                    yield break;
                }
            }

            if (pattern != null && pattern.data.downloadedItem)
            {
                if (string.IsNullOrEmpty(pattern.data.originalCreator) || (!string.IsNullOrEmpty(pattern.data.originalCreator) && pattern.data.originalCreator != Globals.lootLocker.playerID))
                {
                    ShowError(Loc.Translate("wrong_players_content"), false);
                    ready = true;
                    yield break;
                }
            }

            // Patterns whose version is NotSet are refused.
            if (pattern != null && pattern.data.version == WUserCreation.Version.NotSet)
            {
                ShowError(Loc.Translate("online_cant_upload_old_design"), false);
                ready = true;
                yield break;
            }

            if (itemInfo != null)
            {
                // Custom objects with timeSpent under 90 are refused; for example, 89 fails and 90
                // passes.
                if (itemInfo.data.timeSpent < 90)
                {
                    ShowError(Loc.Translate("creation_time_insufficient"), false);
                    ready = true;
                    yield break;
                }
            }

            // Unity's bool conversion also treats a destroyed item as missing.
            if (!received[0].item)
            {
                ready = true;
                yield break;
            }

            progressBar.fillAmount = 0.1f;
            progressUI.SetActive(true);

            // The challenge_submission filter holds the index as an invariant string, which is
            // exactly what GetCurrentSubmissions matches on later.
            var newFilters = new Dictionary<string, string>();
            newFilters.Add("challenge_submission", _lootLockerController.currentChallengeIndex.ToString(CultureInfo.InvariantCulture));
            
            yield return new WaitForEndOfFrame();
            
            OnlineActionStatus status = new OnlineActionStatus();
            // The controller reports the outcome through status. On failure the message is logged
            // and shown with quitOnOK true, so confirming it sends the player to the popup's exit
            // location.
            yield return  StartCoroutine(_lootLockerController.UploadPlayerCreation(received[0].item, status, newFilters));
            
            if (!status.success)
            {
                Debug.LogError(status.message);
                ShowError(status.message, true);
                ready = true;
                yield break;
            }

            progressBar.fillAmount = 0.5f;

            // The new submission is added to the list from local data (thumbnail and name) without
            // fetching the list again.
            GameObject newUpload = Instantiate(uploadPrefab, uploadsContainer);
            uploadsButtons.Add(newUpload);
            newUpload.transform.Find("SubmissionImage").GetComponent<RawImage>().texture =
                ContentManager.manager.GetThumbnail(guid, false);
            // Uses the pattern's name when the guid resolved to a pattern, otherwise the object's
            // name.
            newUpload.transform.Find("SubmissionName").GetComponent<TextMeshProUGUI>().text = pattern != null ? pattern.data.customName :  itemInfo.data.customName;
            
            progressBar.fillAmount = 1f;
            
            // Holds the full bar briefly before hiding the progress UI.
            yield return new WaitForSeconds(0.5f);

            progressUI.SetActive(false);
            
            if (!Globals.gamePadMode)
                Globals.gameCursor.visible = true;
            ready = true;
        }

        private IEnumerator GetCurrentSubmissions()
        {
            progressUI.SetActive(true);
            // Removes buttons from an earlier listing before rebuilding.
            foreach (GameObject upload in uploadsButtons)
            {
                Destroy(upload);
            }
            
            progressBar.fillAmount = 0.5f;
            
            List<LootLockerCommonAsset> assets = new List<LootLockerCommonAsset>();
            OnlineActionStatus status = new OnlineActionStatus();
            // Fetches every asset the player created. Only assets whose challenge_submission
            // filter equals the current index are kept; for example, index 7 matches the value
            // "7".
            yield return StartCoroutine(_lootLockerController.GetAllAssetsCreatedByPlayer(_lootLockerController.playerIDInt, assets, status));

            if (!status.success)
            {
                // A failed fetch shows code 402 with quitOnOK true. Init then continues and sets
                // ready.
                ShowError("402", true);
                yield break;
            }
            
            if (assets.Count > 0)
            {
                IEnumerable<LootLockerCommonAsset> currentSubmissions = assets.Where(asset =>
                    asset.filters.Any(f =>
                        f.name == "challenge_submission" && f.value == _lootLockerController.currentChallengeIndex
                            .ToString(CultureInfo.InvariantCulture)));

                if (currentSubmissions.Count() > 0)
                {
                    var wait = new WaitForEndOfFrame();
                    // Each submission is pulled through the scene's CatalogActions under a
                    // per-index name (challenge_submission0, challenge_submission1 and so on), and
                    // its thumbnail is read back under that name plus the custom thumbnail
                    // extension.
                    var catalog = FindObjectOfType<CatalogActions>();
                    OnlineActionStatus pullStatus = new OnlineActionStatus();
                    
                    List<WUserCreationBase> creationData = new List<WUserCreationBase>();
                    var creationsList = currentSubmissions.ToList();
                    for (var i = 0; i < currentSubmissions.Count(); i++)
                    {
                        pullStatus = new OnlineActionStatus();
                        creationData = new List<WUserCreationBase>();
                        // creationData is recreated for each item, so index 0 holds the item just
                        // pulled.
                        yield return StartCoroutine(catalog.PullItem(creationsList[i], "challenge_submission" + i, creationData, null, pullStatus));
                        if (!pullStatus.success)
                        {
                            ShowError("403", true);
                            yield break;
                        }

                        Texture2D thumbnail = catalog.LoadThumb("challenge_submission" + i + ContentManager.manager.customObjectThumbExtension);
                        GameObject newUpload = Instantiate(uploadPrefab, uploadsContainer);
                        uploadsButtons.Add(newUpload);
                        newUpload.transform.Find("SubmissionImage").GetComponent<RawImage>().texture =
                            thumbnail;
                        var name = "";
                        // The name comes from whichever of object or pattern the pulled data is,
                        // and stays empty otherwise.
                        var objectItem = creationData[0] as WUserCreatedObject;
                        if (objectItem != null)
                        {
                            name = objectItem.data.customName;
                        }

                        var patternItem = creationData[0] as WUserPattern;
                        if (patternItem != null)
                        {
                            name = patternItem.data.customName;
                        }

                        newUpload.transform.Find("SubmissionName").GetComponent<TextMeshProUGUI>().text =
                            name;

                        // Progress runs from 0.5 toward 1. With 4 submissions it shows 0.5, 0.625,
                        // 0.75 and 0.875, then 1 after the loop.
                        progressBar.fillAmount = 0.5f + 0.5f * i / currentSubmissions.Count();
                        yield return wait;
                    }
                }
            }

            progressBar.fillAmount = 1f;

            yield return new WaitForSeconds(0.2f);
            
            progressUI.SetActive(false);
        }

        private void ShowError(string message, bool quitOnOK)
        {
            // Each error creates a new popup and makes it the player's interaction object, so its
            // Confirm ends that interaction. Setting ready lets the screen be used again.
            GameObject error = Instantiate(errorObjectPrefab);
            error.GetComponent<UI_OnlineError>().Show(message, quitOnOK);
            Avatar.player0.SetInteractObject(error);
            Avatar.player0.StartInteraction();
            ready = true;
        }
    }
}
