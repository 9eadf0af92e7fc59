// Stand-in for UnityEngine (not Unity): Input whose keys, mouse buttons and mouse position a host or a test sets.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Tab = 9, Return = 13, Escape = 27, Space = 32, Comma = 44, Minus = 45, Period = 46, Equals = 61, A = 97, C = 99, D = 100, E = 101, F = 102, Q = 113, R = 114,
        S = 115, W = 119, UpArrow = 273, RightArrow = 275, F1 = 282, LeftShift = 304, Mouse0 = 323, Mouse1 = 324, Mouse2 = 325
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
            // Presses come from this call, not from hardware as in Unity, and GetKeyDown and
            // GetKeyUp report them only on the next frame, Time.frameCount + 1.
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
