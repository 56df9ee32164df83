/*
 * Turns a configured Key into the current keyboard's KeyControl, answering whether it went down
 * this frame and what label to print for it. Every lookup starts from Keyboard.current, so a
 * keyboard that connects later is picked up.
 */
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace NumbersGuy.Display
{
    /// <summary>
    /// The shared keyboard path: the reset key on the panel and the settings window go through the
    /// same control, so rebinding or disabling the key works everywhere at once.
    /// </summary>
    internal static class KeyInput
    {
        public static bool WasPressedThisFrame(Key key)
        {
            var control = Control(key);
            return control != null && control.wasPressedThisFrame;
        }

        /// <summary>What the keyboard prints for the key; null for Key.None or without a keyboard.</summary>
        public static string DisplayName(Key key)
        {
            var control = Control(key);
            if (control == null) return null;
            var name = control.displayName;
            // Falls back to the enum name, e.g. F9, when the layout gives no label.
            return string.IsNullOrEmpty(name) ? key.ToString() : name;
        }

        private static KeyControl Control(Key key)
        {
            if (key == Key.None) return null;
            var keyboard = Keyboard.current;
            if (keyboard == null) return null;
            // A key the keyboard cannot index becomes null, the same as no key.
            try { return keyboard[key]; }
            catch (System.ArgumentException) { return null; }
        }
    }
}
