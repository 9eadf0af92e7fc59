/*
 * Moves user-made designs between the LootLocker service and local disk, and shows progress and
 * error UI while it does so. PullItem downloads an asset's object and thumbnail files into a temp
 * folder and turns them into either a created object or a pattern. Keep and PerformKeep then copy
 * a pulled creation into the custom designs folder, register it with the content lookup and record
 * its GUID, and SaveKeptItems later mails all recorded GUIDs to the player as one letter. DoUpload
 * sends an item the player picks to LootLocker and stores its asset ID under a per-slot storage
 * key. The coroutines report through OnlineActionStatus objects and share the progress bar,
 * progress text and the keepIsBusy and hasErrored flags.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.UICore;
using LootLocker.Requests;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Random = UnityEngine.Random;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Online
{
    /// <summary>
    /// The coroutines start their inner steps through this component's StartCoroutine, so the
    /// component must stay enabled on an active object while a pull, keep or upload runs.
    /// </summary>
    public class CatalogActions : MonoBehaviour
    {
        /// <summary>
        /// Called by DoUpload once the asset ID is stored, with the slot index, the item's GUID and
        /// the new LootLocker asset ID.
        /// </summary>
        public delegate void RefreshDelegate(int slotId, string itemGUID, string lootLockerAssetID);

        //local
        [HideInInspector] public List<string> keptItems;

        /// <summary>
        /// When true, Keep returns at once without saving and without setting keepIsBusy.
        /// </summary>
        private bool emptyItem = false;

        //op
        [SerializeField] private bool debugDontVerifyObject = false;

        [SerializeField] MailInbox _mailInbox;

        /// <summary>
        /// Permanent folder for kept designs, with files named GUID plus extension; tempPath below
        /// is its Temp subfolder, where PullItem writes downloads.
        /// </summary>
        private string contentLocation = Globals.savePath + "CustomDesigns/";

        //UI
        [Header("Error UI")] [SerializeField] private GameObject errorPrefab;

        [Header("Progress UI")] [SerializeField]
        private TextMeshProUGUI progressText;

        [SerializeField] private GameObject progressUI;

        [SerializeField] private Image progressBar;

        [Header("Overwrite prompt")] public GameObject overwritePromptPrefab;

        /// <summary>
        /// DoUpload invokes this after every successful upload without a null check, so it must be
        /// assigned before an upload starts.
        /// </summary>
        public RefreshDelegate refreshFunction;

        /// <summary>
        /// Set by every ShowError call and never cleared here; once set, SaveKeptItems sends no
        /// letter.
        /// </summary>
        private bool hasErrored = false;


        public string tempPath => Globals.savePath + "CustomDesigns/Temp/";
        /// <summary>
        /// True from Keep until PerformKeep finishes or fails, or until CancelOverWrite runs, so
        /// callers can poll it to wait for a keep.
        /// </summary>
        public bool keepIsBusy = false;

        // Start is called before the first frame update
        void Start()
        {
            // Hidden until a keep or upload shows it.
            progressUI.SetActive(false);
        }

        /// <summary>
        /// Spawns an error popup and gives it the player avatar's interaction focus so input goes
        /// to the popup; quitOnOK is passed on to the popup.
        /// </summary>
        void ShowError(string message, bool quitOnOK)
        {
            GameObject popup = Instantiate(errorPrefab);
            popup.GetComponent<UI_OnlineError>().Show(message, quitOnOK);

            Avatar.player0.SetInteractObject(popup);
            Avatar.player0.StartInteraction();
            hasErrored = true;
        }

        /// <summary>
        /// Fetches the asset's metadata (file URLs, creator) by ID and then downloads and loads it;
        /// the result is appended to outCreations and reported through status.
        /// </summary>
        public IEnumerator PullItem(string assetID, string fileName, List<WUserCreationBase> outCreations,
            string[] keyFilter, OnlineActionStatus status)
        {
            OnlineActionStatus dataGetStatus = new OnlineActionStatus();
            Dictionary<string, string> assetMetaData = new Dictionary<string, string>();
            yield return StartCoroutine(
                Globals.lootLocker.GetAssetData(assetID, assetMetaData,
                    true, dataGetStatus));


            if (!dataGetStatus.success)
            {
                // A metadata failure only shows a popup that quits on OK, and ends the coroutine.
                ShowError(dataGetStatus.message, true);
                yield break;
            }

            // Base path without an extension; each download appends one, e.g. fileName "a" gives
            // Temp/a plus the object extension and Temp/a plus the thumbnail extension.
            string dlPath = tempPath + fileName;

            // Only keys starting with "object" or "thumb" are downloaded; only the exact key
            // "thumb" gets the thumbnail extension, and every other match is written with the
            // object extension.
            foreach (var h in assetMetaData.Where(d => d.Key.StartsWith("object") || d.Key.StartsWith("thumb")))
            {
                // A null filter downloads every matching key; otherwise only keys that match a
                // filter entry exactly.
                if (keyFilter != null && !keyFilter.Contains(h.Key)) continue;

                string extension = ContentManager.manager.customObjectExtension;
                if (h.Key == "thumb") extension = ContentManager.manager.customObjectThumbExtension;

                var dl = UnityWebRequest.Get(h.Value);
                dl.SendWebRequest();
                while (!dl.isDone)
                {
                    // Progress runs from 0 to 0.5 for each file and starts again at 0 for the next
                    // one.
                    status.progress = dl.downloadProgress / 2;
                    yield return null;
                }

                if (dl.result != UnityWebRequest.Result.Success)
                {
                    status.Fail(dl.error);
                    dl.Dispose();
                    yield break;
                }

                var data = dl.downloadHandler.data;
                // Creates the temp folder before the first write.
                if (!Directory.Exists(Path.GetDirectoryName(dlPath)))
                    Directory.CreateDirectory(Path.GetDirectoryName(dlPath));
                try
                {
                    // FileMode.Create replaces any file left by an earlier pull with the same
                    // fileName.
                    using (var fileStream = new FileStream(dlPath + extension, FileMode.Create, FileAccess.Write))
                    {
                        fileStream.Write(data, 0, data.Length);
                    }
                }
                catch
                {
                    // Any write exception is reported as code "302".
                    status.Fail("302");
                    dl.Dispose();
                    yield break;
                }

                dl.Dispose();
            }

            // A thumbnail plus either an object or a pattern file must exist. A pattern file can
            // only come from an earlier pull with the same fileName, because downloads are written
            // with the object extension only.
            if (!File.Exists(dlPath + ContentManager.manager.customObjectThumbExtension) ||
                (!File.Exists(dlPath + ContentManager.manager.customObjectExtension) &&
                 !File.Exists(dlPath + ContentManager.manager.customPatternExtension)))
            {
                status.Fail("303");
                yield break;
            }

            string filePath = dlPath + ContentManager.manager.customObjectExtension;
            WUserCreationBase userCreation = null;

            // The object file is first loaded as a created object; if Load fails it is treated as
            // a pattern.
            if (File.Exists(filePath))
            {
                userCreation = new WUserCreatedObject(filePath, false, false);
                if (((WUserCreatedObject)userCreation).Load())
                {
                    // The creator ID from the metadata is converted with
                    // Globals.ConvertLootLockerID before being stored on the creation.
                    if (assetMetaData.ContainsKey("creator") && !string.IsNullOrEmpty(assetMetaData["creator"]))
                    {
                        ((WUserCreatedObject)userCreation).data.creator = Globals.ConvertLootLockerID(assetMetaData["creator"]);
                    }
                }
                else
                {
                    // File.Move throws when the target exists, so an older pattern file is deleted
                    // first.
                    if (File.Exists(dlPath + ContentManager.manager.customPatternExtension))
                    {
                        File.Delete(dlPath + ContentManager.manager.customPatternExtension);
                    }

                    File.Move(filePath, dlPath + ContentManager.manager.customPatternExtension);
                    userCreation = new WUserPattern(dlPath + ContentManager.manager.customPatternExtension);

                    if (assetMetaData.ContainsKey("creator") && !string.IsNullOrEmpty(assetMetaData["creator"]))
                    {
                        ((WUserPattern)userCreation).data.creator = Globals.ConvertLootLockerID(assetMetaData["creator"]);
                    }
                }
            }

            // Null when only a pattern file was on disk with no object file, which passes the
            // check above but skips loading.
            if (userCreation == null)
            {
                status.Fail("Failed loading file");
                yield break;
            }

            // Progress is never raised above 0.5 here; callers should wait on the status result.
            outCreations.Add(userCreation);
            status.Succeed();
        }


        /// <summary>
        /// Same pull as the overload above, but the metadata comes from an asset that is already
        /// fetched instead of a network request.
        /// </summary>
        public IEnumerator PullItem(LootLockerCommonAsset fromAsset, string fileName,
            List<WUserCreationBase> outCreations,
            string[] keyFilter, OnlineActionStatus status)
        {
            Dictionary<string, string> assetMetaData = new Dictionary<string, string>();
            foreach (LootLockerFile f in fromAsset.files)
            {
                // A single file without tags fails the whole pull with code "216" before anything
                // is downloaded.
                if (f.tags == null)
                {
                    status.Fail("216");
                    yield break;
                }

                // Files tagged as primary thumbnail map to "thumb" and files tagged as file map to
                // "object"; Dictionary.Add throws if two files carry the same tag.
                if (f.tags.Contains("purpose:PRIMARY_THUMBNAIL"))
                {
                    assetMetaData.Add("thumb", f.url);
                }

                if (f.tags.Contains("purpose:FILE"))
                {
                    assetMetaData.Add("object", f.url);
                }
            }

            if (fromAsset.asset_candidate != null)
            {
                // Records the uploading player's ID so the loaded creation gets its creator set.
                assetMetaData.Add("creator", fromAsset.asset_candidate.created_by_player_uid);
            }


            if (fromAsset.storage != null)
            {
                // Storage pairs are merged into the same dictionary, so a storage key starting
                // with "object" or "thumb" is downloaded too, and a key already present makes Add
                // throw.
                foreach (var storageData in fromAsset.storage)
                {
                    assetMetaData.Add(storageData.key, storageData.value);
                }
            }


            string dlPath = tempPath + fileName;

            // From here on, the download, file check and load steps are the same as in the assetID
            // overload.
            foreach (var h in assetMetaData.Where(d => d.Key.StartsWith("object") || d.Key.StartsWith("thumb")))
            {
                if (keyFilter != null && !keyFilter.Contains(h.Key)) continue;

                string extension = ContentManager.manager.customObjectExtension;
                if (h.Key == "thumb") extension = ContentManager.manager.customObjectThumbExtension;

                var dl = UnityWebRequest.Get(h.Value);
                dl.SendWebRequest();
                while (!dl.isDone)
                {
                    status.progress = dl.downloadProgress / 2;
                    yield return null;
                }

                if (dl.result != UnityWebRequest.Result.Success)
                {
                    status.Fail(dl.error);
                    dl.Dispose();
                    yield break;
                }

                var data = dl.downloadHandler.data;
                if (!Directory.Exists(Path.GetDirectoryName(dlPath)))
                    Directory.CreateDirectory(Path.GetDirectoryName(dlPath));
                try
                {
                    using (var fileStream = new FileStream(dlPath + extension, FileMode.Create, FileAccess.Write))
                    {
                        fileStream.Write(data, 0, data.Length);
                    }
                }
                catch
                {
                    status.Fail("302");
                    dl.Dispose();
                    yield break;
                }

                dl.Dispose();
            }

            if (!File.Exists(dlPath + ContentManager.manager.customObjectThumbExtension) ||
                (!File.Exists(dlPath + ContentManager.manager.customObjectExtension) &&
                 !File.Exists(dlPath + ContentManager.manager.customPatternExtension)))
            {
                status.Fail("303");
                yield break;
            }


            string filePath = dlPath + ContentManager.manager.customObjectExtension;
            WUserCreationBase userCreation = null;

            if (File.Exists(filePath))
            {
                userCreation = new WUserCreatedObject(filePath, false, false);
                if (((WUserCreatedObject)userCreation).Load())
                {
                    if (assetMetaData.ContainsKey("creator") && !string.IsNullOrEmpty(assetMetaData["creator"]))
                    {
                        ((WUserCreatedObject)userCreation).data.creator = Globals.ConvertLootLockerID(assetMetaData["creator"]);
                    }
                }
                else
                {
                    if (File.Exists(dlPath + ContentManager.manager.customPatternExtension))
                    {
                        File.Delete(dlPath + ContentManager.manager.customPatternExtension);
                    }

                    File.Move(filePath, dlPath + ContentManager.manager.customPatternExtension);
                    userCreation = new WUserPattern(dlPath + ContentManager.manager.customPatternExtension);
                    if (assetMetaData.ContainsKey("creator") && !string.IsNullOrEmpty(assetMetaData["creator"]))
                    {
                        ((WUserPattern)userCreation).data.creator = Globals.ConvertLootLockerID(assetMetaData["creator"]);
                    }
                }
            }

            if (userCreation == null)
            {
                status.Fail("Failed loading file");
                yield break;
            }

            outCreations.Add(userCreation);
            status.Succeed();
        }


        /// <summary>
        /// Reads a thumbnail from the temp folder; filename must include its extension. LoadImage
        /// resizes the texture to the image's own size, so 128x128 only matters if loading fails.
        /// </summary>
        public Texture2D LoadThumb(string filename)
        {
            byte[] imgBytes = File.ReadAllBytes(tempPath + filename);
            Texture2D itemThumb = new Texture2D(128, 128, TextureFormat.ARGB32, false);
            itemThumb.LoadImage(imgBytes);
            itemThumb.Apply();
            return itemThumb;
        }

        /// <summary>
        /// Resolves the GUID and extension from the creation's type; anything that is not a created
        /// object is cast to WUserPattern. If a design or thumbnail with that GUID is already kept
        /// and force is false, it shows the overwrite prompt instead of saving.
        /// </summary>
        public void Keep(string tempFileName, WUserCreationBase data, Texture2D newItemThumb, bool force = false)
        {
            if (emptyItem)
            {
                return;
            }

            keepIsBusy = true;


            string objExtension = ContentManager.manager.customObjectExtension;

            string guid = "";
            if (data is WUserCreatedObject objectData)
            {
                guid = objectData.guid;
            }
            else
            {
                objExtension = ContentManager.manager.customPatternExtension;
                guid = ((WUserPattern)data).guid;
            }

            if (!force)
            {
                // A design file or a thumbnail alone is enough to trigger the prompt.
                if (File.Exists(contentLocation + guid + objExtension) ||
                    File.Exists(contentLocation + guid + ContentManager.manager.customObjectThumbExtension))
                {
                    // keepIsBusy stays true while the prompt is open, until CancelOverWrite or a
                    // later keep finishes.
                    ShowOverwritePrompt(guid, tempFileName, data, newItemThumb);
                    return;
                }
            }

            StartCoroutine(PerformKeep(data, tempFileName));
        }

        /// <summary>
        /// Saves the creation to its permanent file, copies the pulled thumbnail next to it under
        /// the GUID, animates the bar from 0.3 to 1, registers the design with the lookup and
        /// records its GUID for the mail letter.
        /// </summary>
        IEnumerator PerformKeep(WUserCreationBase creation, string tempFileName)
        {
            progressBar.fillAmount = 0.3f;
            progressText.text = Loc.Translate("sending_to_mailbox");
            progressUI.SetActive(true);
            // Short pause so the progress UI is seen before the save work runs.
            yield return new WaitForSeconds(0.2f);

            var userObject = creation as WUserCreatedObject;
            var userPattern = creation as WUserPattern;
            string savedGUID = "";
            try
            {
                if (userObject != null)
                {
                    savedGUID = userObject.guid;
                    userObject.SaveToFile(false);
                }

                if (userPattern != null)
                {
                    savedGUID = userPattern.guid;
                    userPattern.Save();
                }

                // File.Copy without overwrite throws if the target exists, so the old thumbnail is
                // removed first.
                if (File.Exists(contentLocation + savedGUID + ContentManager.manager.customObjectThumbExtension))
                {
                    File.Delete(contentLocation + savedGUID + ContentManager.manager.customObjectThumbExtension);
                }

                // The temp thumbnail written by PullItem for tempFileName must still exist at this
                // point.
                File.Copy(tempPath + tempFileName + ContentManager.manager.customObjectThumbExtension,
                    contentLocation + savedGUID + ContentManager.manager.customObjectThumbExtension);
            }
            catch (System.Exception e)
            {
                // Any save or copy exception shows code "303" with quit on OK and clears the busy
                // flag.
                ShowError("303", true);
                Debug.LogError(e);
                progressText.text = Loc.Translate("please_wait");

                keepIsBusy = false;
                yield break;
            }

            // Fills the bar over 0.4 seconds, e.g. at t = 0.2 the fill is 0.3 + 0.7 * 0.5 = 0.65.
            for (float t = 0; t < 0.4f; t += Time.deltaTime)
            {
                progressBar.fillAmount = 0.3f + 0.7f * (t / 0.4f);
                yield return null;
            }

            yield return null;

            // Loads the newly saved file into the lookup so the design can be used right away;
            // every creation that is not an object is loaded as a pattern.
            if (userObject != null)
            {
                ContentManager.manager.customContentLookup.LoadCustomObject(savedGUID, false);
            }
            else
            {
                ContentManager.manager.customContentLookup.LoadCustomPattern(savedGUID, false);
            }


            // Creates the list on first use.
            if (keptItems == null) keptItems = new List<string>();
            keptItems.Add(savedGUID);

            progressBar.fillAmount = 1;
            progressText.text = Loc.Translate("done");
            yield return new WaitForSeconds(0.2f);
            progressUI.SetActive(false);
            progressText.text = Loc.Translate("please_wait");

            keepIsBusy = false;
        }

        /// <summary>
        /// Passes the existing thumbnail, looked up by GUID, with the new one so the prompt can
        /// show both, and moves interaction focus to the prompt.
        /// </summary>
        private void ShowOverwritePrompt(string guid, string tempFileName, WUserCreationBase data,
            Texture2D newItemThumb)
        {
            GameObject overwritePrompt = Instantiate(overwritePromptPrefab);
            UI_OnlineOverwritePrompt prompt = overwritePrompt.GetComponent<UI_OnlineOverwritePrompt>();
            prompt.Show(this, tempFileName, data, newItemThumb,
                Globals.contentManager.GetThumbnail(guid));
            Avatar.player0.SetInteractObject(prompt.gameObject);
            Avatar.player0.StartInteraction();
        }

        /// <summary>
        /// Only clears the busy flag; no files are touched.
        /// </summary>
        public void CancelOverWrite()
        {
            keepIsBusy = false;
        }

        /// <summary>
        /// Asks the player to pick one furniture, decoration or clothing item and checks it may be
        /// uploaded. It then uploads it to LootLocker, stores the returned asset ID under
        /// "store_slot_" plus slotIndex, and reports the combined result to the caller's status.
        /// </summary>
        public IEnumerator DoUpload(int slotIndex, OnlineActionStatus status)
        {
            //Item selection.
            var received = new List<ObjectAmount>();
            yield return StartCoroutine(Avatar.player0.RequestItem(
                new TypeListInt(1,
                    new List<Item.Type>() { Item.Type.Furniture, Item.Type.Decoration, Item.Type.Clothing }),
                received, false, true));
            // If nothing was picked, the cursor is shown again in mouse mode and the coroutine
            // ends without changing status.
            if (received.Count == 0)
            {
                if (!Globals.gamePadMode)
                {
                    Globals.gameCursor.visible = true;
                }

                yield break;
            }
            else
            {
                if (Globals.gamePadMode)
                {
                    Globals.gameCursor.visible = false;
                }
            }

            // wants to upload design here

            var itemInfo =
                Globals.contentManager.customContentLookup.Find(received[0].item.GetComponent<Item>().guid);
            // itemData is null when the GUID is not a custom object, and only then is it looked up
            // as a pattern.
            var itemData = itemInfo != null ? itemInfo.data : null;
            WUserPattern pattern = null;
            string guid = received[0].item.GetComponent<Item>().guid;
            if (itemData == null)
            {
                pattern = ContentManager.manager.customContentLookup.FindPattern(guid);
            }


            // The checks run unless the debug flag is set while in the editor.
            if (!debugDontVerifyObject || !Application.isEditor)
            {
                if (itemInfo != null && itemInfo.data.downloadedItem)
                {
                    // A downloaded item may be re-uploaded only by the player whose ID equals its
                    // originalCreator; an empty originalCreator is rejected as well.
                    if (string.IsNullOrEmpty(itemInfo.data.originalCreator) || (!string.IsNullOrEmpty(itemInfo.data.originalCreator) && itemInfo.data.originalCreator != Globals.lootLocker.playerID))
                    {
                        ShowError(Loc.Translate("wrong_players_content"), false);
                        status.Fail("bad object");
                        yield break;
                    }
                }

                if (pattern != null && pattern.data.downloadedItem)
                {
                    if (string.IsNullOrEmpty(pattern.data.originalCreator) || (!string.IsNullOrEmpty(pattern.data.originalCreator) && pattern.data.originalCreator != Globals.lootLocker.playerID))
                    {
                        ShowError(Loc.Translate("wrong_players_content"), false);
                        status.Fail("bad object");
                        yield break;
                    }
                }

                // Patterns with no version set are rejected as old designs.
                if (pattern is { data: { version: WObjectData.Version.NotSet } })
                {
                    ShowError(Loc.Translate("online_cant_upload_old_design"), false);
                    status.Fail("bad object");
                    yield break;
                }

                //Time minimum
                if (itemInfo != null && itemInfo.data.timeSpent < 90f)
                {
                    // Created objects with less than 90 recorded timeSpent are rejected; patterns
                    // are not timed.
                    ShowError(Loc.Translate("creation_time_insufficient"), false);
                    status.Fail("bad object");
                    yield break;
                }
            }


            var item = received[0].item;
            // The picked object can already be destroyed, in which case Unity's null check ends
            // the upload silently.
            if (!item)
            {
                yield break;
            }

            progressText.text = Loc.Translate("uploading");

            progressBar.fillAmount = 0.1f;
            progressUI.SetActive(true);
            // The caller's status is put aside and a fresh status is used for each LootLocker
            // step; the final result is copied back at the end.
            OnlineActionStatus callerStatus = status;
            status = new OnlineActionStatus();
            StartCoroutine(Globals.lootLocker.UploadPlayerCreation(item, status));
            // Waits until upload progress reaches 1, mapping it onto the first half of the bar.
            while (status.progress < 1f)
            {
                progressBar.fillAmount = status.progress / 2f;
                yield return null;
            }

            progressBar.fillAmount = 0.5f;

            if (status.success)
            {
                // On success the upload status message holds the new asset ID.
                string lootLockerAssetID = status.message;
                //Set store key
                status = new OnlineActionStatus();
                // E.g. slotIndex 2 stores the asset ID under "store_slot_2", with progress filling
                // the second half of the bar.
                StartCoroutine(Globals.lootLocker.SetPlayerStorageKeyValue("store_slot_" + slotIndex,
                    lootLockerAssetID, true, status));
                while (!status.isDone)
                {
                    progressBar.fillAmount = 0.5f + (status.progress / 2f);
                    yield return null;
                }

                if (!status.success)
                {
                    progressBar.gameObject.SetActive(false);
                    // A failed key write shows a popup that quits on OK.
                    ShowError(status.message, true);
                }
                else
                {
                    progressBar.fillAmount = 1f;
                    if (itemInfo != null)
                    {
                        refreshFunction(slotIndex, guid, lootLockerAssetID);
                    }
                    else
                    {
                        refreshFunction(slotIndex, guid, lootLockerAssetID);
                    }

                    // Short pause at a full bar before hiding it.
                    yield return new WaitForSeconds(0.1f);

                    progressUI.SetActive(false);
                }
            }
            else
            {
                progressUI.gameObject.SetActive(false);
                ShowError(status.message, true);
            }

            // Hidden on every path that reaches the end.
            progressUI.SetActive(false);

            // The caller sees success only when both the upload and the key write succeeded; the
            // message comes from whichever step ran last.
            if (status.success) callerStatus.Succeed();
            else callerStatus.Fail(status.message);
        }

        /// <summary>
        /// Bundles every kept GUID into one letter with a new random ID, adds it to the mailbox and
        /// clears the list. It does nothing after any error popup was shown, and it reads
        /// keptItems.Count, so the list must exist.
        /// </summary>
        public void SaveKeptItems()
        {
            if (hasErrored) return;
            if (keptItems.Count > 0)
            {
                LetterBase newLetter = new LetterBase();
                newLetter.sender = Loc.Translate("dallalor_delivery_company");
                newLetter.contents = Loc.Translate("letter_delivery");
                newLetter.attachments = keptItems.ToArray();
                newLetter.id = System.Guid.NewGuid().ToString();

                _mailInbox.AddLetter(newLetter);
                keptItems.Clear();
            }
        }
    }
}
