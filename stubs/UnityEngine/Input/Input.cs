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
        private static readonly Dictionary<KeyCode, int> down = new Dictionary<KeyCode, int>();
        private static readonly Dictionary<KeyCode, int> up = new Dictionary<KeyCode, int>();
        private static readonly Dictionary<string, KeyCode> names = new Dictionary<string, KeyCode> { { ",", KeyCode.Comma }, { ".", KeyCode.Period } };

        public static Vector3 mousePosition { get; set; }

        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed && held.Add(key)) down[key] = Time.frameCount + 1;
            if (!pressed && held.Remove(key)) up[key] = Time.frameCount + 1;
        }

        private static KeyCode Parse(string name) => names.TryGetValue(name, out KeyCode k) ? k : (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        public static bool GetKeyDown(KeyCode key) => down.TryGetValue(key, out int frame) && frame == Time.frameCount;
        public static bool GetKeyUp(KeyCode key) => up.TryGetValue(key, out int frame) && frame == Time.frameCount;
        public static bool GetKeyUp(string name) => GetKeyUp(Parse(name));
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
    }
}
