/*
 * Shared look of the IMGUI windows: fixed colors, new GUIStyles copied from the current GUI.skin,
 * solid rectangles drawn by tinting Unity's white texture, and a scale for fitting a fixed-size
 * layout on screen.
 */
using UnityEngine;

namespace EasyCraftAndBuildFromOwnChests;

internal static class MenuTheme
{
    internal static readonly Color Background = new Color(0.055f, 0.045f, 0.035f, 0.98f);
    internal static readonly Color Accent = new Color(1f, 0.82f, 0.42f, 1f);
    internal static readonly Color Selection = new Color(0.3f, 0.24f, 0.12f, 1f);

    /// <summary>
    /// Takes the smallest of three factors: the fit with a 16 px margin on each side, in each
    /// direction, and screen height over 1080 clamped to 0.7–2.2. A 720×560 layout at 1920×1080
    /// gives min(2.55, 1.82, 1) = 1.
    /// </summary>
    internal static float Scale(float width, float height)
    {
        return Mathf.Min(Screen.width / (width + 32f), Screen.height / (height + 32f), Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.2f));
    }

    internal static GUIStyle Title()
    {
        return new GUIStyle(GUI.skin.label) { fontSize = 26, fontStyle = FontStyle.Bold, normal = { textColor = Accent } };
    }

    internal static GUIStyle Label(int size = 22)
    {
        return new GUIStyle(GUI.skin.label) { fontSize = size, wordWrap = true, normal = { textColor = Color.white } };
    }

    internal static GUIStyle Button()
    {
        return new GUIStyle(GUI.skin.button) { fontSize = 22, wordWrap = true };
    }

    internal static void Fill(Rect rect, Color color)
    {
        Color old = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = old;
    }

    internal static void Panel(Rect rect)
    {
        Fill(rect, Background);
        Fill(new Rect(rect.x, rect.y, rect.width, 3f), Accent);
    }

    internal static void Footer(Rect rect)
    {
        Fill(rect, new Color(0.12f, 0.095f, 0.065f, 0.98f));
    }
}
