/*
 * A ScriptableObject that maps a controller identifier and an input element id to a sprite, so UI
 * icons can show the binding of a Rewired action. Init runs setup and subscribes to controller
 * connections. Refresh picks the active controller, builds the nested dictionary from the
 * serialized lists on first use, falls back to defaultControllerID when the active controller has
 * no entry, and then repaints each registered icon. GetSprite and GetKeyboardMouseIcon ask Rewired
 * for the first element map of an action and use its element identifier id, as a string, as the
 * inner key. Init must run before RegisterIcon, because activeIcons is created there.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using Dallalor.UI;
using Rewired.Data;
using TMPro;

namespace Dallalor.UICore {
    [CreateAssetMenu (fileName = "ActionIconLookup", menuName = "Lansanor/Rewired/Action Icon Lookup", order = 0)]
    public class ActionIconLookup : ScriptableObject {
        [System.Serializable]
        public struct ControllerSpriteLookup {
            /// <summary>
            /// Outer dictionary key. It must equal a joystick's hardwareIdentifier, "keyboard" or
            /// "mouse" to be found. A duplicate id makes Refresh throw on Add.
            /// </summary>
            public string controllerID;
            /// <summary>
            /// Each key must be the element identifier id in decimal, such as "3". A duplicate key
            /// within one controller makes Refresh throw.
            /// </summary>
            public List<StringSprite> sprites;
        }

        [SerializeField] List<ControllerSpriteLookup> _controllerSpriteLookups;
        /// <summary>
        /// Built only when null and never rebuilt afterwards, so entries added to
        /// _controllerSpriteLookups after the first Refresh do not show up here.
        /// </summary>
        Dictionary<string, Dictionary<string, Sprite>> _lookup;
        
        /// <summary>
        /// Used when the active controller's identifier is missing from the lookup. GetSprite
        /// indexes the lookup with it directly, so it has to be one of the listed controllerIDs.
        /// </summary>
        [SerializeField] string defaultControllerID;
        Rewired.Player rewiredPlayer;
        Rewired.Controller activeController;
        /// <summary>
        /// Holds hardwareIdentifier for joysticks and "keyboard" for anything else. Refresh
        /// replaces it with defaultControllerID when there is no entry for it.
        /// </summary>
        string activeControllerGUID;

        /// <summary>
        /// Unity serializes this public field with the asset, but it does not serialize the
        /// dictionary, so Init checks both values before it skips setup.
        /// </summary>
        [HideInInspector] public bool initialised;
        List<UI_ActionIcon> activeIcons;
        public void Init() {
            if (initialised && _lookup != null)
                return;
            // Created before Refresh, because Refresh walks this list.
            activeIcons = new List<UI_ActionIcon>();
            Refresh();
            Rewired.ReInput.ControllerConnectedEvent += OnControllerConnected;
            initialised = true;
        }

        public void Refresh() {
            if (rewiredPlayer == null)
                rewiredPlayer = Rewired.ReInput.players.GetPlayer(Globals.rewiredPlayerID);
            // Sets activeControllerGUID, which the key check below reads.
            GetActiveController();
            if (_lookup == null) {
                _lookup = new Dictionary<string, Dictionary<string, Sprite>>();
                foreach (var controllerSpriteLookup in _controllerSpriteLookups) {
                    _lookup.Add(controllerSpriteLookup.controllerID, new Dictionary<string, Sprite>());
                    foreach (var sprite in controllerSpriteLookup.sprites) {
                        _lookup[controllerSpriteLookup.controllerID].Add(sprite.key, sprite.sprite);
                    }
                }
            }

            // For example, a pad whose hardwareIdentifier is not listed triggers the warning and
            // the default sprite set. activeController stays that pad, so GetSprite still reads
            // the pad's maps but takes sprites from the default entry.
            if (!_lookup.ContainsKey(activeControllerGUID)) {
                WSDebug.LogWarning("Lookup doesn't have a controller with guid: " + activeControllerGUID + ", using default");
                activeControllerGUID = defaultControllerID;
            }

            foreach (var icon in activeIcons) {
                // Unity's overloaded null check also skips icons whose objects have been
                // destroyed.
                if (icon != null)
                    icon.Refresh();
            }
        }

        /// <summary>
        /// Priority: the last active controller, then the first joystick, then the keyboard. A
        /// mouse is never chosen as the fallback here.
        /// </summary>
        void GetActiveController() {
            if (rewiredPlayer == null)
                rewiredPlayer = Rewired.ReInput.players.GetPlayer(Globals.rewiredPlayerID);
            activeController = rewiredPlayer.controllers.GetLastActiveController();
            if (activeController == null) {
                if (rewiredPlayer.controllers.joystickCount > 0) {
                    activeController = rewiredPlayer.controllers.Joysticks[0];
                }
                else {
                    activeController = rewiredPlayer.controllers.Keyboard;
                }
            }

            // Keyboard and mouse both fail this cast, so a mouse that was last active still gives
            // the id "keyboard".
            var activeJoystick = activeController as Rewired.Joystick;
            if (activeJoystick != null) {
                activeControllerGUID = activeJoystick.hardwareIdentifier;
            }
            else {
                activeControllerGUID = "keyboard";
            }

        }

        /// <summary>
        /// Returns null and logs a warning with sender as context when the action, its mapping or
        /// its sprite is missing.
        /// </summary>
        public Sprite GetSprite(string actionID, GameObject sender) {
            Rewired.InputAction action = null;
            if (!string.IsNullOrEmpty(actionID)) {
                action = Rewired.ReInput.mapping.GetAction(actionID);
            }
            
            if (action == null) {
                Debug.LogWarning("Sprite Lookup - Couldn't find action with id: " + actionID, sender);
                return null;
            }
		
            // Runs only while no controller has been resolved yet. After that, activeController
            // changes only through Refresh.
            if (activeController == null) {
                GetActiveController();
            }
            
            var map = rewiredPlayer.controllers.maps.GetFirstElementMapWithAction(activeController, action.id, false);
            if (map == null) {
                Debug.LogWarning("Sprite Lookup - Couldn't find mapping for: " + actionID, sender);
                return null;
            }

            // The key is the element identifier id as text, so element id 3 looks up "3". Indexing
            // by activeControllerGUID assumes Refresh has built _lookup.
            if (!_lookup[activeControllerGUID].ContainsKey(map.elementIdentifierId.ToString())) {
                Debug.LogWarning("Sprite Lookup - Action " + actionID + " is missing element with id: " +
                                 map.elementIdentifierId.ToString() + " in lookup for: " + activeControllerGUID, sender);
                return null;
            }

            return _lookup[activeControllerGUID][map.elementIdentifierId.ToString()];
        }

        /// <summary>
        /// A mouse binding wins and gives a sprite. Otherwise the keyboard binding gives translated
        /// key text. "??" marks an unknown action and "?" marks a missing binding.
        /// </summary>
        public ActionIcon GetKeyboardMouseIcon(string actionID) {
            Rewired.InputAction action = null;
            if (!string.IsNullOrEmpty(actionID)) {
                action = Rewired.ReInput.mapping.GetAction(actionID);
            }
            
            if (action == null) {
                Debug.LogWarning("Key Name Lookup - Couldn't find action with id: " + actionID);
                return new ActionIconKeyName("??");
            }

            // Besides the controller, this also sets rewiredPlayer, which the lines below need.
            if (activeController == null) {
                GetActiveController();
            }

            var selectedController = rewiredPlayer.controllers.Mouse;
            var map = rewiredPlayer.controllers.maps.GetFirstElementMapWithAction(
                        selectedController,
                        action.id,
                        false
                );
            if (map == null) {
                map = rewiredPlayer.controllers.maps.GetFirstElementMapWithAction(
                        rewiredPlayer.controllers.Keyboard,
                        action.id,
                        false
                );
                if (map == null) {
                    Debug.LogWarning("Key Name Lookup - Couldn't find mapping for Keyboard action: " + actionID);
                    return new ActionIconKeyName("?");
                }
                // The translation key is "key_" plus the KeyCode name, so KeyCode.Space becomes
                // "key_Space".
                return new ActionIconKeyName(Loc.Translate("key_"+map.keyCode.ToString()));
            }

            // Requires a "mouse" entry in the lookup, since it is indexed directly.
            if (!_lookup["mouse"].ContainsKey(map.elementIdentifierId.ToString())) {
                Debug.LogWarning("Key Name Lookup - Couldn't find mapping for Mouse for: " +
                                          map.elementIdentifierId.ToString());                                         
                return new ActionIconKeyName("?");
            }

            return new ActionIconSprite(_lookup["mouse"][map.elementIdentifierId.ToString()]);
        }

        /// <summary>
        /// Each sprite is keyed by its own name, so sprite names must be element id strings. The
        /// new entry's controllerID is left unset, and it only reaches _lookup if it is added
        /// before the first Refresh.
        /// </summary>
        public void AddSprites(List<Sprite> sprites) {
            ControllerSpriteLookup lookup = new ControllerSpriteLookup();
            lookup.sprites = new List<StringSprite>();
            foreach (Sprite sprite in sprites) {
                lookup.sprites.Add(new StringSprite(sprite.name, sprite));
            }
            if (_controllerSpriteLookups == null) {
                _controllerSpriteLookups = new List<ControllerSpriteLookup>();
            }
            _controllerSpriteLookups.Add(lookup);
        }

        public void RegisterIcon(UI_ActionIcon icon) {
            // Prevents duplicates, so Refresh calls each icon once.
            if (!activeIcons.Contains(icon)) {
                activeIcons.Add(icon);
            }
        }

        public void RemoveIcon(UI_ActionIcon icon) {
            if (activeIcons.Contains(icon)) {
                activeIcons.Remove(icon);
            }
        }

        void OnControllerConnected(Rewired.ControllerStatusChangedEventArgs args) {
            // Reloads the saved maps, when a store exists, before Refresh, so icons reflect the
            // loaded bindings for the new controller.
            UserDataStore_PlayerPrefs userDataStore = FindObjectOfType<UserDataStore_PlayerPrefs>();
            if (userDataStore) {
                userDataStore.Load();
            }
            Refresh();
        }
    }
}
