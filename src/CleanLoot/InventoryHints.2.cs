/*
 * Adds a clickable block of three shortcut rows and a status line beside the native inventory key
 * hints, and places it on screen so it avoids the inventory panels. Tick finds the native hint
 * object for the plain inventory or for an open chest, and rebuilds the block when that object
 * changes. It hides the block when any blocking condition holds; otherwise, at most every 0.1 s,
 * it refreshes the row texts, keys and enabled states and rescans the native graphics. Layout
 * merges those graphics into one screen box and tries horizontal and vertical arrangements through
 * InventoryHintLayout.Place, then converts the winning box into local coordinates under the host.
 * All state lives in static fields that Dispose resets.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CleanLoot
{
    // Shows the shortcuts for the open inventory and chest beside the native input
    // hints. The block ignores the native vertical layout, so its height cannot
    // change native placement.
    internal static class InventoryHints
    {
        /// <summary>
        /// Native hint object the block is parented under; when it changes, the whole block is
        /// disposed and rebuilt under the new one.
        /// </summary>
        private static GameObject host;
        private static GameObject block;
        private static RectTransform rect;
        private static TMP_Text feedback;
        /// <summary>
        /// Snapshot of the host's graphics, excluding the block's own, taken by Scan; Layout merges
        /// their screen bounds into the area the block sits beside.
        /// </summary>
        private static Graphic[] nativeGraphics;
        /// <summary>
        /// Create adds exactly three rows, and their indices match the action numbers in Activate;
        /// Tick indexes them directly, so it relies on Create having run first.
        /// </summary>
        private static readonly List<HintRow> rows = new List<HintRow>();
        private static string status = "";
        /// <summary>
        /// Rebuilt on each refresh from the chest summary and the pending status, and reused by
        /// Layout to size the status area.
        /// </summary>
        private static string displayStatus = "";
        /// <summary>
        /// Timestamps in unscaled time, so throttling keeps working while the game's time scale is
        /// changed.
        /// </summary>
        private static float nextRefresh;
        private static float nextScan;
        private static bool chestMode;
        /// <summary>
        /// Survives Dispose, so the failure warning is logged at most once while the class stays
        /// loaded.
        /// </summary>
        private static bool reported;
        /// <summary>
        /// Reused buffer for GetWorldCorners so that measuring does not allocate on every call.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];

        /// <summary>
        /// Null becomes empty so the Length checks in Tick hold; the text appears at the next
        /// refresh.
        /// </summary>
        internal static void Feedback(string text) { status = text ?? ""; }
        /// <summary>
        /// Only deactivates, so the rows can be reused; Dispose does the destroying.
        /// </summary>
        internal static void Hide() { if (block) block.SetActive(false); }

        internal static void Tick()
        {
            try
            {
                var native = KeyHints.instance;
                chestMode = Native.OpenChest;
                var source = native
                    ? (chestMode ? native.m_inventoryWithContainerHints : native.m_inventoryHints)
                    : null;

                // Rebuild when the mode switch swaps the native hint object, or when the host
                // survives but the block was destroyed with something else; host is set after
                // Dispose because Dispose clears it.
                if (host != source || (host && !block)) { Dispose(); host = source; }
                // The player check comes first because the later IsDead and IsTeleporting calls
                // dereference the local player; these checks run on every call, not only on
                // refresh.
                if (!Player.m_localPlayer || !LootController.Visible || !host
                    || !host.activeInHierarchy
                    || (chestMode && !ChestAccess.Own(Native.OpenChest, Player.m_localPlayer))
                    || Ui.ModalVisible || CategoryPicker.Visible
                    || Player.m_localPlayer.IsDead() || Player.m_localPlayer.IsTeleporting())
                { Hide(); return; }
                // Throttle: content is rebuilt at most ten times a second.
                if (Time.unscaledTime < nextRefresh) return;
                nextRefresh = Time.unscaledTime + 0.1f;

                // Follow whichever native branch is showing: the gamepad-mouse hint, then the
                // gamepad hint, otherwise the keyboard hint; with no UIInputHint the host itself
                // is used.
                var input = host.GetComponent<UIInputHint>();
                // Use the device Unity is currently asking the native row to render.
                var branch = input
                    ? ((input.m_gamepadMouseHint && input.m_gamepadMouseHint.activeInHierarchy)
                        ? input.m_gamepadMouseHint
                        : ((input.m_gamepadHint && input.m_gamepadHint.activeInHierarchy)
                            ? input.m_gamepadHint : input.m_mouseKeyboardHint))
                    : host;
                if (!branch || !branch.activeInHierarchy) { Hide(); return; }
                // Without a native label there is no typography to copy, so nothing is shown.
                var style = FindStyle(branch);
                if (!style) { Hide(); return; }
                // Created lazily here, so the rows capture the chest mode that is current at this
                // point.
                if (!block) Create(style);
                block.SetActive(true);

                bool gamepad = ZInput.IsGamepadActive();
                bool busy = LootController.Busy;
                bool normal = Native.CanStart && !busy;
                // On gamepad every non-cancel shortcut is prefixed with both bumpers, e.g. "LB +
                // RB + X" when no bound glyph resolves.
                string modifier = gamepad
                    ? Glyph("JoyLBumper", "LB") + " + " + Glyph("JoyRBumper", "RB") + " + " : "";
                if (chestMode)
                {
                    rows[0].Set(style, "Sort chest", gamepad ? modifier + Glyph("JoyButtonX", "X") : "F10", normal, gamepad);
                    rows[1].Set(style, "Sort nearby (80 m)", gamepad ? modifier + Glyph("JoyButtonY", "Y") : "Shift + F10", normal, gamepad);
                    // While busy, the third row turns into cancel and stays enabled even though
                    // normal is false.
                    rows[2].Set(style, busy ? "Cancel sorting" : "Sorting options",
                        busy ? (gamepad ? Glyph("JoyButtonB", "B") : "Esc")
                             : (gamepad ? modifier + Glyph("JoyStart", "Start") : "F4"),
                        busy || normal, gamepad);
                    displayStatus = Ui.SortingSummaryText;
                }
                else
                {
                    rows[0].Set(style, LootController.Marking ? "Finish marking" : "Mark loot",
                        gamepad ? modifier + Glyph("JoyButtonA", "A") : "F8", normal, gamepad);
                    // Sending is enabled only when something is marked.
                    rows[1].Set(style, "Send to chest", gamepad ? modifier + Glyph("JoyButtonB", "B") : "F9",
                        normal && LootController.Marks.Count > 0, gamepad);
                    rows[2].Set(style, busy ? "Cancel sending" : "Clear marks",
                        busy ? (gamepad ? Glyph("JoyButtonB", "B") : "Esc")
                             : (gamepad ? modifier + Glyph("JoyDPadDown", "↓") : "Shift + F8"),
                        busy || LootController.Marks.Count > 0, gamepad);
                    displayStatus = "";
                }
                // Pending status goes after the chest summary on its own line; in inventory mode
                // the status stands alone.
                if (status.Length > 0)
                    displayStatus += (displayStatus.Length > 0 ? "\n" : "") + status;

                // Style is copied again on every refresh to follow native colour changes; wrapping
                // is set afterwards because CopyStyle forces NoWrap.
                CopyStyle(feedback, style);
                feedback.text = displayStatus;
                feedback.textWrappingMode = TextWrappingModes.Normal;
                feedback.gameObject.SetActive(displayStatus.Length > 0);
                Scan();
            }
            catch (Exception failure)
            {
                // Any failure hides the block instead of letting the exception escape.
                Hide();
                if (!reported)
                {
                    reported = true;
                    LootController.Warn("Native inventory shortcuts unavailable; F8/F9 and controller shortcuts remain available", failure);
                }
            }
        }

        /// <summary>
        /// fromChest is the mode captured when the rows were built; a click is ignored once the
        /// open-chest state or the current mode no longer matches it.
        /// </summary>
        private static void Activate(int action, bool fromChest)
        {
            if (Native.OpenChest != fromChest || chestMode != fromChest) return;
            if (chestMode)
            {
                // Ownership is checked again at click time, since it can change after the row was
                // drawn.
                if (!ChestAccess.Own(Native.OpenChest, Player.m_localPlayer)) return;
                if (action == 0) LootController.Sort(false);
                else if (action == 1) LootController.Sort(true);
                else if (LootController.Busy) LootController.Clear();
                else Ui.ToggleOptions();
            }
            else if (action == 0) LootController.ToggleMarking();
            else if (action == 1) LootController.Send();
            else LootController.Clear();
        }

        /// <summary>
        /// Returns the bound key text for a button; an empty result or an unresolved token starting
        /// with '$' falls back to the given label.
        /// </summary>
        private static string Glyph(string button, string fallback)
        {
            var value = ZInput.instance != null ? ZInput.instance.GetBoundKeyString(button, true) : null;
            return string.IsNullOrEmpty(value) || value[0] == '$' ? fallback : value;
        }

        /// <summary>
        /// Returns the first active text in hierarchy order that is neither inside the block nor a
        /// key label named "Key", so the style comes from a native action label.
        /// </summary>
        private static TMP_Text FindStyle(GameObject branch)
        {
            foreach (var candidate in branch.GetComponentsInChildren<TMP_Text>(true))
            {
                if (!candidate.gameObject.activeInHierarchy || (block && candidate.transform.IsChildOf(block.transform))) continue;
                if (candidate.name == "Key") continue;
                return candidate;
            }
            return null;
        }

        // Keep native's typography and current color mode whenever it changes.
        private static void CopyStyle(TMP_Text text, TMP_Text source)
        {
            text.font = source.font;
            text.fontSharedMaterial = source.fontSharedMaterial;
            text.spriteAsset = source.spriteAsset;
            text.fontSize = source.fontSize;
            text.fontStyle = source.fontStyle;
            text.color = source.color;
            // Auto-sizing is off so that the preferred sizes measured in HintRow.Set follow the
            // copied font size.
            text.enableAutoSizing = false;
            text.richText = true;
            // Texts ignore raycasts so clicks reach the row's hit image and its button.
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
        }

        private static TMP_Text Text(Transform parent, string name, TMP_Text style)
        {
            // Creates a named text child under parent that already carries the native style.
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            var text = go.GetComponent<TMP_Text>();
            CopyStyle(text, style);
            return text;
        }

        private static void Create(TMP_Text style)
        {
            // Created inactive; Tick activates it after it is built.
            block = new GameObject("Easy Craft inventory hints", typeof(RectTransform), typeof(LayoutElement));
            block.SetActive(false);
            block.transform.SetParent(host.transform, false);
            rect = (RectTransform)block.transform;
            // Anchor and pivot at the host's top-right corner, so Layout positions the block by
            // its top-right corner.
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.one;
            // Keeps the host's layout group from moving the block or counting its size.
            block.GetComponent<LayoutElement>().ignoreLayout = true;
            // Gives the block its own Canvas and GraphicRaycaster, so its buttons receive pointer
            // raycasts.
            block.AddComponent<Canvas>();
            block.AddComponent<GraphicRaycaster>();

            Image styleCap = null;
            // Borrows the native key-cap background, if one exists, for the rows' key caps.
            foreach (var image in host.GetComponentsInChildren<Image>(true))
                if (image.name == "key_bkg") { styleCap = image; break; }
            // Local copy, so each click lambda keeps the creation-time mode instead of reading the
            // static field later.
            bool context = chestMode;
            rows.Add(new HintRow(block.transform, style, styleCap, () => Activate(0, context)));
            rows.Add(new HintRow(block.transform, style, styleCap, () => Activate(1, context)));
            rows.Add(new HintRow(block.transform, style, styleCap, () => Activate(2, context)));

            feedback = Text(block.transform, "Sorting and transfer status", style);
            feedback.alignment = TextAlignmentOptions.TopRight;
            // Zero forces a full scan at the next Tick.
            nextScan = 0;
        }

        private static void Scan()
        {
            // Rescans at most once a second, but at once when no snapshot exists.
            if (Time.unscaledTime < nextScan && nativeGraphics != null) return;
            nextScan = Time.unscaledTime + 1f;
            var found = new List<Graphic>();
            foreach (var graphic in host.GetComponentsInChildren<Graphic>(true))
                if (!graphic.transform.IsChildOf(block.transform)) found.Add(graphic);
            nativeGraphics = found.ToArray();
        }

        /// <summary>
        /// Screen-space overlay canvases take a null camera in RectTransformUtility; other canvases
        /// use their world camera.
        /// </summary>
        private static Camera CameraFor(RectTransform r)
        {
            var canvas = r.GetComponentInParent<Canvas>();
            return !canvas || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        }

        /// <summary>
        /// Axis-aligned screen rectangle around the four projected corners, so rotated or scaled
        /// elements are still fully enclosed.
        /// </summary>
        private static ScreenBox ScreenBounds(RectTransform r)
        {
            r.GetWorldCorners(corners);
            var camera = CameraFor(r);
            var first = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
            float x0 = first.x, x1 = first.x, y0 = first.y, y1 = first.y;
            for (int i = 1; i < 4; i++)
            {
                var p = RectTransformUtility.WorldToScreenPoint(camera, corners[i]);
                x0 = Mathf.Min(x0, p.x); x1 = Mathf.Max(x1, p.x);
                y0 = Mathf.Min(y0, p.y); y1 = Mathf.Max(y1, p.y);
            }
            return new ScreenBox(x0, y0, x1 - x0, y1 - y0);
        }

        /// <summary>
        /// Only active panels count as space to avoid.
        /// </summary>
        private static void Reserve(List<ScreenBox> panels, RectTransform panel)
        {
            if (panel && panel.gameObject.activeInHierarchy) panels.Add(ScreenBounds(panel));
        }

        /// <summary>
        /// Needs a visible block, a RectTransform host and a scanned graphic set; any of these
        /// missing makes it return or hide.
        /// </summary>
        internal static void Layout()
        {
            if (!block || !block.activeInHierarchy || !host) return;
            var hostRect = host.transform as RectTransform;
            if (!hostRect) return;

            ScreenBox nativeBox = default;
            bool any = false;
            if (nativeGraphics != null)
                foreach (var graphic in nativeGraphics)
                {
                    // Graphics that are inactive or already destroyed are skipped on each layout,
                    // because the snapshot can be up to a second old.
                    if (!graphic || !graphic.isActiveAndEnabled) continue;
                    var bounds = ScreenBounds(graphic.rectTransform);
                    nativeBox = any ? ScreenBox.Union(nativeBox, bounds) : bounds;
                    any = true;
                }
            if (!any) { Hide(); return; }

            var camera = CameraFor(hostRect);
            var origin = RectTransformUtility.WorldToScreenPoint(camera, hostRect.TransformPoint(Vector3.zero));
            // Screen pixels per host-local unit on each axis, e.g. 1.5 at a canvas scale of 1.5;
            // local sizes are multiplied by these for Place.
            float sx = Vector2.Distance(origin, RectTransformUtility.WorldToScreenPoint(camera, hostRect.TransformPoint(Vector3.right)));
            float sy = Vector2.Distance(origin, RectTransformUtility.WorldToScreenPoint(camera, hostRect.TransformPoint(Vector3.up)));
            if (sx <= 0 || sy <= 0) { Hide(); return; }

            // Usable screen area, shrunk by 8 pixels on every side.
            var safe = Screen.safeArea;
            var safeBox = new ScreenBox(safe.x + 8f,
                safe.y + 8f,
                safe.width - 16f,
                safe.height - 16f);
            var panels = new List<ScreenBox>();
            var inventory = InventoryGui.instance;
            if (inventory)
            {
                Reserve(panels, inventory.m_crafting);
                Reserve(panels, inventory.m_player);
                Reserve(panels, inventory.m_info);
                Reserve(panels, inventory.m_container);
                if (inventory.m_playerGrid) Reserve(panels, inventory.m_playerGrid.transform as RectTransform);
                // The weight display is reserved through its parent, which holds it together with
                // its frame.
                if (inventory.m_weight) Reserve(panels, inventory.m_weight.transform.parent as RectTransform);
                // Chest-only panels are reserved only in chest mode.
                if (chestMode)
                {
                    if (inventory.ContainerGrid)
                        Reserve(panels, inventory.ContainerGrid.transform as RectTransform);
                    if (inventory.m_containerWeight)
                        Reserve(panels, inventory.m_containerWeight.transform.parent as RectTransform);
                    if (inventory.m_takeAllButton) Reserve(panels, inventory.m_takeAllButton.transform as RectTransform);
                    if (inventory.m_stackAllButton) Reserve(panels, inventory.m_stackAllButton.transform as RectTransform);
                }
            }

            // rowsX is the total width side by side, rowH the tallest row, columnW the widest row,
            // and rowsY the stacked height.
            float rowsX = 0, rowH = 0, columnW = 0, rowsY = 0;
            foreach (var row in rows)
            {
                rowsX += row.Width;
                rowH = Mathf.Max(rowH, row.Height);
                columnW = Mathf.Max(columnW, row.Width);
                rowsY += row.Height;
            }
            // 24 units between adjacent rows, e.g. widths 100, 120 and 140 give 360 + 48 = 408.
            rowsX += 24 * (rows.Count - 1);
            // Six local units of padding, converted to pixels with the larger scale.
            float sourcePad = 6 * Mathf.Max(sx, sy);
            bool found = false, horizontal = false;
            float topScore = float.PositiveInfinity, blockXv = 0, blockYv = 0, statusHv = 0;
            ScreenBox bestBox = default;
            // Try a horizontal row and a vertical stack with the status text first,
            // then both again without it.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                // The attempts without status run only when neither attempt with status found a
                // place.
                if (attempt == 2 && found) break;
                bool row = attempt % 2 == 0;
                bool status = attempt < 2;
                float pw = row ? rowsX : columnW;
                // With status text the block is at least 360 units wide, so the status wraps at a
                // readable width.
                pw = Mathf.Max(pw, status && displayStatus.Length > 0
                    ? 360 : 0);
                // Status height is measured wrapped at the block width, plus 8 units.
                float sh = status && displayStatus.Length > 0
                    ? feedback.GetPreferredValues(displayStatus, pw, 0).y + 8f
                    : 0;
                float ph = (row ? rowH : rowsY) + sh;
                // Place gets the sizes in screen pixels and reports the chosen box and its score;
                // a failure moves on to the next attempt.
                if (!InventoryHintLayout.Place(safeBox, nativeBox, panels, pw * sx, ph * sy, sourcePad,
                    out ScreenBox box, out float top)) continue;
                // The vertical stack is only chosen when it sits clearly higher.
                if (!row) top += 12f * sy;
                // Lower scores win and ties keep the earlier attempt, e.g. horizontal 40 against
                // vertical 30 + 12 at sy 1 = 42 keeps the horizontal row.
                if (!(top >= topScore))
                {
                    found = true; horizontal = row; topScore = top; bestBox = box;
                    blockXv = pw; blockYv = ph; statusHv = sh;
                }
            }
            if (!found) { Hide(); return; }
            // Status is shown only when the winning attempt reserved room for it.
            feedback.gameObject.SetActive(statusHv > 0);
            rect.sizeDelta = new Vector2(blockXv, blockYv);
            // Converts the box's top-right corner into host space, matching the block's top-right
            // pivot.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    hostRect, new Vector2(bestBox.Right, bestBox.Top), camera, out Vector2 local))
            { Hide(); return; }
            rect.localPosition = new Vector3(local.x, local.y, 0);

            // Status occupies the top band of the block, above the rows.
            if (statusHv > 0)
                Bounds(feedback.rectTransform, 0, 0, blockXv, statusHv);
            // Horizontal rows are right-aligned, so when the status forces a width of 360 over 300
            // units of rows, x starts at 60; vertical rows start below the status and span the
            // full width.
            float x = horizontal ? blockXv - rowsX : 0, y = statusHv;
            foreach (var row in rows)
            {
                row.Layout(horizontal ? row.Width : blockXv, y, x);
                if (horizontal) x += row.Width + 24f;
                else y += row.Height;
            }
        }

        /// <summary>
        /// Anchors at the top-left with y measured downwards, so callers pass offsets from the
        /// parent's top-left corner.
        /// </summary>
        private static void Bounds(RectTransform r, float x, float y, float w, float h)
        {
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0, 1);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
        }

        /// <summary>
        /// Resets everything but the warning flag; the next Tick reassigns the host and rebuilds
        /// the block.
        /// </summary>
        internal static void Dispose()
        {
            // Deactivated first because Destroy only takes effect at the end of the frame.
            if (block) { block.SetActive(false); UnityEngine.Object.Destroy(block); }
            status = displayStatus = "";
            host = null; block = null; rect = null; feedback = null; nativeGraphics = null;
            rows.Clear(); nextRefresh = nextScan = 0;
        }

        /// <summary>
        /// One clickable row made of a right-aligned action label followed by a key cap.
        /// </summary>
        private sealed class HintRow
        {
            private readonly RectTransform root, keyRect;
            private readonly TMP_Text label, key;
            private readonly Image cap;
            private readonly Button button;
            private float keyWidth;
            /// <summary>
            /// Measured in Set and used by the layouts afterwards, so Set must run before any
            /// layout.
            /// </summary>
            internal float Width, Height;

            internal HintRow(Transform parent, TMP_Text style, Image keyStyle, Action action)
            {
                var group = new GameObject("Shortcut", typeof(RectTransform), typeof(Image), typeof(Button));
                group.transform.SetParent(parent, false);
                root = (RectTransform)group.transform;
                // An invisible raycast target makes the whole row clickable.
                var hit = group.GetComponent<Image>(); hit.color = Color.clear;
                button = group.GetComponent<Button>();
                button.targetGraphic = hit; button.transition = Selectable.Transition.None;
                button.navigation = new Navigation { mode = Navigation.Mode.None };
                // Click guard checked again at click time, since overlays may have opened since
                // the last refresh.
                button.onClick.AddListener(() =>
                {
                    if (LootController.Visible && !Ui.ModalVisible && !CategoryPicker.Visible) action();
                });

                label = Text(root, "Action", style);
                label.alignment = TextAlignmentOptions.MidlineRight;

                var capGo = new GameObject("Key background", typeof(RectTransform), typeof(Image));
                capGo.transform.SetParent(root, false);
                keyRect = (RectTransform)capGo.transform;
                cap = capGo.GetComponent<Image>();
                cap.raycastTarget = false;
                // Copies the native key-cap look when one was found; otherwise the cap is
                // transparent.
                if (keyStyle) { cap.sprite = keyStyle.sprite; cap.type = keyStyle.type; cap.color = keyStyle.color; }
                else cap.color = Color.clear;

                key = Text(keyRect, "Key", style);
                key.alignment = TextAlignmentOptions.Midline;
            }

            /// <summary>
            /// Restyles and measures the row, e.g. a label 100 wide and key text 20 wide give
            /// keyWidth 36 and Width 100 + 36 + 12 = 148.
            /// </summary>
            internal void Set(TMP_Text style, string action, string shortcut,
                bool enabled, bool pad)
            {
                CopyStyle(label, style); CopyStyle(key, style);
                label.text = action; key.text = shortcut; button.interactable = enabled;
                // Key-cap background is hidden when pad is true.
                cap.enabled = !pad;
                keyWidth = key.preferredWidth + 16f;
                Height = Mathf.Max(label.preferredHeight, key.preferredHeight)
                    + 6f;
                Width = label.preferredWidth + keyWidth + 12f;
                // Disabled rows use half the style alpha; the CopyStyle at the next Set restores
                // full colour.
                if (!enabled)
                {
                    var faded = style.color; faded.a *= 0.5f;
                    label.color = key.color = faded;
                }
            }

            /// <summary>
            /// Label fills the left part up to a 12-unit gap; the key cap sits at the right edge,
            /// inset 2 units at top and bottom.
            /// </summary>
            internal void Layout(float width, float y, float x)
            {
                Bounds(root, x, y, width, Height);
                Bounds(label.rectTransform, 0, 0, width - keyWidth - 12f, Height);
                Bounds(keyRect, width - keyWidth, 2f, keyWidth,
                    Height - 4f);
                Bounds(key.rectTransform, 0, 0, keyWidth, Height - 4f);
            }
        }
    }
}
