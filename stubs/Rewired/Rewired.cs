// Stand-in for Rewired (not Rewired): players whose action values a host or a test sets, actions, controllers, map categories, element maps and the default maps.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rewired
{
    public enum ControllerType { Keyboard, Mouse, Joystick }

    public enum InputActionType { Axis, Button }

    public class InputAction
    {
        public int id;
        public string name;
        public InputActionType type;
    }

    public class ActionElementMap
    {
        public int actionId;
        public int elementIdentifierId;
        public KeyCode keyCode;
        public string mapCategory = "Default";
    }

    public class Controller
    {
        public ControllerType type;
        public readonly List<ActionElementMap> elementMaps = new List<ActionElementMap>();

        protected Controller(ControllerType type)
        {
            this.type = type;
            elementMaps.AddRange(ReInput.mapping.DefaultMaps(type));
        }
    }

    public class Keyboard : Controller
    {
        public Keyboard() : base(ControllerType.Keyboard) { }
    }

    public class Mouse : Controller
    {
        public Mouse() : base(ControllerType.Mouse) { }
    }

    public class Joystick : Controller
    {
        public string hardwareIdentifier;

        public Joystick() : base(ControllerType.Joystick) { }
    }

    public class ControllerStatusChangedEventArgs : EventArgs { }

    public class InputManager : MonoBehaviour { }

    public class Player
    {
        private class ActionState
        {
            public float raw;
            public float now;
            public bool wasActive;
            public int frame = -1;
        }

        public readonly int id;
        public readonly string name;
        public readonly ControllerHelper controllers;
        private readonly Dictionary<string, ActionState> actions = new Dictionary<string, ActionState>();

        internal Player(int id, string name)
        {
            this.id = id;
            this.name = name;
            controllers = new ControllerHelper();
        }

        public void SetButton(string action, bool down, Controller from = null) => SetAxis(action, down ? 1f : 0f, from);

        public void SetAxis(string action, float value, Controller from = null)
        {
            State(action).raw = value;
            if (value != 0f) controllers.lastActive = from ?? controllers.Keyboard;
        }

        public float GetAxis(string action) => Sample(action).now;

        public bool GetButton(string action) => Sample(action).now != 0f;

        public bool GetButtonDown(string action)
        {
            ActionState state = Sample(action);
            return state.now != 0f && !state.wasActive;
        }

        public bool GetButtonUp(string action)
        {
            ActionState state = Sample(action);
            return state.now == 0f && state.wasActive;
        }

        private ActionState State(string action)
        {
            if (!actions.TryGetValue(action, out var state)) actions[action] = state = new ActionState();
            return state;
        }

        private ActionState Sample(string action)
        {
            ActionState state = State(action);
            if (state.frame != Time.frameCount)
            {
                // Values are sampled lazily, on the first read of an action in a frame. A down or
                // up edge therefore compares with the last frame in which the action was read, not
                // the frame before, unlike Rewired, which updates every frame.
                state.wasActive = state.frame >= 0 && state.now != 0f;
                state.now = controllers.Binds(action) ? state.raw : 0f;
                state.frame = Time.frameCount;
            }
            return state;
        }

        public class ControllerHelper
        {
            public readonly Keyboard Keyboard = new Keyboard();
            public readonly Mouse Mouse = new Mouse();
            public readonly List<Joystick> Joysticks = new List<Joystick>();
            public readonly MapHelper maps;
            internal Controller lastActive;

            public ControllerHelper() => maps = new MapHelper(this);

            public int joystickCount => Joysticks.Count;

            private IEnumerable<Controller> All => new Controller[] { Keyboard, Mouse }.Concat(Joysticks);

            /// <summary>Whether an enabled map of one of the player's controllers binds the action.</summary>
            internal bool Binds(string action)
            {
                InputAction bound = ReInput.mapping.GetAction(action);
                return bound != null && All.Any(c => c.elementMaps.Any(m => m.actionId == bound.id && maps.IsEnabled(m.mapCategory)));
            }

            public Controller GetLastActiveController() => lastActive;

            public class MapHelper
            {
                private readonly Dictionary<string, bool> categories = new Dictionary<string, bool>();
                private readonly ControllerHelper controllers;
                private bool allEnabled = true;

                internal MapHelper(ControllerHelper controllers) => this.controllers = controllers;

                public bool IsEnabled(string category) => categories.TryGetValue(category, out bool enabled) ? enabled : allEnabled;

                public void SetMapsEnabled(bool state, string categoryName) => categories[categoryName] = state;

                public void SetAllMapsEnabled(bool state)
                {
                    categories.Clear();
                    allEnabled = state;
                }

                public void SetAllMapsEnabled(bool state, ControllerType controllerType)
                {
                    // Only the keyboard type has an effect here, and it switches the category
                    // flags shared by every controller of the player. Rewired switches just the
                    // maps of controllers of the given type.
                    if (controllerType == ControllerType.Keyboard) SetAllMapsEnabled(state);
                }

                public void LoadDefaultMaps(ControllerType controllerType)
                {
                    foreach (Controller controller in controllers.All.Where(c => c.type == controllerType))
                    {
                        controller.elementMaps.Clear();
                        controller.elementMaps.AddRange(ReInput.mapping.DefaultMaps(controllerType));
                    }
                    if (controllerType == ControllerType.Keyboard) SetAllMapsEnabled(true);
                }

                public ActionElementMap GetFirstElementMapWithAction(Controller controller, int actionId, bool skipDisabledMaps)
                {
                    return controller?.elementMaps.FirstOrDefault(m => m.actionId == actionId && (!skipDisabledMaps || IsEnabled(m.mapCategory)));
                }
            }
        }
    }

    public static class ReInput
    {
        public static readonly PlayerHelper players = new PlayerHelper();
        public static readonly MappingHelper mapping = new MappingHelper();

        static ReInput() => UnityEngine.Host.resetHooks.Add(() => players.Clear());

        /// <summary>
        /// Never raised here; Rewired raises it when a controller connects.
        /// </summary>
        public static event Action<ControllerStatusChangedEventArgs> ControllerConnectedEvent;

        public static Data.UserDataStore userDataStore => UnityEngine.Object.FindObjectOfType<Data.UserDataStore>();

        public class PlayerHelper
        {
            private readonly List<Player> all = new List<Player>();

            internal void Clear() => all.Clear();

            public Player GetPlayer(string name)
            {
                Player player = all.FirstOrDefault(p => p.name == name);
                if (player == null) all.Add(player = new Player(all.Count, name));
                return player;
            }
        }

        public class MappingHelper
        {
            private readonly List<InputAction> actions = new List<InputAction>();
            private readonly List<(ControllerType type, ActionElementMap map)> defaultMaps = new List<(ControllerType, ActionElementMap)>();

            public IEnumerable<InputAction> Actions => actions;

            public InputAction GetAction(string name) => actions.FirstOrDefault(a => a.name == name);

            /// <summary>
            /// Not a Rewired call; in Rewired, actions come from the Input Manager's data.
            /// </summary>
            public InputAction AddAction(string name, InputActionType type)
            {
                InputAction action = GetAction(name);
                if (action == null) actions.Add(action = new InputAction { id = actions.Count, name = name, type = type });
                return action;
            }

            /// <summary>Binds an action, in a map category, to a key of the keyboard or an element of the mouse or a joystick: the maps a player's controller starts with.</summary>
            public void AddDefaultMap(ControllerType controllerType, string mapCategory, string action, int elementIdentifierId, KeyCode keyCode = KeyCode.None)
            {
                int id = GetAction(action).id;
                if (!DefaultMaps(controllerType).Any(m => m.actionId == id && m.mapCategory == mapCategory && m.elementIdentifierId == elementIdentifierId && m.keyCode == keyCode))
                    defaultMaps.Add((controllerType, new ActionElementMap { actionId = id, mapCategory = mapCategory, elementIdentifierId = elementIdentifierId, keyCode = keyCode }));
            }

            internal IEnumerable<ActionElementMap> DefaultMaps(ControllerType controllerType) => defaultMaps.Where(d => d.type == controllerType).Select(d => d.map);
        }
    }
}

namespace Rewired.Data
{
    public abstract class UserDataStore : MonoBehaviour
    {
        public abstract void Save();

        public abstract void Load();
    }

    public class UserDataStore_PlayerPrefs : UserDataStore
    {
        /// <summary>
        /// Saves and loads nothing here, unlike Rewired, where this store keeps the players' maps
        /// in PlayerPrefs.
        /// </summary>
        public override void Save() { }

        public override void Load() { }
    }
}

namespace Rewired.Components
{
    public class PlayerMouse : MonoBehaviour
    {
        [Serializable]
        public class Button
        {
            public string actionName;
        }

        public Button leftButton = new Button();
        public float pointerSpeed = 1f;
        public Vector2 screenPosition;
    }
}

namespace Rewired.UI.ControlMapper
{
    public class ControlMapper : MonoBehaviour
    {
        public InputManager rewiredInputManager;
        public List<string> dontAllowRemoveActions;

        public void Close(bool save)
        {
            if (save) ReInput.userDataStore?.Save();
            gameObject.SetActive(false);
        }
    }
}
