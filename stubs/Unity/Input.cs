// Stand-in for the engine's input: the Input System's keyboard and mouse, fed by the host
// (EngineHost.SetKey / SetMouse) and latched once a frame, and the legacy Input class reading the
// same keyboard. There is no touch device here.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace
    }

    public class InputControl
    {
        public string displayName { get; internal set; }
    }

    public sealed class Keyboard
    {
        /// <summary>
        /// Always gives one keyboard here, whereas Unity's Keyboard.current is null while no
        /// keyboard is attached.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        readonly KeyControl[] all;

        Keyboard()
        {
            var names = new Dictionary<Key, string>
            {
                [Key.Backquote] = "`", [Key.Quote] = "'", [Key.Semicolon] = ";", [Key.Comma] = ",", [Key.Period] = ".", [Key.Slash] = "/",
                [Key.Backslash] = "\\", [Key.LeftBracket] = "[", [Key.RightBracket] = "]", [Key.Minus] = "-", [Key.Equals] = "=",
                [Key.LeftShift] = "Left Shift", [Key.RightShift] = "Right Shift", [Key.LeftAlt] = "Left Alt", [Key.RightAlt] = "Right Alt",
                [Key.LeftCtrl] = "Left Control", [Key.RightCtrl] = "Right Control", [Key.LeftArrow] = "Left Arrow",
                [Key.RightArrow] = "Right Arrow", [Key.UpArrow] = "Up Arrow", [Key.DownArrow] = "Down Arrow",
            };
            foreach (Key k in System.Enum.GetValues(typeof(Key)))
            {
                if (k == Key.None) continue;
                string name = names.TryGetValue(k, out var n) ? n : k.ToString();
                if (k >= Key.Digit1 && k <= Key.Digit0) name = name.Substring(5);
                keys[k] = new KeyControl { displayName = name };
            }
            all = keys.Values.ToArray();
        }

        public KeyControl this[Key key] => keys[key];
        public ReadOnlyArray<KeyControl> allKeys => new ReadOnlyArray<KeyControl>(all);
        public ButtonControl ctrlKey { get; } = new ButtonControl { displayName = "Control" };
        public KeyControl aKey => keys[Key.A];
        public KeyControl dKey => keys[Key.D];
        public KeyControl sKey => keys[Key.S];
        public KeyControl vKey => keys[Key.V];
        public KeyControl wKey => keys[Key.W];
        public KeyControl spaceKey => keys[Key.Space];
        public KeyControl backspaceKey => keys[Key.Backspace];
        public KeyControl leftShiftKey => keys[Key.LeftShift];
        public KeyControl rightShiftKey => keys[Key.RightShift];
        public KeyControl upArrowKey => keys[Key.UpArrow];
        public KeyControl downArrowKey => keys[Key.DownArrow];
        public KeyControl leftArrowKey => keys[Key.LeftArrow];
        public KeyControl rightArrowKey => keys[Key.RightArrow];

        internal void Latch()
        {
            ctrlKey.raw = keys[Key.LeftCtrl].raw || keys[Key.RightCtrl].raw;
            ctrlKey.Latch();
            foreach (var k in all) k.Latch();
        }

        internal void ReleaseAll()
        {
            foreach (var k in all) k.raw = false;
            Latch();
            Latch();
        }
    }

    public sealed class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl { displayName = "Left Button" };
        public Vector2Control position { get; } = new Vector2Control();

        internal void Set(Vector2 screenPosition, bool leftDown)
        {
            position.value = screenPosition;
            leftButton.raw = leftDown;
        }
    }

    public sealed class Touchscreen
    {
        // No touch device is attached on this machine.
        public static Touchscreen current => null;
        public TouchControl primaryTouch { get; } = new TouchControl();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        internal bool raw;
        bool now, before;
        public bool isPressed => now;
        public bool wasPressedThisFrame => now && !before;
        public bool wasReleasedThisFrame => !now && before;
        internal void Latch() { before = now; now = raw; }
    }

    public sealed class KeyControl : ButtonControl { }

    public sealed class Vector2Control : InputControl
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }

    public sealed class TouchControl : InputControl
    {
        public ButtonControl press { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<T>
    {
        readonly T[] items;
        public ReadOnlyArray(T[] items) { this.items = items; }
        public int Count => items.Length;
        public T this[int index] => items[index];
    }
}

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        CapsLock = 301, RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }

    // The legacy input class, reading the Input System's keyboard.
    public static class Input
    {
        public static bool GetKey(KeyCode key) => Control(key)?.isPressed ?? false;
        public static bool GetKeyDown(KeyCode key) => Control(key)?.wasPressedThisFrame ?? false;

        static KeyControl Control(KeyCode k)
        {
            Key key = Key.None;
            if (k >= KeyCode.A && k <= KeyCode.Z) key = Key.A + (k - KeyCode.A);
            else if (k >= KeyCode.Alpha1 && k <= KeyCode.Alpha9) key = Key.Digit1 + (k - KeyCode.Alpha1);
            else
                switch (k)
                {
                    case KeyCode.Alpha0: key = Key.Digit0; break;
                    case KeyCode.Space: key = Key.Space; break;
                    case KeyCode.Return: key = Key.Enter; break;
                    case KeyCode.Tab: key = Key.Tab; break;
                    case KeyCode.Escape: key = Key.Escape; break;
                    case KeyCode.Backspace: key = Key.Backspace; break;
                    case KeyCode.BackQuote: key = Key.Backquote; break;
                    case KeyCode.Quote: key = Key.Quote; break;
                    case KeyCode.Semicolon: key = Key.Semicolon; break;
                    case KeyCode.Comma: key = Key.Comma; break;
                    case KeyCode.Period: key = Key.Period; break;
                    case KeyCode.Slash: key = Key.Slash; break;
                    case KeyCode.Backslash: key = Key.Backslash; break;
                    case KeyCode.LeftBracket: key = Key.LeftBracket; break;
                    case KeyCode.RightBracket: key = Key.RightBracket; break;
                    case KeyCode.Minus: key = Key.Minus; break;
                    case KeyCode.Equals: key = Key.Equals; break;
                    case KeyCode.LeftShift: key = Key.LeftShift; break;
                    case KeyCode.RightShift: key = Key.RightShift; break;
                    case KeyCode.LeftControl: key = Key.LeftCtrl; break;
                    case KeyCode.RightControl: key = Key.RightCtrl; break;
                    case KeyCode.LeftAlt: key = Key.LeftAlt; break;
                    case KeyCode.RightAlt: key = Key.RightAlt; break;
                    case KeyCode.UpArrow: key = Key.UpArrow; break;
                    case KeyCode.DownArrow: key = Key.DownArrow; break;
                    case KeyCode.LeftArrow: key = Key.LeftArrow; break;
                    case KeyCode.RightArrow: key = Key.RightArrow; break;
                }
            // Key codes with no mapping above, such as F1 to F15, the keypad keys and Caps Lock,
            // give null here, so GetKey and GetKeyDown report them as never pressed, unlike
            // Unity's legacy Input, where those keys read their real state.
            return key == Key.None ? null : Keyboard.current[key];
        }
    }
}
