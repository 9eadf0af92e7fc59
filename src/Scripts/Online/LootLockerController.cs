/*
 * Connects the game to LootLocker through a Steam login and moves player-made content and
 * key/value data between the local save folder and that backend. Most operations are coroutines
 * that report their result through an OnlineActionStatus passed in by the caller, who polls it;
 * failures carry short numeric code strings as the message. StartOnlineSession initialises the SDK
 * and runs Authenticate, which gets a Steam session ticket, hex-encodes it and verifies it with
 * LootLocker. It then starts a session and sets connected, playerID and playerIDInt. Most data
 * coroutines first run StartOnlineSession when connected is false, then turn each SDK callback
 * into a status and wait one frame at a time until it is done.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using LootLocker;
using LootLocker.Requests;
using System.IO;
using System;
using Dallalor.Core;
using Steamworks;
using Dallalor.Core.DataObjects;

namespace Dallalor.Online
{
    /// <summary>
    /// Kept as one persistent instance (see Awake); connected, playerID and the Steam ticket fields
    /// live on that instance and are shared by all of its coroutines.
    /// </summary>
    public class LootLockerController : MonoBehaviour
    {
        /// <summary>
        /// Registration for Steam's auth-ticket callback, held in a field so it stays alive until
        /// OnGetSteamAuthSessionTicketResponse has run.
        /// </summary>
        Callback<GetAuthSessionTicketResponse_t> steamGetAuthSessionTicketResponse;

        /// <summary>
        /// Buffer Steam writes the ticket into; it is sized to 1024 bytes before each request, and
        /// Authenticate hex-encodes the whole buffer.
        /// </summary>
        byte[] steamTicketBlob;
        HAuthTicket steamHAuthTicket;
        uint steamTicketSize;
        /// <summary>
        /// Completed by OnGetSteamAuthSessionTicketResponse and polled by Authenticate, which
        /// creates a fresh one before each ticket request.
        /// </summary>
        OnlineActionStatus steamAuthStatus;
        

        /// <summary>
        /// Becomes true only after both authentication and the session start succeed; each data
        /// coroutine checks it to decide whether to open a session first.
        /// </summary>
        [HideInInspector]
        public bool connected;
        /// <summary>
        /// Public uid from the session response; AssignCreatorCode writes it into creations.
        /// </summary>
        [HideInInspector]
        public string playerID;
        /// <summary>
        /// Numeric LootLocker player id from the session response; it stays -1 until a session has
        /// started.
        /// </summary>
        [HideInInspector]
        public int playerIDInt = -1;
        /// <summary>
        /// Takes effect only when running in the editor, where it selects stage mode at SDK init.
        /// </summary>
        [SerializeField]
        bool developerMode;

        /// <summary>
        /// Keys for the fixed backend assets that GetAssetIDForControlAsset resolves.
        /// </summary>
        public enum ControlAssetID
        {
            SeasonalContent,
            ActiveEvent
        }

        [HideInInspector]
        public string currentChallengeTheme;
        [HideInInspector]
        public string lastChallengeTheme;
        [HideInInspector]
        public int currentChallengeIndex = -1;
        [HideInInspector]
        public int currentChallengeDeadlineMonth = -1;
        [HideInInspector]
        public int currentChallengeDeadlineDay = -1;

        /// <summary>
        /// Keeps one controller alive across scene loads: if another instance already exists, this
        /// one's GameObject is destroyed.
        /// </summary>
        void Awake()
        {
            var allControllers = FindObjectsOfType<LootLockerController>();
            if (allControllers.Length > 1) Destroy(gameObject);
            DontDestroyOnLoad(gameObject);
        }

        // Helper to authenticate with LootLocker
        public IEnumerator Authenticate(OnlineActionStatus actionStatus)
        {
            //Get auth ticket
            float startTime = Time.time;
            // Waits up to 10 seconds of Time.time for the Steam wrapper to initialise, checking
            // once per frame.
            float currentTime = Time.time;
            while(!SteamManager.Initialized && currentTime - startTime < 10.0f)
            {
                currentTime = Time.time;
                yield return null;
            }

            // The full window is used up only when Steam never initialised in time; that case
            // fails with code 102 and a translated message.
            if (currentTime - startTime >= 10.0f)
            {
                actionStatus.Fail("102: " + Loc.Translate("error_steam_not_connected"));
                yield break;
            }

            // The callback must be registered and steamAuthStatus reset before the ticket request,
            // because Steam answers asynchronously through OnGetSteamAuthSessionTicketResponse.
            steamGetAuthSessionTicketResponse = Callback<GetAuthSessionTicketResponse_t>.Create(OnGetSteamAuthSessionTicketResponse);
            steamAuthStatus = new OnlineActionStatus();
            steamTicketBlob = new byte[1024];
            // Steam fills steamTicketBlob and reports the ticket's real length in steamTicketSize.
            steamHAuthTicket = SteamUser.GetAuthSessionTicket(steamTicketBlob, steamTicketBlob.Length, out steamTicketSize);

            // A second 10-second window, this time for the ticket callback; a timeout here also
            // reports 102.
            startTime = Time.time;
            currentTime = Time.time;
            //Wait for response callback
            while(!steamAuthStatus.isDone && (currentTime - startTime < 10.0f))
            {
                currentTime = Time.time;
                yield return null;
            }

            if (currentTime - startTime >= 10.0f)
            {
                actionStatus.Fail("102: " + Loc.Translate("error_steam_not_connected"));
                yield break;
            }

            // Steam answered with a result other than OK. Its name was stored as the status
            // message, which is logged before failing with 101.
            if(!steamAuthStatus.success)
            {
                Debug.LogError("Failed Getting Steam AuthTicket: ");
                Debug.LogError(steamAuthStatus.message);
                actionStatus.Fail("101");
                yield break;
            }

            Array.Resize(ref steamTicketBlob, (int)steamTicketBlob.Length);

            //Get Tick Hex
            var sb = new StringBuilder();
            // Each byte becomes two lowercase hex digits, so 0x0A gives "0a" and 0xFF gives "ff";
            // the 1024-byte buffer yields a 2048-character string.
            for (int i = 0; i < steamTicketBlob.Length; i++)
            {
                sb.AppendFormat("{0:x2}", steamTicketBlob[i]);
            }
            var steamTicketHex = sb.ToString();

            //Auth Ticket
            var lootLockerAuthStatus = new OnlineActionStatus();
            // Starting from false lets the retry loop below make its first attempt.
            lootLockerAuthStatus.success = false;
            var secondWait = new WaitForSeconds(1.0f);
            // Makes up to 10 verification attempts and stops after a callback has succeeded. Each
            // attempt waits for its callback and then pauses one second, so even a first-try
            // success costs one second.
            for (int attempts = 0; attempts < 10 && !lootLockerAuthStatus.success; attempts++)
            {
                LootLockerSDKManager.VerifyID(steamTicketHex, response =>
                {
                    if (response.success)
                    {
                        lootLockerAuthStatus.Succeed();
                    }
                    else
                    {
                        lootLockerAuthStatus.Fail(response.text);
                    }
                });

                while (!lootLockerAuthStatus.isDone)
                {
                    yield return null;
                }

                yield return secondWait;
            }

            // If verification never succeeded, the SDK text is logged and the caller gets code
            // 201.
            if (!lootLockerAuthStatus.success)
            {
                Debug.LogError("Failed Verifying User with LootLocker: ");
                Debug.LogError(lootLockerAuthStatus.message);
                actionStatus.Fail("201");
                yield break;
            }

            //Ready to start Session

            actionStatus.Succeed();
        }

        /// <summary>
        /// Steam callback for the ticket request. An OK result succeeds steamAuthStatus and any
        /// other result fails it; in both cases the result name is the message.
        /// </summary>
        private void OnGetSteamAuthSessionTicketResponse(GetAuthSessionTicketResponse_t pCallback)
        {
            if(pCallback.m_eResult == EResult.k_EResultOK)
            {
                steamAuthStatus.Succeed(pCallback.m_eResult.ToString());
            }
            else
            {
                steamAuthStatus.Fail(pCallback.m_eResult.ToString());
            }
        }

        // Connect with LootLocker
        public IEnumerator StartOnlineSession(OnlineActionStatus actionStatus)
        {
            //we're already connected
            if (connected)
            {
                // When already connected this succeeds at once, so callers can run it before every
                // operation without reconnecting.
                actionStatus.Succeed();
                yield break;
            }

            //start a session with lootlocker
            bool stageMode = false;

            // Stage mode is chosen when developerMode is set inside the editor, or when the
            // command line contains the LLStageMode argument; otherwise the live environment is
            // used.
            if (Application.isEditor && developerMode) stageMode = true;
            string[] args = Environment.GetCommandLineArgs();
            if (args.Contains("LLStageMode")) stageMode = true; ;

            // An init failure ends with code 100 before any Steam work starts.
            if (!LootLockerSDKManager.Init("YOUR_LOOTLOCKER_API_KEY", "1.0.0.0", LootLockerConfig.platformType.Steam, stageMode))
            {
                WSDebug.LogWarning("Initialising LootLocker Failed");
                actionStatus.Fail("100");
                yield break;
            }

            var sessionStatus = new OnlineActionStatus();

            // Authentication runs as its own coroutine. This one polls its status each frame and
            // passes on its failure message (102, 101 or 201) unchanged.
            StartCoroutine(Authenticate(sessionStatus));

            while (!sessionStatus.isDone)
            {
                yield return null;
            }

            if (!sessionStatus.success)
            {
                Debug.LogError("Session Start Failed: " + sessionStatus.message);
                actionStatus.Fail(sessionStatus.message);
                yield break;
            }

            sessionStatus = new OnlineActionStatus();

            // The Steam ID, converted to a string, is the identifier the LootLocker session is
            // started with.
            string userID = SteamUser.GetSteamID().ToString();
            sessionStatus.success = false;

            var secondWait = new WaitForSeconds(1.0f);

            // Same retry pattern as verification: up to 10 attempts, a one-second pause after each
            // one, stopping after the first success.
            for (int attempts = 0; attempts < 10 && !sessionStatus.success; attempts++)
            {
                LootLockerSDKManager.StartSession(userID, response =>
                {
                    if (response.success)
                    {
                        // Both ids are stored inside the callback before the status completes, so
                        // they are already set when the polling loop sees success.
                        playerID = response.public_uid;
                        playerIDInt = response.player_id;
                        sessionStatus.Succeed(response.public_uid);
                    }
                    else
                    {
                        sessionStatus.Fail(response.text);
                    }
                });

                while (!sessionStatus.isDone)
                {
                    yield return null;
                }

                yield return secondWait;
            }

            if (!sessionStatus.success)
            {
                Debug.LogError("Failed Starting Session with LootLocker: ");
                Debug.LogError(sessionStatus.message);
                actionStatus.Fail("201");
                yield break;
            }

            // Set only after both authentication and the session have succeeded.
            connected = true;

            actionStatus.Succeed();
        }

        /// <summary>
        /// Publishes a custom design as a LootLocker asset in four requests: create a candidate
        /// with descriptive filters, attach a thumbnail, attach the design file, then complete the
        /// candidate. On success the status message is the new asset id.
        /// </summary>
        public IEnumerator UploadPlayerCreation(GameObject customObject, OnlineActionStatus actionStatus, Dictionary<string, string> filters = null)
        {
            // Connects on demand; a failed session ends the upload with 201.
            if (!connected)
            {
                var sessionStatus = new OnlineActionStatus();
                StartCoroutine(StartOnlineSession(sessionStatus));
                while (!sessionStatus.isDone) yield return null;

                if (!sessionStatus.success)
                {
                    actionStatus.Fail("201");
                    yield break;
                }
            }

            // progress rises in steps (0.3, 0.4, 0.6, 0.9) as each stage finishes.
            actionStatus.progress = 0.3f;

            ItemBase item = customObject.GetComponent<ItemBase>();

            //check we have files to upload
            string location = Globals.savePath + "CustomDesigns/" + item.guid;
            // location is the save path plus the item guid without an extension; each file kind is
            // that path plus an extension taken from ContentManager.
            bool invalidFiles = false;

            //if it's an object we need a thumb and an object file
            if (!File.Exists(location + ContentManager.manager.customObjectExtension) && !File.Exists(location + ContentManager.manager.customPatternExtension))
            {
                // Neither an object file nor a pattern file exists for this guid.
                invalidFiles = true;
            }

            //if we're an object and we don't have a thumb exit
            if (File.Exists(location + ContentManager.manager.customObjectExtension) && !File.Exists(location + ContentManager.manager.customObjectThumbExtension))
            {
                // An object file exists without its thumbnail. Patterns are exempt from this check
                // because a thumbnail can be generated for them further down.
                invalidFiles = true;
            }

            if (invalidFiles)
            {
                WSDebug.Log("File to upload not found");
                // Missing files fail with 301 before anything is sent.
                actionStatus.Fail("301");
                yield break;
            }

            //upload file thumb
            var assetStatus = new OnlineActionStatus();
            int assetID = -1;

            // These filters describe the item: its lowercased type, its variant and, when set, its
            // blueprint id.
            var blueprintFilter = new Dictionary<string, string>();
            blueprintFilter.Add("type", item.type.ToString().ToLowerInvariant());
            blueprintFilter.Add("variation", item.variant);

            if (!string.IsNullOrEmpty(item.blueprintID))
            {
                blueprintFilter.Add("blueprint", item.blueprintID);
            }

            //specialise if we're a pattern
            Pattern pattern = item.GetComponent<Pattern>();

            // Patterns get a blueprint filter of their own: the guid of the item found for their
            // wearable mesh, or the lowercased area name when there is no mesh. The blueprint key
            // may be added only once, because Dictionary.Add throws on a duplicate key.
            if (pattern)
            {
                if (pattern.wearableMesh)
                {
                    var makePattern = ContentManager.manager.Search(pattern.wearableMesh);
                    if (makePattern)
                    {
                        blueprintFilter.Add("blueprint", makePattern.GetComponent<Item>().guid);
                    }
                    else
                    {
                        // If no item matches the mesh, the error is logged and the upload
                        // continues without this blueprint filter.
                        Debug.LogError("Couldn't find clothing prefab to attach information");
                    }
                }
                else
                {
                    blueprintFilter.Add("blueprint", pattern.area.ToString().ToLower());
                }
            }

            // GetAllAssetsByFilterValue and GetAssetsWithGUID later search on this guid filter.
            blueprintFilter.Add("guid", item.guid);
            blueprintFilter.Add("platform", "steam");

            // The candidate name defaults to the guid. It is replaced by the user's custom name
            // when the guid is a known custom object, or by the pattern's name when it is a known
            // pattern.
            string upLoadFileName = item.guid;
            //check if we have a user providing name
            WUserCreatedObject userCreation = ContentManager.manager.customContentLookup.Find(item.guid);
            if (userCreation != null)
            {
                upLoadFileName = userCreation.data.customName;
            }
            else if (ContentManager.manager.customContentLookup.FindPattern(item.guid) != null)
            {
                upLoadFileName = pattern.customName;
            }

            // Caller filters are merged last; a key already set above (type, variation, blueprint,
            // guid, platform) makes Add throw.
            if (filters != null)
            {
                foreach (var kp in filters)
                {
                    blueprintFilter.Add(kp.Key, kp.Value);
                }
            }

            // Creates the candidate; the id it returns is needed for every later file and update
            // call.
            LootLockerSDKManager.CreatingAnAssetCandidate(upLoadFileName, response =>
            {
                if (response.success)
                {
                    assetID = response.asset_candidate_id;
                    assetStatus.Succeed();
                }
                else
                {
                    assetStatus.Fail(response.text);
                }
            }, null, blueprintFilter);

            while(!assetStatus.isDone)
            {
                yield return null;
            }

            // A candidate creation failure maps to 202.
            if (!assetStatus.success)
            {
                Debug.LogError("Failed Creating Asset Candidate LootLocker: ");
                Debug.LogError(assetStatus.message);
                actionStatus.Fail("202");
                yield break;
            }

            actionStatus.progress = 0.4f;

            assetStatus = new OnlineActionStatus();

            // Objects and patterns use the same thumbnail path.
            string uploadThumb = location + ContentManager.manager.customObjectThumbExtension;

            //check if we need to create a thumb
            if (!File.Exists(uploadThumb) && !pattern)
            {
                // An item that is not a pattern and has no thumbnail cannot go on.
                WSDebug.Log("File to upload not found");
                actionStatus.Fail("301");
                yield break;
            }

            //take a snap shot of the pattern if we're a pattern
            if (!File.Exists(uploadThumb) && pattern)
            {
                // For a pattern without a thumbnail, the main texture of the pattern material is
                // encoded as PNG and written to the thumbnail path. The cast requires that texture
                // to be a Texture2D.
                byte[] bytes = ((Texture2D)pattern.patternMaterial.mainTexture).EncodeToPNG();

                try
				{
                    File.WriteAllBytes(uploadThumb, bytes);
                }
                catch (Exception e)
				{
                    // A write failure ends the upload with 301-a.
                    Console.WriteLine(e);
                    WSDebug.Log("Failed creating dynamic thumb");
                    actionStatus.Fail("301-a");
                    yield break;
                }
            }

            // Rechecked after the optional write, so both paths continue only with a thumbnail on
            // disk.
            if (!File.Exists(uploadThumb))
            {
                WSDebug.Log("File to upload not found");
                actionStatus.Fail("301");
                yield break;
            }

            //add thumb to candidate
            LootLockerSDKManager.AddingFilesToAssetCandidates(assetID, uploadThumb, "thumb", LootLockerEnums.FilePurpose.PRIMARY_THUMBNAIL, response  =>
            {
                if (response.success)
                {
                    assetStatus.Succeed();
                }
                else
                {
                    assetStatus.Fail(response.text);
                }
            });

            while (!assetStatus.isDone)
            {
                yield return null;
            }

            // A thumbnail attach failure maps to 203.
            if (!assetStatus.success)
            {
                Debug.LogError("Failed Adding Thumbnail: ");
                Debug.LogError(assetStatus.message);
                actionStatus.Fail("203");
                yield break;
            }

            actionStatus.progress = 0.6f;

            assetStatus = new OnlineActionStatus();

            // The object file is preferred, and the pattern file is used when it is absent; the
            // earlier check ensured that one of them existed.
            string uploadObject = location + ContentManager.manager.customObjectExtension;

            if (!File.Exists(uploadObject)) uploadObject = location + ContentManager.manager.customPatternExtension;

            // Attached with purpose FILE. GetAssetData picks the main file out by a purpose tag of
            // this kind.
            LootLockerSDKManager.AddingFilesToAssetCandidates(assetID, uploadObject, "object", LootLockerEnums.FilePurpose.FILE, response =>
            {
                if (response.success)
                {
                    assetStatus.Succeed();
                }
                else
                {
                    assetStatus.Fail(response.text);
                }
            });

            while (!assetStatus.isDone)
            {
                yield return null;
            }

            // A design file attach failure maps to 204.
            if (!assetStatus.success)
            {
                Debug.LogError("Failed Adding User Object: ");
                Debug.LogError(assetStatus.message);
                actionStatus.Fail("204");
                yield break;
            }

            actionStatus.progress = 0.9f;

            assetStatus = new OnlineActionStatus();

            //we have everything we need, start process save
            LootLockerSDKManager.UpdatingAnAssetCandidate(assetID, true, response  =>
            {
                // After completion succeeds, assetID switches from the candidate id to the
                // published asset id. asset_id is nullable, and .Value is read only on success.
                if (response.success)
                {
                    assetID = response.asset_candidate.asset_id.Value;
                    assetStatus.Succeed();
                }
                else
                {
                    assetStatus.Fail(response.text);
                }
            });

            while (!assetStatus.isDone)
            {
                yield return null;
            }

            // A completion failure maps to 205.
            if (!assetStatus.success)
            {
                Debug.LogError("Failed Setting Object as Complete: ");
                Debug.LogError(assetStatus.message);
                actionStatus.Fail("205");
                yield break;
            }

            actionStatus.Succeed(assetID.ToString());
        }

        /// <summary>
        /// Writes one key/value pair to the current player's storage, creating or overwriting it.
        /// isPublic decides whether the pair is public, the kind of pair GetPlayerStorage reads.
        /// </summary>
        public IEnumerator SetPlayerStorageKeyValue(string setKey, string setValue, bool isPublic, OnlineActionStatus actionStatus)
        {
            if (!connected)
            {
                var sessionStatus = new OnlineActionStatus();
                StartCoroutine(StartOnlineSession(sessionStatus));
                while (!sessionStatus.isDone) yield return null;

                if (!sessionStatus.success)
                {
                    actionStatus.Fail("201");
                    yield break;
                }
            }

            LootLockerGetPersistentStorageRequest request = new LootLockerGetPersistentStorageRequest();

            request.AddToPayload(new LootLockerPayload{ key = setKey, value = setValue, is_public = isPublic });

            var changeStatus = new OnlineActionStatus();

            LootLockerSDKManager.UpdateOrCreateKeyValue(request, response =>
            {
                if(response.success)
                {
                    changeStatus.Succeed();
                }
                else
                {
                    changeStatus.Fail(response.text);
                }
            });

            while (!changeStatus.isDone)
            {
                yield return null;
            }

            if (!changeStatus.success)
            {
                Debug.LogError("Failed Setting Key Value Data: ");
                Debug.LogError(changeStatus.message);
                // A write failure maps to 206.
                actionStatus.Fail("206");
                yield break;
            }

            actionStatus.Succeed();
        }

        /// <summary>
        /// Reads another player's public key/value pairs into result; the playerID parameter hides
        /// the field with the same name. result must not already hold any of the returned keys,
        /// because Add throws on a duplicate.
        /// </summary>
        public IEnumerator GetPlayerStorage(string playerID, Dictionary<string,string> result, OnlineActionStatus actionStatus)
        {
            if (!connected)
            {
                var sessionStatus = new OnlineActionStatus();
                StartCoroutine(StartOnlineSession(sessionStatus));
                while (!sessionStatus.isDone) yield return null;

                if (!sessionStatus.success)
                {
                    actionStatus.Fail("201");
                    yield break;
                }
            }

            var pullStatus = new OnlineActionStatus();

            LootLockerSDKManager.GetOtherPlayersPublicKeyValuePairs(playerID, response =>
            {
                if(response.success)
                {
                    foreach(var pair in response.payload)
                    {
                        result.Add(pair.key, pair.value);
                    }

                    pullStatus.Succeed();
                }
                else
                {
                    pullStatus.Fail(response.text);
                }
            });

            while (!pullStatus.isDone)
            {
                yield return null;
            }

            if(!pullStatus.success)
            {
                Debug.LogError("Failed Getting public data: ");
                Debug.LogError(pullStatus.message);
                // A failure maps to 207, the same code GetAsset and GetAssetData use.
                actionStatus.Fail("207");
                yield break;
            }

            actionStatus.Succeed();
        }

        /// <summary>
        /// Fetches one asset by id and appends it to outAssets. A success response with no assets
        /// counts as a failure.
        /// </summary>
        public IEnumerator GetAsset(string assetID, List<LootLockerCommonAsset> outAssets, OnlineActionStatus actionStatus)
        {
            if (!connected)
            {
                var sessionStatus = new OnlineActionStatus();
                StartCoroutine(StartOnlineSession(sessionStatus));
                while (!sessionStatus.isDone) yield return null;

                if (!sessionStatus.success)
                {
                    actionStatus.Fail("201");
                    yield break;
                }
            }

            var pullStatus = new OnlineActionStatus();
            LootLockerSDKManager.GetAssetsById(new string[] { assetID }, (LootLockerAssetResponse response) =>
            {
                if (response.success && response.assets.Any())
                {
                    pullStatus.Succeed();
                    outAssets.Add(response.assets[0]);
                }
                else
                {
                    pullStatus.Fail(response.text);
                }
            });

            while (!pullStatus.isDone)
            {
                yield return null;
            }

            if (!pullStatus.success)
            {
                Debug.LogError("Failed Asset: ");
                Debug.LogError(pullStatus.message);
                actionStatus.Fail("207");
                yield break;
            }

            actionStatus.Succeed();
        }

        /// <summary>
        /// Flattens one asset into string entries in data: file URLs, the creator uid and the
        /// asset's storage pairs. requiresTags chooses how the files are keyed.
        /// </summary>
        public IEnumerator GetAssetData(string assetID, Dictionary<string, string> data, bool requiresTags, OnlineActionStatus actionStatus)
        {
            if (!connected)
            {
                var sessionStatus = new OnlineActionStatus();
                StartCoroutine(StartOnlineSession(sessionStatus));
                while (!sessionStatus.isDone) yield return null;

                if (!sessionStatus.success)
                {
                    actionStatus.Fail("201");
                    yield break;
                }
            }

            var pullStatus = new OnlineActionStatus();
            LootLockerSDKManager.GetAssetsById(new string[] { assetID }, (LootLockerAssetResponse response) =>
            {
                if (response.success && response.assets.Any())
                {
                    if (response.assets[0].files.Any())
                    {
                        int index = 0;
                        foreach (var file in response.assets[0].files)
                        {
                            // With requiresTags, files are keyed by purpose tag: the primary
                            // thumbnail becomes "thumb" and the main file "object". A file with no
                            // tags fails with 216 and ends the callback, leaving any entries
                            // already added in data.
                            if (requiresTags)
                            {
                                if (file.tags == null)
                                {
                                    pullStatus.Fail("216");
                                    return;
                                }
                                else
                                {
                                    if (file.tags.Contains("purpose:PRIMARY_THUMBNAIL")) data.Add("thumb", file.url);
                                    if (file.tags.Contains("purpose:FILE")) data.Add("object", file.url);
                                }
                            }
                            else
                            {
                                // Without requiresTags, only untagged files are kept, named by
                                // their position among all files. For files [tagged, untagged,
                                // untagged] the keys are url_1 and url_2.
                                if (file.tags == null)
                                {
                                    data.Add("url_" + index.ToString(), file.url);
                                }
                            }

                            index++;
                        }

                        //data
                        if (response.assets[0].asset_candidate != null)
                        {
                            // The creator uid is available only when the asset still carries its
                            // candidate record.
                            data.Add("creator", response.assets[0].asset_candidate.created_by_player_uid);
                        }
                        
                        // Storage pairs share the dictionary with the file keys, so a storage key
                        // named thumb, object or creator makes Add throw.
                        if(response.assets[0].storage != null)
                        {
                            foreach (var keyValue in response.assets[0].storage)
                            {
                                data.Add(keyValue.key, keyValue.value);
                            }
                        }

                        pullStatus.Succeed();
                    }
                    else
                    {
                        // An asset with no files fails with 207.
                        pullStatus.Fail("207");
                    }
                }
                else
                {
                    pullStatus.Fail(response.text);
                }
            });

            while (!pullStatus.isDone)
            {
                yield return null;
            }

            // Whatever the inner message was (216, 207 or SDK text), the caller sees only 207; the
            // detail goes to the log.
            if (!pullStatus.success)
            {
                Debug.LogError("Failed Getting public data: ");
                Debug.LogError(pullStatus.message);
                actionStatus.Fail("207");
                yield break;
            }

            actionStatus.Succeed();
        }

        /// <summary>
        /// Copies one asset's storage pairs into pairs. An asset whose storage is missing or empty
        /// fails.
        /// </summary>
        public IEnumerator GetAssetKeyValuePairs(string assetID, Dictionary<string,string> pairs, OnlineActionStatus actionStatus)
        {
            if (!connected)
            {
                var sessionStatus = new OnlineActionStatus();
                StartCoroutine(StartOnlineSession(sessionStatus));
                while (!sessionStatus.isDone) yield return null;

                if (!sessionStatus.success)
                {
                    actionStatus.Fail("201");
                    yield break;
                }
            }

            var getStatus = new OnlineActionStatus();
            LootLockerSDKManager.GetAssetsById(new string[] { assetID }, response =>
            {
                if (response.success && response.assets.Any())
                {
                    if (response.assets[0].storage != null && response.assets[0].storage.Length > 0)
                    {
                        foreach(var keyValue in response.assets[0].storage)
                        {
                            pairs.Add(keyValue.key, keyValue.value);
                        }

                        getStatus.Succeed();
                    }
                    else
                    {
                        getStatus.Fail("209");
                    }
                }
                else
                {
                    getStatus.Fail(response.text);
                }
            });

            //loop until done
            while (!getStatus.isDone)
            {
                yield return null;
            }

            if (!getStatus.success)
            {
                Debug.LogError("Failed Key Value Data: ");
                Debug.LogError(getStatus.message);
                // Every failure reaches the caller as 209.
                actionStatus.Fail("209");
                yield break;
            }

            actionStatus.Succeed();
        }

        /// <summary>
        /// Collects every asset whose filter filterKey equals filterValue into assets. It fetches a
        /// first page of 10, then follow-up pages until an empty page arrives.
        /// </summary>
        public IEnumerator GetAllAssetsByFilterValue(List<LootLockerCommonAsset> assets, string filterKey, string filterValue, OnlineActionStatus actionStatus)
        {
            if (!connected)
            {
                var sessionStatus = new OnlineActionStatus();
                StartCoroutine(StartOnlineSession(sessionStatus));
                while (!sessionStatus.isDone) yield return null;

                if (!sessionStatus.success)
                {
                    actionStatus.Fail("201");
                    yield break;
                }
            }

            var getStatus = new OnlineActionStatus();

            // The page size is 10 for the first request and for each following one.
            int count = 10;
            System.Action<LootLockerAssetResponse> callback = (LootLockerAssetResponse response) =>
            {
                if (response.success)
                {
                    if (response.assets.Length > 0)
                    {
                        assets.AddRange(response.assets);
                        getStatus.Succeed();
                    }
                    else
                    {
                        // When the first page has no match or the request fails, the status fails
                        // with 305, and the caller sees 205.
                        getStatus.Fail("305");
                    }
                }
                else
                {
                    getStatus.Fail("305");
                }
            };
            bool include = true;
            Dictionary<string, string> filters = new Dictionary<string, string>();
            filters.Add(filterKey, filterValue);
            LootLockerSDKManager.GetAssetListWithCount(count, callback, null, include, filters);
           

            while(!getStatus.isDone)
            {
                yield return null;
            }

            if (!getStatus.success)
            {
                Debug.LogError("Failed Getting First Asset List: ");
                Debug.LogError(getStatus.message);
                actionStatus.Fail("205");
                yield break;
            }

            //reset
            getStatus = new OnlineActionStatus();

            // updateTarget is a signal between frames. It starts non-null so the loop runs, is
            // cleared before each request and is set again only when a successful page arrives. A
            // page with results keeps the loop going, an empty page completes getStatus, and a
            // failed request completes it with 306.
            LootLockerResponse updateTarget = new LootLockerResponse();

            while (!getStatus.isDone && updateTarget != null)
            {
                updateTarget = null;
                count = 10;
                callback = (LootLockerAssetResponse response) =>
                {
                    if (response.success)
                    {
                        updateTarget = response;

                        if (response.assets.Length > 0)
                        {
                            foreach (var ass in response.assets)
                            {
                                // Assets already collected are skipped by id, so overlapping pages
                                // add no duplicates; each check scans the whole list.
                                if (assets.Count(a => a.id == ass.id) <= 0) assets.Add(ass);
                            }
                        }
                        else
                        {
                            getStatus.Succeed();
                        }
                    }
                    else
                    {
                        getStatus.Fail("306");
                    }
                };
                include = true;
                filters = new Dictionary<string, string>();
                filters.Add(filterKey, filterValue);
                LootLockerSDKManager.GetAssetNextList(count, callback, null, include, filters);

                // Waits until the callback has either delivered a page or completed the status.
                while (updateTarget == null && !getStatus.isDone)
                {
                    yield return null;
                }

                // Lets one extra frame pass before the next page request.
                yield return null;
            }

            if (!getStatus.success)
            {
                Debug.LogError("Failed Getting Asset List: ");
                Debug.LogError(getStatus.message);
                // A paging failure maps to 306.
                actionStatus.Fail("306");
                yield break;
            }

            actionStatus.Succeed();
        }

        /// <summary>
        /// Uses the same paging scheme as GetAllAssetsByFilterValue, but lists only assets created
        /// by the given numeric player id, and an empty first page counts as a success.
        /// </summary>
        public IEnumerator GetAllAssetsCreatedByPlayer(int playerID, List<LootLockerCommonAsset> assets, OnlineActionStatus actionStatus)
        {
            if (!connected)
            {
                var sessionStatus = new OnlineActionStatus();
                StartCoroutine(StartOnlineSession(sessionStatus));
                while (!sessionStatus.isDone) yield return null;

                if (!sessionStatus.success)
                {
                    actionStatus.Fail("201");
                    yield break;
                }
            }

            var getStatus = new OnlineActionStatus();
            int count = 10;
            LootLockerSDKManager.GetAssetListWithCount(count, (response) =>
            {
                if (response.success)
                {
                    if (response.assets.Length > 0)
                    {
                        assets.AddRange(response.assets);
                        getStatus.Succeed();
                    }
                    else
                    {
                        getStatus.Succeed();
                    }
                }
                else
                {
                    getStatus.Fail("305");
                }
            }, null, true, null, playerID);


            while (!getStatus.isDone)
            {
                yield return null;
            }

            if (!getStatus.success)
            {
                Debug.LogError("Failed Getting First Asset List: ");
                Debug.LogError(getStatus.message);
                actionStatus.Fail("205");
                yield break;
            }

            // When the list is still empty after the first page there is nothing to page through,
            // so the caller gets success right away.
            if(getStatus.success && assets.Count == 0)
            {
                actionStatus.Succeed();
                yield break;
            }

            //reset
            getStatus = new OnlineActionStatus();

            LootLockerResponse updateTarget = new LootLockerResponse();

            while (!getStatus.isDone && updateTarget != null)
            {
                updateTarget = null;

                LootLockerSDKManager.GetAssetNextList(10, (response) =>
                {
                    if (response.success)
                    {
                        updateTarget = response;

                        if (response.assets.Length > 0)
                        {
                            foreach (var ass in response.assets)
                            {
                                if (assets.Count(a => a.id == ass.id) <= 0) assets.Add(ass);
                            }
                        }
                        else
                        {
                            getStatus.Succeed();
                        }
                    }
                    else
                    {
                        getStatus.Fail("306");
                    }
                }, null, true, null, playerID);

                while (updateTarget == null && !getStatus.isDone)
                {
                    yield return null;
                }

                yield return null;
            }

            if (!getStatus.success)
            {
                Debug.LogError("Failed Getting Asset List: ");
                Debug.LogError(getStatus.message);
                actionStatus.Fail("306");
                yield break;
            }

            actionStatus.Succeed();
        }

        public IEnumerator AddFiltersToAsset(string assetID, Dictionary<string, string> keyFilters, OnlineActionStatus status)
        {
            // Rebuilds an asset's filters with extra key/value pairs and writes them back by
            // updating the asset's candidate, keeping its name and storage. GetAsset runs inline
            // by yielding its iterator, and it also handles connecting.
            var assetGetStatus = new OnlineActionStatus();

            var assets = new List<LootLockerCommonAsset>();

            yield return GetAsset(assetID, assets, assetGetStatus);

            if(!assetGetStatus.success)
            {
                status.Fail(assetGetStatus.message);
                yield break;
            }

            // GetAsset added exactly one asset to this new list on success, so index 0 is that
            // asset.
            string assetName = assets[0].name;

            var storageFilters = new Dictionary<string, string>();
            foreach (var pair in assets[0].storage)
            {
                storageFilters.Add(pair.key, pair.value);
            }

            
            // Existing filters are copied first and the new ones appended. A new key that matches
            // an existing filter name makes Add throw, so this can add filters but cannot change
            // existing ones.
            Dictionary<string, string> lootLockerFilters = new Dictionary<string, string>();
            foreach(var filterPair in assets[0].filters)
            {
                lootLockerFilters.Add(filterPair.name, filterPair.value);
            }

            foreach(var newFilter in keyFilters)
            {
                lootLockerFilters.Add(newFilter.Key, newFilter.Value);
            }

            // The update sends the unchanged name and storage together with the merged filters,
            // and its callback completes the caller's status directly.
            LootLockerSDKManager.UpdatingAnAssetCandidate(assets[0].id, true, response =>
            {
                if(response.success)
                {
                    status.Succeed();
                }
                else
                {
                    status.Fail(response.text);
                }
            }, assetName, storageFilters, lootLockerFilters);

            // status is the caller's own object, finished by the callback above, so no separate
            // success step follows the wait.
            while(!status.isDone)
            {
                yield return null;
            }
        }

        //Maintaining some duplicate older names.
        public IEnumerator GetAssetsWithGUID(string guid, List<LootLockerCommonAsset> outAssets, OnlineActionStatus status)
        {
            // Searches on the guid filter that UploadPlayerCreation attaches, so it finds the
            // uploads of one design.
            yield return StartCoroutine(GetAllAssetsByFilterValue(outAssets, "guid", guid, status));
        }

        /// <summary>
        /// Not a coroutine: it returns at once and completes status from the callback, which the
        /// caller must poll. Unlike the coroutines, it does not start a session first. Any request
        /// failure reports 501.
        /// </summary>
        public void GetMessages(List<LootLockerGMMessage> messages, OnlineActionStatus status)
        {
            LootLockerSDKManager.GetMessages(response =>
            {
                if (response.success)
                {
                    if (response.messages.Length > 0)
                    {
                        messages.AddRange(response.messages);
                    }

                    status.Succeed();
                }
                else
                {
                    status.Fail("501");
                }
            });
        }

        /// <summary>
        /// Maps each control asset to a fixed asset id for use with the asset lookups; a value
        /// outside the enum falls to the default branch.
        /// </summary>
        public string GetAssetIDForControlAsset(ControlAssetID id)
        {
            switch(id)
            {
                case ControlAssetID.SeasonalContent:
                    return "8a565d65-4a9e-4820-87ac-3f3924d8881d";
                case ControlAssetID.ActiveEvent:
                    return "d7db860c-f6de-44ec-b0f3-b86526af9729";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Stamps this player's public uid onto a user creation: always into creatorHistory[0], and
        /// into originalCreator as well when the creation is marked original. Only object and
        /// pattern creations are handled; other types return at once.
        /// </summary>
        public IEnumerator AssignCreatorCode(WUserCreationBase creation)
        {
            WUserCreation creationData;

            if (creation is WUserCreatedObject)
            {
                creationData = (creation as WUserCreatedObject).data;
            }
            else if(creation is WUserPattern)
            {
                creationData = (creation as WUserPattern).data;
            }
            else
            {
                yield break;
            }

            // When already connected the fields are set at once. The not-connected branch below is
            // then skipped, because connected stays true.
            if (this.connected)
            {
                // creatorHistory must already hold at least one entry, since index 0 is read and
                // written.
                if (creationData.creatorHistory[0] != this.playerID)
                {
                    creationData.creatorHistory[0] = this.playerID;
                }

                if (creationData.isOriginal)
                {
                    // originalCreator is read from Globals.lootLocker, while creatorHistory uses
                    // this instance's playerID.
                    creationData.originalCreator = Globals.lootLocker.playerID;
                }
            }

            // Otherwise a session is started and awaited first. If it fails, the creation is left
            // as it was and nothing reports the failure.
            if (!this.connected)
            {
                var status = new OnlineActionStatus();
                yield return StartCoroutine(Globals.lootLocker.StartOnlineSession(status));

                if (status.success)
                {
                    if (creationData.creatorHistory[0] != this.playerID)
                    {
                        creationData.creatorHistory[0] = this.playerID;
                    }

                    if (creationData.isOriginal)
                    {
                        creationData.originalCreator = Globals.lootLocker.playerID;
                    }
                }
            }
        }
    }
}
