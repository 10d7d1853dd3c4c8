// The stand-in game's own code (not a game type): builds its plain screen (inventory, crafting panel, HUD,
// build menu, key hints, text input) out of the engine stand-in's uGUI objects.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StandIn
{
    /// <summary>
    /// Builds every screen object under one overlay canvas and wires it into the fields of
    /// InventoryGui, Hud, BuildUi, KeyHints, TextInput and UITooltip, leaving their panels inactive
    /// until those components show them. Rect places each element from its parent's top-left with y
    /// going down, so children use coordinates local to their parent; Button adds an Image as
    /// target graphic and a Label text, which Host reads as the button's label. Hints splits
    /// alternating rows, each "label|key", into a keyboard branch and a hidden gamepad branch.
    /// </summary>
    public static class Ui
    {
        // A rectangle placed from its parent's top-left corner, y growing downward.
        public static RectTransform Rect(Transform parent, string name, float x, float y, float w, float h)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var r = (RectTransform)go.transform;
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0, 1);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
            return r;
        }

        public static TMP_Text Text(Transform parent, string name, string text, float x, float y, float w, float h)
        {
            var t = Rect(parent, name, x, y, w, h).gameObject.AddComponent<TextMeshProUGUI>();
            t.text = text; t.fontSize = 20;
            return t;
        }

        public static Button Button(Transform parent, string name, string label, float x, float y, float w, float h, Action onClick)
        {
            var r = Rect(parent, name, x, y, w, h);
            var image = r.gameObject.AddComponent<Image>();
            var button = r.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(() => onClick());
            Text(r, "Label", label, 0, 0, w, h);
            return button;
        }

        static GameObject Hints(Transform parent, string name, float y, params string[] rows)
        {
            var host = Rect(parent, name, 1380, y, 500, 40 * rows.Length / 2).gameObject;
            var hint = host.AddComponent<UIInputHint>();
            for (int device = 0; device < 2; device++)
            {
                var branch = Rect(host.transform, device == 0 ? "Keyboard" : "Gamepad", 0, 0, 500, 40 * rows.Length / 4);
                for (int i = device; i < rows.Length; i += 2)
                {
                    var parts = rows[i].Split('|');
                    float top = (i / 2) * 40;
                    Text(branch, "Label", parts[0], 0, top, 320, 36);
                    var key = Rect(branch, "key_bkg", 330, top, 160, 36);
                    key.gameObject.AddComponent<Image>();
                    Text(key, "Key", parts[1], 0, 0, 160, 36);
                }
                if (device == 0) hint.m_mouseKeyboardHint = branch.gameObject; else { hint.m_gamepadHint = branch.gameObject; branch.gameObject.SetActive(false); }
            }
            host.SetActive(false);
            return host;
        }

        // Builds the screen under one root canvas.
        public static void BuildScreen()
        {
            var canvas = new GameObject("GUI", typeof(RectTransform), typeof(Canvas)).transform;
            canvas.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;

            var gui = Rect(canvas, "InventoryGui", 0, 0, 1920, 1080).gameObject.AddComponent<InventoryGui>();
            var root = Rect(gui.transform, "Inventory", 0, 0, 1920, 1080);
            gui.m_root = root.gameObject;
            gui.m_player = Rect(root, "Player", 100, 120, 560, 330);
            Text(gui.m_player, "Title", "Inventory", 16, 8, 300, 30);
            gui.m_weight = Text(Rect(gui.m_player, "Weight", 460, 8, 90, 30), "Slots", "", 0, 0, 90, 30);
            gui.m_playerGrid = Grid(gui.m_player, "PlayerGrid", 16, 50, 520, 260);
            gui.m_info = Rect(root, "Info", 100, 460, 560, 50);
            gui.m_container = Rect(root, "Container", 100, 540, 560, 330);
            gui.m_containerName = Text(gui.m_container, "Name", "", 16, 8, 300, 30);
            gui.m_containerWeight = Text(Rect(gui.m_container, "Weight", 460, 8, 90, 30), "Slots", "", 0, 0, 90, 30);
            gui.m_containerGrid = Grid(gui.m_container, "ContainerGrid", 16, 50, 520, 200);
            gui.m_takeAllButton = Button(gui.m_container, "TakeAll", "Take all", 16, 270, 160, 44, gui.OnTakeAll);
            gui.m_stackAllButton = Button(gui.m_container, "StackAll", "Place stacks", 190, 270, 160, 44, gui.OnStackAll);
            gui.m_container.gameObject.SetActive(false);
            gui.m_crafting = Rect(root, "Crafting", 700, 120, 800, 600);
            gui.m_craftingTitle = Text(gui.m_crafting, "Station", "", 16, 8, 400, 36);
            gui.m_recipeName = Text(gui.m_crafting, "Recipe", "", 340, 60, 400, 36);
            gui.m_craftButton = Button(gui.m_crafting, "Craft", "Craft", 340, 520, 200, 50, gui.OnCraftPressed);
            gui.m_crafting.gameObject.SetActive(false);
            gui.m_splitDialog = Rect(root, "SplitDialog", 800, 400, 300, 120);
            gui.m_splitDialog.gameObject.SetActive(false);
            root.gameObject.SetActive(false);

            var hud = Rect(canvas, "Hud", 0, 0, 1920, 1080).gameObject.AddComponent<Hud>();
            hud.m_hoverName = Text(hud.transform, "HoverName", "", 1000, 520, 600, 160);
            hud.m_pieceInfo = Rect(hud.transform, "PieceInfo", 1460, 100, 400, 300).gameObject;
            hud.m_pieceDescription = Text(hud.m_pieceInfo.transform, "Description", "", 0, 0, 400, 80);
            hud.m_pieceInfo.SetActive(false);

            var build = Rect(canvas, "BuildUi", 0, 0, 1920, 1080).gameObject.AddComponent<BuildUi>();
            build.m_root = Rect(build.transform, "BuildMenu", 300, 700, 1000, 300).gameObject;
            build.m_root.SetActive(false);

            var hints = Rect(canvas, "KeyHints", 0, 0, 1920, 1080).gameObject.AddComponent<KeyHints>();
            hints.m_inventoryHints = Hints(hints.transform, "InventoryHints", 980, "Close|Tab", "Close|B");
            hints.m_inventoryWithContainerHints = Hints(hints.transform, "ContainerHints", 980, "Close|Esc", "Close|B");

            var input = Rect(canvas, "TextInput", 0, 0, 1920, 1080).gameObject.AddComponent<TextInput>();
            input.m_panel = Rect(input.transform, "Panel", 660, 420, 600, 160).gameObject;
            input.m_topic = Text(input.m_panel.transform, "Topic", "", 16, 10, 560, 40);
            input.m_text = Text(input.m_panel.transform, "Text", "", 16, 70, 560, 40);
            input.m_panel.SetActive(false);

            var tooltip = Rect(canvas, "Tooltip", 0, 0, 400, 100).gameObject;
            tooltip.AddComponent<UITooltip>();
            UITooltip.m_tooltip = Text(tooltip.transform, "Text", "", 0, 0, 400, 100).gameObject;
            UITooltip.m_tooltip.SetActive(false);
        }

        static InventoryGrid Grid(Transform parent, string name, float x, float y, float w, float h)
        {
            var go = Rect(parent, name, x, y, w, h).gameObject;
            var grid = go.AddComponent<InventoryGrid>();
            grid.m_uiGroup = go.AddComponent<UIGroupHandler>();
            return grid;
        }
    }
}
