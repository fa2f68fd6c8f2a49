// Stand-in for the Input System package's Keyboard, Mouse, Key and KeyControl. Key state comes from the host:
// Keyboard.current.Press(key) / Release(key). At the end of every Engine.Tick Keyboard.EndFrame() clears the
// "pressed this frame" flags (hooked to the engine's frame-end event), so wasPressedThisFrame is true from Press until
// the end of the next frame; Engine.Reset releases every key.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0,
        Space,
        Enter,
        Tab,
        Backquote,
        Quote,
        Semicolon,
        Comma,
        Period,
        Slash,
        Backslash,
        LeftBracket,
        RightBracket,
        Minus,
        Equals,
        A,
        B,
        C,
        D,
        E,
        F,
        G,
        H,
        I,
        J,
        K,
        L,
        M,
        N,
        O,
        P,
        Q,
        R,
        S,
        T,
        U,
        V,
        W,
        X,
        Y,
        Z,
        Digit1,
        Digit2,
        Digit3,
        Digit4,
        Digit5,
        Digit6,
        Digit7,
        Digit8,
        Digit9,
        Digit0,
        LeftShift,
        RightShift,
        LeftAlt,
        RightAlt,
        LeftCtrl,
        RightCtrl,
        LeftMeta,
        RightMeta,
        ContextMenu,
        Escape,
        LeftArrow,
        RightArrow,
        UpArrow,
        DownArrow,
        Backspace,
        PageDown,
        PageUp,
        Home,
        End,
        Insert,
        Delete,
        CapsLock,
        NumLock,
        PrintScreen,
        ScrollLock,
        Pause,
        NumpadEnter,
        NumpadDivide,
        NumpadMultiply,
        NumpadPlus,
        NumpadMinus,
        NumpadPeriod,
        NumpadEquals,
        Numpad0,
        Numpad1,
        Numpad2,
        Numpad3,
        Numpad4,
        Numpad5,
        Numpad6,
        Numpad7,
        Numpad8,
        Numpad9,
        F1,
        F2,
        F3,
        F4,
        F5,
        F6,
        F7,
        F8,
        F9,
        F10,
        F11,
        F12,
    }

    public class Keyboard
    {
        static readonly Keyboard s_Current = new Keyboard();

        readonly Dictionary<Key, KeyControl> m_Keys = new Dictionary<Key, KeyControl>();

        static Keyboard()
        {
            Engine.FrameEnded += EndFrame;
            Engine.ResetDone += ResetState;
        }

        Keyboard()
        {
            foreach (Key key in Enum.GetValues(typeof(Key)))
            {
                if (key != Key.None) m_Keys[key] = new KeyControl(key);
            }
        }

        // Always present (the stand-in has one keyboard).
        public static Keyboard current => s_Current;

        public KeyControl this[Key key]
        {
            get
            {
                if (!m_Keys.TryGetValue(key, out KeyControl control)) throw new ArgumentOutOfRangeException(nameof(key));
                return control;
            }
        }

        public KeyControl tabKey => this[Key.Tab];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl vKey => this[Key.V];
        public KeyControl tKey => this[Key.T];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f12Key => this[Key.F12];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];

        // ---- host side (what the OS keyboard does in Unity) ----

        // Key goes down: isPressed until Release; wasPressedThisFrame until the next EndFrame.
        public void Press(Key key)
        {
            KeyControl control = this[key];
            if (!control.m_IsPressed) control.m_PressedThisFrame = true;
            control.m_IsPressed = true;
        }

        public void Release(Key key)
        {
            this[key].m_IsPressed = false;
        }

        // Runs at the end of every frame (the engine's frame-end hook calls it; a host may call it too).
        public static void EndFrame()
        {
            foreach (KeyControl control in s_Current.m_Keys.Values) control.m_PressedThisFrame = false;
        }

        // Runs on Engine.Reset: every key up, no frame flags.
        public static void ResetState()
        {
            foreach (KeyControl control in s_Current.m_Keys.Values)
            {
                control.m_IsPressed = false;
                control.m_PressedThisFrame = false;
            }
        }
    }

    public class Mouse
    {
        static readonly Mouse s_Current = new Mouse();

        Mouse()
        {
        }

        // Always present (the stand-in has one mouse).
        public static Mouse current => s_Current;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        internal bool m_IsPressed;
        internal bool m_PressedThisFrame;

        internal KeyControl(Key key)
        {
            keyCode = key;
        }

        public Key keyCode { get; }

        public bool isPressed => m_IsPressed;

        public bool wasPressedThisFrame => m_PressedThisFrame;
    }
}
