/*
 * Runs the elevator menu that moves the player between the lobby, their own store ("local") and
 * other players' stores named by code. A typed code has its dashes stripped and is checked through
 * LootLocker player storage. The result is either an error popup or a level load with
 * levelManager.playerStoreID set. Up to five recent codes are kept in instance settings slots
 * online_recent_creator_0 to 4 and shown as buttons the first time the menu opens. The busy flag,
 * set while searching or travelling, blocks the input handlers and the trigger. In trigger mode,
 * entering the collider opens the menu, with a short debounce.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Dallalor.Building;
using Dallalor.Core;
using Dallalor.Player;
using Dallalor.UICore;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Dallalor.Online {
    public class OnlineElevator : MonoBehaviour {
        /// <summary>
        /// We only want the trigger enabled for mobile.
        /// On desktop, we want to explicitly interact with the elevator
        /// </summary>
        [SerializeField] private bool triggerInteraction;
        /// <summary>
        /// Set while a search runs; AttemptViewPlayer ignores calls until it is cleared.
        /// </summary>
        Coroutine playerSearchRoutine;
        [SerializeField] TMP_InputField _searchInputField;
        [SerializeField] GameObject errorPrefab;
        [SerializeField] GameObject searchingUI;
        [SerializeField] GameLocationData playerStoreLevel;
        [SerializeField] GameLocationData lobbyLevel;
        [SerializeField] GameObject ui;
        [SerializeField] GameObject searchUI;
        [SerializeField] GameObject defaultSelectedButton;
        EventSystem _eventSystem;
        /// <summary>
        /// Oldest code first, newest last, at most five entries.
        /// </summary>
        List<string> recentCodes;
        [SerializeField] Transform recentCodesContainer;
        [SerializeField] GameObject recentCodePrefab;

        [SerializeField] TextMeshProUGUI currentFloorText;

        /// <summary>
        /// Set by SearchPlayer and GoToStore; cleared by InteractStart, InteractResume, Cancel and
        /// a failed search.
        /// </summary>
        bool busy = false;

        /// <summary>
        /// When false, recentCodes must be loaded elsewhere, such as by SetShopFloor, before
        /// InteractStart walks the list.
        /// </summary>
        [SerializeField] bool loadRecentCodesOnInteract = false;
        /// <summary>
        /// Buttons are built once; codes added later get no button from this object.
        /// </summary>
        bool addedRecentButtons = false;

        [SerializeField] GameObject lobbyButton;

        void Awake() {
            ui.SetActive(false);
            searchUI.SetActive(false);
            searchingUI.SetActive(false);

            currentFloorText.text = Loc.Translate("store_lobby");

            // no lobby button until we've visited a store
            lobbyButton.SetActive(false);
        }

        void Start() {
            _eventSystem = FindObjectOfType<EventSystem>();
        }

        /// <summary>
        /// "local" shows the translated my_store name, and other ids are shown through
        /// ConvertLootLockerID. The saved recents are reloaded and any other non-empty id is moved
        /// to newest, then the lobby button is enabled.
        /// </summary>
        public void SetShopFloor(string playerID) {
            currentFloorText.text = playerID == "local"? Loc.Translate("my_store") : Globals.ConvertLootLockerID(playerID);
            LoadRecentCodes();

            if (playerID != "" && playerID != "local")
                AddCodeToRecents(playerID);

            lobbyButton.SetActive(true);
        }

        public void AttemptViewPlayer() {
            if (playerSearchRoutine != null)
                return;

            playerSearchRoutine = StartCoroutine(SearchPlayer());
        }

        /// <summary>
        /// Yields to the end of the frame after showing the spinner and before the request is made.
        /// </summary>
        private IEnumerator SearchPlayer() {
            busy = true;

            searchingUI.SetActive(true);
            Globals.gameCursor.visible = false;
            yield return new WaitForEndOfFrame();

            // Codes may be typed with dashes: "ABCD-1234" is searched as "ABCD1234".
            string playerID = _searchInputField.text.Replace("-", "");

            OnlineActionStatus actionStatus = new OnlineActionStatus();
            Dictionary<string, string> playerData = new Dictionary<string, string>();
            // Whether this storage request succeeds decides whether the player travels to that
            // store.
            yield return StartCoroutine(Globals.lootLocker.GetPlayerStorage(playerID, playerData, actionStatus));

            // deactivate loading spinner
            searchingUI.SetActive(false);
            Globals.gameCursor.visible = true;

            if (!actionStatus.success) {
                playerSearchRoutine = null;

                //show error
                var error = Instantiate(errorPrefab).GetComponent<UI_OnlineError>();
                error.Show(Loc.Translate("creator_search_failed"), false);
                // The error popup becomes the player's interaction object, so input goes to it.
                Avatar.player0.SetInteractObject(error.gameObject);
                Avatar.player0.StartInteraction();

                // if it failed to find a player, exit out
                playerSearchRoutine = null;
                busy = false;
                yield break;
            }

            GoToStore(playerID);
        }

        /// <summary>
        /// Locks input and stops UI navigation, then stores the code on the level manager before
        /// GoToLocation loads the store level.
        /// </summary>
        void GoToStore(string code) {
            busy = true;
            Globals.gameCursor.visible = false;
            _eventSystem.sendNavigationEvents = false;

            Globals.levelManager.playerStoreID = code;
            Globals.levelManager.GoToLocation(playerStoreLevel);
            playerSearchRoutine = null;
        }

        #region RecentCodes
        /// <summary>
        /// A code already present is moved to the end, and at five entries the oldest is dropped.
        /// For example, [A,B,C,D,E] plus F gives [B,C,D,E,F], and [A,B,C] plus A gives [B,C,A].
        /// Slots 0 to Count-1 are then rewritten in the instance settings.
        /// </summary>
        public void AddCodeToRecents(string code) {
            if (recentCodes == null)
                recentCodes = new List<string>();

            // already in? remove it, shift to end
            if (recentCodes.Contains(code)) {
                recentCodes.RemoveAt(recentCodes.IndexOf(code));
            }
            
            if (recentCodes.Count == 5) {
                recentCodes.RemoveAt(0);
            }
        
            recentCodes.Add(code);

            var tempInstance = Globals.instanceSettings;

            for (int i = 0; i < recentCodes.Count; i++) {
                tempInstance.Set("online_recent_creator_" + i, recentCodes[i]);
            }
        }

        /// <summary>
        /// Reads all five slots in order and skips any whose value is the string "null".
        /// </summary>
        public void LoadRecentCodes() {
            recentCodes = new List<string>();

            for(int i=0;i<5;i++) {
                var recentCreator = Globals.instanceSettings.Get("online_recent_creator_" + i);
                if (recentCreator != "null")
                    recentCodes.Add(recentCreator);
            }
        }

        /// <summary>
        /// Ignored while busy; the code becomes newest and travel starts without a search.
        /// </summary>
        public void RecentCodeClicked(string playerID) {
            if (busy) 
                return;

            // move it to the front of the list
            AddCodeToRecents(playerID);

            GoToStore(playerID);
        }

        /// <summary>
        /// Travels to the player's own store by setting the ID "local".
        /// </summary>
        public void GoToLocalStore() {
            Globals.gameCursor.visible = false;
            Globals.levelManager.playerStoreID = "local";
            Globals.levelManager.GoToLocation(playerStoreLevel);
            playerSearchRoutine = null;
        }
        #endregion 


        public void InteractStart() {
            if (loadRecentCodesOnInteract) {
                LoadRecentCodes();
            }

            busy = false;

            // first time opening, add recent codes to list
            if (!addedRecentButtons) {
                // Sorting by descending list position shows the newest code first: [A,B,C] becomes
                // buttons C, B, A.
                foreach (string code in recentCodes.OrderByDescending(c => recentCodes.IndexOf(c))) {
                    GameObject button = Instantiate(recentCodePrefab, recentCodesContainer);
                    button.GetComponent<OnlineElevatorButton>().Init(this, code);
                    button.SetActive(true);
                }

                addedRecentButtons = true;
                // The template is destroyed once used, which is why this block may run only once.
                Destroy(recentCodePrefab);
            }
            
            // Disable searching ui in case we close while locating a player
            Avatar.player0.hud.SetActive(false, true);
            searchUI.SetActive(false);
            searchingUI.SetActive(false);
            ui.SetActive(true);
            GetComponent<AppearAnimation>().Show();
            Globals.gameCursor.visible = true;

            // bind controller cursor to the ui
            if (!_eventSystem) {
                _eventSystem = FindObjectOfType<EventSystem>();
            }
            // Hands controller navigation to the menu and puts both the selection and the cursor
            // on the default button.
            _eventSystem.sendNavigationEvents = true;
            _eventSystem.SetSelectedGameObject(defaultSelectedButton);
            Globals.gameCursor.SnapCursorTo(defaultSelectedButton);
        }

        /// <summary>
        /// Re-enables input and navigation without rebuilding buttons or replaying the open
        /// animation.
        /// </summary>
        public void InteractResume() {
            busy = false;
            _eventSystem.sendNavigationEvents = true;
            _eventSystem.SetSelectedGameObject(defaultSelectedButton);
            Globals.gameCursor.visible = true;
            Avatar.player0.hud.SetActive(false, true);
        }

        /// <summary>
        /// Clears busy, restores the HUD, ends the avatar's interaction and hides both panels.
        /// </summary>
        public void Cancel() {
            busy = false;
            Globals.gameCursor.visible = false;
            Avatar.player0.hud.SetActive(true, true);
            Avatar.player0.StopAllInteraction();
            searchUI.SetActive(false);
            ui.SetActive(false);
        }

        /// <summary>
        /// Resets the store ID to "local" before loading the lobby.
        /// </summary>
        public void ToLobby() {
            Globals.gameCursor.visible = false;
            Globals.levelManager.playerStoreID = "local";
            Globals.levelManager.GoToLocation(lobbyLevel);
        }

        public void ShowSearchUI() {
            if (busy) return;
            
            searchUI.GetComponent<AppearAnimation>().Show();

            // disable navigation while utilizing keyboard
            _eventSystem.sendNavigationEvents = false;
            _eventSystem.SetSelectedGameObject(null);
        }

        /// <summary>
        /// Ignored while busy, so the panel stays open during a search.
        /// </summary>
        public void HideSearchUI() {
            if (busy) return;

            searchUI.SetActive(false);
            _eventSystem.SetSelectedGameObject(defaultSelectedButton);
            _eventSystem.sendNavigationEvents = true;
        }

        /// <summary>
        /// Does nothing while busy or while the search panel is open; otherwise it closes the
        /// elevator.
        /// </summary>
        public void CancelPressed() {
            if (busy) 
                return;

            if (searchUI.activeInHierarchy)
                return;
            Cancel();
        }

        /// <summary>
        /// Same guards as CancelPressed. The selected object is clicked through its EventTrigger
        /// with null event data.
        /// </summary>
        public void ConfirmPressed() {
            if (busy) 
                return;

            if (searchUI.activeInHierarchy)
                return;
            GameObject selectedButton = _eventSystem.currentSelectedGameObject;

            if (selectedButton)
                selectedButton.GetComponent<EventTrigger>().OnPointerClick(null);
        }

        /// <summary>
        /// Minimum seconds between accepted trigger entries.
        /// </summary>
        const float triggerDebounceTime = 0.5f;
        float lastTriggerTime = 0;
        bool avatarInTrigger;

        /// <summary>
        /// Guards run in order: busy, trigger mode off, under 0.5 s since the last accepted entry,
        /// a PlacerObject in the scene, and an avatar already inside. An entry at 10.0 s followed
        /// by one at 10.3 s is ignored. The timestamp is taken even when the collider has no
        /// Avatar.
        /// </summary>
        private void OnTriggerEnter(Collider other) {
            if (busy)
                return;

            if (!triggerInteraction)
                return;
            
            if (Time.time - lastTriggerTime < triggerDebounceTime)
                return;

            if (FindObjectOfType<PlacerObject>()) // placing
                return;

            if (avatarInTrigger)
                return;


            lastTriggerTime = Time.time;

            Avatar avatar = other.GetComponentInParent<Avatar>();
            if (avatar) {    
                avatarInTrigger = true;            
                avatar.InteractWith(gameObject);
            }
        }

        /// <summary>
        /// Any avatar collider leaving clears the flag, so the next entry can open the menu again.
        /// </summary>
        private void OnTriggerExit(Collider other) {

            Avatar avatar = other.GetComponentInParent<Avatar>();
            if (avatar) {    
                avatarInTrigger = false;            
            }
        }
    }
}
