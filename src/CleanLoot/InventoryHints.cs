/*
 * Builds a floating block of three clickable shortcut rows and a status text on the inventory's
 * root canvas, styled from the game's own key-hint text. Each Tick picks the container or plain
 * hint object as host, and rebuilds everything when that host changes. It hides the block when any
 * condition fails. At most every 0.1 s it rewrites the row labels, keys and enabled state, and it
 * rescans the native graphics at most once a second. Layout measures the rows, treats the native
 * hint graphics and visible inventory panels as areas to avoid, and asks InventoryHintLayout for a
 * screen box, trying the previous placement first. All state is static and shared: Dispose resets
 * it, while Hide only deactivates the block.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CleanLoot;

/// <summary>Input-matched shortcut hints shown beside the native inventory hints.</summary>
internal static class InventoryHints
{
  /// <summary>
  /// Holds exactly three rows after Create, indexed by action 0 to 2; it is cleared together with
  /// block in Dispose, so Tick's row writes always follow a Create.
  /// </summary>
  static readonly List<HintRow> rows = new List<HintRow>(3);
  static GameObject host, block; static RectTransform rect; static TMP_Text feedback;
  /// <summary>
  /// nativeGraphics is the cached occlusion source: every Graphic under host outside block.
  /// nextRefresh and nextScan are unscaled-time throttles.
  /// </summary>
  static Graphic[] nativeGraphics; static float nextRefresh, nextScan;
  /// <summary>
  /// status is the last outcome passed to Feedback; displayStatus is the shown text, which in chest
  /// mode prefixes the sorting summary.
  /// </summary>
  static string status = "", displayStatus = "";
  /// <summary>
  /// Measurement cache for MeasureFeedback, indexed by orientation (0 for the one-line arrangement,
  /// 1 for the column). A width of -1 marks an entry stale.
  /// </summary>
  static readonly float[] statusWidths = { -1f, -1f }, statusHeights = new float[2];
  static readonly Vector3[] corners = new Vector3[4];
  static bool chestMode, reported;
  static GameObject inputBranch;
  /// <summary>
  /// When hasPlacement is set, Layout first tries to keep placedBox with placedVariant. The
  /// placement is dropped on a branch change, a scale or safe-area change, Hide, or a status change
  /// while a below variant is in use.
  /// </summary>
  static bool hasPlacement;
  static int placedVariant; static ScreenBox placedBox; static Vector2 placedScale; static Rect placedSafeArea;

  /// <summary>Display an action outcome.</summary>
  internal static void Feedback(string text) { status = text ?? ""; }

  /// <summary>
  /// Only deactivates the block and forgets the placement; the rows and texts survive, so the next
  /// Tick can show them again without rebuilding.
  /// </summary>
  internal static void Hide()
  {
    if (block) block.SetActive(false);
    hasPlacement = false;
  }

  internal static void Tick()
  {
    try
    {
      var source = KeyHints.instance;
      chestMode = Native.OpenChest;
      // The container hint object is followed while a chest is open, otherwise the plain inventory
      // hints.
      var next = source && chestMode ? source.m_inventoryWithContainerHints
        : source ? source.m_inventoryHints : null;
      // Rebuilds when the followed host changes, or when block was destroyed while host still
      // exists.
      if (host != next || (host && !block)) { Dispose(); host = next; }
      // Every condition must hold on every call; in chest mode the local player must also pass
      // ChestAccess.Own.
      bool safe = Player.m_localPlayer && LootController.Visible && host && host.activeInHierarchy &&
        (!chestMode || ChestAccess.Own(Native.OpenChest, Player.m_localPlayer)) &&
        !Ui.ModalVisible && !CategoryPicker.Visible &&
        !Player.m_localPlayer.IsDead() && !Player.m_localPlayer.IsTeleporting();
      if (!safe) { Hide(); return; }
      if (Time.unscaledTime < nextRefresh) return;
      nextRefresh = Time.unscaledTime + .1f;
      // The visible input branch decides placement. Priority is gamepad-mouse, then gamepad, then
      // keyboard; without a UIInputHint the host itself is used.
      var selector = host.GetComponent<UIInputHint>();
      var branch = selector ? selector.m_gamepadMouseHint && selector.m_gamepadMouseHint.activeInHierarchy ? selector.m_gamepadMouseHint
        : selector.m_gamepadHint && selector.m_gamepadHint.activeInHierarchy ? selector.m_gamepadHint
        : selector.m_mouseKeyboardHint : host;
      if (!branch || !branch.activeInHierarchy) { Hide(); return; }
      // Switching input devices changes the native hint size, so the placement is dropped and the
      // next Scan runs immediately.
      if (inputBranch != branch) { inputBranch = branch; hasPlacement = false; nextScan = 0f; }
      var style = FindStyle(branch);
      if (!style) { Hide(); return; }
      // Create reads host and chestMode, so it runs only after both are set above.
      if (!block) Create(style);
      block.SetActive(true);
      bool pad = ZInput.IsGamepadActive();
      bool busy = LootController.Busy, idle = Native.CanStart && !busy;
      // On a gamepad every shortcut except cancel is shown with a held LB + RB prefix.
      string hold = pad ? Glyph("JoyLBumper", "LB") + " + " + Glyph("JoyRBumper", "RB") + " + " : "";
      if (chestMode)
      {
        rows[0].Set(style, "Sort chest", pad ? hold + Glyph("JoyButtonX", "X") : "F10", idle, pad);
        rows[1].Set(style, "Sort nearby (80 m)", pad ? hold + Glyph("JoyButtonY", "Y") : "Shift + F10", idle, pad);
        // The third row doubles as cancel while busy; it is enabled when busy or when a new action
        // may start.
        rows[2].Set(style, busy ? "Cancel sorting" : "Sorting options",
          busy ? (pad ? Glyph("JoyButtonB", "B") : "Esc") : pad ? hold + Glyph("JoyStart", "Start") : "F4",
          busy || idle, pad);
      }
      else
      {
        rows[0].Set(style, LootController.Marking ? "Finish marking" : "Mark loot",
          pad ? hold + Glyph("JoyButtonA", "A") : "F8", idle, pad);
        rows[1].Set(style, "Send to chest", pad ? hold + Glyph("JoyButtonB", "B") : "F9",
          idle && LootController.Marks.Count > 0, pad);
        rows[2].Set(style, busy ? "Cancel sending" : "Clear marks",
          busy ? (pad ? Glyph("JoyButtonB", "B") : "Esc") : pad ? hold + Glyph("JoyDPadDown", "↓") : "Shift + F8",
          busy || LootController.Marks.Count > 0, pad);
      }
      string previous = displayStatus;
      displayStatus = chestMode ? Ui.SortingSummaryText : "";
      // For example, a summary "A" and status "B" display as "A\nB"; with no summary only "B"
      // shows.
      if (status.Length > 0)
        displayStatus += (displayStatus.Length > 0 ? "\n" : "") + status;
      // Variants 2 and 3 never show feedback. When the text changes, the kept below placement is
      // dropped so the variants that can show feedback get another chance.
      if (placedVariant >= 2 && displayStatus != previous) hasPlacement = false;
      CopyStyle(feedback, style, TextWrappingModes.Normal);
      feedback.text = displayStatus;
      // Marks both measurement entries stale so new text or style is measured again.
      statusWidths[0] = statusWidths[1] = -1f;
      Scan();
    }
    catch (Exception e)
    {
      Hide();
      if (!reported) { reported = true; LootController.Warn("Native inventory shortcuts unavailable; F8/F9 and controller shortcuts remain available", e); }
    }
  }

  /// <summary>
  /// fromChest is the mode captured when the rows were created. A click is ignored if the chest
  /// state or mode has changed since then, and chest access is checked again before any sort.
  /// </summary>
  static void Activate(int action, bool fromChest)
  {
    if (Native.OpenChest != fromChest || chestMode != fromChest) return;
    if (chestMode)
    {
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

  static string Glyph(string button, string fallback)
  {
    // A bound string that is empty or begins with '$' is rejected in favour of the plain fallback
    // label.
    var text = ZInput.instance?.GetBoundKeyString(button, true);
    if (!string.IsNullOrEmpty(text) && text[0] != '$') return text;
    return fallback;
  }

  static TMP_Text FindStyle(GameObject branch)
  {
    // Texts inside block and those named "Key" are skipped, so the label style, not the key-cap
    // text, is copied.
    foreach (var item in branch.GetComponentsInChildren<TMP_Text>(true))
      if (item.gameObject.activeInHierarchy && (!block || !item.transform.IsChildOf(block.transform)) && item.name != "Key")
        return item;
    return null;
  }

  static void CopyStyle(TMP_Text text, TMP_Text source, TextWrappingModes wrapping = TextWrappingModes.NoWrap)
  {
    text.font = source.font; text.fontSharedMaterial = source.fontSharedMaterial;
    text.spriteAsset = source.spriteAsset; text.fontSize = source.fontSize;
    text.fontStyle = source.fontStyle; text.color = source.color;
    // Autosizing is turned off so the measured sizes stay stable. Raycasts are disabled so clicks
    // land on the row's transparent button image.
    text.enableAutoSizing = false; text.richText = true; text.raycastTarget = false;
    text.textWrappingMode = wrapping;
    text.overflowMode = TextOverflowModes.Overflow;
  }

  static TMP_Text Text(Transform parent, string name, TMP_Text style)
  {
    var game = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
    game.transform.SetParent(parent, false);
    var text = game.GetComponent<TMP_Text>();
    CopyStyle(text, style);
    return text;
  }

  static void Create(TMP_Text style)
  {
    // Starts inactive on the root canvas with its top-right corner as pivot and anchor.
    // ignoreLayout keeps the canvas layout from moving it, and its own Canvas and GraphicRaycaster
    // let the buttons receive clicks.
    block = new GameObject("Easy Craft inventory hints", typeof(RectTransform), typeof(LayoutElement));
    block.SetActive(false);
    var canvas = host.GetComponentInParent<Canvas>().rootCanvas;
    block.transform.SetParent(canvas.transform, false);
    rect = (RectTransform)block.transform;
    rect.pivot = rect.anchorMin = rect.anchorMax = Vector2.one;
    block.GetComponent<LayoutElement>().ignoreLayout = true;
    block.AddComponent<Canvas>(); block.AddComponent<GraphicRaycaster>();
    Image key = null;
    // The native "key_bkg" image, if one exists, supplies the key-cap sprite for every row.
    foreach (var item in host.GetComponentsInChildren<Image>(true))
      if (item.name == "key_bkg") { key = item; break; }
    // Copied into a local so the click lambdas keep the mode that held at creation.
    bool context = chestMode;
    rows.Add(new HintRow(block.transform, style, key, () => Activate(0, context)));
    rows.Add(new HintRow(block.transform, style, key, () => Activate(1, context)));
    rows.Add(new HintRow(block.transform, style, key, () => Activate(2, context)));
    feedback = Text(block.transform, "Sorting and transfer status", style);
    feedback.alignment = TextAlignmentOptions.TopRight;
    nextScan = 0f;
  }

  static void Scan()
  {
    // Rescans at most once a second, but always when there is no cache yet.
    if (Time.unscaledTime < nextScan && nativeGraphics != null) return;
    nextScan = Time.unscaledTime + 1f;
    var list = new List<Graphic>();
    // Includes inactive graphics, so Layout can filter them later by isActiveAndEnabled without
    // another scan.
    foreach (var item in host.GetComponentsInChildren<Graphic>(true))
      if (!item.transform.IsChildOf(block.transform)) list.Add(item);
    nativeGraphics = list.ToArray();
  }

  /// <summary>Camera used to project a native rectangle to screen space.</summary>
  static Camera CameraFor(RectTransform r)
  {
    var canvas = r.GetComponentInParent<Canvas>();
    if (canvas) canvas = canvas.rootCanvas;
    // Overlay canvases project with a null camera, as RectTransformUtility expects.
    return canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
  }

  static ScreenBox ScreenBounds(RectTransform r)
  {
    // Takes the axis-aligned bounds of the four projected corners. For example, x values 100 and
    // 300 with y values 50 and 80 give a box at (100, 50) sized 200 by 30.
    r.GetWorldCorners(corners);
    var camera = CameraFor(r);
    var point = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
    var left = point.x;
    var right = point.x;
    var bottom = point.y;
    var top = point.y;
    for (int i = 1; i < 4; i++)
    {
      point = RectTransformUtility.WorldToScreenPoint(camera, corners[i]);
      left = Mathf.Min(left, point.x); right = Mathf.Max(right, point.x);
      bottom = Mathf.Min(bottom, point.y); top = Mathf.Max(top, point.y);
    }
    return new ScreenBox(left, bottom, right - left, top - bottom);
  }

  static void Reserve(List<ScreenBox> panels, RectTransform panel)
  {
    if (panel && panel.gameObject.activeInHierarchy) panels.Add(ScreenBounds(panel));
  }

  /// <summary>Orientation-aware candidate placement that keeps clear of native panels.</summary>
  internal static void Layout()
  {
    if (!block || !block.activeInHierarchy || !host) return;
    if (!host.activeInHierarchy || !inputBranch || !inputBranch.activeInHierarchy) { Hide(); return; }
    var parent = rect.parent as RectTransform;
    if (!parent) return;
    var hostScale = host.transform.lossyScale;
    var parentScale = parent.lossyScale;
    if (Mathf.Abs(parentScale.x) < .0001f || Mathf.Abs(parentScale.y) < .0001f) { Hide(); return; }
    // Matches the host's world scale under the new parent. For example, a host scale of 0.8 under
    // a parent of 0.5 gives a localScale of 1.6.
    var scale = new Vector3(hostScale.x / parentScale.x, hostScale.y / parentScale.y, 1f);
    if ((rect.localScale - scale).sqrMagnitude > 1e-6f) rect.localScale = scale;

    ScreenBox occlusion = default;
    bool found = false;
    // The union of all active native hint graphics is the area to avoid; with none of them active
    // there is nothing to anchor to, so the block hides.
    if (nativeGraphics != null)
      foreach (var graphic in nativeGraphics)
        if (graphic && graphic.isActiveAndEnabled)
        {
          var box = ScreenBounds(graphic.rectTransform);
          occlusion = found ? ScreenBox.Union(occlusion, box) : box;
          found = true;
        }
    if (!found) { Hide(); return; }
    var cameraForScale = CameraFor(parent);
    // sx and sy are screen pixels per local unit, found by projecting the unit x and y vectors of
    // the block.
    var origin = RectTransformUtility.WorldToScreenPoint(cameraForScale, rect.TransformPoint(Vector3.zero));
    float sx = Vector2.Distance(origin, RectTransformUtility.WorldToScreenPoint(cameraForScale, rect.TransformPoint(Vector3.right)));
    float sy = Vector2.Distance(origin, RectTransformUtility.WorldToScreenPoint(cameraForScale, rect.TransformPoint(Vector3.up)));
    if (sx <= 0f || sy <= 0f) { Hide(); return; }
    if ((placedScale - new Vector2(sx, sy)).sqrMagnitude > 1e-6f) hasPlacement = false;

    var safeArea = Screen.safeArea;
    if (placedSafeArea != safeArea) { hasPlacement = false; placedSafeArea = safeArea; }
    // Keeps an 8 px margin inside the safe area on each side.
    var safe = new ScreenBox(safeArea.x + 8f, safeArea.y + 8f,
      safeArea.width - 16f, safeArea.height - 16f);
    var panels = new List<ScreenBox>();
    var inventory = InventoryGui.instance;
    if (inventory)
    {
      Reserve(panels, inventory.m_crafting);
      Reserve(panels, inventory.m_player);
      Reserve(panels, inventory.m_info);
      Reserve(panels, inventory.m_container);
      if (inventory.m_playerGrid) Reserve(panels, inventory.m_playerGrid.transform as RectTransform);
      if (inventory.m_weight) Reserve(panels, inventory.m_weight.transform.parent as RectTransform);
      if (chestMode)
      {
        // Chest mode also reserves the chest grid, the chest weight and its
        // Take All / Stack All buttons.
        if (inventory.ContainerGrid)
          Reserve(panels, inventory.ContainerGrid.transform as RectTransform);
        if (inventory.m_containerWeight)
          Reserve(panels, inventory.m_containerWeight.transform.parent as RectTransform);
        if (inventory.m_takeAllButton)
          Reserve(panels, inventory.m_takeAllButton.transform as RectTransform);
        if (inventory.m_stackAllButton)
          Reserve(panels, inventory.m_stackAllButton.transform as RectTransform);
      }
    }

    // width is the one-line length with 24-unit gaps between rows. For example, widths 100, 120
    // and 90 give 358; maxWidth is 120 and serves the column.
    float width = 0f, height = 0f, maxWidth = 0f, totalHeight = 0f;
    foreach (var row in rows)
    {
      width += row.Width; height = Mathf.Max(height, row.Height);
      maxWidth = Mathf.Max(maxWidth, row.Width); totalHeight += row.Height;
    }
    width += 24 * (rows.Count - 1);

    bool ok = false, chosenOneLine = false; float best = float.PositiveInfinity; ScreenBox placed = default;
    float chosenWidth = 0f, chosenHeight = 0f, chosenFeedback = 0f;
    float gap = 6 * Mathf.Max(sx, sy);
    int chosenVariant = 0;
    // Attempt -1 tries the kept placement first. Attempts 0 to 3 are the variants: even puts rows
    // in one line, odd stacks them, and 0 and 1 sit above with room for feedback.
    for (int attempt = hasPlacement ? -1 : 0; attempt < 4; attempt++)
    {
      bool kept = attempt < 0;
      int variant = kept ? placedVariant : attempt;
      // Once an above variant has fit, the below variants are not tried.
      if (!kept && variant == 2 && ok) break;
      bool oneLine = variant % 2 == 0; bool above = variant < 2;
      float tentativeWidth = oneLine ? width : maxWidth;
      // Visible status widens above placements to at least 360 units, and the feedback height is
      // added to them.
      tentativeWidth = Mathf.Max(tentativeWidth, above && displayStatus.Length > 0 ? 360 : 0);
      float feedbackHeight = above && displayStatus.Length > 0
        ? MeasureFeedback(tentativeWidth, oneLine ? 0 : 1) : 0f;
      float tentativeHeight = (oneLine ? height : totalHeight) + feedbackHeight;
      ScreenBox box;
      float range;
      if (kept)
      {
        if (!InventoryHintLayout.TryKeep(safe, occlusion, panels, placedBox,
          tentativeWidth * sx, tentativeHeight * sy, gap, out box)) continue;
        range = 0f;
      }
      else if (!InventoryHintLayout.Place(safe, occlusion, panels,
        tentativeWidth * sx, tentativeHeight * sy, gap, out box, out range)) continue;
      // Columns get a 12 px penalty, so the one-line arrangement wins when the ranges are equal; a
      // kept placement scores 0 and ends the search.
      if (!oneLine) range += 12f * sy;
      if (range >= best) continue;
      ok = true; chosenOneLine = oneLine; best = range; placed = box;
      chosenWidth = tentativeWidth; chosenHeight = tentativeHeight; chosenFeedback = feedbackHeight;
      chosenVariant = variant;
      if (kept) break;
    }
    if (!ok) { Hide(); return; }

    feedback.gameObject.SetActive(chosenFeedback > 0f);
    var extent = new Vector2(chosenWidth, chosenHeight);
    if ((rect.sizeDelta - extent).sqrMagnitude > 1e-6f) rect.sizeDelta = extent;
    // The box's top-right corner becomes the block position, which matches its top-right pivot.
    if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent,
      new Vector2(placed.Right, placed.Top), cameraForScale, out var local)) { Hide(); return; }
    var point = new Vector3(local.x, local.y, 0f);
    if ((rect.localPosition - point).sqrMagnitude > 1e-6f) rect.localPosition = point;
    hasPlacement = true;
    placedBox = placed; placedVariant = chosenVariant;
    placedScale = new Vector2(sx, sy);

    if (chosenFeedback > 0f) Bounds(feedback.rectTransform, 0, 0, chosenWidth, chosenFeedback);
    // In one-line mode the rows are right-aligned when status widened the block. For example, a
    // width of 360 against rows of 358 starts at x = 2. Rows always sit below the feedback.
    float x = chosenOneLine ? chosenWidth - width : 0f, y = chosenFeedback;
    foreach (var row in rows)
    {
      row.Layout(chosenOneLine ? row.Width : chosenWidth, y, x);
      if (chosenOneLine) x += row.Width + 24;
      else y += row.Height;
    }
  }

  /// <summary>
  /// Returns the wrapped status height, rounded up, plus 8 units of padding. It is computed again
  /// only when the width differs from the cached one for that orientation.
  /// </summary>
  static float MeasureFeedback(float width, int orientation)
  {
    if (statusWidths[orientation] != width)
    {
      statusWidths[orientation] = width;
      statusHeights[orientation] = Mathf.Ceil(feedback.GetPreferredValues(
        displayStatus, width, float.PositiveInfinity).y) + 8f;
    }
    return statusHeights[orientation];
  }

  /// <summary>
  /// Places r from the top-left corner of its parent, with y growing downward.
  /// </summary>
  static void Bounds(RectTransform r, float x, float y, float w, float h)
  {
    r.pivot = r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
    r.anchoredPosition = new Vector2(x, -y);
    r.sizeDelta = new Vector2(w, h);
  }

  internal static void Dispose()
  {
    // The block is deactivated first because Destroy takes effect only at the end of the frame.
    if (block) { block.SetActive(false); UnityEngine.Object.Destroy(block); }
    hasPlacement = false;
    inputBranch = null;
    status = displayStatus = "";
    host = null; block = null; rect = null; feedback = null;
    nativeGraphics = null; rows.Clear(); nextRefresh = nextScan = 0f;
  }

  /// <summary>
  /// One clickable row: the action label, right-aligned, beside a key cap holding the shortcut
  /// text.
  /// </summary>
  sealed class HintRow
  {
    readonly RectTransform root, keyRect;
    readonly TMP_Text label, key;
    readonly Image cap;
    readonly Button button;
    float keyWidth;
    internal float Width, Height;

    internal HintRow(Transform parent, TMP_Text style, Image keyStyle, Action action)
    {
      // Invisible raycast target covering the action label and its key.
      var game = new GameObject("Shortcut", typeof(RectTransform), typeof(Image), typeof(Button));
      game.transform.SetParent(parent, false);
      root = (RectTransform)game.transform;
      var area = game.GetComponent<Image>(); area.color = Color.clear;
      button = game.GetComponent<Button>(); button.targetGraphic = area;
      button.transition = Selectable.Transition.None;
      button.navigation = new Navigation { mode = Navigation.Mode.None };
      // Visibility is checked again at click time, because a modal may have opened since the last
      // Tick.
      button.onClick.AddListener(() => { if (LootController.Visible && !Ui.ModalVisible && !CategoryPicker.Visible) action(); });
      label = Text(root, "Action", style);
      label.alignment = TextAlignmentOptions.MidlineRight;
      var capGame = new GameObject("Key background", typeof(RectTransform), typeof(Image));
      capGame.transform.SetParent(root, false);
      keyRect = (RectTransform)capGame.transform;
      cap = capGame.GetComponent<Image>(); cap.raycastTarget = false;
      // Without a native key background the cap stays transparent.
      if (keyStyle) { cap.sprite = keyStyle.sprite; cap.type = keyStyle.type; cap.color = keyStyle.color; }
      else cap.color = Color.clear;
      key = Text(keyRect, "Key", style);
      key.alignment = TextAlignmentOptions.Midline;
    }

    /// <summary>
    /// Restyles from the native text on every call, which also clears the dimming applied earlier.
    /// For example, a label 80.3 wide and a key 20 wide give keyWidth 36 and Width 81 + 36 + 12 =
    /// 129.
    /// </summary>
    internal void Set(TMP_Text style, string action, string shortcut, bool enabled, bool pad)
    {
      CopyStyle(label, style); CopyStyle(key, style);
      label.text = action; key.text = shortcut; button.interactable = enabled;
      // Gamepad glyphs are shown without the key-cap background.
      cap.enabled = !pad;
      var keySize = key.GetPreferredValues(shortcut, float.PositiveInfinity, float.PositiveInfinity);
      var labelSize = label.GetPreferredValues(action, float.PositiveInfinity, float.PositiveInfinity);
      keyWidth = Mathf.Ceil(keySize.x) + 16; Height = Mathf.Ceil(Mathf.Max(labelSize.y, keySize.y)) + 6;
      Width = Mathf.Ceil(labelSize.x) + keyWidth + 12;
      if (!enabled)
      {
        // Unavailable actions are drawn at half the source alpha.
        var color = style.color; color.a *= .5f;
        label.color = key.color = color;
      }
    }

    /// <summary>
    /// The label fills the space left of the key cap with a 12-unit gap; the cap sits flush right,
    /// inset 2 units at the top and bottom.
    /// </summary>
    internal void Layout(float width, float y, float x)
    {
      Bounds(root, x, y, width, Height);
      Bounds(label.rectTransform, 0, 0, width - keyWidth - 12, Height);
      Bounds(keyRect, width - keyWidth, 2, keyWidth, Height - 4);
      Bounds(key.rectTransform, 0, 0, keyWidth, Height - 4);
    }
  }
}
