/*
 * Stand-in for Unity's Input System (UnityEngine.InputSystem): a current keyboard with one control
 * per key and its display name. Press makes a key read as pressed during the next frame only.
 */
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public sealed class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get; set; }

        /// <summary>Throws ArgumentException for a key the keyboard has no control for.</summary>
        public KeyControl this[Key key]
        {
            get
            {
                if (key == Key.None || !Enum.IsDefined(typeof(Key), key)) throw new ArgumentException("No control for key " + key, nameof(key));
                if (!_keys.TryGetValue(key, out var control)) _keys[key] = control = new KeyControl(key);
                return control;
            }
        }

        /// <summary>The key goes down on the next frame and is up again after it.</summary>
        public void Press(Key key)
        {
            this[key].PressedFrame = Time.frameCount + 1;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class KeyControl
    {
        internal int PressedFrame = -1;

        internal KeyControl(Key key)
        {
            var name = key.ToString();
            displayName = name.StartsWith("Digit") ? name.Substring(5) : name;
        }

        public string displayName { get; }
        public bool wasPressedThisFrame => PressedFrame == Time.frameCount;
    }
}
