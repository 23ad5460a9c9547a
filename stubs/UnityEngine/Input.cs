// Stand-in for the Unity engine's legacy input (UnityEngine.Input and KeyCode). The keys are
// pressed and held by the host through EngineHost.
using System;

namespace UnityEngine
{
    public static class Input
    {
        public static bool GetKey(KeyCode key)
        {
            CheckEnabled();
            return Engine.HeldKeys.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            CheckEnabled();
            return Engine.KeysDownThisFrame.Contains(key);
        }

        private static void CheckEnabled()
        {
            if (!Engine.LegacyInputEnabled)
            {
                throw new InvalidOperationException("UnityEngine.Input is switched off: this game handles input through the Input System only.");
            }
        }
    }

    /// <summary>
    /// The members are numbered in order from zero here, not with Unity's KeyCode values, so casts
    /// to and from int differ from Unity.
    /// </summary>
    public enum KeyCode
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadPeriod, KeypadEquals, KeypadEnter,
        LeftControl, RightControl, LeftShift, RightShift, LeftAlt, RightAlt, AltGr,
        LeftCommand, RightCommand, LeftWindows, RightWindows,
        Return, Escape, Space, Tab, Backspace, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, LeftArrow, RightArrow, CapsLock, Numlock, ScrollLock,
        Print, SysReq, Break, Pause, Menu,
        BackQuote, Quote, Comma, Period, Slash, Semicolon, LeftBracket, RightBracket, Backslash, Minus, Equals
    }
}
