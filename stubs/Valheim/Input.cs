// Stand-in for the game's input layer (ZInput), written from the plugin's calls; not the real game. It reads
// the engine's key and pad state and remembers which of the two the player used last.
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

public class ZInput : MonoBehaviour
{
    public static ZInput instance;
    static bool s_gamepad;
    static readonly Key[] s_keys = (Key[])Enum.GetValues(typeof(Key));
    static readonly string[] s_buttons = { "JoyButtonA", "JoyButtonB", "JoyButtonX", "JoyButtonY", "JoyLBumper", "JoyRBumper",
        "JoyStart", "JoyDPadUp", "JoyDPadDown", "JoyDPadLeft", "JoyDPadRight" };
    static readonly string[] s_labels = { "A", "B", "X", "Y", "LB", "RB", "Start", "↑", "↓", "←", "→" };

    void Awake() { instance = this; s_gamepad = false; }
    void OnDestroy() { if (instance == this) instance = null; }

    // Runs first in each frame: the device pressed last is the active one.
    void Update()
    {
        foreach (var name in s_buttons) if (Button(name)?.wasPressedThisFrame == true) { s_gamepad = true; return; }
        foreach (var key in s_keys) if (key != Key.None && Keyboard.current[key].wasPressedThisFrame) { s_gamepad = false; return; }
    }

    static ButtonControl Button(string name)
    {
        var pad = Gamepad.current;
        if (pad == null) return null;
        switch (name)
        {
            case "JoyButtonA": return pad.buttonSouth;
            case "JoyButtonB": return pad.buttonEast;
            case "JoyButtonX": return pad.buttonWest;
            case "JoyButtonY": return pad.buttonNorth;
            case "JoyLBumper": return pad.leftShoulder;
            case "JoyRBumper": return pad.rightShoulder;
            case "JoyStart": return pad.startButton;
            case "JoyDPadUp": return pad.dpad.up;
            case "JoyDPadDown": return pad.dpad.down;
            case "JoyDPadLeft": return pad.dpad.left;
            case "JoyDPadRight": return pad.dpad.right;
            default: return null;
        }
    }

    public static bool IsGamepadActive() => s_gamepad;
    public static bool IsNonClassicFunctionality() => false;
    public static bool GetButton(string name) => Button(name)?.isPressed == true;
    public static bool GetButtonDown(string name) => Button(name)?.wasPressedThisFrame == true;
    public static bool GetButtonUp(string name) => Button(name)?.wasReleasedThisFrame == true;
    /// <summary>
    /// Only button 0 is read here, and any other button number gives false; the game also reads the
    /// other mouse buttons.
    /// </summary>
    public static bool GetMouseButton(int button) => button == 0 && Mouse.current.leftButton.isPressed;
    public static bool GetMouseButtonDown(int button) => button == 0 && Mouse.current.leftButton.wasPressedThisFrame;
    public static bool GetMouseButtonUp(int button) => button == 0 && Mouse.current.leftButton.wasReleasedThisFrame;
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    // The stand-in pad has buttons only; its sticks and triggers rest at zero.
    public static float GetJoyLeftStickX() => 0f;
    public static float GetJoyLeftStickY() => 0f;
    public static float GetJoyRightStickX() => 0f;
    public static float GetJoyRightStickY() => 0f;
    public static float GetJoyLTrigger() => 0f;
    public static float GetJoyRTrigger() => 0f;
    public static Vector2 GetJoyLeftStick() => Vector2.zero;
    public static Vector2 GetJoyRightStick() => Vector2.zero;
    public static float GetMouseScrollWheel() => Mouse.current.scroll.ReadValue().y;
    public static Vector2 GetMouseDelta() => Mouse.current.delta.ReadValue();

    public string GetBoundKeyString(string name, bool emptyNoKeyName = false)
    {
        int i = Array.IndexOf(s_buttons, name);
        // Any name outside the listed pad buttons comes back unchanged, or empty when
        // emptyNoKeyName is set; the game looks up the key or button bound to that name.
        return i >= 0 ? s_labels[i] : emptyNoKeyName ? "" : name;
    }
}
