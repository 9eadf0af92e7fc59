// Stand-in for UnityEngine (not Unity): Input whose keys, mouse buttons and mouse position a host or a test sets.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Comma = 44, Period = 46, F1 = 282, Mouse0 = 323, Mouse1 = 324, Mouse2 = 325
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        private static readonly Dictionary<string, KeyCode> names = new Dictionary<string, KeyCode> { { ",", KeyCode.Comma }, { ".", KeyCode.Period } };

        public static Vector3 mousePosition { get; set; }

        static Input()
        {
            Host.frameHooks.Add(() => { down.Clear(); up.Clear(); });
        }

        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed && held.Add(key)) down.Add(key);
            if (!pressed && held.Remove(key)) up.Add(key);
        }

        private static KeyCode Parse(string name) => names.TryGetValue(name, out KeyCode k) ? k : (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetKeyUp(string name) => GetKeyUp(Parse(name));
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
    }
}
