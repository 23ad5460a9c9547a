/*
 * Reports whether the configured keyboard shortcut was triggered, first through BepInEx's
 * KeyboardShortcut on Unity's legacy input API and otherwise through Unity's Input System, which
 * is reached only by reflection. The constructor probes legacy input and then tries to build the
 * fallback. That setup resolves the Keyboard, Key and ButtonControl types, compiles delegates for
 * their members, and converts the shortcut's KeyCodes to Key values once. WasPressed switches to
 * the fallback for good after the legacy API first throws, and it returns false while the fallback
 * is not ready. Fallback setup is given up after three failed attempts.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace REPOOptimizer;

internal sealed class HotkeyService
{
    private readonly ManualLogSource _log;
    private readonly ConfigEntry<KeyboardShortcut> _shortcut;
    /// <summary>
    /// Once true this is never reset, so every later WasPressed call skips legacy input entirely.
    /// </summary>
    private bool _useInputSystem;
    private bool _inputSystemInitialized;
    /// <summary>
    /// Set after the third failed setup attempt, so later setup calls return false at once without
    /// repeating the reflection work.
    /// </summary>
    private bool _fallbackUnavailable;
    /// <summary>
    /// Keeps the "not ready" warning to a single log entry instead of one per poll.
    /// </summary>
    private bool _fallbackWarningLogged;
    private int _fallbackAttempts;
    private Type? _keyEnumType;
    /// <summary>
    /// These delegates take and return object, so no code here needs compile-time references to
    /// Input System types.
    /// </summary>
    private Func<object>? _keyboardCurrentGetter;
    private Func<object, object, object>? _keyboardIndexer;
    private Func<object, bool>? _wasPressed;
    private Func<object, bool>? _isPressed;
    /// <summary>
    /// Boxed Key enum values resolved from the shortcut during setup; the shortcut is not re-read
    /// afterwards.
    /// </summary>
    private object? _mainKeyValue;
    private object[] _modifierKeyValues = Array.Empty<object>();

    public HotkeyService(ManualLogSource log, ConfigEntry<KeyboardShortcut> shortcut)
    {
        _log = log;
        _shortcut = shortcut;

        // When the probe fails, the service starts on the fallback without ever calling the legacy
        // API.
        if (!IsLegacyInputAvailable())
        {
            _useInputSystem = true;
            _log.LogInfo("[Hotkey] Legacy UnityEngine.Input is disabled; using the Input System fallback.");
        }

        // Runs even when legacy input works, so the fallback is already built if the legacy API
        // starts throwing later.
        TryInitializeInputSystemFallback();
    }

    private static bool IsLegacyInputAvailable()
    {
        try
        {
            // The call is made only to see whether it throws; any exception counts as legacy input
            // being unavailable.
            UnityEngine.Input.GetKey(UnityEngine.KeyCode.None);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public bool WasPressed()
    {
        if (!_useInputSystem)
        {
            try
            {
                return _shortcut.Value.IsPressed();
            }
            catch (Exception ex)
            {
                // The switch happens on the first exception, and this call then continues into the
                // fallback check below rather than returning.
                _useInputSystem = true;
                _log.LogWarning($"[Hotkey] Legacy UnityEngine.Input is unavailable; switching to Input System fallback. {ex.GetType().Name}: {ex.Message}");
            }
        }

        // This method never retries setup itself, so the fallback becomes usable only after a
        // successful TryInitializeInputSystemFallback call.
        if (!_inputSystemInitialized)
        {
            if (!_fallbackWarningLogged)
            {
                _fallbackWarningLogged = true;
                _log.LogWarning("[Hotkey] Input System fallback is not ready or unavailable; hotkey is disabled.");
            }
            return false;
        }

        return WasPressedInputSystem();
    }

    internal bool TryInitializeInputSystemFallback()
    {
        if (_inputSystemInitialized)
        {
            return true;
        }

        if (_fallbackUnavailable)
        {
            return false;
        }

        // Example: failures on the first, second and third calls raise the count to 1, 2 and 3;
        // the third sets _fallbackUnavailable, and a fourth call returns false above without
        // trying.
        _fallbackAttempts++;
        if (TryInitializeInputSystem())
        {
            _inputSystemInitialized = true;
            _log.LogDebug("[Hotkey] Input System fallback ready.");
            return true;
        }

        if (_fallbackAttempts >= 3)
        {
            _fallbackUnavailable = true;
            _log.LogWarning("[Hotkey] Input System fallback could not be initialized; the hotkey will use legacy Input only.");
        }

        return false;
    }

    private bool TryInitializeInputSystem()
    {
        try
        {
            // The assembly-qualified lookup is tried first; if it fails, every loaded assembly is
            // scanned for the type by its full name.
            var keyboardType = Type.GetType("UnityEngine.InputSystem.Keyboard, Unity.InputSystem", throwOnError: false);
            if (keyboardType == null)
            {
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var candidate = assembly.GetType("UnityEngine.InputSystem.Keyboard", throwOnError: false);
                    if (candidate != null)
                    {
                        keyboardType = candidate;
                        break;
                    }
                }
            }

            if (keyboardType == null)
            {
                return false;
            }

            // The Key enum and ButtonControl are looked up in the same assembly that supplied
            // Keyboard.
            _keyEnumType = keyboardType.Assembly.GetType("UnityEngine.InputSystem.Key", throwOnError: false);
            var currentProperty = keyboardType.GetProperty("current", BindingFlags.Public | BindingFlags.Static);
            var indexerProperty = FindKeyboardIndexer(keyboardType, _keyEnumType);
            var buttonControlType = keyboardType.Assembly.GetType("UnityEngine.InputSystem.Controls.ButtonControl", throwOnError: false);
            var wasPressedProperty = buttonControlType?.GetProperty("wasPressedThisFrame", BindingFlags.Public | BindingFlags.Instance);
            var isPressedProperty = buttonControlType?.GetProperty("isPressed", BindingFlags.Public | BindingFlags.Instance);

            // Any missing type or member makes this a failed attempt that counts toward the limit
            // of three.
            if (_keyEnumType == null
                || currentProperty == null
                || indexerProperty == null
                || buttonControlType == null
                || wasPressedProperty == null
                || isPressedProperty == null)
            {
                return false;
            }

            // Compiles a getter for the static Keyboard.current property, boxing the result as
            // object.
            _keyboardCurrentGetter = Expression.Lambda<Func<object>>(
                Expression.Convert(
                    Expression.Property(null, currentProperty),
                    typeof(object)))
                .Compile();

            var keyboardParameter = Expression.Parameter(typeof(object), "keyboard");
            var keyParameter = Expression.Parameter(typeof(object), "key");
            // Casts the object argument to Keyboard and unboxes the key argument to Key, then
            // calls the indexer's getter.
            var indexerCall = Expression.Call(
                Expression.Convert(keyboardParameter, keyboardType),
                indexerProperty.GetGetMethod()!,
                Expression.Convert(keyParameter, _keyEnumType));
            _keyboardIndexer = Expression.Lambda<Func<object, object, object>>(
                Expression.Convert(indexerCall, typeof(object)),
                keyboardParameter,
                keyParameter)
                .Compile();

            var wasPressedControl = Expression.Parameter(typeof(object), "control");
            // Reads ButtonControl.wasPressedThisFrame, which is true only on the frame the button
            // went down.
            _wasPressed = Expression.Lambda<Func<object, bool>>(
                Expression.Property(
                    Expression.Convert(wasPressedControl, buttonControlType),
                    wasPressedProperty),
                wasPressedControl)
                .Compile();

            var isPressedControl = Expression.Parameter(typeof(object), "control");
            // Reads ButtonControl.isPressed, which stays true for as long as the button is held.
            _isPressed = Expression.Lambda<Func<object, bool>>(
                Expression.Property(
                    Expression.Convert(isPressedControl, buttonControlType),
                    isPressedProperty),
                isPressedControl)
                .Compile();

            // The shortcut is read here once; later changes to the config entry do not reach the
            // cached key values.
            var hotkey = _shortcut.Value;
            _mainKeyValue = TryGetKeyValue(hotkey.MainKey);
            // An unmappable main key fails setup even though the delegates are already compiled,
            // so _inputSystemInitialized stays false and the warning repeats on each attempt.
            if (_mainKeyValue == null)
            {
                _log.LogWarning($"[Hotkey] Unsupported hotkey: {hotkey.MainKey}. Hotkey disabled.");
                return false;
            }

            var modifiers = hotkey.Modifiers;
            // A null modifier collection means no modifiers are required.
            if (modifiers == null)
            {
                _modifierKeyValues = Array.Empty<object>();
                return true;
            }

            var modifierList = new List<object>();
            foreach (var modifier in modifiers)
            {
                var keyValue = TryGetKeyValue(modifier);
                if (keyValue == null)
                {
                    _log.LogWarning($"[Hotkey] Unsupported hotkey modifier: {modifier}. Hotkey disabled.");
                    // A single unsupported modifier fails the whole setup instead of being
                    // skipped.
                    return false;
                }

                modifierList.Add(keyValue);
            }

            _modifierKeyValues = modifierList.Count > 0 ? modifierList.ToArray() : Array.Empty<object>();
            return true;
        }
        catch (Exception ex)
        {
            // Unexpected exceptions are logged only at debug level and count as a failed attempt.
            _log.LogDebug($"[Hotkey] Input System fallback initialization failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Finds the C# indexer (reflected as the property "Item") whose only parameter is the Key
    /// enum, and returns null when either type is missing.
    /// </summary>
    private static PropertyInfo? FindKeyboardIndexer(Type keyboardType, Type? keyEnumType)
    {
        if (keyboardType == null || keyEnumType == null)
        {
            return null;
        }

        var properties = keyboardType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        foreach (var property in properties)
        {
            if (property.Name != "Item")
            {
                continue;
            }

            var parameters = property.GetIndexParameters();
            if (parameters.Length == 1 && parameters[0].ParameterType == keyEnumType)
            {
                return property;
            }
        }

        return null;
    }

    private bool WasPressedInputSystem()
    {
        try
        {
            // Keyboard.current is null when no keyboard device is present, and that case simply
            // reports not pressed.
            var keyboard = _keyboardCurrentGetter!();
            if (keyboard == null)
            {
                return false;
            }

            var mainControl = _keyboardIndexer!(keyboard, _mainKeyValue!);
            if (mainControl == null)
            {
                return false;
            }

            // The main key must have gone down this frame, while modifiers only need to be held.
            // For example, Ctrl+F1 is true on the frame F1 goes down with Ctrl held, but not on
            // later frames while both stay down.
            if (!_wasPressed!(mainControl))
            {
                return false;
            }

            // Only the listed modifiers are checked, so extra held keys do not prevent a match.
            for (var i = 0; i < _modifierKeyValues.Length; i++)
            {
                var modifierControl = _keyboardIndexer!(keyboard, _modifierKeyValues[i]);
                if (modifierControl == null)
                {
                    return false;
                }

                if (!_isPressed!(modifierControl))
                {
                    return false;
                }
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    private object? TryGetKeyValue(KeyCode key)
    {
        // KeyCode.None has no Input System counterpart, so it is reported as unsupported.
        if (key == KeyCode.None)
        {
            return null;
        }

        var keyName = MapKeyCodeName(key);
        if (string.IsNullOrEmpty(keyName))
        {
            return null;
        }

        try
        {
            // The parse ignores case. For example, KeyCode.F5 falls through the mapping as "F5"
            // and parses to Key.F5, while KeyCode.Alpha1 maps to "Digit1" first.
            return Enum.Parse(_keyEnumType!, keyName, ignoreCase: true);
        }
        catch
        {
            // A name that parses to nothing is logged here, and the null result makes the caller
            // fail setup.
            _log.LogWarning($"[Hotkey] Input System has no key named '{keyName}' (from {key}).");
            return null;
        }
    }

    /// <summary>
    /// Translates a KeyCode name to an Input System Key name where the two differ. Several KeyCodes
    /// share one target: AltGr and RightAlt, Command and Windows keys to Meta, Print and SysReq to
    /// PrintScreen, Break and Pause. Any key not listed, such as KeyCode.A, keeps its own name.
    /// </summary>
    private static string? MapKeyCodeName(KeyCode key)
    {
        return key switch
        {
            KeyCode.Alpha0 => "Digit0",
            KeyCode.Alpha1 => "Digit1",
            KeyCode.Alpha2 => "Digit2",
            KeyCode.Alpha3 => "Digit3",
            KeyCode.Alpha4 => "Digit4",
            KeyCode.Alpha5 => "Digit5",
            KeyCode.Alpha6 => "Digit6",
            KeyCode.Alpha7 => "Digit7",
            KeyCode.Alpha8 => "Digit8",
            KeyCode.Alpha9 => "Digit9",
            KeyCode.Keypad0 => "Numpad0",
            KeyCode.Keypad1 => "Numpad1",
            KeyCode.Keypad2 => "Numpad2",
            KeyCode.Keypad3 => "Numpad3",
            KeyCode.Keypad4 => "Numpad4",
            KeyCode.Keypad5 => "Numpad5",
            KeyCode.Keypad6 => "Numpad6",
            KeyCode.Keypad7 => "Numpad7",
            KeyCode.Keypad8 => "Numpad8",
            KeyCode.Keypad9 => "Numpad9",
            KeyCode.KeypadDivide => "NumpadDivide",
            KeyCode.KeypadMultiply => "NumpadMultiply",
            KeyCode.KeypadMinus => "NumpadMinus",
            KeyCode.KeypadPlus => "NumpadPlus",
            KeyCode.KeypadPeriod => "NumpadPeriod",
            KeyCode.KeypadEquals => "NumpadEquals",
            KeyCode.KeypadEnter => "NumpadEnter",
            KeyCode.LeftControl => "LeftCtrl",
            KeyCode.RightControl => "RightCtrl",
            KeyCode.LeftShift => "LeftShift",
            KeyCode.RightShift => "RightShift",
            KeyCode.LeftAlt => "LeftAlt",
            KeyCode.RightAlt => "RightAlt",
            KeyCode.AltGr => "RightAlt",
            KeyCode.LeftCommand => "LeftMeta",
            KeyCode.RightCommand => "RightMeta",
            KeyCode.LeftWindows => "LeftMeta",
            KeyCode.RightWindows => "RightMeta",
            KeyCode.Return => "Enter",
            KeyCode.Escape => "Escape",
            KeyCode.Space => "Space",
            KeyCode.Tab => "Tab",
            KeyCode.Backspace => "Backspace",
            KeyCode.Delete => "Delete",
            KeyCode.Insert => "Insert",
            KeyCode.Home => "Home",
            KeyCode.End => "End",
            KeyCode.PageUp => "PageUp",
            KeyCode.PageDown => "PageDown",
            KeyCode.UpArrow => "UpArrow",
            KeyCode.DownArrow => "DownArrow",
            KeyCode.LeftArrow => "LeftArrow",
            KeyCode.RightArrow => "RightArrow",
            KeyCode.CapsLock => "CapsLock",
            KeyCode.Numlock => "NumLock",
            KeyCode.ScrollLock => "ScrollLock",
            KeyCode.Print => "PrintScreen",
            KeyCode.SysReq => "PrintScreen",
            KeyCode.Break => "Pause",
            KeyCode.Pause => "Pause",
            KeyCode.Menu => "ContextMenu",
            KeyCode.BackQuote => "Backquote",
            KeyCode.Quote => "Quote",
            KeyCode.Comma => "Comma",
            KeyCode.Period => "Period",
            KeyCode.Slash => "Slash",
            KeyCode.Semicolon => "Semicolon",
            KeyCode.LeftBracket => "LeftBracket",
            KeyCode.RightBracket => "RightBracket",
            KeyCode.Backslash => "Backslash",
            KeyCode.Minus => "Minus",
            KeyCode.Equals => "Equals",
            _ => key.ToString()
        };
    }
}
