/*
 * Fills the shop scene's preview slots with online creations when the scene starts. The content
 * comes either from the current weekly challenge (the winner first, then the staff picks) or from
 * the eight store slots of one player. Start takes the store ID from the level manager and clears
 * it there. LoadContent then runs one pull coroutine, which fills the parallel lists objectData
 * and lootLockerAssets and sets pullSuccessful. Only when that flag is set are the entries handed
 * to each OnlineShopItemLocation by index; otherwise the scene moves to a fallback location. Each
 * download is stored under tempFilePrefix plus its slot index, and that same name is passed to the
 * slot so it can find its files. Failures open an error popup that takes over the player's
 * interaction.
 */
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.UICore;
using LootLocker;
using LootLocker.Requests;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Dallalor.Online
{
    public class OnlineShopController : MonoBehaviour
    {
        /// <summary>
        /// Instantiated in Start only when Globals.lootLocker is not set, because every pull step
        /// reads Globals.lootLocker.
        /// </summary>
        [Header("LootLocker")]
        [SerializeField]
        GameObject lootLockerPrefab = default;

        /// <summary>
        /// Taken from this same GameObject in Awake. It does the item downloads, uploads, thumbnail
        /// loading and keeping for this controller and for the slots.
        /// </summary>
        [HideInInspector]
        public CatalogActions catalogActions;
        /// <summary>
        /// Each downloaded item is stored under this prefix plus its slot index, e.g.
        /// "visitPlayerShopPull3" for slot 3. LoadFrom receives the same name, so the slot reads
        /// back the matching file.
        /// </summary>
        [SerializeField]
        string tempFilePrefix = "visitPlayerShopPull";

        /// <summary>
        /// Asset whose key-value pairs and data hold the challenge configuration: week_index, the
        /// per-week themes and the deadline fields.
        /// </summary>
        string adminAssetID = "7358";
        /// <summary>
        /// Upper bound on how many challenge entries are downloaded. The loop in
        /// PullChallengeWinners stops with error "215" once the index reaches this count.
        /// </summary>
        int weeklyWinnerCount = 5;

        /// <summary>
        /// Challenge shows the winner and staff picks of the week; Player shows one player's stored
        /// slots.
        /// </summary>
        enum Mode
        {
            Challenge,
            Player
        }
        [SerializeField]
        Mode mode = Mode.Challenge;
        [SerializeField]
        List<OnlineShopItemLocation> itemLocations = default;
        /// <summary>
        /// Written by the pull coroutines and read by LoadContent to decide between filling the
        /// slots and leaving for failFallbackLevel.
        /// </summary>
        bool pullSuccessful = default;

        [SerializeField]
        GameLocationData failFallbackLevel = default;

        /// <summary>
        /// "local" means the viewer's own store; any other value is another player's ID. The value
        /// is copied from Globals.levelManager.playerStoreID in Start.
        /// </summary>
        [HideInInspector]
        public string playerID = "local";

        /// <summary>
        /// Index i of objectData and index i of lootLockerAssets describe the same slot.
        /// LoadContent reads both with the same i, and null entries stand for empty or failed
        /// slots.
        /// </summary>
        List<WUserCreationBase> objectData;
        List<LootLockerCommonAsset> lootLockerAssets;

        [Header("UI")]
        [SerializeField]
        GameObject loadingScreenPrefab = default;
        [SerializeField]
        GameObject errorPrefab = default;
        bool quitOnError;

        [Header("Debug")]
        [SerializeField]
        bool dontLoadOnlineContent;

        /// <summary>
        /// Read by OnlineShopItemLocation.ShowUI as the camera distance when focusing on a slot.
        /// </summary>
        public float viewCameraDistance = 2;

        private void Awake()
        {
            // Must run before Start, which assigns refreshFunction on this component.
            catalogActions = GetComponent<CatalogActions>();
        }

        private void Start()
        {
            // This debug flag is honoured only in the editor. It skips all loading, including
            // taking and clearing the store ID.
            if (dontLoadOnlineContent && Application.isEditor)
            {
                return;
            }

            //check status
            if (!Globals.lootLocker)
            {
                Instantiate(lootLockerPrefab);
            }

            //other setup
            catalogActions.refreshFunction = RefreshItemAfterUpload;

            //store player id and clear player id
            playerID = Globals.levelManager.playerStoreID;
            // The store ID is used once: after this, a later shop load sees an empty ID unless a
            // caller sets it again.
            Globals.levelManager.playerStoreID = "";

            StartCoroutine(LoadContent());
        }

        IEnumerator LoadContent()
        {
            //loading screen
            UI_OnlineLoadingScreen loadingScreen = FindObjectOfType<UI_OnlineLoadingScreen>();
            // Reuses a loading screen already in the scene and instantiates one only when none is
            // found. The pull coroutines look it up the same way, so it must exist before they
            // start.
            if (!loadingScreen)
            {
                loadingScreen = Instantiate(loadingScreenPrefab).GetComponent<UI_OnlineLoadingScreen>();

            }
            // Registers this object as something the screen waits on. The registration is removed
            // after the slots are filled or the fallback location is requested.
            loadingScreen.RegisterWaitingObject(gameObject);
            loadingScreen.ShowLoadingBar();
            loadingScreen.SetLoadingBarProgress(0);

            pullSuccessful = false;

            // Any mode other than Challenge takes the player path, and the else branch sets mode
            // to Player so later checks see that value.
            if(mode == Mode.Challenge)
            {
                //pull contest winners
                yield return StartCoroutine(PullChallengeWinners());

            }
            else
            {
                //set player and pull player items
                mode = Mode.Player;
                yield return StartCoroutine(PullPlayerItems(playerID));
            }

            if (pullSuccessful)
            {
                //load objects into preview slots
                for (int i = 0; i < itemLocations.Count && i < objectData.Count; i++)
                {
                    // LoadFrom returns false when no preview object could be built. Error "401"
                    // then stops filling the remaining slots.
                    if (!itemLocations[i].LoadFrom(objectData[i], i, false, this, lootLockerAssets[i], tempFilePrefix + i.ToString()))
                    {
                        ShowError("401");
                        break;
                    }

                    // True only for the viewer's own store in Player mode. The localStore setter
                    // switches the slot between its local and online button sets.
                    itemLocations[i].localStore = (mode == Mode.Player) && (playerID == "local");
                }
            }
            else
            {
                // The loading screen is still completed and released below, even on this path.
                Globals.levelManager.GoToLocation(failFallbackLevel);
            }

            //end loading screen
            loadingScreen.SetLoadingBarProgress(1);
            loadingScreen.RemoveWaitingObject(gameObject);

            //set shop level from online elevator
            OnlineElevator onlineElevator = FindObjectOfType<OnlineElevator>();
            if (onlineElevator)
            {
                // The elevator receives the field playerID, which stays "local" for the viewer's
                // own store. PullPlayerItems only changes its parameter copy.
                onlineElevator.SetShopFloor(playerID);
            }

            UI_PlayerStoreInfo uI_PlayerStoreInfo = FindObjectOfType<UI_PlayerStoreInfo>();
            if (uI_PlayerStoreInfo)
            {
                uI_PlayerStoreInfo.Init();
            }
        }

        /// <summary>
        /// Reads the current week index from the config asset, stores the challenge themes and
        /// deadline in Globals.lootLocker, finds the staff picks and the single winner of that
        /// week, and then downloads them in order. Each failed step shows its error code and stops
        /// without setting pullSuccessful.
        /// </summary>
        private IEnumerator PullChallengeWinners()
        {
            OnlineActionStatus status = new OnlineActionStatus();
            Dictionary<string, string> configAssetData = new Dictionary<string, string>();
            // Fills configAssetData with the config asset's key-value pairs. A missing map, an
            // empty map or a missing week_index all give error "210".
            yield return StartCoroutine(Globals.lootLocker.GetAssetKeyValuePairs(adminAssetID, configAssetData, status));

            if (!status.success)
            {
                ShowError("210");
                yield break;
            }

            // The placeholder "0" is always overwritten before use, because each path that lacks
            // week_index leaves the coroutine first.
            string weekIndex = "0";
            if(configAssetData.Count == 0)
            {
                ShowError("210");
                yield break;
            }

            if (!configAssetData.ContainsKey("week_index"))
            {
                ShowError("210");
                yield break;
            }

            weekIndex = configAssetData["week_index"];


            //get asset with this contest id
            status = new OnlineActionStatus();
            Dictionary<string, string> data = new Dictionary<string, string>();
            yield return StartCoroutine(Globals.lootLocker.GetAssetData(adminAssetID, data, false, status));

            if (!status.success)
            {
                ShowError("217");
                yield break;
            }

            // Both the index's theme and the next index's theme must exist. Example: week_index
            // "4" needs week_4_theme and week_5_theme.
            if (!data.ContainsKey("week_" + weekIndex + "_theme") || !data.ContainsKey("deadline") || !data.ContainsKey("week_" + (int.Parse(weekIndex) + 1).ToString() + "_theme"))
            {
                ShowError("219");
                yield break;
            }

            //set challenge data
            Globals.lootLocker.currentChallengeTheme = data["week_" + (int.Parse(weekIndex, CultureInfo.InvariantCulture) + 1).ToString() + "_theme"];
            Globals.lootLocker.lastChallengeTheme = data["week_" + int.Parse(weekIndex, CultureInfo.InvariantCulture).ToString() + "_theme"];

            // Parsed with the invariant culture, so the digits are read the same way under every
            // system locale.
            Globals.lootLocker.currentChallengeDeadlineMonth= int.Parse(data["deadline_month"], CultureInfo.InvariantCulture);
            Globals.lootLocker.currentChallengeDeadlineDay= int.Parse(data["deadline_day"], CultureInfo.InvariantCulture);

            Globals.lootLocker.currentChallengeIndex = int.Parse(weekIndex, CultureInfo.InvariantCulture) + 1;

            //get weekly picks
            status = new OnlineActionStatus();
            List<LootLockerCommonAsset> weeklyPicks = new List<LootLockerCommonAsset>();
            // Staff picks are the assets whose "staff_pick_<week>" filter equals "true". The
            // winner uses the same key with the value "winner".
            yield return StartCoroutine(Globals.lootLocker.GetAllAssetsByFilterValue(weeklyPicks, "staff_pick_" + weekIndex, "true", status));

            if (!status.success)
            {
                ShowError("305");
                yield break;
            }

            //loading screen
            UI_OnlineLoadingScreen loadingScreen = FindObjectOfType<UI_OnlineLoadingScreen>();
            loadingScreen.SetLoadingBarProgress(0.3f);

            if(!weeklyPicks.Any())
            {
                ShowError("211");
                yield break;
            }

            //pull weekly winner
            status = new OnlineActionStatus();
            List<LootLockerCommonAsset> weeklyWinners = new List<LootLockerCommonAsset>();
            yield return StartCoroutine(Globals.lootLocker.GetAllAssetsByFilterValue(weeklyWinners, "staff_pick_" + weekIndex, "winner", status));
            
            if (!status.success)
            {
                ShowError("305");
                yield break;
            }

            //loading screen
            loadingScreen.SetLoadingBarProgress(0.4f);

            // Exactly one winner is accepted; none or several give error "212".
            if (!weeklyWinners.Any() || weeklyWinners.Count() > 1)
            {
                ShowError("212");
                yield break;
            }

            //combine lists
            List<LootLockerCommonAsset> orderedWinners = new List<LootLockerCommonAsset>();
            // The winner is placed first so that it lands in slot 0, followed by the picks in the
            // order returned.
            orderedWinners.Add(weeklyWinners.ToList()[0]);
            orderedWinners.AddRange(weeklyPicks);

            //loading screen
            loadingScreen.SetLoadingBarProgress(0.5f);

            //pull objects into lists

            objectData = new List<WUserCreationBase>();

            for (int i = 0; i < orderedWinners.Count; i++)
            {
                // Example: a winner plus 6 picks gives 7 entries with a count of 5. Indexes 0 to 4
                // are downloaded, then index 5 shows error "215" and ends the loop.
                if(i >= weeklyWinnerCount)
                {
                    ShowError("215");
                    break;
                }

                //pull asset data
                //download the item
                status = new OnlineActionStatus();
                // Each download goes to tempFilePrefix plus i and is appended to objectData, so
                // download i matches orderedWinners[i].
                yield return StartCoroutine(catalogActions.PullItem(orderedWinners[i].id.ToString(), tempFilePrefix + i.ToString(), objectData, null, status));

                if (!status.success)
                {
                    ShowError("214");
                    yield break;
                }

                yield return null;

                //loading screen
                loadingScreen.SetLoadingBarProgress(0.5f + 0.5f * ((float)i / (float)orderedWinners.Count));
                // Set after each successful download, so one downloaded entry is enough for
                // LoadContent to fill the slots.
                pullSuccessful = true;
            }

            //store assets
            lootLockerAssets = orderedWinners;
        }

        /// <summary>
        /// For "local", this ensures an online session and swaps in the real player ID. It then
        /// reads that player's storage and fetches the asset and files for each of eight slot keys.
        /// Failed slots are logged and padded with null so positions stay aligned.
        /// </summary>
        IEnumerator PullPlayerItems(string playerID)
        {
            //loading screen
            UI_OnlineLoadingScreen loadingScreen = FindObjectOfType<UI_OnlineLoadingScreen>();
            loadingScreen.SetLoadingBarProgress(0.1f);

            OnlineActionStatus actionStatus = new OnlineActionStatus();

            if(playerID == "local")
            {
                //I am the owner of the store, manually log in
                if (string.IsNullOrEmpty(Globals.lootLocker.playerID))
                {
                    // A session is started only when no player ID is known yet, and its failure
                    // message is shown as is.
                    yield return StartCoroutine(Globals.lootLocker.StartOnlineSession(actionStatus));

                    if (!actionStatus.success)
                    {
                        ShowError(actionStatus.message);
                        yield break;
                    }
                }

                // This changes only the parameter. The field playerID stays "local", which
                // LoadContent and the elevator compare against.
                playerID = Globals.lootLocker.playerID;
            }

            //loading screen
            loadingScreen.SetLoadingBarProgress(0.3f);
            yield return null;

            //get player storage
            actionStatus = new OnlineActionStatus();
            Dictionary<string, string> playerStorageItems = new Dictionary<string, string>();
            // Fills playerStorageItems with the player's storage; a value for a key
            // "store_slot_<i>" is an asset ID.
            yield return StartCoroutine(Globals.lootLocker.GetPlayerStorage(playerID, playerStorageItems, actionStatus));

            if (!actionStatus.success)
            {
                ShowError(actionStatus.message);
                yield break;
            }
            yield return null;

            objectData = new List<WUserCreationBase>();
            lootLockerAssets = new List<LootLockerCommonAsset>();

            // The slots are numbered 0 to 7, with keys "store_slot_0" to "store_slot_7".
            int slotCount = 8;

            //get 8 keys
            for (int i = 0; i < slotCount; i++)
            {
                if (playerStorageItems.ContainsKey("store_slot_" + i.ToString()))
                {
                    OnlineActionStatus pullStatus = new OnlineActionStatus();
                    // The fetched asset is read back below as lootLockerAssets[i], so each earlier
                    // slot must have added exactly one entry.
                    yield return StartCoroutine(Globals.lootLocker.GetAsset(playerStorageItems["store_slot_" + i.ToString()], lootLockerAssets, pullStatus));

                    // On failure, both lists are padded with null up to index i, so later slots
                    // keep their positions and this one shows as empty.
                    if (!pullStatus.success)
                    {
                        Debug.LogError("Failed getting Asset for slot: " + i.ToString());
                        Debug.Log(pullStatus.message);
                        while (lootLockerAssets.Count <= i) lootLockerAssets.Add(null);
                        while (objectData.Count <= i) objectData.Add(null);
                        continue;
                    }

                    pullStatus = new OnlineActionStatus();
                    // Downloads only the "thumb" and "object" parts into the file named
                    // tempFilePrefix plus i.
                    yield return StartCoroutine(catalogActions.PullItem(lootLockerAssets[i], tempFilePrefix + i.ToString(), objectData, new string[] { "thumb", "object" }, pullStatus));

                    // Here the asset entry already exists, so only objectData needs padding.
                    if (!pullStatus.success)
                    {
                        Debug.LogError("Failed Pulling Item for slot: " + i.ToString());
                        Debug.Log(pullStatus.message);
                        while (objectData.Count <= i) objectData.Add(null);
                        continue;
                    }
                }
                else
                {
                    // A missing key is an empty slot; the null pair makes LoadFrom show the empty
                    // placeholder.
                    lootLockerAssets.Add(null);
                    objectData.Add(null);
                }

                //loading screen
                loadingScreen.SetLoadingBarProgress(0.3f + (i / 5) * slotCount);
                yield return null;
            }

            // Set even when every slot was empty or failed; per-slot failures are only logged.
            pullSuccessful = true;
        }

        /// <summary>
        /// Runs the catalog upload as a coroutine on this object, so a slot can wait for it through
        /// the controller.
        /// </summary>
        public IEnumerator Upload(int slotIndex, OnlineActionStatus status)
        {
            yield return StartCoroutine(catalogActions.DoUpload(slotIndex, status));
        }

        /// <summary>
        /// The message is either an error code string or a status message. Making the popup the
        /// avatar's interact object and starting the interaction directs the player's input to the
        /// popup.
        /// </summary>
        public void ShowError(string message, bool quitOnOk = true)
        {
            GameObject error = Instantiate(errorPrefab);
            error.GetComponent<UI_OnlineError>().Show(message, quitOnOk);
            Avatar.player0.SetInteractObject(error);
            Avatar.player0.StartInteraction();
        }

        /// <summary>
        /// Assigned to catalogActions.refreshFunction in Start. It looks the GUID up among custom
        /// objects first, then among patterns, and reloads the slot as a local asset, which needs
        /// no LootLocker asset.
        /// </summary>
        public void RefreshItemAfterUpload(int slotIndex, string itemGUID, string lootLockerAssetID)
        {
            //search in player content and pattern lookup
            WUserCreationBase creation = ContentManager.manager.customContentLookup.Find(itemGUID);

            if(creation == null)
            {
                creation = ContentManager.manager.customContentLookup.FindPattern(itemGUID);
            }

            itemLocations[slotIndex].LoadFrom(creation, slotIndex, true, this);

            UI_PlayerStoreInfo uI_PlayerStoreInfo = FindObjectOfType<UI_PlayerStoreInfo>();
            if (uI_PlayerStoreInfo)
            {
                uI_PlayerStoreInfo.Init();
            }
        }

        public void QuitAfterError()
        {
        }
    }
}
