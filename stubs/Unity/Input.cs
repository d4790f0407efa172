// Stand-in for Unity's Input System keyboard (Unity.InputSystem): Keyboard.current, its key controls, and a host
// entry that presses a key for one frame.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket,
        RightBracket, Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0, LeftShift, RightShift,
        LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape, LeftArrow, RightArrow,
        UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen,
        ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod,
        NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
        /// <summary>
        /// Unlike Unity, where isPressed stays true for every frame the key is held, this stub
        /// reports it only for the single frame after Press, the same as wasPressedThisFrame.
        /// </summary>
        public bool isPressed => wasPressedThisFrame;
    }

    public class Keyboard
    {
        public static Keyboard current { get; set; } = new Keyboard();
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        private readonly HashSet<Key> queued = new HashSet<Key>();

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out KeyControl control)) keys[key] = control = new KeyControl();
                return control;
            }
        }

        /// <summary>Host entry: the key reads as pressed during the next frame only.</summary>
        public void Press(Key key) => queued.Add(key);

        internal static void BeginFrame()
        {
            if (current == null) return;
            foreach (Key k in current.queued) current[k].wasPressedThisFrame = true;
            current.queued.Clear();
        }

        internal static void EndFrame()
        {
            if (current == null) return;
            foreach (KeyControl control in current.keys.Values) control.wasPressedThisFrame = false;
        }
    }
}
