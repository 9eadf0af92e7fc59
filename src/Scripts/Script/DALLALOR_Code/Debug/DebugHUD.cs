/*
 * Builds and runs an in-game developer menu of cheat and test actions on a UI canvas. Key presses
 * in Update and LateUpdate reach ToggleHUD, which only proceeds when the process was started with
 * a specific command-line argument. On its first use it builds every panel through MakeMenus, and
 * after that it shows or hides the top panel while switching the Rewired "Menu" input map, the
 * cursor and the avatar's interaction target together. MakeMenus creates one panel per section
 * with MakePanel and fills it with MakeButton buttons whose click listeners call the private
 * action methods. Most actions find scene objects through FindObjectOfType or the global first
 * player avatar, so they assume those objects exist.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.AI;
using System.IO;
using Rewired;
using FMODUnity;
using Dallalor.Dialog;
using Dallalor.Core.DataObjects;
using Dallalor.Core;
using Dallalor.Maker;
using Dallalor.Character;
using Dallalor.Gardening;
using Dallalor.World;
using Dallalor.World.LevelGeneration;
using Dallalor.Quests;
using Dallalor.Script.Seasonal;
using Dallalor.Online;


namespace Dallalor.DebugTools{
	public class DebugHUD : MonoBehaviour{

        [SerializeField] private Dallalor.Core.WorldInfo _worldInfo;
        [SerializeField] private VillagerManager villagerManager;
        [SerializeField] private RequestManager requestManager;
		/// <summary>
		/// Item lists whose entries UnlockRecipes marks as unlocked, each by blueprint id or by
		/// item guid.
		/// </summary>
		[SerializeField] private List<ItemList> unlocks;
		[SerializeField] private Crafting.Craftables _craftablesList;
        [SerializeField] private Dallalor.Core.DataObjects.SettingsList progressTracker;
        [SerializeField] private MailInbox mailbox;
        [SerializeField] private GameObject testLetterAttachment;
        /// <summary>
        /// Destinations offered in the "levels" panel, one button per entry, loaded by index
        /// through LoadLevel.
        /// </summary>
        [SerializeField] private List<GameLocationData> levelList;
        [SerializeField] private GameObject cashPrefab;
        [SerializeField] private GameObject cashSpecialPrefab;
        [SerializeField] private Canvas myCanvas;
        [SerializeField] private GameObject menuButtonPrefab;
        [SerializeField] private GameObject menuAreaPrefab;
        [SerializeField] private Text debugTextArea;
        /// <summary>
        /// Panels keyed by section name ("top", "cheats", "debug" and so on). It stays null until
        /// the first ToggleHUD call builds them, and ToggleHUD uses that null to tell a first open
        /// from a later toggle.
        /// </summary>
        private Dictionary<string, GameObject> menus;
        [SerializeField] private List<GameObject> equipment;
        [SerializeField] private List<GameObject> materials;
        [SerializeField] private List<GameObject> designMaterials;
        [SerializeField] private List<GameObject> bait;
        [SerializeField] private List<GameObject> seeds;
        [SerializeField] private WeatherData sunnyWeather;
        [SerializeField] private WeatherData rainyWeather;
        [SerializeField] private QuestList questList;
        [SerializeField] private List<Quest> farmingQuests;
        [SerializeField] private GameObject butterflyPrefab;
        [SerializeField] private List<GameObject> insects;
        [SerializeField] private GameObject townRatingUI;
        [SerializeField] private GameObject houseSizeObject;
        /// <summary>
        /// Tracks whether the panels are showing after the first build; ToggleHUD flips it and
        /// picks input and cursor state from it.
        /// </summary>
        private bool menuVisible = false;
        /// <summary>
        /// Target age that AdvancePlants pushes every plant toward. It grows by 0.125 per press and
        /// is never reset, so it reaches 1.0 after eight presses.
        /// </summary>
        private float plantAge = 0f;
        private string previousControllerMode;
        /// <summary>
        /// Cached from the first player avatar on the first ToggleHUD call and reused afterwards,
        /// including by ShowHatHairDebug.
        /// </summary>
        private Rewired.Player rewiredPlayer;

        /// <summary>
        /// Loop condition for the FreeFlyMode coroutine; while it is true the coroutine keeps
        /// running each frame.
        /// </summary>
        private bool freeFlyMode = false;

        [SerializeField] private GameLocationData dialogLocation;
        [SerializeField] private GameObject hatHairCylerPrefab;
        [SerializeField] private GameObject fish;
        [SerializeField] private GameObject insect;
        [SerializeField] private CollectionSave _collectionSave;
        [SerializeField] private CalendarEventManager eventManager;
        [SerializeField] private GameObject fishingTournamentPrefab;
        [SerializeField] private CalendarEvent fishingEvent;

		void Start(){
            // The town rating UI starts hidden and is only shown through the "Toggle Town Rating
            // UI" button.
            townRatingUI.SetActive(false);
		}

        void Update(){
            if(Input.GetKeyDown(KeyCode.F1)){
                FreeFly();
            }

            // The cursor unlock on comma is limited to the editor, and it does not change menu
            // state or input maps.
            if (Input.GetKeyDown(KeyCode.Comma) && Application.isEditor)
            {
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
            }
        }

        void LateUpdate(){
            // The toggle reads the key on release in LateUpdate, so a single press opens or closes
            // the menu once.
            if(Input.GetKeyUp(".")){
                ToggleHUD();
            }
        }

        public void ToggleHUD(){
            // Without the expected launch argument the method returns before touching any state,
            // so the menu is never built and no input or cursor changes happen.
            if (!Environment.GetCommandLineArgs().Contains ("Dev29WERFi£$"))
                return;
            
            Dallalor.Player.Avatar avatar = Dallalor.Player.Avatar.player0;
            if (rewiredPlayer == null) {
                rewiredPlayer = avatar.rewiredPlayer;
            }

            // On the first call the panels are built and opened straight to "top". Setting the
            // interaction target to null while the menu is open keeps the avatar from acting on
            // what it was facing.
            if (menus == null){
                MakeMenus();
                ShowMenu("top");
                menuVisible = true;
                avatar.currentInteractObject = null;
            }
            else
            {
                // On later calls the visibility flips. Hiding passes "" to ShowMenu, which
                // deactivates every panel, and it gives the avatar its own gameObject back as the
                // interaction target.
                menuVisible = !menuVisible;
                ShowMenu(menuVisible ? "top" : "");
                avatar.currentInteractObject = menuVisible ? null : avatar.gameObject;
            }
            // Input and cursor state must follow the panels. The Rewired "Menu" map and a free
            // cursor let the buttons be clicked, and closing locks and hides the cursor again. The
            // canvas is only activated on open; it stays active when closing, and the panels are
            // hidden instead.
            if(menuVisible){
                rewiredPlayer.controllers.maps.SetMapsEnabled(true, "Menu");
                Dallalor.Core.Globals.gameCursor.visible = true;
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;

                myCanvas.gameObject.SetActive(true);
            } else {
                rewiredPlayer.controllers.maps.SetMapsEnabled (false, "Menu");
                Dallalor.Core.Globals.gameCursor.visible = false;
                Cursor.visible = false;
                Cursor.lockState = CursorLockMode.Locked;
            }
        }

        private void MakeMenus(){
            // Panels are parented to the same canvas at the same anchored position, so they
            // overlap; ShowMenu decides which one is visible.
            menus = new Dictionary<string, GameObject>();

            GameObject topMenu = MakePanel(true);
            menus.Add("top", topMenu);

            GameObject cheatsMenu = MakePanel();
            menus.Add("cheats", cheatsMenu);
            // Buttons are added in code order, so each panel lists them top to bottom as written
            // here. Some actions appear in more than one panel.
            MakeButton("Review Cheats", topMenu).onClick.AddListener(()=>{ ShowMenu("cheats"); });
            MakeButton("Give 1000 Cash", cheatsMenu).onClick.AddListener(()=>{ GiveCash(); });
            MakeButton("Max Backpack Upgrade", cheatsMenu).onClick.AddListener(()=>{ MaxBackpack(); });
            MakeButton("Give Equipment", cheatsMenu).onClick.AddListener(() => { GiveEquipment(); });
            MakeButton("Unlock All Recipes", cheatsMenu).onClick.AddListener(() => { UnlockRecipes(); });
            MakeButton("Give Materials", cheatsMenu).onClick.AddListener(() => { GiveMaterials(); });
            MakeButton("Give Design Materials", cheatsMenu).onClick.AddListener(() => { GiveDesignMaterials(); });
            MakeButton("Clear Debug Text", topMenu).onClick.AddListener(() => { ClearDebug(); });
            MakeButton("Toggle Town Rating UI", topMenu).onClick.AddListener(() => { ToggleTownRating(); });

            GameObject debugMenu = MakePanel();
            menus.Add("debug", debugMenu);
            MakeButton("Debug Tools", topMenu).onClick.AddListener(()=>{ ShowMenu("debug"); });
            MakeButton("Give 1000 Cash", debugMenu).onClick.AddListener(() => { GiveCash(); });
            MakeButton("Give Equipment", debugMenu).onClick.AddListener(() => { GiveEquipment(); });
            MakeButton("Give Materials", debugMenu).onClick.AddListener(() => { GiveMaterials(); });
            MakeButton("Give Fishing Bait", debugMenu).onClick.AddListener(() => { GiveBait(); });
            MakeButton("Toggle Debug Fishing", debugMenu).onClick.AddListener(() => { ToggleDebugFishing(); });
            MakeButton("Give Seeds", debugMenu).onClick.AddListener(() => { GiveSeeds(); });
            MakeButton("Stop Music", debugMenu).onClick.AddListener(() => { StopMusic(); });
            MakeButton("Hide Cursor", debugMenu).onClick.AddListener(() => { HideCursor(); });
            MakeButton("Toggle Dialogue Debug", debugMenu).onClick.AddListener(() => { ToggleDialogueDebug(); });
            MakeButton("Catch Tourny Fish", topMenu).onClick.AddListener(() => { CatchTournyFish(); });
            MakeButton("Static Camera", debugMenu).onClick.AddListener(() => { StaticCam(); });
            MakeButton("Follow Camera", debugMenu).onClick.AddListener(() => { FollowCam(); });
            MakeButton("Follow Scene Anchor", debugMenu).onClick.AddListener(() => { AnchorCam(); });
            MakeButton("Spawn Butterfly", debugMenu).onClick.AddListener(() => { SpawnMonarch(); });
            MakeButton("Spawn All Butterflies", debugMenu).onClick.AddListener(() => { SpawnButterflies(); });
            MakeButton("Catch Fish", debugMenu).onClick.AddListener(() => { Catch(CollectionSave.CollectedItem.Type.Fish); });
            MakeButton("Catch Butterflies", debugMenu).onClick.AddListener(() => { Catch(CollectionSave.CollectedItem.Type.Bug); });
            MakeButton("Complete All Quests", debugMenu).onClick.AddListener(() => { CompleteQuests(); });
            MakeButton("Reset Farming Quests", debugMenu).onClick.AddListener(() => { ResetFarming(); });
            MakeButton("Give House Size Template", debugMenu).onClick.AddListener(() => { GiveHouseTemplate(); });
            MakeButton("Destroy Target", debugMenu).onClick.AddListener(() => { DestroyTarget(); });
            MakeButton("Reset Player Prefs", debugMenu).onClick.AddListener(() => { DeletePlayerPrefs(); });

            MakeButton("Toggle Map Gen HUD", topMenu).onClick.AddListener(() => { ToggleMapGenHUD(); });
            MakeButton("Cycle Map Generation", topMenu).onClick.AddListener(() => { CycleMapGeneration(); });

            MakeButton("Test Letter in Mailbox", debugMenu).onClick.AddListener(()=>{ AddDebugLetter(); });

            MakeButton("Show Hat Hair Debug", debugMenu).onClick.AddListener(()=>{ ShowHatHairDebug(); });

            GameObject levelsMenu = MakePanel();
            menus.Add("levels", levelsMenu);
            MakeButton("Levels", topMenu).onClick.AddListener(()=>{ ShowMenu("levels"); });
            // Each foreach iteration captures its own data variable. Every level button therefore
            // loads its own entry, looked up again by IndexOf at click time.
            foreach (var data in levelList)
            {
                MakeButton(data.name, levelsMenu).onClick.AddListener(() => { LoadLevel(levelList.IndexOf(data)); });
            }
            MakeButton("Map Generator", levelsMenu).onClick.AddListener(()=>{ LoadMapGenerationLevel(); });

            GameObject musicMenu = MakePanel();
            menus.Add("music", musicMenu);
            MakeButton("Music", topMenu).onClick.AddListener(()=>{ ShowMenu("music"); });

            // The music list is built from the .wav files in the folder above the player data
            // folder: the data folder suffix is removed from Application.dataPath and the
            // resulting path is written to the debug text area. The directory is read once, when
            // the menus are first built.
            string path = Application.dataPath;
            path = path.Replace("/Wonderville_Data", "");
            ShowError($"Path: {path}");
            foreach (string f in Directory.GetFiles(path, "*.wav"))
            {
                MakeButton(Path.GetFileNameWithoutExtension(f), musicMenu).onClick.AddListener(() => { PlayMusic(f); });
            }

            GameObject villagerMenu = MakePanel();
            menus.Add("villager", villagerMenu);
            MakeButton("Villagers", topMenu).onClick.AddListener(()=>{ ShowMenu("villager"); });
			MakeButton("Unlock All", villagerMenu).onClick.AddListener(()=>{ UnlockVillagers(); });
            MakeButton("Spawn Villager Location Test", villagerMenu).onClick.AddListener(()=>{ SpawnVillagerLocTest(); });
            // One spawn button per villager in the manager, labelled with the villager's asset
            // name.
            foreach (var v in villagerManager.villagers){
                MakeButton(v.name, villagerMenu).onClick.AddListener(() => { SpawnVillager(v); });
            }

            GameObject timeMenu = MakePanel();
            menus.Add("timeWeather", timeMenu);
            MakeButton("Time & Weather", topMenu).onClick.AddListener(()=>{ ShowMenu("timeWeather"); });

			MakeButton("Sunny", timeMenu).onClick.AddListener(()=>{ SetWeather(sunnyWeather); });
			MakeButton("Raining", timeMenu).onClick.AddListener(()=>{ SetWeather(rainyWeather); });
			MakeButton("Morning", timeMenu).onClick.AddListener(()=>{ SetTime(8f); });
			MakeButton("Noon", timeMenu).onClick.AddListener(()=>{ SetTime(11f); });
			MakeButton("Evening", timeMenu).onClick.AddListener(()=>{ SetTime(17f); });
			MakeButton("Midnight", timeMenu).onClick.AddListener(()=>{ SetTime(23f); });
			MakeButton("Next Day", timeMenu).onClick.AddListener(()=>{ NextDay(); });
			MakeButton("Skip 2 Days", timeMenu).onClick.AddListener(()=>{ SkipDays(2); });
            MakeButton("Skip 10 Days", timeMenu).onClick.AddListener(()=>{ SkipDays(10); });
			// The target hour is capped at 23, so 10 becomes 12 and 22 becomes 23 rather than
			// moving into the next day.
			MakeButton("Skip 2 Hours", timeMenu).onClick.AddListener(()=> { SetTime (Mathf.Min(23, _worldInfo.worldTime.GetHour () + 2)); });
			MakeButton("Season: Spring", timeMenu).onClick.AddListener(()=>{ SetSeason(Season.Spring); });
			MakeButton("Season: Summer", timeMenu).onClick.AddListener(()=>{ SetSeason(Season.Summer); });
			MakeButton("Season: Autumn", timeMenu).onClick.AddListener(()=>{ SetSeason(Season.Autumn); });
            MakeButton("Season: Winter", timeMenu).onClick.AddListener(()=>{ SetSeason(Season.Winter); });
			MakeButton("Advance Plants", timeMenu).onClick.AddListener(()=>{ AdvancePlants(); });

            GameObject deliveryMenu = MakePanel();
            menus.Add("deliveryTools", deliveryMenu);
            MakeButton("Milestone Delivery", topMenu).onClick.AddListener(()=>{ ShowMenu("deliveryTools"); });
            MakeButton("Load Dialog Test", deliveryMenu).onClick.AddListener(()=>{ LoadDialogTest(); });

            GameObject requestsMenu = MakePanel();
            menus.Add("requests", requestsMenu);
            MakeButton("Request Test Tools", topMenu).onClick.AddListener(() => { ShowMenu("requests"); });
            MakeButton("Reset All Requests", requestsMenu).onClick.AddListener(() => { ResetRequests(false); });
            MakeButton("Refresh All Requests", requestsMenu).onClick.AddListener(() => { ResetRequests(true); });


            // Every blueprint and every request item gets an "All Request" button, and each
            // request item also gets an "All Deliver" button. Which EveryoneRequest overload runs
            // depends on the loop variable's type.
            foreach (MakerBlueprint cat in requestManager.furnitureRequestBlueprints)
            {
                MakeButton("All Request: " + cat, requestsMenu).onClick.AddListener(() => { EveryoneRequest(cat); });
            }

            foreach (GameObject cat in requestManager.requestItems.items)
            {
                MakeButton("All Request: " + cat, requestsMenu).onClick.AddListener(() => { EveryoneRequest(cat); });
            }
            foreach (GameObject cat in requestManager.requestItems.items)
            {
                MakeButton("All Deliver: " + cat, requestsMenu).onClick.AddListener(() => { EveryoneDeliver(cat); });
            }
            MakeButton("All Request Weed Pull: ", requestsMenu).onClick.AddListener(() => { EveryoneRequestWeed(); });

            GameObject fishingTournyMenu = MakePanel();
            menus.Add("fishingTourny", fishingTournyMenu);
            MakeButton("Fishing Tournament", topMenu).onClick.AddListener(() => { ShowMenu("fishingTourny"); });

            // Reads the prize table from the tournament prefab asset rather than from a live
            // tournament, so these buttons exist even when no tournament is running.
            foreach (FishingTournamentController.FishPrizeAmounts fish in fishingTournamentPrefab.GetComponent<FishingTournamentController>().tournamentFish)
            {
                MakeButton($"Start: {fish.fish.gameObject.name}", fishingTournyMenu).onClick.AddListener(() => { TriggerTournament(fish); });
            }
        }

        /// <summary>
        /// Assigns one maker-category request to every resident villager. The duration is drawn
        /// once from requestDurationRange and rounded; for example, a range of 3 to 7 yields a
        /// whole number from 3 to 7. startDay is the current playtime day count.
        /// </summary>
        private void EveryoneRequest(Core.DataObjects.Item.MakerCategory cat){
            RequestCreation creation = new RequestCreation(new Request());
            creation.makerCategory = cat;
            creation.duration = Mathf.RoundToInt(UnityEngine.Random.Range(requestManager.requestDurationRange.x, requestManager.requestDurationRange.y));
            creation.startDay = UnityEngine.Object.FindObjectOfType<GameManager>().worldTime.GetPlaytimeGameDays();

            foreach (var villager in villagerManager.villagers.Where(v => v.resident)) {
                creation.giver = villager.name.ToLowerInvariant();
                villager.request = creation;
            }
        }

        /// <summary>
        /// The shared values are computed once, so every resident gets the same blueprint, duration
        /// and start day. Each villager receives a fresh RequestCreation that carries only its own
        /// lowercase giver name.
        /// </summary>
        private void EveryoneRequest(MakerBlueprint bp){
            RequestCreation creation = new RequestCreation(new Request());
            creation.blueprintID = bp.id;
            creation.duration = Mathf.RoundToInt(UnityEngine.Random.Range(requestManager.requestDurationRange.x, requestManager.requestDurationRange.y));
            creation.startDay = UnityEngine.Object.FindObjectOfType<GameManager>().worldTime.GetPlaytimeGameDays();

            foreach (var villager in villagerManager.villagers.Where(v => v.resident)) {
                RequestCreation villagerCreation = new RequestCreation(new Request());
                villagerCreation.blueprintID = creation.blueprintID;
                villagerCreation.duration = creation.duration;
                villagerCreation.startDay = creation.startDay;
                villagerCreation.giver = villager.name.ToLowerInvariant();
                villager.request = villagerCreation;
            }
        }

        /// <summary>
        /// Works like the blueprint overload, but it builds item requests keyed by the guid of the
        /// Item component. That component must exist on the item prefab.
        /// </summary>
        private void EveryoneRequest(GameObject item) {
            RequestItem requestItem = new RequestItem(new Request());
            requestItem.itemGuid = item.GetComponent<Core.DataObjects.Item>().guid;
            requestItem.duration = Mathf.RoundToInt(UnityEngine.Random.Range(requestManager.requestDurationRange.x, requestManager.requestDurationRange.y));
            requestItem.startDay = UnityEngine.Object.FindObjectOfType<GameManager>().worldTime.GetPlaytimeGameDays();

            foreach (var villager in villagerManager.villagers.Where(v => v.resident)) {
                RequestItem villagerRequestItem = new RequestItem(new Request());
                villagerRequestItem.itemGuid = requestItem.itemGuid;
                villagerRequestItem.duration = requestItem.duration;
                villagerRequestItem.startDay = requestItem.startDay;
                villagerRequestItem.giver = villager.name.ToLowerInvariant();
                villager.request = villagerRequestItem;
            }
        }

        /// <summary>
        /// Gives every resident a fresh weed-pull request with a fixed count of 10 and a shared
        /// random duration and start day.
        /// </summary>
        private void EveryoneRequestWeed() {
            RequestWeedPull requestWeedPull = new RequestWeedPull(new Request());
            requestWeedPull.weedsRequired = 10;
            requestWeedPull.duration = Mathf.RoundToInt(UnityEngine.Random.Range(requestManager.requestDurationRange.x, requestManager.requestDurationRange.y));
            requestWeedPull.startDay = UnityEngine.Object.FindObjectOfType<GameManager>().worldTime.GetPlaytimeGameDays();

            foreach (var villager in villagerManager.villagers.Where(v => v.resident)) {
                RequestWeedPull villagerWeedPull = new RequestWeedPull(new Request());
                villagerWeedPull.weedsRequired = requestWeedPull.weedsRequired;
                villagerWeedPull.duration = requestWeedPull.duration;
                villagerWeedPull.startDay = requestWeedPull.startDay;
                villagerWeedPull.giver = villager.name.ToLowerInvariant();
                villager.request = villagerWeedPull;
            }
        }

        /// <summary>
        /// Gives every resident a fresh delivery request for the item. The recipient comes from
        /// GetRandomVillager, called with the giver's lowercase name, and is stored lowercased, so
        /// recipients can differ per villager.
        /// </summary>
        private void EveryoneDeliver(GameObject item) {
            RequestDelivery requestDelivery = new RequestDelivery(new Request());
            requestDelivery.itemGuid = item.GetComponent<Core.DataObjects.Item>().guid;
            requestDelivery.duration = Mathf.RoundToInt(UnityEngine.Random.Range(requestManager.requestDurationRange.x, requestManager.requestDurationRange.y));
            requestDelivery.startDay = UnityEngine.Object.FindObjectOfType<GameManager>().worldTime.GetPlaytimeGameDays();

            foreach (var villager in villagerManager.villagers.Where(v => v.resident)) {
                RequestDelivery villagerDelivery = new RequestDelivery(new Request());
                villagerDelivery.itemGuid = requestDelivery.itemGuid;
                villagerDelivery.duration = requestDelivery.duration;
                villagerDelivery.startDay = requestDelivery.startDay;
                villagerDelivery.giver = villager.name.ToLowerInvariant();
                villagerDelivery.recipient = villagerManager.GetRandomVillager(villager.name.ToLowerInvariant()).name.ToLowerInvariant();
                villager.request = villagerDelivery;
            }
        }

        void ResetRequests(bool setNew = true){
            requestManager.ResetRequests(setNew);
        }

        /// <summary>
        /// The map generator's HUD is toggled only when a generator is in the scene, and this menu
        /// is toggled either way. Pressed from the open menu, that closes the menu.
        /// </summary>
        void ToggleMapGenHUD(){
            MapGenerator mapGenerator = FindObjectOfType<Dallalor.World.LevelGeneration.MapGenerator>();
            if(mapGenerator){
                mapGenerator.ToggleHUD();
            }
            ToggleHUD();
        }

        void CycleMapGeneration(){
            MapGenerator mapGenerator = FindObjectOfType<Dallalor.World.LevelGeneration.MapGenerator>();
            if(mapGenerator){
                mapGenerator.StepGen();
            }
        }

        /// <summary>
        /// The setting is stored as a string. Anything other than "true", including an unset value,
        /// becomes "true", so the first press after launch turns debug fishing on.
        /// </summary>
        void ToggleDebugFishing(){
            var gameSettings = FindObjectOfType<GameManager>().instanceSettings;
            string fishingDebugVal = gameSettings.Get("fishing_debug");
            gameSettings.Set("fishing_debug", fishingDebugVal == "true" ? "false" : "true" );
        }

		void GiveBait() {
			Dallalor.Player.Avatar avatar = Dallalor.Player.Avatar.player0;
			// Writes the same "backpack_size" value as MaxBackpack before adding 10 of each bait
			// prefab. The false argument is passed through to inventory.Add unchanged.
			Globals.instanceSettings.Set ("backpack_size", "2");
			foreach (GameObject gameObject in bait) {
				avatar.inventory.Add (gameObject, 10, false);
			}
        }

        void GiveMaterials()
        {
            Dallalor.Player.Avatar avatar = Dallalor.Player.Avatar.player0;
            // Raises the backpack setting the same way, then adds 20 of each material prefab.
            Globals.instanceSettings.Set("backpack_size", "2");
            foreach (GameObject gameObject in materials){
                avatar.inventory.Add(gameObject, 20, false);
            }
        }

        void GiveDesignMaterials()
        {
            Dallalor.Player.Avatar avatar = Dallalor.Player.Avatar.player0;
            // Adds 1000 of each design material after setting the backpack size, the largest
            // amount handed out by this menu.
            Globals.instanceSettings.Set("backpack_size", "2");
            foreach (GameObject gameObject in designMaterials)
            {
                avatar.inventory.Add(gameObject, 1000, false);
            }
        }

		/// <summary>
		/// Expects the panel prefab to hold a child transform named "Contents" and the button
		/// prefab to hold a Text in its children and a Button on its root. The Button is returned
		/// so the caller can attach the click action.
		/// </summary>
		private Button MakeButton(string label, GameObject panel){
			GameObject buttonGO = UnityEngine.Object.Instantiate<GameObject>(menuButtonPrefab, Globals.FindTransform("Contents", panel));
			buttonGO.GetComponentInChildren<Text>().text = label;
			return buttonGO.GetComponent<Button>();
		}

		/// <summary>
		/// Non-top panels get a "&lt;&lt; Back" button to "top" as their first entry, while the top
		/// panel gets "&lt;&lt; Close", which calls ToggleHUD. That makes these the first button on
		/// every panel.
		/// </summary>
		private GameObject MakePanel(bool top = false){
			GameObject panel = UnityEngine.Object.Instantiate<GameObject>(menuAreaPrefab);
			panel.transform.SetParent(myCanvas.transform);
            panel.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
             

            if(top == false){
                MakeButton("<< Back", panel).onClick.AddListener(()=>{ ShowMenu("top"); });
            } else {
                MakeButton("<< Close", panel).onClick.AddListener(()=>{ ToggleHUD(); });
            }

            return panel;
		}

		/// <summary>
		/// An empty name hides every panel. Any other name activates only the panel with that key,
		/// so an unknown name also hides them all.
		/// </summary>
		private void ShowMenu(string menu){
            foreach(var m in menus){
                if(menu != ""){
                    m.Value.SetActive(m.Key == menu);
                } else {
                    m.Value.SetActive(false);
                }
                
            }
		}

		private void LoadLevel(int index){
			// The menu is closed before the location change, so input and cursor return to
			// gameplay state first.
			ToggleHUD();
			FindObjectOfType<LevelManager>().GoToLocation(levelList[index]);
		}

		private void LoadMapGenerationLevel()
		{
			// Loads the map generation scene by asset path in Single mode, which replaces the
			// loaded scenes; the HUD is not toggled first.
			UnityEngine.SceneManagement.SceneManager.LoadScene("Assets/Scenes/MapGeneration/MeadowNew.unity", UnityEngine.SceneManagement.LoadSceneMode.Single);
		}

		public void ShowError(string message){
			// Appends to the on-screen debug text, each message on a new line, until ClearDebug
			// empties it.
			debugTextArea.text += "\n" + message;
		}

		private void PlayMusic(string path){
			// Only the bare file name, without folder or extension, is handed on to the coroutine.
			path = Path.GetFileNameWithoutExtension(path);
			StartCoroutine(TransitionMusic(path));
		}

        /// <summary>
        /// Fades the first player avatar's AudioSource linearly from full volume to silence over
        /// two seconds, updating at the end of each frame. At t = 0.5 the volume is 0.75, and at t
        /// = 1 it is 0.5. Because the last frame may stop slightly short of two seconds, the volume
        /// is forced to 0 after the loop.
        /// </summary>
        IEnumerator TransitionMusic(string path)
        {
            WaitForEndOfFrame wait = new WaitForEndOfFrame();

			AudioSource source = Dallalor.Player.Avatar.player0.GetComponent<AudioSource>();

			float t = 0;
			float duration = 2f;
			while (t <= duration)
			{
				source.volume = 1f - (t / duration);
				t += Time.deltaTime;
				yield return wait;
			}
			source.volume = 0;
        }

		private void SpawnVillager(VillagerData data){
			Vector3 position = Dallalor.Player.Avatar.player0.transform.position;
			// Spawns the chosen villager at the player's current position in the first
			// GameLocation found.
			FindObjectOfType<GameLocation>().SpawnVillager(villagerManager.villagerPrefab, data, position, false);
		}

		private void SpawnVillagerLocTest(){
			GameLocation location = FindObjectOfType<GameLocation>();
			// Picks a random villager; Random.Range with int arguments excludes the upper bound,
			// so every index from 0 to Count - 1 can be chosen. It is placed at a random point
			// inside the location's home area.
			location.SpawnVillager(villagerManager.villagerPrefab, villagerManager.villagers[UnityEngine.Random.Range(0, villagerManager.villagers.Count)], location.GetRandomLocationInHome(), false);
		}

		private void UnlockVillagers(){
			foreach (VillagerData v in villagerManager.villagers){
				// Only sets the unlocked flag on each villager's save data; nothing here saves it.
				v.status.saveData.unlocked = true;
			}
		}

        /// <summary>
        /// For each unlock entry, the blueprint id is recorded in progressTracker when a
        /// MakerBlueprint is present, and otherwise the Item guid is recorded, so each entry needs
        /// one of the two components. Every craftable is then recorded by Item guid as well. Both
        /// are also unlocked on the avatar.
        /// </summary>
        private void UnlockRecipes(){
            foreach (ItemList lists in unlocks){
                foreach (GameObject recipe in lists.items){
                    MakerBlueprint bp = recipe.GetComponent<MakerBlueprint>();

                    if(bp){
                        progressTracker.Set(bp.id, "true");
                    } else {
                        Core.DataObjects.Item makerItem = recipe.GetComponent<Core.DataObjects.Item>();
                        progressTracker.Set(makerItem.guid, "true");
                    }

                    Dallalor.Player.Avatar.player0.Unlock(recipe, false);
                }
			}
            var craftables = _craftablesList.craftables;
            foreach(GameObject crafting in craftables) {
                var data = crafting.GetComponent<Core.DataObjects.Item>();
                progressTracker.Set(data.guid, "true");
                Dallalor.Player.Avatar.player0.Unlock(crafting, false);
            }
        }

        void MaxBackpack(){
            Globals.instanceSettings.Set("backpack_size", "2");
        }

        void ClearDebug(){
            debugTextArea.text = "";
        }

        void ToggleTownRating(){
            // Flips the town rating UI based on whether it is active in the hierarchy, not only on
            // its own active flag.
            townRatingUI.SetActive(!townRatingUI.activeInHierarchy);
        }

		void GiveCash(){
			Dallalor.Player.Avatar.player0.inventory.Add(cashPrefab, 1000, false);
		}

        void GiveSpecialCash() {
            Dallalor.Player.Avatar.player0.inventory.Add(cashSpecialPrefab, 20, false);
        }

		void GiveEquipment(){
			foreach (GameObject equip in equipment){
                Dallalor.Player.Avatar.player0.inventory.Add(equip, 1, false);
			}
		}

		void GiveSeeds(){
			foreach (GameObject seed in seeds)
			{
				Dallalor.Player.Avatar.player0.inventory.Add(seed, 20, false);
			}
		}

		void GiveHouseTemplate() {
			Dallalor.Player.Avatar.player0.inventory.Add(houseSizeObject, 20, false);
		}

		void StopMusic(){
			// Silences the FMOD music bus by setting its volume to 0. Nothing in this menu raises
			// it again.
			RuntimeManager.GetBus("bus:/Music").setVolume(0f);
		}

		void HideCursor(){
            // Only hides the cursor. The lock state and the Rewired menu map are left as they are.
            Cursor.visible = false;
		}

		void NextDay(){
			// Closes the menu, advances world time to the next day, and then runs the location's
			// sleep handling.
			ToggleHUD();
            FindObjectOfType<GameManager>().worldTime.NextDay(true);
            FindObjectOfType<GameLocation>().Sleep();
		}

        void SetWeather(WeatherData weather){
            // The false argument is passed through to Weather.SetWeather with the chosen preset.
            FindObjectOfType<Weather>().SetWeather(weather, false);
        }

        void SetTime(float hour){
            // Hours are passed straight through. The Time & Weather buttons use 8, 11, 17 and 23.
            FindObjectOfType<GameManager>().worldTime.SetTime(hour);
        }

        void SkipDays(int days){
            FindObjectOfType<GameManager>().worldTime.SkipDays(days);
        }

		void StaticCam(){
            // A new empty GameObject is created at the player's position on every press and left
            // in the scene, so the camera holds that spot while the player moves.
            GameObject anchor = new GameObject();
            anchor.transform.position = Dallalor.Player.Avatar.player0.transform.position;
            FindObjectOfType<GameCameraFollow>().followTransform = anchor.transform;
            ToggleHUD();
        }

		void FollowCam(){
            FindObjectOfType<GameCameraFollow>().followTransform = Dallalor.Player.Avatar.player0.transform;
			ToggleHUD();
        }

        void AnchorCam() {
			// Requires a scene object named "CameraAnchor"; GameObject.Find returns null when none
			// exists.
			FindObjectOfType<GameCameraFollow>().followTransform = GameObject.Find("CameraAnchor").transform;
            ToggleHUD();
		}

        void AdvancePlants(){
            // The target age rises by 0.125 before use, so the first press advances plants to
            // 0.125 and the fourth to 0.5. Every plant patch is then watered.
            plantAge += 0.125f;
            PlantBase[] plants = FindObjectsOfType<PlantBase>();
            foreach(var p in plants) {
                p.DebugAdvanceToAge(plantAge);
            }
            PlantPatch[] pps = FindObjectsOfType<PlantPatch>();
            foreach(PlantPatch pp in pps) {
                pp.Water();
            }
        }

        void DestroyTarget(){
			// Destroys the first object in the avatar's interaction trigger list, so that list
			// must not be empty.
			GameObject.Destroy (Dallalor.Player.Avatar.player0.interactTriggerObjects [0]);
        }

        void CompleteQuests(){
            Dallalor.Player.Avatar avatar = Dallalor.Player.Avatar.player0;
            // Sets the backpack size first, then walks every stage after each quest's current one.
            // For a quest at stage 1 with 4 stages, this runs stage 2's unlocks, calls
            // AdvanceStage, then runs stage 3's unlocks and calls it again. Unlocks are performed
            // before each advance.
            Globals.instanceSettings.Set("backpack_size", "2");

            foreach(var q in questList.quests) {
                for (int i = q.stage + 1; i < q.stages.Count; i++) {
                    avatar.PerformQuestStageUnlocks(q.stages[i]);
                    q.AdvanceStage();
                }
            }

            // Raises a fixed set of progression flags and then saves, so the unlocked state
            // persists.
            Globals.instanceSettings.Set("painting_unlocked", "true");
            Globals.instanceSettings.Set("painter_moved_in", "true");
            Globals.instanceSettings.Set("placement_unlocked", "true");
            Globals.instanceSettings.Set("unlockworld", "true");
            Globals.instanceSettings.Set("carpenter_store_unlocked", "true");
            Globals.instanceSettings.Set("making_unlocked", "2");
            Globals.saveManager.Save(false);
        }

        void SpawnMonarch(){
            // Spawns one butterfly one unit above the player's position.
            Instantiate(butterflyPrefab, Dallalor.Player.Avatar.player0.transform.position + new Vector3(0, 1, 0), Quaternion.identity);
        }

        void SpawnButterflies(){
            Wildlife wildlife = FindObjectOfType<Dallalor.World.Wildlife>();
            if(!wildlife){
                Debug.LogError("Required Wildlife component in scene");
                return;
            }
            // Raises the wildlife cap before spawning one of each insect prefab. The true argument
            // is passed to SpawnInsect for every insect.
            wildlife.SetMaxSize();

            foreach (var i in insects)
            {
                wildlife.SpawnInsect(i.GetComponent<Insect>(), true);
            }
        }

		void LoadDialogTest(){
			// Closes the menu and travels to the dialog test location.
			ToggleHUD();
			FindObjectOfType<LevelManager>().GoToLocation(dialogLocation);
		}

		void DeletePlayerPrefs(){
			// Clears every PlayerPrefs key for the application, not only keys used by this class.
			PlayerPrefs.DeleteAll();
		}

		void FreeFly(){
		}

        /// <summary>
        /// Disables the avatar's NavMeshAgent while the loop runs. Each frame it casts a ray
        /// downward from three units above the avatar, up to six units long, and snaps the avatar
        /// to the hit point. The agent is re-enabled only after freeFlyMode turns false.
        /// </summary>
        IEnumerator FreeFlyMode(){
            Dallalor.Player.Avatar avatar = Dallalor.Player.Avatar.player0;

            avatar.GetComponent<NavMeshAgent>().enabled = false;
            freeFlyMode = true;

            while(freeFlyMode){
                RaycastHit target;
                if(Physics.Raycast(avatar.transform.position + new Vector3(0, 3, 0), -Vector3.up, out target, 6f, LayerMask.NameToLayer("Ground"))){
                    avatar.transform.position = target.point;
                }

                yield return new WaitForEndOfFrame();
            }

            avatar.GetComponent<NavMeshAgent>().enabled = true;
        }

		void SetSeason(Season season){
			// Changes only the season visuals, passing 1f to SetSeasonVisuals.
			_worldInfo.SetSeasonVisuals(season, 1f);
		}

        void AddDebugLetter(){
            LetterBase letter = new LetterBase();
            letter.sender = "Test Sender";
            letter.contents = "This is a test letter";
            // Each test letter gets a new Guid as its id, so repeated presses add separate
            // letters. Its one attachment is the Item guid of the test attachment prefab.
            letter.id = System.Guid.NewGuid().ToString();
            letter.attachments = new string[]{testLetterAttachment.GetComponent<Core.DataObjects.Item>().guid};

            mailbox.AddLetter(letter);
            // Saves the mailbox straight after adding the letter.
            Globals.saveManager.SaveAndCompress(mailbox);
		}

        void ResetFarming(){
            foreach(Quest quest in farmingQuests){
                // Writes stage 0 directly without running any stage logic.
                quest.stage = 0;
            }
        }

		void ShowHatHairDebug(){
            // Spawns the hat and hair cycler only if none exists yet, so repeated presses do not
            // stack copies.
            if(!FindObjectOfType<Dallalor.Script.Player.HatComboCycle>()){
            Instantiate(hatHairCylerPrefab);
            }
            // ToggleHUD closes the menu and locks the cursor. The lines after it then bring back
            // the Rewired "Menu" map and a visible, unlocked cursor so the cycler can be used with
            // the menu hidden.
            ToggleHUD();
    		rewiredPlayer.controllers.maps.SetMapsEnabled(true, "Menu");
    		Globals.gameCursor.visible = true;
    		Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
		}

		void Catch(CollectionSave.CollectedItem.Type type) {
			// Any type other than Bug records the fish prefab. The item's guid is passed to Catch
			// with a count of 10.
			GameObject catchItem = fish;
            if (type == CollectionSave.CollectedItem.Type.Bug) {
                catchItem = insect;
            }

            _collectionSave.Catch(catchItem.GetComponent<Core.DataObjects.Item>().guid, 10, type);
        }

        void CatchTournyFish() {
			FishingTournamentController _ftournament = FindObjectOfType<FishingTournamentController>();
			Dallalor.Fishing.FishVariant fishCatch = _ftournament.fishToCatch.fish;
			// Calls CaughtFish with the target fish as many times as the bronze amount for that
			// fish. This needs a tournament controller in the scene.
			for (int i = 0; i < _ftournament.fishToCatch.bronzeAmount; i++)
			{
                _ftournament.CaughtFish(fishCatch);
            }
        }

        void TriggerTournament(FishingTournamentController.FishPrizeAmounts fish) {
            // Only one tournament may run at a time. When a controller already exists, an error is
            // logged and no event is started.
            if (FindObjectOfType<FishingTournamentController>()) {
                Debug.LogError("Tournament already active");
                return;
            }
            CalendarEventController controller = eventManager.OverrideStartEvent(fishingEvent);

            // The override returns the event's controller, and the chosen prize entry is assigned
            // to it by the coroutine below rather than immediately.
            StartCoroutine(DelayedSetTournyFish(fish, controller.GetComponent<FishingTournamentController>()));
        }

        IEnumerator DelayedSetTournyFish(FishingTournamentController.FishPrizeAmounts fish, FishingTournamentController controller) {
            // Waits 0.1 seconds of scaled game time before assigning the fish.
            yield return new WaitForSeconds(0.1f);
            controller.fishToCatch = fish;
        }

        void ToggleDialogueDebug() {
            DialogUI ui = FindObjectOfType<DialogUI>();
            // Does nothing unless a DialogUI exists. Otherwise it toggles the UI's debug mode,
            // closes the menu, and makes the avatar interact with the dialog UI's object.
            if (ui) {
                ui.ToggleDebug();
                ToggleHUD();
                Dallalor.Player.Avatar.player0.InteractWith(ui.gameObject);
            }
        }
	}
}
