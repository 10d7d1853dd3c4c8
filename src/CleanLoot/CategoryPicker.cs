/*
 * The chest-category picker: an IMGUI modal drawn from LootController.OnGUI over the inventory. It
 * edits a copy of a CategorySelection: "Any items" clears the choice, each of the 17 categories
 * toggles its own bit, so choosing one while Any selects just that one and clearing the last one
 * returns to Any. OK hands the copy to accepted; every other way of closing, including closing by
 * itself when the chest changes, calls cancelled; exactly one of them runs per opening. Input is read
 * straight from the InputSystem, because the game's own buttons are blocked while it is visible.
 * F5 and LB+RB+LS reach it through the sorting options of the open own chest, as F6/F7/F11 do.
 */
using System;
using EasyCraftAndBuildFromOwnChests;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CleanLoot;

internal static class CategoryPicker
{
    // Focus: 0 is Any items, 1 to 17 the categories (three to a line, six lines), 18 OK and 19 Cancel.
    const int Toggles = 18, Ok = 18, Cancel = 19;
    static CategorySelection selection;
    static Action<CategorySelection> accepted;
    static Action cancelled;
    static Container chest;
    static int focus;
    static float ready;
    static GUIStyle title, label, small, button;

    internal static bool Visible { get; private set; }

    internal static void Open()
    {
        if (!LootController.Visible || LootController.Busy || !Native.CanStart || CraftBridge.TransactionActive)
            return;
        if (!ChestAccess.Own(Native.OpenChest, Player.m_localPlayer))
        {
            LootController.Status = "Open a chest built by this character to set its category.";
            return;
        }

        Ui.OpenCategoryOptions();
    }

    internal static bool OpenDraft(CategorySelection initial, Action<CategorySelection> onAccepted, Action onCancelled)
    {
        if (Visible || !LootController.Visible)
            return false;
        Visible = true;
        selection = initial;
        accepted = onAccepted;
        cancelled = onCancelled;
        chest = Native.OpenChest;
        focus = 0;
        ready = Time.unscaledTime + 0.2f;
        return true;
    }

    internal static void Close() => Finish(false);

    static void Finish(bool ok)
    {
        if (!Visible)
            return;
        var onAccepted = accepted;
        var onCancelled = cancelled;
        Visible = false;
        accepted = null;
        cancelled = null;
        chest = null;
        LootController.BlockUntil = Time.unscaledTime + 0.2f;
        if (ok) onAccepted?.Invoke(selection);
        else onCancelled?.Invoke();
    }

    static void Activate(int index)
    {
        focus = index;
        if (index == Ok) Finish(true);
        else if (index == Cancel) Close();
        else selection = index == 0 ? default : new CategorySelection(selection.Mask ^ (1 << (index - 1)));
    }

    // Moves over six lines of three toggles and a seventh line holding OK and Cancel, wrapping around.
    static void Move(int dx, int dy)
    {
        int line = focus < Toggles ? focus / 3 : 6, column = focus < Toggles ? focus % 3 : focus - Ok;
        line = (line + dy + 7) % 7;
        int cells = line < 6 ? 3 : 2;
        column = (Math.Min(column, cells - 1) + dx + cells) % cells;
        focus = line < 6 ? line * 3 + column : Ok + column;
    }

    internal static void Tick()
    {
        if (!Visible)
            return;
        if (!LootController.Visible || chest != Native.OpenChest || !ChestAccess.Own(chest, Player.m_localPlayer))
        {
            Close();
            return;
        }

        if (Time.unscaledTime < ready)
            return;
        Keyboard k = Keyboard.current;
        Gamepad g = Gamepad.current;
        if ((k != null && k.escapeKey.wasPressedThisFrame) || (g != null && g.buttonEast.wasPressedThisFrame))
        {
            Close();
            return;
        }

        if ((k != null && k.f5Key.wasPressedThisFrame) ||
            (g != null && (g.buttonWest.wasPressedThisFrame || g.startButton.wasPressedThisFrame)))
        {
            Finish(true);
            return;
        }

        if ((k != null && k.leftArrowKey.wasPressedThisFrame) || (g != null && g.dpad.left.wasPressedThisFrame)) Move(-1, 0);
        if ((k != null && k.rightArrowKey.wasPressedThisFrame) || (g != null && g.dpad.right.wasPressedThisFrame)) Move(1, 0);
        if ((k != null && k.upArrowKey.wasPressedThisFrame) || (g != null && g.dpad.up.wasPressedThisFrame)) Move(0, -1);
        if ((k != null && k.downArrowKey.wasPressedThisFrame) || (g != null && g.dpad.down.wasPressedThisFrame)) Move(0, 1);
        if ((k != null && k.enterKey.wasPressedThisFrame) || (g != null && g.buttonSouth.wasPressedThisFrame))
            Activate(focus);
    }

    static bool Button(Rect rect, string text, int index)
    {
        if (focus == index)
            MenuTheme.Fill(new Rect(rect.x - 3, rect.y - 3, rect.width + 6, rect.height + 6), MenuTheme.Accent);
        return GUI.Button(rect, text, button);
    }

    internal static void Draw()
    {
        if (!Visible)
            return;
        if (title == null)
        {
            title = MenuTheme.Title();
            label = MenuTheme.Label(22);
            small = MenuTheme.Label(19);
            button = MenuTheme.Button();
        }

        const float W = 720, H = 560;
        float scale = MenuTheme.Scale(W, H);
        Matrix4x4 oldMatrix = GUI.matrix;
        try
        {
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1));
            Rect rect = new Rect((Screen.width / scale - W) / 2, (Screen.height / scale - H) / 2, W, H);
            MenuTheme.Panel(rect);
            GUI.BeginGroup(rect);
            try
            {
                bool gamepad = ZInput.IsGamepadActive();
                GUI.Label(new Rect(24, 12, 672, 42), "Chest category", title);
                GUI.Label(new Rect(24, 56, 672, 32), "Selected: " + selection.ShortLabel, label);
                for (int i = 0; i < Toggles; i++)
                {
                    bool on = i == 0 ? selection.Any : selection.Contains((Category)(i - 1));
                    string name = i == 0 ? "Any items" : ((Category)(i - 1)).ToString();
                    if (Button(new Rect(24 + i % 3 * 226, 98 + i / 3 * 56, 218, 48), (on ? "[✓] " : "[  ] ") + name, i))
                        Activate(i);
                }

                MenuTheme.Footer(new Rect(0, 440, W, 120));
                if (Button(new Rect(24, 452, 330, 44), gamepad ? "OK [X]" : "OK [F5]", Ok)) Activate(Ok);
                if (Button(new Rect(366, 452, 330, 44), gamepad ? "Cancel [B]" : "Cancel [Esc]", Cancel)) Activate(Cancel);
                GUI.Label(new Rect(24, 512, 672, 28), gamepad
                    ? "D-pad: move   A: toggle   X: OK   B: cancel"
                    : "Arrows: move   Enter: toggle   F5: OK   Esc: cancel", small);
            }
            finally
            {
                GUI.EndGroup();
            }

            if (Event.current.type == EventType.MouseDown || Event.current.type == EventType.ScrollWheel)
                Event.current.Use();
        }
        finally
        {
            GUI.matrix = oldMatrix;
        }
    }
}
