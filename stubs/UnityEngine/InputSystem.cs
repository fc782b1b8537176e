// Stand-in for Unity's Input System devices: keyboard keys and mouse buttons the host presses for one frame.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Enter, NumpadEnter, Space, Escape, Tab, Backspace,
        LeftShift, RightShift, LeftCtrl, RightCtrl, LeftAlt, RightAlt,
        UpArrow, DownArrow, LeftArrow, RightArrow
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        public KeyControl this[Key key]
        {
            get
            {
                if (!_keys.TryGetValue(key, out var c)) _keys[key] = c = new KeyControl(key);
                return c;
            }
        }
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl("LMB");
        public ButtonControl rightButton { get; } = new ButtonControl("RMB");
        public ButtonControl middleButton { get; } = new ButtonControl("MMB");
    }

    // Frame bookkeeping of the buttons: a press lasts the frame it is seen in.
    internal static class InputState
    {
        private static readonly List<ButtonControl> _busy = new List<ButtonControl>();

        internal static void Press(ButtonControl c)
        {
            c.State = ButtonControl.Pressed;
            if (!_busy.Contains(c)) _busy.Add(c);
        }

        internal static void EndFrame() => Reset();

        internal static void Reset()
        {
            foreach (var c in _busy) c.State = ButtonControl.Idle;
            _busy.Clear();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal const int Idle = 0, Pressed = 1;
        internal int State;
        internal readonly string DisplayName;

        internal ButtonControl(string displayName) { DisplayName = displayName; }

        public bool isPressed => State == Pressed;
        public bool wasPressedThisFrame => State == Pressed;

        // Host side: held down during the next frame, let go at its end.
        public void Press() => InputState.Press(this);
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key) : base(DisplayOf(key)) { }

        // "V", "F8", "1", "Enter", "Left Shift": digits lose their prefix, words are split.
        private static string DisplayOf(Key key)
        {
            string s = key.ToString();
            if (s.StartsWith("Digit")) return s.Substring(5);
            return Regex.Replace(s, "(?<=[a-z])(?=[A-Z])", " ");
        }
    }
}
