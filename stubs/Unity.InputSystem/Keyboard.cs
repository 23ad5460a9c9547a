// Stand-in for Unity's Input System package (Unity.InputSystem): the keyboard reads the keys
// that the host presses and holds through EngineHost, whether legacy input is on or off.
namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        /// <summary>
        /// Never null in this stub. In the Input System, current is null until a keyboard device
        /// has been added.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        public Controls.KeyControl this[Key key] => new Controls.KeyControl((KeyCode)(int)key);
    }

    /// <summary>Each key has the value of the KeyCode of the same physical key.</summary>
    public enum Key
    {
        /// <summary>
        /// Each value here equals a KeyCode value so the indexer can cast. The Input System's Key
        /// enum numbers keys on its own, so there a cast between the two gives other keys.
        /// </summary>
        A = KeyCode.A, B = KeyCode.B, C = KeyCode.C, D = KeyCode.D, E = KeyCode.E, F = KeyCode.F, G = KeyCode.G,
        H = KeyCode.H, I = KeyCode.I, J = KeyCode.J, K = KeyCode.K, L = KeyCode.L, M = KeyCode.M, N = KeyCode.N,
        O = KeyCode.O, P = KeyCode.P, Q = KeyCode.Q, R = KeyCode.R, S = KeyCode.S, T = KeyCode.T, U = KeyCode.U,
        V = KeyCode.V, W = KeyCode.W, X = KeyCode.X, Y = KeyCode.Y, Z = KeyCode.Z,
        Digit0 = KeyCode.Alpha0, Digit1 = KeyCode.Alpha1, Digit2 = KeyCode.Alpha2, Digit3 = KeyCode.Alpha3, Digit4 = KeyCode.Alpha4,
        Digit5 = KeyCode.Alpha5, Digit6 = KeyCode.Alpha6, Digit7 = KeyCode.Alpha7, Digit8 = KeyCode.Alpha8, Digit9 = KeyCode.Alpha9,
        F1 = KeyCode.F1, F2 = KeyCode.F2, F3 = KeyCode.F3, F4 = KeyCode.F4, F5 = KeyCode.F5, F6 = KeyCode.F6,
        F7 = KeyCode.F7, F8 = KeyCode.F8, F9 = KeyCode.F9, F10 = KeyCode.F10, F11 = KeyCode.F11, F12 = KeyCode.F12,
        Numpad0 = KeyCode.Keypad0, Numpad1 = KeyCode.Keypad1, Numpad2 = KeyCode.Keypad2, Numpad3 = KeyCode.Keypad3, Numpad4 = KeyCode.Keypad4,
        Numpad5 = KeyCode.Keypad5, Numpad6 = KeyCode.Keypad6, Numpad7 = KeyCode.Keypad7, Numpad8 = KeyCode.Keypad8, Numpad9 = KeyCode.Keypad9,
        NumpadDivide = KeyCode.KeypadDivide, NumpadMultiply = KeyCode.KeypadMultiply, NumpadMinus = KeyCode.KeypadMinus,
        NumpadPlus = KeyCode.KeypadPlus, NumpadPeriod = KeyCode.KeypadPeriod, NumpadEquals = KeyCode.KeypadEquals, NumpadEnter = KeyCode.KeypadEnter,
        LeftCtrl = KeyCode.LeftControl, RightCtrl = KeyCode.RightControl, LeftShift = KeyCode.LeftShift, RightShift = KeyCode.RightShift,
        LeftAlt = KeyCode.LeftAlt, RightAlt = KeyCode.RightAlt, LeftMeta = KeyCode.LeftWindows, RightMeta = KeyCode.RightWindows,
        Enter = KeyCode.Return, Escape = KeyCode.Escape, Space = KeyCode.Space, Tab = KeyCode.Tab, Backspace = KeyCode.Backspace,
        Delete = KeyCode.Delete, Insert = KeyCode.Insert, Home = KeyCode.Home, End = KeyCode.End, PageUp = KeyCode.PageUp, PageDown = KeyCode.PageDown,
        UpArrow = KeyCode.UpArrow, DownArrow = KeyCode.DownArrow, LeftArrow = KeyCode.LeftArrow, RightArrow = KeyCode.RightArrow,
        CapsLock = KeyCode.CapsLock, NumLock = KeyCode.Numlock, ScrollLock = KeyCode.ScrollLock, PrintScreen = KeyCode.Print,
        Pause = KeyCode.Pause, ContextMenu = KeyCode.Menu, Backquote = KeyCode.BackQuote, Quote = KeyCode.Quote, Comma = KeyCode.Comma,
        Period = KeyCode.Period, Slash = KeyCode.Slash, Semicolon = KeyCode.Semicolon, LeftBracket = KeyCode.LeftBracket,
        RightBracket = KeyCode.RightBracket, Backslash = KeyCode.Backslash, Minus = KeyCode.Minus, Equals = KeyCode.Equals
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private readonly KeyCode _key;

        internal ButtonControl(KeyCode key)
        {
            _key = key;
        }

        public bool wasPressedThisFrame => Engine.KeysDownThisFrame.Contains(_key);

        public bool isPressed => Engine.HeldKeys.Contains(_key);
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(KeyCode key)
            : base(key)
        {
        }
    }
}
