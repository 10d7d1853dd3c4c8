// Stand-in for the game's screen helpers (Localization, TextInput, KeyHints, UIInputHint, UITooltip, Menu,
// Console, Chat, GameCamera), written from the plugin's calls; not the real game.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public class Localization
{
    public static Localization instance = new Localization();
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        ["KEY_Use"] = "E", ["KEY_AltPlace"] = "Left Shift", ["KEY_JoyUse"] = "A", ["KEY_JoyAltPlace"] = "LB", ["KEY_JoyAltKeys"] = "LT"
    };
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$([A-Za-z0-9_]+)", m => m_words.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
}

public interface TextReceiver { string GetText(); void SetText(string text); }

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    public TMP_Text m_topic, m_text;
    TextReceiver m_queuedSign;
    int m_charLimit;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_panel.activeSelf;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign; m_charLimit = charLimit;
        m_topic.text = topic; m_text.text = sign.GetText();
        m_panel.SetActive(true);
    }

    public void Hide() { m_panel.SetActive(false); m_queuedSign = null; }

    // The player types the text and presses Enter.
    public bool OnEnter(string text)
    {
        if (!IsVisible()) return false;
        var sign = m_queuedSign;
        sign?.SetText(text.Length > m_charLimit && m_charLimit > 0 ? text.Substring(0, m_charLimit) : text);
        Hide();
        return true;
    }
}

// Shows the keyboard or the gamepad form of a hint, following the device used last.
public class UIInputHint : MonoBehaviour
{
    public GameObject m_gamepadHint, m_mouseKeyboardHint, m_gamepadMouseHint;
    void Update()
    {
        bool pad = ZInput.IsGamepadActive();
        if (m_gamepadHint) m_gamepadHint.SetActive(pad);
        if (m_mouseKeyboardHint) m_mouseKeyboardHint.SetActive(!pad);
    }
}

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public GameObject m_inventoryHints, m_inventoryWithContainerHints;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    void Update()
    {
        bool open = InventoryGui.IsVisible(), chest = open && InventoryGui.instance.m_currentContainer;
        m_inventoryHints.SetActive(open && !chest);
        m_inventoryWithContainerHints.SetActive(chest);
    }
}

public class UITooltip : MonoBehaviour
{
    public static GameObject m_tooltip;
    void LateUpdate() { if (m_tooltip && !InventoryGui.IsVisible()) m_tooltip.SetActive(false); }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    bool m_visible;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance && instance.m_visible;
    /// <summary>
    /// In this stub Escape only closes the menu, and nothing here sets m_visible to true; in the
    /// game, Escape also opens the menu.
    /// </summary>
    void Update() { if (m_visible && ZInput.GetKeyDown(KeyCode.Escape)) m_visible = false; }
}

public class Console
{
    /// <summary>
    /// This stub always returns false, while the game reports whether its console window is open.
    /// </summary>
    public static bool IsVisible() => false;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    /// <summary>
    /// This stub always returns false, while in the game this is true while the chat input field
    /// has focus.
    /// </summary>
    public bool HasFocus() => false;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    void LateUpdate() => UpdateMouseCapture();
    void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible() || TextInput.IsVisible() || Menu.IsVisible();
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}
