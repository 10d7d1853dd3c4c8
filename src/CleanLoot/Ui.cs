/*
 * Builds and drives extra uGUI overlays on the game's inventory screen: a status feedback box, a
 * summary of the open chest's sorting settings, a Sorting Options modal, a confirmation modal for
 * sorting nearby chests, and "SEND" tags on marked tiles of the player's own grid. Ensure reads
 * private InventoryGui fields through Harmony reflection and builds these objects under one
 * full-screen layer on the root canvas. Dispose destroys that layer and resets the shared static
 * state. Refresh is throttled to run at most every 0.1 s. It and the two Tick methods update
 * labels, close modals when the open chest or access changes, and read keyboard or gamepad input.
 * Layout turns screen-pixel boxes into local sizes, positions and scales, so the overlays follow
 * the inventory panel's scale inside the screen's safe area.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;
using EasyCraftAndBuildFromOwnChests;

namespace CleanLoot
{
    /// <summary>
    /// All state is static, so only one set of overlays exists at a time. Ensure rebuilds the whole
    /// set when it is given a different InventoryGui.
    /// </summary>
    internal static class Ui
    {
        private static GameObject confirmationRow;
        /// <summary>
        /// The chest that was open when the confirmation was shown. AcceptConfirmation refuses to
        /// sort if a different chest is open by then.
        /// </summary>
        private static Container confirmationChest;
        /// <summary>
        /// Captured once when the dialog opens. AcceptConfirmation passes this same list on, so the
        /// count shown is the set that gets sorted.
        /// </summary>
        private static List<Container> confirmationCandidates;
        private static TMP_Text confirmationCount;
        private static Button confirmCancel, confirmAccept;
        private static TMP_Text confirmationHint;
        /// <summary>
        /// 0 selects Cancel and 1 selects Sort all. The value only ever flips between these two.
        /// </summary>
        private static int confirmationChoice;
        /// <summary>
        /// Unscaled time before which the dialog ignores input. The key press that opened it
        /// therefore cannot also answer it in the same 0.2 s window.
        /// </summary>
        private static float confirmationReady;
        /// <summary>
        /// Design size in layer units. LayoutConfirmation multiplies it by a pixel scale that fits
        /// the screen's safe area.
        /// </summary>
        private const float ConfirmWidth = 640f, ConfirmHeight = 404f;
        private static InventoryGui host;
        /// <summary>
        /// playerRow and chestRow stay inactive and only serve as parents for the status box and
        /// sorting summary. barLayer is the full-screen root that Dispose destroys.
        /// </summary>
        private static GameObject barLayer, playerRow, chestRow, optionsRow, statusBox;
        private static RectTransform playerPanel, chestPanel, weightBadge, chestWeightBadge, takeAll;
        private static TMP_Text statusText, optionsHint;
        /// <summary>
        /// Indices 0 to 4 are option entries and 5 is OK. Refresh and TickOptions address the
        /// buttons by these fixed indices.
        /// </summary>
        private static readonly List<Button> settings = new List<Button>();
        /// <summary>
        /// Pending edits of the options modal. It is non-null exactly while the modal counts as
        /// open, and nothing is saved until ApplyOptions.
        /// </summary>
        private static SortingDraft draft;
        /// <summary>
        /// Setting nextRefresh to 0 makes the next Refresh call run at once instead of waiting out
        /// its 0.1 s throttle. statusUntil ends the 7 s status display.
        /// </summary>
        private static float nextRefresh, statusUntil, optionsReady;
        /// <summary>
        /// Last LootController.Status that was seen. A change restarts the 7 s display window.
        /// </summary>
        private static string lastStatus;
        /// <summary>
        /// Index into settings that Enter or the gamepad A button activates. Arrow keys and the
        /// d-pad move it with wrap-around.
        /// </summary>
        private static int focusedOption;
        private static Container optionsChest;
        /// <summary>
        /// Re-entrancy guard for Layout. It is cleared in a finally block, so an early return still
        /// releases it.
        /// </summary>
        private static bool layingOut;
        /// <summary>
        /// Sizes in layer units. Layout multiplies them by the panel's screen pixels per unit.
        /// </summary>
        private const float BarHeight = 58f, StatusHeight = 76f, BarGap = 14f;
        private const float OptionsWidth = 680f, OptionsHeight = 466f;
        /// <summary>
        /// Four-corner buffer that GetWorldCorners fills on each ScreenBounds call.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];
        private static TMP_Text sortingSummary;
        private static Material summaryMaterial;
        /// <summary>
        /// These cache fields record what the summary text last showed. RefreshSortingSummary
        /// rebuilds the text only when the settings, the category mask or the exclusion differ.
        /// </summary>
        private static bool summaryValid, summaryDescending, summaryExcluded, summaryLayoutDirty;
        private static SortKey summaryKey;
        private static GroupOrder summaryGroups;
        private static int summaryMask;
        /// <summary>
        /// Width and height from the last summary measurement. LayoutSortingSummary remeasures only
        /// when the text changed or the width moved by more than 0.1.
        /// </summary>
        private static float summaryWidth, summaryHeight;
        /// <summary>
        /// The implicit bool test on the GameObject is also false for an object Unity has
        /// destroyed, so this is safe to read after Dispose.
        /// </summary>
        internal static bool ConfirmationVisible { get { return confirmationRow && confirmationRow.activeSelf; } }
        /// <summary>
        /// Builds the hidden confirmation modal inside barLayer, so Ensure must create barLayer
        /// first. Its own Canvas with overrideSorting draws 20 orders above the root canvas, and
        /// the GraphicRaycaster lets its buttons take clicks. Children are placed by
        /// NativeMenu.Bounds in the 640 by 404 design space.
        /// </summary>
        private static void EnsureConfirmation(InventoryGui gui, Button template, Canvas canvas)
        {
            confirmationRow = NativeMenu.Rect(barLayer.transform, "Confirm nearby sorting");
            RectTransform rect = (RectTransform)confirmationRow.transform;
            // A top-left pivot and anchor match Place, which positions a row by its top-left
            // screen corner.
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            // ignoreLayout keeps any layout group on the parent from moving or resizing the modal.
            confirmationRow.AddComponent<LayoutElement>().ignoreLayout = true;
            Canvas rowCanvas = confirmationRow.AddComponent<Canvas>();
            rowCanvas.overrideSorting = true; rowCanvas.sortingLayerID = canvas.sortingLayerID;
            rowCanvas.sortingOrder = canvas.sortingOrder + 20; confirmationRow.AddComponent<GraphicRaycaster>();
            NativeMenu.Panel(confirmationRow, gui);
            TMP_Text source = template.GetComponentInChildren<TMP_Text>(true);
            TMP_Text title = NativeMenu.Text(confirmationRow.transform, source, "Title", 26f, TextAlignmentOptions.Center);
            title.color = MenuTheme.Accent; title.text = "Sort all nearby chests?";
            NativeMenu.Bounds(title.gameObject, 16f, 12f, 608f, 40f);
            confirmationCount = NativeMenu.Text(confirmationRow.transform, source, "Eligible chest count", 24f, TextAlignmentOptions.Center);
            confirmationCount.color = MenuTheme.Accent; NativeMenu.Bounds(confirmationCount.gameObject, 24f, 58f, 592f, 38f);
            TMP_Text explanation = NativeMenu.Text(confirmationRow.transform, source, "What will happen", 21f, TextAlignmentOptions.TopLeft);
            explanation.textWrappingMode = TextWrappingModes.Normal; explanation.overflowMode = TextOverflowModes.Overflow;
            explanation.enableAutoSizing = true; explanation.fontSizeMin = 18f; explanation.fontSizeMax = 21f;
            // The radius here is only text. The chests actually offered come from
            // ChestAccess.Nearby.
            explanation.text = "Rearrange items between these chests built by you within 80 metres. Items may move to another chest.\n\nChest categories and exclusions are respected. Chests that become busy or inaccessible are skipped.";
            NativeMenu.Bounds(explanation.gameObject, 24f, 108f, 592f, 194f);
            confirmationHint = NativeMenu.Text(confirmationRow.transform, source, "Shortcuts", 17f, TextAlignmentOptions.Center);
            confirmationHint.enableAutoSizing = true; confirmationHint.fontSizeMin = 14f; confirmationHint.fontSizeMax = 17f;
            NativeMenu.Bounds(confirmationHint.gameObject, 18f, 310f, 604f, 28f);
            confirmCancel = NativeMenu.Button(confirmationRow.transform, template, "Cancel", CloseConfirmation);
            NativeMenu.Bounds(confirmCancel.gameObject, 18f, 346f, 294f, 42f);
            confirmAccept = NativeMenu.Button(confirmationRow.transform, template, "Sort all", AcceptConfirmation);
            // Two 294-wide buttons start at 18 and 328, leaving a 16-unit gap and spanning 18 to
            // 622 of the 640 width.
            NativeMenu.Bounds(confirmAccept.gameObject, 328f, 346f, 294f, 42f);
            confirmationRow.SetActive(false);
        }
        /// <summary>
        /// Opens only when the inventory UI is up, nothing is running, a new action can start, and
        /// the local player owns the open chest. It silently does nothing otherwise.
        /// </summary>
        internal static void ConfirmSortAll()
        {
            if (!confirmationRow || ConfirmationVisible || !LootController.Visible || LootController.Busy ||
                !Native.CanStart || !ChestAccess.Own(Native.OpenChest, Player.m_localPlayer)) return;
            // The options modal is closed first, so the two modals are never open together.
            CloseOptions();
            confirmationCandidates = ChestAccess.Nearby(Player.m_localPlayer);
            confirmationChest = Native.OpenChest; confirmationChoice = 0;
            // Cancel is preselected (choice 0), and input is held off for 0.2 s.
            confirmationReady = Time.unscaledTime + 0.2f; confirmationRow.SetActive(true);
            // Zeroing nextRefresh and calling Layout at once places the dialog in the same frame
            // instead of waiting for the throttled Refresh.
            UpdateConfirmationLabels(); nextRefresh = 0f; Layout();
        }
        internal static void CloseConfirmation()
        {
            // The input block after closing is set only when the dialog was actually visible. The
            // captured chest and list are cleared either way.
            if (ConfirmationVisible) { confirmationRow.SetActive(false); LootController.BlockUntil = Time.unscaledTime + 0.2f; }
            confirmationChest = null; confirmationCandidates = null; nextRefresh = 0f;
        }
        /// <summary>
        /// All opening conditions are checked again, because the chest or busy state can change
        /// while the dialog waits. If the checks fail, the dialog just closes without sorting. If
        /// they pass but the list is empty, it stays open and nothing happens.
        /// </summary>
        private static void AcceptConfirmation()
        {
            if (!ConfirmationVisible || Time.unscaledTime < confirmationReady) return;
            bool accepted = confirmationChest && confirmationChest == Native.OpenChest && LootController.Visible &&
                            !LootController.Busy && Native.CanStart && ChestAccess.Own(confirmationChest, Player.m_localPlayer);
            // The list is taken into a local before CloseConfirmation sets confirmationCandidates
            // to null.
            List<Container> confirmed = confirmationCandidates;
            if (accepted && (confirmed == null || confirmed.Count == 0)) return;
            CloseConfirmation();
            if (accepted) LootController.SortConfirmed(confirmed);
        }
        /// <summary>
        /// The Sort all button is disabled when there are zero candidates. The chosen button's
        /// label gets the accent color, and the hint text follows the active input device.
        /// </summary>
        private static void UpdateConfirmationLabels()
        {
            bool gamepad = ZInput.IsGamepadActive();
            int count = confirmationCandidates == null ? 0 : confirmationCandidates.Count;
            confirmationCount.text = "Eligible chests: " + count;
            confirmAccept.interactable = count > 0;
            confirmationHint.text = gamepad ? "←→ Choose   A Select   B Cancel" : "←→ Choose   Enter Select   Esc Cancel";
            NativeMenu.Label(confirmCancel, gamepad ? "Cancel [B]" : "Cancel [Esc]"); NativeMenu.Label(confirmAccept, "Sort all");
            confirmCancel.GetComponentInChildren<TMP_Text>().color = confirmationChoice == 0 ? MenuTheme.Accent : Color.white;
            confirmAccept.GetComponentInChildren<TMP_Text>().color = confirmationChoice == 1 ? MenuTheme.Accent : Color.white;
        }
        /// <summary>
        /// Cancel keys are checked first and return at once. Otherwise left, right or Tab flips the
        /// choice, the labels are redrawn to show it, and Enter or A runs the chosen button. The
        /// ready-time check means nothing reacts during the first 0.2 s.
        /// </summary>
        internal static void TickConfirmation()
        {
            if (!ConfirmationVisible || Time.unscaledTime < confirmationReady) return;
            Keyboard k = Keyboard.current; Gamepad g = Gamepad.current;
            if ((k != null && k.escapeKey.wasPressedThisFrame) || (g != null && (g.buttonEast.wasPressedThisFrame || g.startButton.wasPressedThisFrame)))
            { CloseConfirmation(); return; }
            if ((k != null && (k.leftArrowKey.wasPressedThisFrame || k.rightArrowKey.wasPressedThisFrame || k.tabKey.wasPressedThisFrame)) ||
                (g != null && (g.dpad.left.wasPressedThisFrame || g.dpad.right.wasPressedThisFrame))) confirmationChoice = 1 - confirmationChoice;
            UpdateConfirmationLabels();
            if ((k != null && k.enterKey.wasPressedThisFrame) || (g != null && g.buttonSouth.wasPressedThisFrame))
            { if (confirmationChoice == 1) AcceptConfirmation(); else CloseConfirmation(); }
        }
        /// <summary>
        /// The pixel scale is the smallest of the native panel scale and the two fit ratios.
        /// Example: a 1268 by 708 safe box with nativePixels 1.5 gives ratios 1.98 and 1.75, so
        /// support is 1.5. The dialog becomes 960 by 606 pixels, centered, with localScale 1.5 /
        /// layerPixels.
        /// </summary>
        private static void LayoutConfirmation(ScreenBox safe, float layerPixels, float nativePixels)
        {
            if (!ConfirmationVisible) return;
            float support = Mathf.Min(nativePixels, safe.Width / ConfirmWidth, safe.Height / ConfirmHeight);
            confirmationRow.transform.localScale = Vector3.one * (support / layerPixels);
            float width = ConfirmWidth * support, height = ConfirmHeight * support;
            Place(confirmationRow, new ScreenBox(safe.X + (safe.Width - width) / 2f, safe.Y + (safe.Height - height) / 2f, width, height));
        }
        internal static bool OptionsVisible { get { return draft != null; } }
        internal static bool ModalVisible { get { return OptionsVisible || ConfirmationVisible; } }
        /// <summary>
        /// Returns early while the same host's rows still exist. Otherwise it disposes everything
        /// and rebuilds in a fixed order: layer, anchor rows, summary (which parents to chestRow),
        /// status box, options modal, then confirmation. It throws if the game's take-all button
        /// cannot be read.
        /// </summary>
        internal static void Ensure(InventoryGui gui)
        {
            if (host == gui && playerRow && chestRow) return;
            Dispose(); host = gui;
            Button template = (Button)Template.GetValue(gui);
            if (!template) throw new InvalidOperationException("Native chest button unavailable");
            playerPanel = (RectTransform)PlayerPanel.GetValue(gui);
            chestPanel = (RectTransform)ChestPanel.GetValue(gui);
            // takeAll and the two weight badges are extra rectangles that Anchor extends the
            // panels' bottoms over. GetBadge gives null when the weight text is absent.
            takeAll = template.transform as RectTransform; weightBadge = GetBadge(gui, "m_weight");
            chestWeightBadge = GetBadge(gui, "m_containerWeight");
            // The root canvas is used, so the layer covers the whole screen and not just a nested
            // canvas.
            Canvas canvas = playerPanel.GetComponentInParent<Canvas>().rootCanvas;
            barLayer = NativeMenu.Rect(canvas.transform, "Easy Craft inventory controls");
            RectTransform root = (RectTransform)barLayer.transform;
            root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one; root.offsetMin = root.offsetMax = Vector2.zero;
            barLayer.AddComponent<LayoutElement>().ignoreLayout = true;
            // ignoreParentGroups keeps alpha, interactable or raycast-blocking settings of parent
            // CanvasGroups from applying to the overlays.
            barLayer.AddComponent<CanvasGroup>().ignoreParentGroups = true;
            playerRow = NativeMenu.Rect(barLayer.transform, "Inactive feedback anchor");
            playerRow.SetActive(false);
            chestRow = NativeMenu.Rect(barLayer.transform, "Inactive chest feedback anchor");
            chestRow.SetActive(false);
            EnsureSortingSummary(template);
            statusBox = NativeMenu.Rect(playerRow.transform, "Action feedback");
            RectTransform statusRect = (RectTransform)statusBox.transform;
            // The box is anchored to the bottom edge of its owning row and hangs below it. Layout
            // later rewrites these offsets to sit under the summary.
            statusRect.anchorMin = new Vector2(0f, 0f); statusRect.anchorMax = new Vector2(1f, 0f);
            statusRect.offsetMin = new Vector2(0f, -80f); statusRect.offsetMax = new Vector2(0f, -4f);
            NativeMenu.Panel(statusBox, gui);
            // Panel graphics ignore raycasts, so the feedback box never blocks clicks on inventory
            // slots beneath it.
            foreach (Graphic graphic in statusBox.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
            statusText = Text(statusBox.transform, template.GetComponentInChildren<TMP_Text>(true), "Operation status",
                              Vector2.zero, Vector2.one, new Vector2(12f, 6f), new Vector2(-12f, -6f));
            statusText.fontSize = 18f;
            statusText.textWrappingMode = TextWrappingModes.Normal;
            statusText.overflowMode = TextOverflowModes.Overflow;
            statusText.enableAutoSizing = true;
            statusText.fontSizeMin = 16f;
            statusText.fontSizeMax = 18f;
            statusText.color = new Color(1f, 0.89f, 0.66f);
            statusBox.SetActive(false);

            optionsRow = NativeMenu.Rect(barLayer.transform, "Sorting Options");
            RectTransform options = (RectTransform)optionsRow.transform;
            options.pivot = new Vector2(0f, 1f);
            options.anchorMin = options.anchorMax = new Vector2(0f, 1f);
            // Initial design size only. Place overwrites sizeDelta during Layout.
            options.sizeDelta = new Vector2(OptionsWidth, OptionsHeight);
            optionsRow.AddComponent<LayoutElement>().ignoreLayout = true;
            Canvas optionsCanvas = optionsRow.AddComponent<Canvas>();
            optionsCanvas.overrideSorting = true; optionsCanvas.sortingLayerID = canvas.sortingLayerID;
            optionsCanvas.sortingOrder = canvas.sortingOrder + 20;
            optionsRow.AddComponent<GraphicRaycaster>();
            NativeMenu.Panel(optionsRow, gui);
            TMP_Text sourceText = template.GetComponentInChildren<TMP_Text>(true);
            TMP_Text header = Text(optionsRow.transform, sourceText, "Sorting Options", new Vector2(0f, 1f), Vector2.one,
                                   new Vector2(12f, -42f), new Vector2(-12f, -6f));
            header.text = "Sorting Options"; header.color = MenuTheme.Accent; header.fontSize = 24f;
            optionsHint = Text(optionsRow.transform, sourceText, "Pending changes", new Vector2(0f, 1f), Vector2.one,
                               new Vector2(16f, -76f), new Vector2(-16f, -44f));
            optionsHint.fontSize = 18f; optionsHint.enableAutoSizing = true; optionsHint.fontSizeMin = 15f; optionsHint.fontSizeMax = 18f;
            // Button 3 opens the category picker and button 4 edits draft option 5. The draft's
            // own numbering therefore skips 3 and 4, and shortcut indices in TickOptions follow
            // the button order.
            Action[] actions = { () => EditOption(0), () => EditOption(1), () => EditOption(2), OpenCategoryOptions,
                                 () => EditOption(5) };
            for (int i = 0; i < actions.Length; i++)
            {
                Button button = Button(optionsRow.transform, template, 0, 1, actions[i]);
                RectTransform buttonRect = (RectTransform)button.transform;
                // Button i spans from -86 - 60i down to -140 - 60i, so each is 54 units tall with
                // a 6-unit gap. Button 4 ends at -380, and OK sits at -394 to -450 inside the
                // 466-unit height.
                buttonRect.offsetMin = new Vector2(16f, -86 - i * 60 - 54);
                buttonRect.offsetMax = new Vector2(-16f, -86 - i * 60);
                settings.Add(button);
            }
            Button ok = Button(optionsRow.transform, template, 0, 1, ApplyOptions);
            RectTransform okRect = (RectTransform)ok.transform; okRect.offsetMin = new Vector2(16f, -450f); okRect.offsetMax = new Vector2(-16f, -394f); settings.Add(ok);
            optionsRow.SetActive(false); EnsureConfirmation(gui, template, canvas);
            // Seeding lastStatus with the current status means a rebuild does not show an old
            // message again for 7 s.
            lastStatus = LootController.Status; nextRefresh = 0f;
        }

        /// <summary>
        /// Creates a dark translucent 560 by BarHeight strip with a top-left pivot. Its image
        /// ignores raycasts.
        /// </summary>
        private static GameObject Row(Transform parent, string name)
        {
            GameObject row = new GameObject(name, typeof(RectTransform), typeof(Image));
            row.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)row.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f); rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(560f, BarHeight);
            Image image = row.GetComponent<Image>();
            image.color = new Color(0.055f, 0.045f, 0.035f, 0.94f); image.raycastTarget = false;
            return row;
        }
        /// <summary>
        /// Reads a private TMP_Text field of InventoryGui by name and returns the text's parent
        /// rectangle, or null when the field holds no text.
        /// </summary>
        private static RectTransform GetBadge(InventoryGui gui, string field)
        {
            TMP_Text text = AccessTools.Field(typeof(InventoryGui), field).GetValue(gui) as TMP_Text;
            return text ? text.transform.parent as RectTransform : null;
        }
        /// <summary>
        /// The object stays inactive while the TextMeshProUGUI is added and configured, and is
        /// activated last with its final font and settings. The defaults are 20 pt, centered,
        /// white-ish, rich text, no wrapping with ellipsis, and no raycasts. Callers override what
        /// they need.
        /// </summary>
        private static TMP_Text Text(Transform parent, TMP_Text template, string name, Vector2 min, Vector2 max, Vector2 offMin, Vector2 offMax)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform));
            gameObject.SetActive(false);
            gameObject.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)gameObject.transform;
            rect.anchorMin = min; rect.anchorMax = max; rect.offsetMin = offMin; rect.offsetMax = offMax;
            TextMeshProUGUI text = gameObject.AddComponent<TextMeshProUGUI>();
            if (template) { text.font = template.font; text.fontSharedMaterial = template.fontSharedMaterial; }
            text.fontSize = 20f; text.enableAutoSizing = false;
            text.color = new Color(0.98f, 0.97f, 0.92f); text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false; text.richText = true;
            text.textWrappingMode = TextWrappingModes.NoWrap; text.overflowMode = TextOverflowModes.Ellipsis;
            gameObject.SetActive(true);
            return text;
        }
        /// <summary>
        /// Horizontal anchors split the parent into count equal slots. For example index 1 of 3
        /// spans 0.333 to 0.667. Sprite, colors and transition colors are copied from the game's
        /// button. Navigation is off, so focus moves only through TickOptions.
        /// </summary>
        private static Button Button(Transform parent, Button template, int index, int count, Action action)
        {
            GameObject gameObject = new GameObject("Shortcut", typeof(RectTransform), typeof(Image), typeof(Button));
            gameObject.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)gameObject.transform;
            rect.anchorMin = new Vector2((float)index / count, 1f); rect.anchorMax = new Vector2((float)(index + 1) / count, 1f);
            rect.offsetMin = new Vector2(3f, -55f); rect.offsetMax = new Vector2(-3f, -3f);
            Image image = gameObject.GetComponent<Image>();
            Image sample = template.GetComponent<Image>();
            if (sample) { image.sprite = sample.sprite; image.type = sample.type; image.color = sample.color; }
            Button button = gameObject.GetComponent<Button>();
            button.targetGraphic = image; button.colors = template.colors; button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(() => action());
            TMP_Text source = template.GetComponentInChildren<TMP_Text>(true);
            // The label fills the top 57% and the shortcut the bottom 43%. Label() later finds
            // these children by the names "Label" and "Shortcut".
            TMP_Text label = Text(gameObject.transform, source, "Label", new Vector2(0f, .43f), Vector2.one, new Vector2(6f, 0f), new Vector2(-6f, -2f));
            label.enableAutoSizing = true; label.fontSizeMin = 14f; label.fontSizeMax = 20f;
            TMP_Text shortcut = Text(gameObject.transform, source, "Shortcut", Vector2.zero, new Vector2(1f, .43f), new Vector2(5f, 2f), new Vector2(-5f, 0f));
            shortcut.fontSize = 16f; shortcut.enableAutoSizing = true; shortcut.fontSizeMin = 12f; shortcut.fontSizeMax = 16f;
            shortcut.color = new Color(.9f, .82f, .67f);
            return button;
        }
        /// <summary>
        /// Sets both text lines of a button made by Button(). A destroyed or null button is
        /// ignored.
        /// </summary>
        private static void Label(Button b, string action, string shortcut)
        {
            if (!b) return;
            b.transform.Find("Label").GetComponent<TMP_Text>().text = action;
            b.transform.Find("Shortcut").GetComponent<TMP_Text>().text = shortcut;
        }

        /// <summary>
        /// Hides everything this class shows: hints, both modals (without saving options) and both
        /// rows. It then forces the next Refresh to run.
        /// </summary>
        internal static void Suspend()
        {
            InventoryHints.Hide();
            CloseOptions(); CloseConfirmation();
            if (playerRow) playerRow.SetActive(false);
            if (chestRow) chestRow.SetActive(false);
            nextRefresh = 0f;
        }
        /// <summary>
        /// Runs at most every 0.1 s. It re-reads busy, start and ownership state, moves the status
        /// box under the row matching whether a chest is open, and closes modals whose conditions
        /// no longer hold. It then relabels the options and sets button interactability. Last, it
        /// decides whether the status text is still shown.
        /// </summary>
        internal static void Refresh()
        {
            if (!playerRow || Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.1f;
            bool busy = LootController.Busy, canStart = Native.CanStart;
            bool own = ChestAccess.Own(Native.OpenChest, Player.m_localPlayer), gamepad = ZInput.IsGamepadActive();
            bool chest = Native.OpenChest;
            playerRow.SetActive(false); chestRow.SetActive(false);
            // An open chest clears LootController.Marking.
            if (chest) LootController.Marking = false;
            if (own) RefreshSortingSummary();
            Transform owner = chest ? chestRow.transform : playerRow.transform;
            if (statusBox.transform.parent != owner) statusBox.transform.SetParent(owner, false);
            // Losing ownership, starting work or switching chests closes a modal. Options are then
            // discarded, not saved.
            if (OptionsVisible && (!own || busy || optionsChest != Native.OpenChest)) CloseOptions();
            if (ConfirmationVisible && (!own || busy || confirmationChest != Native.OpenChest)) CloseConfirmation();
            if (draft != null)
            {
                // Shortcut hints follow the active device. They list the same keys and chords that
                // TickOptions reacts to.
                Label(settings[0], "Sort by: " + draft.Key, gamepad ? "LB+RB+←" : "F6");
                Label(settings[1], "Order: " + draft.Direction, gamepad ? "LB+RB+→" : "F7");
                Label(settings[2], draft.Groups == GroupOrder.MaterialsFirst ? "Materials first" : "Gear first", gamepad ? "LB+RB+↑" : "Shift+F6");
                Label(settings[3], "Set chest category: " + draft.CategoryLabel, gamepad ? "LB+RB+LS" : "F5");
                Label(settings[4], "Use this chest in nearby sorting: " + (draft.Excluded ? "No" : "Yes"), gamepad ? "LB+RB+RS" : "F11");
                Label(settings[5], "OK", "Save and close");
            }
            // Every button needs a startable, idle state. Category, exclusion and OK also need
            // ownership, ownership of the chest's ZNetView and no active CraftBridge transaction.
            for (int i = 0; i < settings.Count; i++) settings[i].interactable = canStart && !busy;
            ZNetView view = ChestAccess.View(Native.OpenChest);
            bool canEdit = own && view && view.IsOwner() && !CraftBridge.TransactionActive;
            settings[3].interactable &= canEdit; settings[4].interactable &= canEdit; settings[5].interactable &= canEdit;
            if (lastStatus != LootController.Status) { lastStatus = LootController.Status; statusUntil = Time.unscaledTime + 7f; }
            // The status stays visible while work is running, and otherwise for 7 s after it last
            // changed.
            bool show = busy || Time.unscaledTime < statusUntil;
            statusBox.SetActive(false);
            // Line breaks are joined with " · " into one line, and a null status becomes empty.
            statusText.text = show ? (lastStatus ?? "").Replace("\n", " · ") : "";
            // The feedback is cleared while either modal is open.
            InventoryHints.Feedback(!ModalVisible ? statusText.text : "");
        }

        /// <summary>
        /// Toggling an open modal saves it through ApplyOptions instead of discarding it. Opening
        /// copies the global SortSettings plus this chest's exclusion and category into a new
        /// draft. It needs the same conditions as ConfirmSortAll and never opens over the
        /// confirmation.
        /// </summary>
        internal static void ToggleOptions()
        {
            if (OptionsVisible) { ApplyOptions(); return; }
            if (ConfirmationVisible) return;
            if (!optionsRow || !LootController.Visible || LootController.Busy || !Native.CanStart ||
                !ChestAccess.Own(Native.OpenChest, Player.m_localPlayer)) return;
            focusedOption = 0; optionsChest = Native.OpenChest;
            draft = new SortingDraft(SortSettings.Key, SortSettings.Descending, SortSettings.Groups, ChestAccess.Excluded(optionsChest), ChestAssignment.GetSelection(optionsChest));
            optionsHint.text = "Choose OK to save and close.";
            optionsRow.SetActive(true); optionsReady = Time.unscaledTime + 0.2f;
            nextRefresh = 0f; Layout();
        }
        /// <summary>
        /// Discards the draft without saving. The category picker is closed and the input block is
        /// set only when the modal was open.
        /// </summary>
        internal static void CloseOptions()
        {
            bool was = OptionsVisible; draft = null;
            if (optionsRow) optionsRow.SetActive(false);
            if (was) { CategoryPicker.Close(); LootController.BlockUntil = Time.unscaledTime + 0.2f; }
            optionsChest = null;
            nextRefresh = 0f;
        }
        /// <summary>
        /// Opens the modal first if needed. If ToggleOptions refused, draft is still null and the
        /// edit is dropped.
        /// </summary>
        internal static void EditOption(int index)
        {
            if (!OptionsVisible) ToggleOptions();
            if (draft == null) return;
            draft.Change(index);
            optionsHint.text = "Choose OK to save and close.";
            nextRefresh = 0f;
        }
        /// <summary>
        /// The options panel is hidden only when the picker reports it opened. Both the accept and
        /// the cancel callbacks bring the panel back. A picked value is stored only if the draft
        /// still exists, since the modal may have been closed meanwhile.
        /// </summary>
        internal static void OpenCategoryOptions()
        {
            if (!OptionsVisible) ToggleOptions();
            if (draft == null) return;
            if (CategoryPicker.OpenDraft(draft.Selection, value =>
                {
                    if (draft != null) { draft.Selection = value; optionsHint.text = "Choose OK to save and close."; }
                    ResumeOptions();
                }, ResumeOptions)) optionsRow.SetActive(false);
        }
        /// <summary>
        /// Shows the panel again with a fresh 0.2 s input delay, unless the draft is gone.
        /// </summary>
        private static void ResumeOptions()
        {
            if (draft == null) return;
            optionsRow.SetActive(true); optionsReady = Time.unscaledTime + 0.2f; nextRefresh = 0f; Layout();
        }
        /// <summary>
        /// The per-chest category and exclusion are saved first. If that fails, the global sort
        /// settings stay unchanged and the modal stays open with an error hint. On success the
        /// global settings and order are saved, a status is posted, and the modal closes.
        /// </summary>
        private static void ApplyOptions()
        {
            if (draft == null || Time.unscaledTime < optionsReady || !LootController.Visible || LootController.Busy || !Native.CanStart) return;
            if (!ChestAssignment.SetSelections(optionsChest, Player.m_localPlayer, draft.Selection, draft.Excluded))
            { optionsHint.text = "Not saved: chest access changed. Close the inventory and reopen."; return; }
            SortSettings.Key = draft.Key;
            SortSettings.Descending = draft.Descending;
            SortSettings.Groups = draft.Groups;
            LootController.SaveOrder();
            LootController.Status = "Saved · Chest Category: " + draft.Selection.ShortLabel;
            CloseOptions();
        }
        /// <summary>
        /// Esc, F4, B or Start save and close. Direct shortcuts set focus to their button and click
        /// it if it is interactable. Otherwise arrows or the d-pad move focus, the focused label is
        /// highlighted, and Enter or A clicks it.
        /// </summary>
        internal static void TickOptions()
        {
            if (!OptionsVisible || Time.unscaledTime < optionsReady) return;
            Keyboard k = Keyboard.current; Gamepad g = Gamepad.current;
            if ((k != null && (k.escapeKey.wasPressedThisFrame || k.f4Key.wasPressedThisFrame)) ||
                (g != null && (g.buttonEast.wasPressedThisFrame || g.startButton.wasPressedThisFrame)))
            { ApplyOptions(); return; }
            bool chord = g != null && g.leftShoulder.isPressed && g.rightShoulder.isPressed;
            bool shift = k != null && (k.leftShiftKey.isPressed || k.rightShiftKey.isPressed);
            int edited = -1;
            // Checks run in order, so if several keys are pressed in one frame the last match
            // wins. F6 with Shift picks button 2 instead of button 0.
            if (k != null && k.f6Key.wasPressedThisFrame) edited = shift ? 2 : 0;
            if (k != null && k.f7Key.wasPressedThisFrame) edited = 1;
            if (k != null && k.f11Key.wasPressedThisFrame) edited = 4;
            if (k != null && k.f5Key.wasPressedThisFrame) edited = 3;
            if (chord)
            {
                if (g.dpad.left.wasPressedThisFrame) edited = 0;
                if (g.dpad.right.wasPressedThisFrame) edited = 1;
                if (g.dpad.up.wasPressedThisFrame) edited = 2;
                if (g.rightStickButton.wasPressedThisFrame) edited = 4;
                if (g.leftStickButton.wasPressedThisFrame) edited = 3;
            }
            if (edited >= 0) { focusedOption = edited; if (settings[edited].interactable) settings[edited].onClick.Invoke(); nextRefresh = 0f; return; }
            // While both shoulders are held, d-pad presses belong to the chord and do not also
            // move focus.
            if (chord) return;
            int move = 0;
            if ((k != null && k.downArrowKey.wasPressedThisFrame) || (g != null && g.dpad.down.wasPressedThisFrame)) move = 1;
            // Focus wraps. From 0, moving up gives (0 - 1 + 6) % 6 = 5, the OK button. If up and
            // down arrive together, up wins.
            if ((k != null && k.upArrowKey.wasPressedThisFrame) || (g != null && g.dpad.up.wasPressedThisFrame)) move = -1;
            if (move != 0) focusedOption = (focusedOption + move + settings.Count) % settings.Count;
            // GetComponentInChildren finds the "Label" text, which Button() creates before
            // "Shortcut".
            for (int i = 0; i < settings.Count; i++) settings[i].GetComponentInChildren<TMP_Text>().color = i == focusedOption ? new Color(1f, .82f, .4f) : Color.white;
            if ((k != null && k.enterKey.wasPressedThisFrame) || (g != null && g.buttonSouth.wasPressedThisFrame))
            { if (settings[focusedOption].interactable) settings[focusedOption].onClick.Invoke(); }
        }

        internal static void RestoreLayout() { }
        /// <summary>
        /// Screen-space overlay canvases need a null camera for RectTransformUtility. Other modes
        /// use the canvas's world camera.
        /// </summary>
        private static Camera CameraFor(RectTransform rect)
        {
            Canvas canvas = rect.GetComponentInParent<Canvas>();
            return canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        }
        /// <summary>
        /// Builds an axis-aligned screen box around all four projected corners, so scaled or
        /// rotated rectangles still get a bounding box.
        /// </summary>
        private static ScreenBox ScreenBounds(RectTransform rect)
        {
            rect.GetWorldCorners(corners); Camera camera = CameraFor(rect);
            Vector2 c = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
            float minX = c.x, maxX = c.x, minY = c.y, maxY = c.y;
            for (int i = 1; i < 4; i++)
            {
                Vector2 p = RectTransformUtility.WorldToScreenPoint(camera, corners[i]);
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minY = Mathf.Min(minY, p.y); maxY = Mathf.Max(maxY, p.y);
            }
            return new ScreenBox(minX, minY, maxX - minX, maxY - minY);
        }
        /// <summary>
        /// Screen distance covered by one local unit along the rectangle's own x axis, which is the
        /// inventory panel's effective pixel scale.
        /// </summary>
        private static float PanelPixels(RectTransform rect)
        {
            Camera camera = CameraFor(rect);
            return Vector2.Distance(RectTransformUtility.WorldToScreenPoint(camera, rect.TransformPoint(Vector3.zero)),
                                    RectTransformUtility.WorldToScreenPoint(camera, rect.TransformPoint(Vector3.right)));
        }
        /// <summary>
        /// The same measure taken in the parent's space. Place and Layout use it to turn screen
        /// pixels into local units.
        /// </summary>
        private static float PixelsPerUnit(RectTransform rect)
        {
            Camera camera = CameraFor(rect); Transform parent = rect.parent;
            return Vector2.Distance(RectTransformUtility.WorldToScreenPoint(camera, parent.TransformPoint(Vector3.zero)),
                                    RectTransformUtility.WorldToScreenPoint(camera, parent.TransformPoint(Vector3.right)));
        }
        /// <summary>
        /// Size in local units is the screen size divided by the parent's pixels per unit times the
        /// row's own scale. For example, 960 pixels at 1 pixel per unit and scale 1.5 gives 640.
        /// The top-left screen corner maps into parent space, which relies on the row's top-left
        /// pivot. Values are written only when they change by more than the small tolerance.
        /// </summary>
        private static void Place(GameObject row, ScreenBox target)
        {
            RectTransform rect = (RectTransform)row.transform;
            RectTransform parent = rect.parent as RectTransform;
            if (!parent) return;
            float pixelsPerUnit = PixelsPerUnit(rect) * Mathf.Abs(rect.localScale.x);
            if (pixelsPerUnit <= 0f) return;
            Vector2 size = new Vector2(target.Width / pixelsPerUnit, target.Height / pixelsPerUnit);
            if ((rect.sizeDelta - size).sqrMagnitude > .001f) rect.sizeDelta = size;
            Vector2 point;
            // If the screen point cannot be mapped into the parent, the row keeps its old
            // position.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, new Vector2(target.X, target.Top), CameraFor(rect), out point)) return;
            Vector3 next = new Vector3(point.x, point.y, rect.localPosition.z);
            if ((rect.localPosition - next).sqrMagnitude > .001f) rect.localPosition = next;
        }
        /// <summary>
        /// Extends the panel's screen box down to the lowest bottom of any active extra rectangle,
        /// keeping the panel's top. Missing or inactive extras are skipped.
        /// </summary>
        private static ScreenBox Anchor(RectTransform panel, params RectTransform[] below)
        {
            ScreenBox bounds = ScreenBounds(panel); float bottom = bounds.Y;
            foreach (RectTransform extra in below)
                if (extra && extra.gameObject.activeInHierarchy) bottom = Mathf.Min(bottom, ScreenBounds(extra).Y);
            return new ScreenBox(bounds.X, bottom, bounds.Width, bounds.Top - bottom);
        }
        internal static void Layout()
        {
            // Does nothing before Ensure has built the rows or while the layer is hidden. The
            // layingOut flag blocks nested calls.
            if (layingOut || !playerRow || !chestRow || !playerPanel || !chestPanel || !barLayer.activeInHierarchy) return;
            layingOut = true;
            try
            {
                Rect area = Screen.safeArea;
                // The safe area is inset by 6 pixels on each side.
                ScreenBox safe = new ScreenBox(area.x + 6f, area.y + 6f, area.width - 12f, area.height - 12f);
                float support = PanelPixels(playerPanel);
                if (support <= 0f) return;
                float pixelsPerUnit = PixelsPerUnit((RectTransform)playerRow.transform);
                if (pixelsPerUnit <= 0f) return;
                // Scaling rows by support / pixelsPerUnit makes one row unit cover as many pixels
                // as one unit of the inventory panel.
                Vector3 layerScale = Vector3.one * (support / pixelsPerUnit);
                // The options row gets the shared scale here and is rescaled below when the modal
                // is open.
                chestRow.transform.localScale = optionsRow.transform.localScale = playerRow.transform.localScale = layerScale;
                ScreenBox player = CompactBarLayout.Below(Anchor(playerPanel, weightBadge), safe,
                                                             BarHeight * support, BarGap * support);
                float nextBottom = player.Y;
                if (playerRow.activeSelf) Place(playerRow, player);
                if (chestRow.activeSelf && chestPanel.gameObject.activeInHierarchy)
                {
                    ScreenBox chest = CompactBarLayout.Below(Anchor(chestPanel, chestWeightBadge, takeAll),
                                                                safe, BarHeight * support, BarGap * support);
                    Place(chestRow, chest); nextBottom = chest.Y;
                }
                if (OptionsVisible)
                {
                    // The options modal uses the same fit rule as LayoutConfirmation: it never
                    // grows past the panel scale and shrinks to fit the safe area.
                    float optionsSupport = Mathf.Min(support, safe.Width / OptionsWidth, safe.Height / OptionsHeight);
                    optionsRow.transform.localScale = Vector3.one * (optionsSupport / pixelsPerUnit);
                    Place(optionsRow, new ScreenBox(safe.X + (safe.Width - OptionsWidth * optionsSupport) / 2f,
                                                      safe.Y + (safe.Height - OptionsHeight * optionsSupport) / 2f,
                                                      OptionsWidth * optionsSupport, OptionsHeight * optionsSupport));
                }
                float summaryHeight = 4f;
                // Example: a 50-unit summary gives 4 + 50 + 4 = 58, so the status box spans -134
                // to -58 below the chest row.
                if (chestRow.activeSelf) summaryHeight += LayoutSortingSummary() + 4f;
                RectTransform statusRect = (RectTransform)statusBox.transform;
                Vector2 minimum = new Vector2(0f, -StatusHeight - summaryHeight);
                Vector2 maximum = new Vector2(0f, -summaryHeight);
                if (statusRect.offsetMin != minimum) statusRect.offsetMin = minimum;
                if (statusRect.offsetMax != maximum) statusRect.offsetMax = maximum;
                // The status box is hidden when its scaled height would reach below the safe
                // area's bottom edge.
                if (statusBox.activeSelf && nextBottom - (StatusHeight + summaryHeight) * support < safe.Y) statusBox.SetActive(false);
                LayoutConfirmation(safe, pixelsPerUnit, support);
                KeepTooltipInFront();
            }
            finally { layingOut = false; }
        }
        /// <summary>
        /// Reads the tooltip object from the UITooltip field and keeps the overlay layer drawn
        /// beneath it.
        /// </summary>
        private static void KeepTooltipInFront()
        {
            GameObject tooltip = ActiveTooltip.GetValue(null) as GameObject;
            if (!tooltip || !tooltip.activeInHierarchy) return;
            PutBehind(barLayer, tooltip.transform);
        }
        /// <summary>
        /// Climbs the tooltip's ancestors until one shares our parent. If our layer is later among
        /// the siblings (drawn on top), it moves to that ancestor's index so the tooltip draws
        /// after it. Nothing changes if there is no common parent.
        /// </summary>
        private static void PutBehind(GameObject row, Transform tooltip)
        {
            if (!row || !row.activeInHierarchy) return;
            Transform ours = row.transform, other = tooltip;
            while (other && other.parent != ours.parent) other = other.parent;
            if (other && other != ours && ours.GetSiblingIndex() > other.GetSiblingIndex())
                ours.SetSiblingIndex(other.GetSiblingIndex());
        }
        /// <summary>
        /// Acts only on the local player's own inventory grid. Tags are created lazily, only for
        /// marked items, and reused per tile through the dictionary. A tile whose item is no longer
        /// marked just hides its tag.
        /// </summary>
        internal static void DrawMarks(InventoryGrid grid)
        {
            if (!LootController.Ready || !Player.m_localPlayer || grid.GetInventory() != Player.m_localPlayer.GetInventory()) return;
            List<InventoryElement> elements = Elements.GetValue(grid) as List<InventoryElement>;
            if (elements == null) return;
            foreach (InventoryElement tile in elements)
            {
                if (!tile.m_button) continue;
                ItemDrop.ItemData item = grid.GetInventory().GetItemAt(tile.Position.x, tile.Position.y);
                bool marked = item != null && LootController.Marks.ContainsKey(item);
                TMP_Text tag; if (!tags.TryGetValue(tile, out tag) || !tag)
                {
                    if (!marked) continue;
                    // The tag copies font and material from the tile's amount text and fills a
                    // 20-unit strip at the tile's top.
                    tag = Text(tile.m_button.transform, tile.m_amount, "CleanLoot mark", new Vector2(0f, 1f),
                               new Vector2(1f, 1f), new Vector2(0f, -20f), new Vector2(0f, 0f));
                    tag.fontSize = 16f; tag.color = new Color(.3f, 1f, .65f); tags[tile] = tag;
                }
                tag.gameObject.SetActive(marked); if (marked) tag.text = "<b>SEND</b>";
            }
        }
        /// <summary>
        /// Destroying barLayer removes every overlay beneath it. The tags live under inventory tile
        /// buttons, so they are destroyed one by one. References are nulled so visibility checks
        /// and Ensure see a clean state.
        /// </summary>
        internal static void Dispose()
        {
            InventoryHints.Dispose();
            CloseOptions(); CloseConfirmation(); ResetSortingSummary();
            confirmationRow = null;
            if (barLayer) UnityEngine.Object.Destroy(barLayer);
            optionsRow = null; chestRow = null; playerRow = null; barLayer = null;
            foreach (TMP_Text tag in tags.Values) if (tag) UnityEngine.Object.Destroy(tag.gameObject);
            tags.Clear(); settings.Clear(); host = null; playerPanel = chestPanel = null; lastStatus = null; statusUntil = 0f;
        }

        internal static string SortingSummaryText { get { return sortingSummary ? sortingSummary.text : ""; } }
        /// <summary>
        /// The summary is anchored to the bottom edge of chestRow and grows downward. Outline and
        /// underlay values are set only when the shader has the property, so other font shaders are
        /// left unchanged in those respects.
        /// </summary>
        private static void EnsureSortingSummary(Button template)
        {
            sortingSummary = Text(chestRow.transform, template.GetComponentInChildren<TMP_Text>(true), "Current sorting settings",
                                  Vector2.zero, new Vector2(1f, 0f), new Vector2(8f, -52f), new Vector2(-8f, -4f));
            sortingSummary.fontSize = 19f;
            sortingSummary.lineSpacing = 5f;
            sortingSummary.alignment = TextAlignmentOptions.TopLeft;
            sortingSummary.textWrappingMode = TextWrappingModes.Normal;
            sortingSummary.overflowMode = TextOverflowModes.Overflow;
            sortingSummary.color = Color.white;
            Material source = sortingSummary.fontSharedMaterial;
            if (source)
            {
                // Use a separate copy of the font material with outline and underlay so the summary text keeps its contrast.
                summaryMaterial = new Material(source);
                summaryMaterial.name = source.name + " (sorting summary contrast)";
                if (summaryMaterial.HasProperty("_OutlineColor")) summaryMaterial.SetColor("_OutlineColor", Color.black);
                SetSummaryMaterial("_OutlineWidth", .14f);
                if (summaryMaterial.HasProperty("_UnderlayColor"))
                {
                    summaryMaterial.DisableKeyword("UNDERLAY_INNER");
                    summaryMaterial.EnableKeyword("UNDERLAY_ON");
                    summaryMaterial.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, .95f));
                    SetSummaryMaterial("_UnderlayOffsetX", .5f);
                    SetSummaryMaterial("_UnderlayOffsetY", -.7f);
                    SetSummaryMaterial("_UnderlayDilate", .08f);
                    SetSummaryMaterial("_UnderlaySoftness", .12f);
                }
                sortingSummary.fontSharedMaterial = summaryMaterial;
                // The outline and underlay widen glyph rendering, so the mesh padding is
                // recomputed from the new material.
                sortingSummary.UpdateMeshPadding();
            }
            // Marks the text and layout as stale, so the first Refresh and Layout fill in and
            // measure the summary.
            summaryValid = false; summaryLayoutDirty = true;
        }
        /// <summary>
        /// Reads the open chest's category and exclusion each call, but rewrites the text and flags
        /// a remeasure only when a cached value differs.
        /// </summary>
        private static void RefreshSortingSummary()
        {
            CategorySelection selection = ChestAssignment.GetSelection(Native.OpenChest); bool excluded = ChestAccess.Excluded(Native.OpenChest);
            if (summaryValid && summaryKey == SortSettings.Key && summaryDescending == SortSettings.Descending &&
                summaryGroups == SortSettings.Groups && summaryMask == selection.Mask && summaryExcluded == excluded) return;
            summaryValid = true; summaryKey = SortSettings.Key; summaryDescending = SortSettings.Descending;
            summaryGroups = SortSettings.Groups; summaryMask = selection.Mask; summaryExcluded = excluded;
            sortingSummary.text = "<color=#FFE1A0>Sort:</color> " + summaryKey + " · " + SortSettings.Direction +
                " · " + SortSettings.GroupLabel + "\n<color=#FFE1A0>Category:</color> " + selection.ShortLabel +
                " · <color=#FFE1A0>Nearby sorting:</color> " + (excluded ? "No" : "Yes");
            summaryLayoutDirty = true;
        }
        /// <summary>
        /// The width is the chest row width minus two 8-unit margins, at least 1. Measurement
        /// reruns only when needed. Example: preferred height 47.3 gives ceil 48 + 4 = 52, and
        /// offsets -56 to -4.
        /// </summary>
        private static float LayoutSortingSummary()
        {
            if (!sortingSummary) return 0f;
            float width = Mathf.Max(1f, ((RectTransform)chestRow.transform).rect.width - 16f);
            if (summaryLayoutDirty || Mathf.Abs(width - summaryWidth) > .1f)
            {
                summaryWidth = width; summaryLayoutDirty = false;
                summaryHeight = Mathf.Ceil(sortingSummary.GetPreferredValues(sortingSummary.text, width, float.PositiveInfinity).y) + 4f;
                RectTransform rect = (RectTransform)sortingSummary.transform;
                rect.offsetMin = new Vector2(8f, -summaryHeight - 4f); rect.offsetMax = new Vector2(-8f, -4f);
            }
            return summaryHeight;
        }
        /// <summary>
        /// Properties the shader lacks are skipped.
        /// </summary>
        private static void SetSummaryMaterial(string property, float value)
        {
            if (summaryMaterial.HasProperty(property)) summaryMaterial.SetFloat(property, value);
        }
        /// <summary>
        /// Destroys the material copy this class made and clears the caches, so the next Ensure
        /// measures again from scratch.
        /// </summary>
        private static void ResetSortingSummary()
        {
            if (summaryMaterial) UnityEngine.Object.Destroy(summaryMaterial);
            summaryMaterial = null; sortingSummary = null; summaryValid = false; summaryLayoutDirty = true;
            summaryWidth = summaryHeight = 0f;
        }
        /// <summary>
        /// Keys are the game's grid tiles. Values may be destroyed objects, which DrawMarks checks
        /// before reuse.
        /// </summary>
        private static readonly Dictionary<InventoryElement, TMP_Text> tags = new Dictionary<InventoryElement, TMP_Text>();
        /// <summary>
        /// Private game fields resolved once when the class is initialised. The names must match
        /// the game's fields for Ensure, DrawMarks and KeepTooltipInFront to work.
        /// </summary>
        private static readonly FieldInfo PlayerPanel = AccessTools.Field(typeof(InventoryGui), "m_player");
        private static readonly FieldInfo ChestPanel = AccessTools.Field(typeof(InventoryGui), "m_container");
        private static readonly FieldInfo Template = AccessTools.Field(typeof(InventoryGui), "m_takeAllButton");
        private static readonly FieldInfo Elements = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        private static readonly FieldInfo ActiveTooltip = AccessTools.Field(typeof(UITooltip), "m_tooltip");
    }
}
