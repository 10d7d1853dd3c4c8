// Stand-in for Unity's input: the legacy UnityEngine.Input/KeyCode and the Input System package
// (Keyboard, Gamepad, Mouse and their controls). Holds what the host pressed for one frame.
// Written from the plugin's calls; not the real engine.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    /// <summary>
    /// Members here take the numbers 0, 1, 2 and on in the order written, whereas Unity's KeyCode
    /// gives keys fixed values such as Backspace 8, Tab 9, Return 13 and Escape 27. Casting a
    /// KeyCode to int therefore gives other numbers here than in Unity.
    /// </summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, LeftControl
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => InputState.Now.Contains(InputState.Id(key));
    }

    // The pressed controls, by id ("key:Enter", "pad:A"). Next = what the host queued for the next frame.
    internal static class InputState
    {
        internal static HashSet<string> Next = new HashSet<string>(), Now = new HashSet<string>(), Released = new HashSet<string>();
        internal static bool padConnected;

        internal static string Id(Key key) => "key:" + key;
        internal static string Id(KeyCode code)
        {
            var n = code.ToString();
            if (code == KeyCode.Return) n = nameof(Key.Enter);
            else if (code == KeyCode.LeftControl) n = nameof(Key.LeftCtrl);
            return "key:" + n;
        }
        internal static void BeginFrame()
        {
            var last = Now;
            Now = Next; Next = new HashSet<string>();
            Released = new HashSet<string>(last);
            Released.ExceptWith(Now);
        }
        internal static void EndFrame() => Now = new HashSet<string>();
        internal static void Clear() { Next.Clear(); Now.Clear(); Released.Clear(); padConnected = false; }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backspace, Escape, Delete,
        LeftArrow, RightArrow, UpArrow, DownArrow, LeftShift, RightShift, LeftCtrl,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public sealed class Keyboard
    {
        static readonly Keyboard instance = new Keyboard();
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        public static Keyboard current => instance;
        public KeyControl this[Key key] => keys.TryGetValue(key, out var k) ? k : keys[key] = new KeyControl(InputState.Id(key));
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl f4Key => this[Key.F4];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11];
    }

    public sealed class Gamepad
    {
        static readonly Gamepad instance = new Gamepad();
        // Null until the host presses a pad button; then a pad stays connected.
        public static Gamepad current => InputState.padConnected ? instance : null;
        internal static readonly string[] ButtonNames = { "LB", "RB", "A", "B", "X", "Y", "Start", "LS", "RS", "DpadUp", "DpadDown", "DpadLeft", "DpadRight" };
        static ButtonControl Pad(string name) => new ButtonControl("pad:" + name);
        public ButtonControl leftShoulder { get; } = Pad("LB");
        public ButtonControl rightShoulder { get; } = Pad("RB");
        public ButtonControl buttonSouth { get; } = Pad("A");
        public ButtonControl buttonEast { get; } = Pad("B");
        public ButtonControl buttonWest { get; } = Pad("X");
        public ButtonControl buttonNorth { get; } = Pad("Y");
        public ButtonControl startButton { get; } = Pad("Start");
        public ButtonControl leftStickButton { get; } = Pad("LS");
        public ButtonControl rightStickButton { get; } = Pad("RS");
        public DpadControl dpad { get; } = new DpadControl(Pad("DpadUp"), Pad("DpadDown"), Pad("DpadLeft"), Pad("DpadRight"));
    }

    public sealed class Mouse
    {
        static readonly Mouse instance = new Mouse();
        public static Mouse current => instance;
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl("mouse:left");
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        readonly string id;
        internal ButtonControl(string id) { this.id = id; }
        /// <summary>
        /// Here isPressed gives the same answer as wasPressedThisFrame, because a host press sits
        /// in InputState.Now for one frame only: BeginFrame swaps it in and EndFrame empties it. In
        /// Unity, isPressed stays true on every frame the button is held, while wasPressedThisFrame
        /// is true only on the first.
        /// </summary>
        public bool isPressed => InputState.Now.Contains(id);
        public bool wasPressedThisFrame => InputState.Now.Contains(id);
        public bool wasReleasedThisFrame => InputState.Released.Contains(id);
    }

    public sealed class KeyControl : ButtonControl { internal KeyControl(string id) : base(id) { } }

    public sealed class DpadControl
    {
        internal DpadControl(ButtonControl up, ButtonControl down, ButtonControl left, ButtonControl right)
        { this.up = up; this.down = down; this.left = left; this.right = right; }
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }
    }

    // The host never moves the mouse: every mouse value reads zero.
    public sealed class Vector2Control
    {
        public Vector2 ReadValue() => Vector2.zero;
    }
}
