// Stand-in for UnityEngine.Input and KeyCode: the host presses and releases keys between frames.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Press marks a key down for one frame and held until Release; KeyCode keeps only some of
    /// Unity's members, at Unity's values.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        F16 = 670, F17, F18, F19, F20, F21, F22, F23, F24
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        public static Vector3 mousePosition;
        /// <summary>
        /// Unlike Unity, this is never filled from pressed keys; only the host sets it.
        /// </summary>
        public static string inputString = "";

        /// <summary>The host presses a key: it is down for the next frame and held until released.</summary>
        public static void Press(KeyCode k) { if (s_held.Add(k)) s_down.Add(k); }
        public static void Release(KeyCode k) { if (s_held.Remove(k)) s_up.Add(k); }

        internal static void EndFrame()
        {
            s_down.Clear();
            s_up.Clear();
            inputString = "";
        }

        public static bool GetKey(KeyCode k) => s_held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => s_down.Contains(k);
        public static bool GetKeyUp(KeyCode k) => s_up.Contains(k);
        public static bool GetMouseButton(int b) => GetKey(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => GetKeyDown(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonUp(int b) => GetKeyUp(KeyCode.Mouse0 + b);
        public static bool anyKeyDown => s_down.Count > 0;
    }
}
