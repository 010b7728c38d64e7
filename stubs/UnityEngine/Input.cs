/*
 * Stand-in for the Unity engine's keyboard input and screen size. The example presses a key with
 * Input.Press; the key is down during the next frame only. The screen is always 1920 by 1080.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Keys the plugin can bind and the keybind hub can capture.</summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public static class Input
    {
        private static HashSet<KeyCode> _next = new HashSet<KeyCode>(), _down = new HashSet<KeyCode>();

        /// <summary>Stand-in only: the key is down during the next frame, and only that one.</summary>
        public static void Press(KeyCode key) { _next.Add(key); }

        /// <summary>Called by Frames.Step first: the keys pressed since the last frame go down.</summary>
        internal static void NewFrame()
        {
            _down = _next;
            _next = new HashSet<KeyCode>();
        }

        public static bool GetKeyDown(KeyCode key) { return _down.Contains(key); }
    }

    public static class Screen
    {
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }
}
