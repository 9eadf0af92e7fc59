/*
 * Scene bootstrap MonoBehaviour. Awake creates any missing core managers from prefabs. Start adds
 * the input and online controllers, the loading screen and the player, loads the save, picks the
 * username, then starts the SetupLevel coroutine. SetupLevel loads the GameLocation, brings up
 * lighting and audio, waits up to ten seconds for the shop controller, places the avatar, and
 * initializes GameEvent components one per frame. It then waits on online events before running
 * the loading screen transition. Update advances worldTime every frame, and Quit saves through
 * PreQuitSave before exiting; cursors, mail and the pause menu are small helpers.
 */
using FMOD.Studio;
using FMODUnity;
using Dallalor.Core.DataObjects;
using Dallalor.Online;
using Dallalor.Player;
using Dallalor.Quests;
using Dallalor.Script.Seasonal;
using Dallalor.Shopping;
using Dallalor.UI;
using Dallalor.UICore;
using Dallalor.World;
using Rewired;
using Steamworks;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dallalor.Core
{
    public class GameManager : MonoBehaviour
    {
        #region Variables
        public BuildInfo buildInfo;

        public WorldInfo _worldInfo;

        /// <summary>
        /// Read-only view of the world clock's playtime; PreQuitSave writes it into playerSettings.
        /// </summary>
        public int playTime => worldTime.playtime;

        [SerializeField]
        private GameObject contentManagerPrefab;

        [SerializeField]
        private GameObject lootLockerControllerPrefab;

        [SerializeField]
        private GameObject rewiredPrefab; //this is for initializing the input manager and system settings

        private UI_LoadingScreen loadingScreen;
        [HideInInspector]
        public bool loadingFailed;

        [SerializeField]
        private GameObject loadingScreenPrefab;
        [SerializeField]
        private GameObject pauseMenuPrefab;

        public SettingsList instanceSettings;

        public StatsManager statsManager;

        public SettingsList progressTracker = null;
        [SerializeField]
        private SettingsList playerSettings;

        [SerializeField]
        private GameObject audioManagerPrefab;

        public TownRatingObject townRatingObject;
        public WorldTime worldTime;

        [SerializeField]
        private CalendarEventManager _calendarEventManager;

        private Coroutine settingsUpdater = null;
        private Coroutine autoSave = null;

        [SerializeField]
        private List<StringTexture> cursors;
        /// <summary>
        /// Built lazily from cursors on the first SetCursor call; a duplicate text key in cursors
        /// makes Dictionary.Add throw there.
        /// </summary>
        private Dictionary<string, Texture2D> cursorLookup;

        private List<SettingsList> settingsLists = null;

        private EventInstance audioSnapShot;

        [SerializeField]
        private GameObject saveUI;

        /// <summary>
        /// Set once PreQuitSave starts saving; Quit checks it so repeated calls do not start
        /// another save.
        /// </summary>
        private bool quitting = false;
        private Coroutine timeRoutine = null;

        [HideInInspector]
        public bool levelLoaded = false;

        [SerializeField]
        private MailInbox mailInbox;

        [SerializeField]
        private GameObject lightingManagerPrefab;

        [Header("To Spawn if not present")]
        [SerializeField]
        private GameObject playerPrefab;

        [SerializeField]        
        private GameObject steamManager;

        [SerializeField]
        private GameObject levelManagerPrefab;
        [SerializeField]
        private GameObject saveManager2Prefab;
        [SerializeField]
        private GameObject uiManagerPrefab;
        [SerializeField]
        private GameObject tutorialPrefab;
        [SerializeField]
        private GameObject narrativeManagerPrefab;

        [Header("Action Icons")]
        public ActionIconLookup actionIconLookup;

        [SerializeField]
        private GameObject onlineLoadingScreenPrefab;
        #endregion

        #region Inits
        /// <summary>
        /// Awake runs before any Start in the scene, so these managers exist by the time Start
        /// below uses them. Checking with FindObjectOfType first reuses a manager already in the
        /// scene instead of duplicating it.
        /// </summary>
        private void Awake()
        {
            if (!FindObjectOfType<SaveManager>())
            {
                Instantiate(saveManager2Prefab);
            }

            if (!FindObjectOfType<LevelManager>())
            {
                Instantiate(levelManagerPrefab);
            }

            if (!FindObjectOfType<ContentManager>())
            {
                Instantiate(contentManagerPrefab);
            }

            if (!FindObjectOfType<UIManager>())
            {
                Instantiate(uiManagerPrefab);
            }

            if(!FindObjectOfType<TutorialManager>())
            {
                Instantiate(tutorialPrefab);
            }

            if (!FindObjectOfType<NarrativeManager>())
            {
                Instantiate(narrativeManagerPrefab);
            }
        }

        //setup the input manager
        private void Start()
        {
            if(!FindObjectOfType<InputManager>())
            {
                Instantiate(rewiredPrefab);
            }

            if(!FindObjectOfType<LootLockerController>())
            {
                Instantiate(lootLockerControllerPrefab);
            }

            // Stops any coroutine already running on this component before SetupLevel is started
            // further down.
            this.StopAllCoroutines();

            loadingScreen = FindObjectOfType<UI_LoadingScreen>();
            if (!loadingScreen)
                loadingScreen = Instantiate(loadingScreenPrefab).GetComponent<UI_LoadingScreen>();

            loadingScreen.Reset();
            
            if (!Avatar.player0)
                Instantiate(playerPrefab);

            // If loading the save fails, the LoadError scene is loaded and the rest of setup,
            // including SetupLevel, is skipped.
            if (!Globals.saveManager.Load())
            {
                SceneManager.LoadScene("LoadError");
                return;
            }

            if(FindObjectsOfType<SteamManager>().Length==0)
                Instantiate(steamManager);

            // Do not override name when developing
            if (playerSettings.Get("username") != "null")
            {
                Globals.username = playerSettings.Get("username");
            }
            else
            {
                if (SteamManager.Initialized)
                {
                    Globals.username = SteamFriends.GetPersonaName();
                }
            }

            // StartCoroutine runs SetupLevel only up to its first yield, so the calls below run in
            // this frame, before the level has finished loading.
            StartCoroutine(SetupLevel());

            Avatar.player0.customization.Init();

            SetCursor("default");

            _calendarEventManager.Init();
            actionIconLookup.Init();
        }
        #endregion

        #region Update
        private void Update()
        {
            float deltaTime = Time.deltaTime;
            // Uses scaled deltaTime, so the world clock stops while Time.timeScale is 0 and also
            // while this component is disabled.
            worldTime.UpdateTime(deltaTime);
        }

        #endregion

        #region Load Level
        private IEnumerator SetupLevel()
        {
            // Expects the scene to contain a GameLocation; its locationData is passed to the audio
            // manager below.
            var location = FindObjectOfType<GameLocation>();
            var locationData = location.locationData;

            WaitForEndOfFrame wait = new WaitForEndOfFrame();

            yield return StartCoroutine(location.Load());

            // If loading did not set loaded, setup ends here and the loading screen never
            // transitions.
            if (!FindObjectOfType<GameLocation>().loaded)
                yield break;

            var mailbox = FindObjectOfType<Mailbox>();
            // Mail is checked for new letters only when the scene has a Mailbox object.
            if (mailbox)
            {
                mailInbox.CheckForNew();
                mailbox.SetNotificationVisible();
            }


            if(FindObjectOfType<LightingManager>() == null)
            {
                Instantiate(lightingManagerPrefab);
            }

            FindObjectOfType<LightingManager>().LevelLoaded();

            if (!Globals.audioManager)
            {
                var audioManager = Instantiate(audioManagerPrefab).GetComponent<AudioManager>();
                Globals.audioManager.LevelExit(locationData); // new location is assumed to be a playable area
            }

            // Skipped when the audio manager already reports loadCompleted.
            if (!Globals.audioManager.loadCompleted)
                Globals.audioManager.LevelLoaded(locationData);

            // Must update player/dog positions only after all states are refreshed
            var shopController = FindObjectOfType<ShopController>();

            // Polls once per end of frame, summing deltaTime, and gives up after 10 seconds. At 60
            // fps that is about 600 frames, after which a warning is logged and setup continues
            // anyway.
            float shopWait = 0f;
            if(shopController)
            {
                while (!shopController.loaded && shopWait < 10f)
                {
                    shopWait += Time.deltaTime;
                    yield return wait;
                }

                if(shopWait >= 10f)
                {
                    WSDebug.LogWarning("Waiting for shop controller took too long >10s");
                }
            }

            location.PlaceAvatar();

            if(NarrativeManager.instance.activeCutscene)
            {
                NarrativeManager.instance.activeCutscene.LevelLoaded();
            }

            // levelLoaded turns true after the avatar is placed, but before game events are
            // initialized and the loading screen transitions.
            levelLoaded = true;

            var doorHelper = FindObjectOfType<SleepDoorHelper>();
            if(doorHelper)
            {
                doorHelper.LevelLoaded();
            }

            var eventComponents = FindObjectsOfType<GameEvent>();
            // Any GameEvent flagged onlineEventCheck brings up the online loading screen before
            // events are initialized.
            var onlineEvents = eventComponents.Where(e => e.onlineEventCheck);
            if(onlineEvents.Count() > 0)
                Instantiate(onlineLoadingScreenPrefab);

            // Each event is initialized with false and followed by a one-frame wait, so n events
            // take at least n frames.
            foreach(GameEvent eventComponent in eventComponents)
            {
                eventComponent.Init(false); 
                yield return wait;
            }

            float onlineWaitedTime = 0f;

            if(onlineEvents.Count() > 0)
            {
                // Waits until every online event reports initialized or until 10 seconds of summed
                // frame time pass; a timeout only logs a warning.
                while(onlineEvents.Where(e => !e.initialized).Count() > 0 && onlineWaitedTime < 10f)
                {
                    yield return wait;
                    onlineWaitedTime += Time.deltaTime;
                }

                if(onlineWaitedTime >= 10f)
                {
                    Debug.LogWarning("Game Manager: Failed to check online events. Timed out");
                }
            }

            var onlineLoadingScreen = FindObjectOfType<UI_OnlineLoadingScreen>();
            // Unity's overloaded null check makes this loop end once the found online loading
            // screen object is destroyed; with no such screen the loop is skipped.
            while(onlineLoadingScreen)
            {
                yield return null;
            }

            if(location.locationData.indoors)
            {
                Avatar.player0.SpawnWaveBubble(false);
            }

            // Each renovation cutscene left in the started state advances the world one day and is
            // marked completed, so it applies only once. If both are pending in the same load, the
            // world advances two days.
            if (instanceSettings.Get("first_house_renovate_cutscene_state") == "started")
            {
                worldTime.NextDay(true);
                instanceSettings.Set("first_house_renovate_cutscene_state", "completed");
            }

            if (instanceSettings.Get("second_house_renovate_cutscene_state") == "started")
            {
                worldTime.NextDay(true);
                instanceSettings.Set("second_house_renovate_cutscene_state", "completed");
            }

            // The loading screen transition is reached only if none of the earlier exits were
            // taken.
            loadingScreen.Transition();
        }
        #endregion
        
        #region Cursors
        /// <summary>
        /// Maps a mode name to a texture from the cursors list and applies it as a software cursor
        /// with hotspot (4, 2). An unknown mode logs a warning and leaves the current cursor in
        /// place.
        /// </summary>
        public void SetCursor(string mode)
        {
            if (cursorLookup == null)
            {
                cursorLookup = new Dictionary<string, Texture2D>();
                foreach(var entry in cursors)
                {
                    cursorLookup.Add(entry.text, entry.texture);
                }
            }

            if (cursorLookup.ContainsKey(mode))
            {
                Cursor.SetCursor(cursorLookup[mode], new Vector2(4f, 2f), CursorMode.ForceSoftware);
            }
            else
            {
                WSDebug.LogWarning("Cannot set cursor: " + mode + ", missing in cursor lookup");
            }
        }
        #endregion

        #region Save and Quit
        /// <summary>
        /// Stops the FMOD snapshot with fade-out and releases its handle when this object is
        /// destroyed.
        /// </summary>
        private void OnDestroy()
        {
            audioSnapShot.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            audioSnapShot.release();
        }

        /// <summary>
        /// Shows the save UI, then saves and exits through PreQuitSave; returns early once a quit
        /// save has started.
        /// </summary>
        public void Quit() // called from pause menu
        {
            if (quitting)
                return;

            Instantiate(saveUI);
            StartCoroutine(PreQuitSave(true));
        }

        /// <summary>
        /// With loadingFailed set, nothing is saved and the game does not quit. Otherwise playtime
        /// is written with invariant culture (3600 becomes "3600"). Then the settings and the full
        /// save are written, temp files are removed and unused custom content cleaned, and one
        /// frame passes before an optional Application.Quit.
        /// </summary>
        public IEnumerator PreQuitSave(bool quitAfter = true)
        {
            WaitForEndOfFrame endFrame = new WaitForEndOfFrame();
            if (loadingFailed)
            {
                yield break;
            }

            quitting = true;
            WSDebug.Log("Pre-exit Save ...");

            playerSettings.Set("playtime", playTime.ToString(CultureInfo.InvariantCulture));
            Globals.saveManager.SaveAndCompress(playerSettings);
            Globals.saveManager.Save(false);
            Globals.saveManager.RemoveTempFiles();
            Globals.saveManager.CleanUnusedCustomContent();
            yield return endFrame;

            WSDebug.Log("... Complete");

            if (quitAfter)
            {
                Application.Quit();
            }
        }
        #endregion

        #region Misc
        /// <summary>
        /// Spawns a new pause menu on each call and hands it to the player through InteractWith.
        /// </summary>
        public void ShowPauseMenu()
        {
            var pauseMenu = Instantiate(pauseMenuPrefab);
            Avatar.player0.InteractWith(pauseMenu);
        }

        public void SendLetter(string letterId)
        {
            mailInbox.UnlockLetter(letterId);
        }
        #endregion
    }
}
