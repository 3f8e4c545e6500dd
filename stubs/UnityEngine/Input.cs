// Stand-in for Unity input and IMGUI (not the real ones): keys pressed through StandInEngine.PressKey, GUI.Label handed to the host.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public enum KeyCode
    {
        Space = 32, A = 97,
        Keypad0 = 256, Home = 278, End, PageUp, PageDown, F1 = 282,
    }

    // Legacy input: answers from the same key state as Keyboard.current.
    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Keyboard.current.ByCode(key)?.wasPressedThisFrame ?? false;
    }

    public enum TextAnchor { UpperCenter = 1 }
    public enum FontStyle { Bold = 1 }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { wordWrap = true, normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
    }

    // Immediate-mode GUI: Label hands its text to the host.
    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        /// <summary>
        /// Ignores position, style and GUI.color and draws nothing; only the text reaches GuiLabel
        /// handlers, while Unity draws the label in the rect.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => StandInEngine.RaiseGuiLabel(text);
        internal static void ResetGui() { skin = new GUISkin(); color = Color.white; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        internal bool _pressed, _pending;
        internal KeyControl(KeyCode code) { keyCode = code; }
        internal KeyCode keyCode { get; }
        public bool wasPressedThisFrame => _pressed;
    }
}

namespace UnityEngine.InputSystem
{
    // The keyboard: a key pressed through StandInEngine.PressKey is down for the next frame only.
    public class Keyboard
    {
        private static readonly Keyboard _current = new Keyboard();
        private readonly Dictionary<string, KeyControl> _keys = new Dictionary<string, KeyControl>(StringComparer.OrdinalIgnoreCase);

        private Keyboard()
        {
            void Add(string n, KeyCode c) => _keys[n] = new KeyControl(c);
            Add("space", KeyCode.Space);
            Add("pageup", KeyCode.PageUp); Add("pagedown", KeyCode.PageDown); Add("home", KeyCode.Home); Add("end", KeyCode.End);
            for (int i = 0; i < 26; i++) Add(((char)('a' + i)).ToString(), KeyCode.A + i);
            for (int i = 0; i < 10; i++) Add("numpad" + i, KeyCode.Keypad0 + i);
            for (int i = 1; i <= 12; i++) Add("f" + i, KeyCode.F1 + i - 1);
        }

        /// <summary>
        /// Never null in this stub; in Unity it is null when no keyboard is present.
        /// </summary>
        public static Keyboard current => _current;
        public KeyControl this[string name] => _keys.TryGetValue(name, out KeyControl k) ? k : null;
        internal KeyControl ByCode(KeyCode code) { foreach (KeyControl k in _keys.Values) if (k.keyCode == code) return k; return null; }

        public KeyControl spaceKey => _keys["space"];
        public KeyControl vKey => _keys["v"];
        public KeyControl f6Key => _keys["f6"];
        public KeyControl f7Key => _keys["f7"];
        public KeyControl f8Key => _keys["f8"];
        public KeyControl f9Key => _keys["f9"];
        public KeyControl pageUpKey => _keys["pageup"];
        public KeyControl pageDownKey => _keys["pagedown"];
        public KeyControl homeKey => _keys["home"];
        public KeyControl endKey => _keys["end"];
        public KeyControl numpad2Key => _keys["numpad2"];
        public KeyControl numpad4Key => _keys["numpad4"];
        public KeyControl numpad6Key => _keys["numpad6"];
        public KeyControl numpad7Key => _keys["numpad7"];
        public KeyControl numpad8Key => _keys["numpad8"];
        public KeyControl numpad9Key => _keys["numpad9"];

        internal static void Press(string name) => (_current[name?.Trim() ?? ""] ?? throw new ArgumentException("Unknown key: " + name))._pending = true;
        internal static void BeginFrame() { foreach (KeyControl k in _current._keys.Values) { k._pressed = k._pending; k._pending = false; } }
        internal static void EndFrame() { foreach (KeyControl k in _current._keys.Values) k._pressed = false; }
        internal static void ResetKeys() { foreach (KeyControl k in _current._keys.Values) k._pressed = k._pending = false; }
    }
}
