/*
 * Builds uGUI menu pieces that borrow the inventory screen's look. The take-all button lends the
 * button sprite, colors and font, and the largest textured image under the player panel lends a
 * panel texture. Each created object is a RectTransform child that is either placed from its
 * parent's top-left corner or stretched over it. Plain colors stand in when a template is absent.
 */
using System;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EasyCraftAndBuildFromOwnChests;

internal static class NativeMenu
{
    internal static Button Template(InventoryGui gui)
    {
        return AccessTools.Field(typeof(InventoryGui), "m_takeAllButton").GetValue(gui) as Button;
    }

    /// <summary>
    /// Passing false to SetParent keeps the new object's local layout instead of its world
    /// position, so it sits relative to the parent.
    /// </summary>
    internal static GameObject Rect(Transform parent, string name)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    /// <summary>
    /// Anchors and pivot sit at the parent's top-left, and y is measured downward: Bounds(go, 10,
    /// 20, 100, 30) puts a 100×30 box 10 right of and 20 below that corner.
    /// </summary>
    internal static void Bounds(GameObject go, float x, float y, float width, float height)
    {
        RectTransform rect = (RectTransform)go.transform;
        Vector2 anchor = new Vector2(0f, 1f);
        rect.anchorMax = anchor;
        rect.anchorMin = anchor;
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
    }

    /// <summary>
    /// When the template has a sprite, this copies its sprite, fill type, tint and pixels-per-unit;
    /// otherwise the image is a flat fallback color.
    /// </summary>
    internal static void Image(GameObject go, Image from, Color fallback)
    {
        Image target = go.AddComponent<Image>();
        if (from && from.sprite)
        {
            target.sprite = from.sprite;
            target.type = from.type;
            target.color = from.color;
            target.pixelsPerUnitMultiplier = from.pixelsPerUnitMultiplier;
            return;
        }

        target.color = fallback;
    }

    /// <summary>
    /// Picks the image with the largest area that has a sprite and is at least 200×100, under the
    /// inventory's player panel and including inactive children; returns null when the panel or
    /// such an image is absent.
    /// </summary>
    internal static Image Background(InventoryGui gui)
    {
        RectTransform player = AccessTools.Field(typeof(InventoryGui), "m_player").GetValue(gui) as RectTransform;
        if (!player)
            return null;

        return player.GetComponentsInChildren<Image>(true)
            .Where(i => i.sprite && i.rectTransform.rect.width >= 200f && i.rectTransform.rect.height >= 100f)
            .OrderByDescending(i => i.rectTransform.rect.width * i.rectTransform.rect.height)
            .FirstOrDefault();
    }

    /// <summary>
    /// Turns go into a brown panel that blocks clicks, reusing an Image it already has. The
    /// borrowed texture becomes a stretched child tinted to 55% alpha that ignores clicks. The four
    /// 2 px edge strips are added after it, so they draw on top.
    /// </summary>
    internal static void Panel(GameObject go, InventoryGui gui)
    {
        Image panel = go.GetComponent<Image>();
        if (!panel)
            panel = go.AddComponent<Image>();
        panel.sprite = null;
        panel.color = new Color(0.18f, 0.115f, 0.065f, 1f);
        panel.raycastTarget = true;

        Image background = Background(gui);
        if (background && background.sprite)
        {
            GameObject source = Rect(go.transform, "Native panel texture");
            Stretch(source, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Image(source, background, Color.white);
            Image image = source.GetComponent<Image>();
            image.color = new Color(0.63f, 0.43f, 0.25f, 0.55f);
            image.raycastTarget = false;
        }

        Edge(go, "Top edge", new Vector2(0f, 1f), Vector2.one, new Vector2(0f, -2f), Vector2.zero);
        Edge(go, "Bottom edge", Vector2.zero, new Vector2(1f, 0f), Vector2.zero, new Vector2(0f, 2f));
        Edge(go, "Left edge", Vector2.zero, new Vector2(0f, 1f), Vector2.zero, new Vector2(2f, 0f));
        Edge(go, "Right edge", new Vector2(1f, 0f), Vector2.one, new Vector2(-2f, 0f), Vector2.zero);
    }

    private static void Stretch(GameObject go, Vector2 min, Vector2 max, Vector2 lo, Vector2 hi)
    {
        RectTransform rect = (RectTransform)go.transform;
        rect.anchorMin = min;
        rect.anchorMax = max;
        rect.offsetMin = lo;
        rect.offsetMax = hi;
    }

    /// <summary>
    /// Each strip hugs one side of the parent: the top edge is anchored at y = 1 across the full
    /// width, and offsetMin y = -2 makes it 2 px tall inside the panel.
    /// </summary>
    private static void Edge(GameObject parent, string name, Vector2 min, Vector2 max, Vector2 lo, Vector2 hi)
    {
        GameObject go = Rect(parent.transform, name);
        Stretch(go, min, max, lo, hi);
        Image image = go.AddComponent<Image>();
        image.color = new Color(0.52f, 0.35f, 0.16f, 1f);
        image.raycastTarget = false;
    }

    /// <summary>
    /// The object stays inactive while font, size and layout are set, then is activated. The
    /// template only lends its font and material, and overflowing text ends in an ellipsis on a
    /// single line.
    /// </summary>
    internal static TMP_Text Text(Transform parent, TMP_Text template, string name, float size, TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft)
    {
        GameObject go = Rect(parent, name);
        go.SetActive(false);
        TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
        if (template)
        {
            text.font = template.font;
            text.fontSharedMaterial = template.fontSharedMaterial;
        }
        text.fontSize = size;
        text.color = new Color(0.98f, 0.95f, 0.86f, 1f);
        text.alignment = align;
        text.raycastTarget = false;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        go.SetActive(true);
        return text;
    }

    internal static Button Button(Transform parent, Button template, string name, Action action)
    {
        return Button(parent, template, name, action, false);
    }

    /// <summary>
    /// machine swaps in MachineMenuButton for a plain Button. Navigation is off, so controller
    /// input does not jump between these buttons. The centered label is inset 5 px at the sides and
    /// 2 px at top and bottom.
    /// </summary>
    internal static Button Button(Transform parent, Button template, string name, Action action, bool machine)
    {
        GameObject go = Rect(parent, name);
        Image(go, template.GetComponent<Image>(), new Color(0.20f, 0.17f, 0.12f, 1f));
        Button button = machine ? go.AddComponent<MachineMenuButton>() : go.AddComponent<Button>();
        button.targetGraphic = go.GetComponent<Image>();
        button.colors = template.colors;
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        button.onClick.AddListener(() => action());
        RectTransform label = (RectTransform)Text(go.transform, template.GetComponentInChildren<TMP_Text>(true), "Label", 22f, TextAlignmentOptions.Center).transform;
        label.anchorMin = Vector2.zero;
        label.anchorMax = Vector2.one;
        label.offsetMin = new Vector2(5f, 2f);
        label.offsetMax = new Vector2(-5f, -2f);
        return button;
    }

    /// <summary>
    /// Uses the first active TMP text under the button, which for a button made by Button is its
    /// Label child, and assigns only a changed value.
    /// </summary>
    internal static void Label(Button button, string value)
    {
        TMP_Text text = button.GetComponentInChildren<TMP_Text>();
        if (text.text != value)
            text.text = value;
    }
}
