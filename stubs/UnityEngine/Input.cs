// Stand-in for the Unity engine: Input, KeyCode, Touch (no device: nothing is pressed unless host/ or a test sets it through EngineLoop).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Delete = 127, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Exclaim = 33, DoubleQuote, Hash, Dollar, Percent, Ampersand, Quote, LeftParen, RightParen, Asterisk, Plus, Comma, Minus, Period, Slash,
        Colon = 58, Semicolon, Less, Equals, Greater, Question, At,
        LeftBracket = 91, Backslash, RightBracket, Caret, Underscore, BackQuote,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe, RightCurlyBracket, Tilde,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print, SysReq, Break, Menu,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6, JoystickButton7,
        JoystickButton8, JoystickButton9, JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13, JoystickButton14, JoystickButton15,
        JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }
    public enum TouchType { Direct, Indirect, Stylus }
    public enum IMECompositionMode { Auto, On, Off }
    public enum DeviceOrientation { Unknown, Portrait, PortraitUpsideDown, LandscapeLeft, LandscapeRight, FaceUp, FaceDown }

    public partial struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 rawPosition { get; set; }
        public Vector2 deltaPosition { get; set; }
        public float deltaTime { get; set; }
        public int tapCount { get; set; }
        public TouchPhase phase { get; set; }
        public float pressure { get; set; }
        public float maximumPossiblePressure { get; set; }
        public TouchType type { get; set; }
        public float altitudeAngle { get; set; }
        public float azimuthAngle { get; set; }
        public float radius { get; set; }
        public float radiusVariance { get; set; }
    }

    public partial class Input
    {
        private sealed class KeyState { public bool Down; public int PressFrame = -1; public int ReleaseFrame = -1; }
        private static readonly Dictionary<KeyCode, KeyState> s_Keys = new Dictionary<KeyCode, KeyState>();
        internal static Vector3 s_MousePosition;
        private static readonly List<Touch> s_Touches = new List<Touch>();

        public static Vector3 mousePosition => s_MousePosition;
        public static Vector2 mouseScrollDelta => Vector2.zero;
        public static bool mousePresent => false;
        public static bool anyKey { get { foreach (var k in s_Keys.Values) if (k.Down) return true; return false; } }
        public static bool anyKeyDown { get { foreach (var k in s_Keys.Values) if (k.PressFrame == Time.frameCount) return true; return false; } }
        public static string inputString => "";
        public static int touchCount => s_Touches.Count;
        public static Touch[] touches => s_Touches.ToArray();
        public static bool touchSupported => false;
        public static bool multiTouchEnabled { get; set; } = true;
        public static bool simulateMouseWithTouches { get; set; } = true;
        public static IMECompositionMode imeCompositionMode { get; set; }
        public static string compositionString => "";
        public static Vector2 compositionCursorPos { get; set; }
        public static DeviceOrientation deviceOrientation => DeviceOrientation.Unknown;
        public static Vector3 acceleration => Vector3.zero;
        public static Touch GetTouch(int index) => s_Touches[index];

        public static bool GetKey(KeyCode key) => s_Keys.TryGetValue(key, out var s) && s.Down;
        public static bool GetKeyDown(KeyCode key) => s_Keys.TryGetValue(key, out var s) && s.PressFrame == Time.frameCount;
        public static bool GetKeyUp(KeyCode key) => s_Keys.TryGetValue(key, out var s) && s.ReleaseFrame == Time.frameCount;
        /// <summary>
        /// An unknown key name gives false in this stub, unlike Unity, which throws an
        /// ArgumentException.
        /// </summary>
        public static bool GetKey(string name) => TryParse(name, out KeyCode k) && GetKey(k);
        public static bool GetKeyDown(string name) => TryParse(name, out KeyCode k) && GetKeyDown(k);
        public static bool GetKeyUp(string name) => TryParse(name, out KeyCode k) && GetKeyUp(k);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        /// <summary>
        /// Every axis reads 0 here, even a name not set up as an axis, which Unity rejects by
        /// throwing.
        /// </summary>
        public static float GetAxis(string axisName) => 0f;
        public static float GetAxisRaw(string axisName) => 0f;
        /// <summary>
        /// Buttons never read as pressed here, and an unknown button name gives false instead of
        /// Unity's exception.
        /// </summary>
        public static bool GetButton(string buttonName) => false;
        public static bool GetButtonDown(string buttonName) => false;
        public static bool GetButtonUp(string buttonName) => false;
        public static string[] GetJoystickNames() => Array.Empty<string>();
        public static void ResetInputAxes() { }

        private static bool TryParse(string name, out KeyCode k)
        {
            k = KeyCode.None;
            if (string.IsNullOrEmpty(name)) return false;
            if (name.Length == 1 && char.IsLetter(name[0])) return Enum.TryParse(name.ToUpperInvariant(), out k);
            return Enum.TryParse(name.Replace(" ", ""), true, out k);
        }

        internal static void SetKey(KeyCode key, bool down)
        {
            if (!s_Keys.TryGetValue(key, out KeyState s)) s_Keys[key] = s = new KeyState();
            if (s.Down == down) return;
            s.Down = down;
            int frame = EngineLoop.InFrame ? Time.frameCount : Time.frameCount + 1;
            if (down) s.PressFrame = frame; else s.ReleaseFrame = frame;
        }

        internal static void BeginFrame() { }

        internal static void ResetAll()
        {
            s_Keys.Clear();
            s_Touches.Clear();
            s_MousePosition = Vector3.zero;
        }
    }
}
