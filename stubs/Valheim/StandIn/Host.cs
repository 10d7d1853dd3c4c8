// The stand-in game's own code (not a game type): starts a world, loads the plugin the way the loader does,
// runs frames at 30 per second of game time and answers the typed commands of design.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace StandIn
{
    public sealed class Host
    {
        const int Settle = 10;
        static Host current;
        readonly Tee output;
        World world;
        bool quit;

        // Writes to the game's output and to what the running command returns.
        sealed class Tee : TextWriter
        {
            readonly TextWriter target;
            internal readonly StringBuilder Capture = new StringBuilder();
            internal Tee(TextWriter target) { this.target = target; }
            public override Encoding Encoding => Encoding.UTF8;
            public override void Write(char value) { target.Write(value); Capture.Append(value); }
            public override void Write(string value) { target.Write(value); Capture.Append(value); }
            public override void Flush() => target.Flush();
        }

        Host(TextWriter output) { this.output = new Tee(output); }

        // Prints one line through the running game's output, as it happens.
        internal static void Print(string text)
        {
            if (current == null) return;
            foreach (var line in Strip(text).Split('\n')) current.output.WriteLine(line.TrimEnd());
        }
        static string Strip(string text) => Regex.Replace(text ?? "", "<[^>]*>", "");

        public static int Main(string[] args, TextReader input, TextWriter output)
        {
            if (args.Length < 1 || !File.Exists(args[0])) { output.WriteLine("usage: Game WORLD-FILE"); return 2; }
            Host host;
            try { host = Start(File.ReadAllText(args[0]), AppContext.BaseDirectory, output); }
            catch (FormatException e) { output.WriteLine("error: " + e.Message); return 1; }
            string line;
            while (!host.quit && (line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                output.WriteLine("> " + line);
                host.Run(line);
            }
            host.Quit();
            output.Flush();
            return 0;
        }

        public static Host Start(string worldText, string gameRoot, TextWriter output)
        {
            current?.Quit();
            StandInLoop.Reset();
            ResetGame();
            var host = current = new Host(output);
            BepInEx.Logging.Logger.Output = host.output;
            new GameObject("ZInput").AddComponent<ZInput>();
            new GameObject("ZNet").AddComponent<ZNet>();
            new GameObject("Menu").AddComponent<Menu>();
            new GameObject("GameCamera").AddComponent<GameCamera>();
            host.world = World.Build(worldText);
            Ui.BuildScreen();
            BepInEx.Bootstrap.Chainloader.Initialize(gameRoot);
            BepInEx.Bootstrap.Chainloader.Start();
            host.Frames(5);
            return host;
        }

        static void ResetGame()
        {
            Player.m_localPlayer = null; Player.s_players.Clear();
            ObjectDB.instance = new ObjectDB(); ZDOMan.instance = new ZDOMan(); ZoneSystem.instance = new ZoneSystem();
            Localization.instance = new Localization();
            Recipe.s_all.Clear(); CraftingStation.s_all.Clear(); PrivateArea.s_allAreas.Clear();
            Game.m_worldLevel = 0; PlayerProfile.s_bypassCheatChecks = false; TerrainModifier.s_triggerOnPlaced = false;
            ZNet.instance = null; ZInput.instance = null; InventoryGui.instance = null; Hud.instance = null; BuildUi.instance = null;
            KeyHints.instance = null; TextInput.instance = null; Menu.instance = null; GameCamera.instance = null; UITooltip.m_tooltip = null;
        }

        // Destroys everything, newest first, so the plugin's OnDestroy runs while the game is still there.
        public void Quit()
        {
            if (quit) return;
            quit = true;
            var roots = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.parent == null).Reverse().ToArray();
            foreach (var root in roots) UnityEngine.Object.Destroy(root.gameObject);
        }

        void Frames(int n) { for (int i = 0; i < n; i++) StandInLoop.Frame(); }

        // Runs one command line and returns what it printed (also written to the game's output).
        public string Run(string commandLine)
        {
            output.Capture.Clear();
            try { Command(commandLine.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception e) { Print("error: " + (e is System.Reflection.TargetInvocationException && e.InnerException != null ? e.InnerException : e).Message); }
            return output.Capture.ToString();
        }

        static int ParseInt(string s) => int.Parse(s, CultureInfo.InvariantCulture);
        static float ParseFloat(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static Player Me => Player.m_localPlayer ? Player.m_localPlayer : throw new InvalidOperationException("no local player");

        GameObject Thing(string name)
        {
            if (world.Things.TryGetValue(name, out var go) && go) return go;
            var placed = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .LastOrDefault(t => string.Equals(t.name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(t.name, name + "(Clone)", StringComparison.OrdinalIgnoreCase));
            return placed ? placed.gameObject : throw new InvalidOperationException("nothing called " + name);
        }
        T Thing<T>(string name) => Thing(name).GetComponent<T>() is T t && t != null ? t : throw new InvalidOperationException(name + " is not a " + typeof(T).Name);

        void StandNear(Component thing)
        {
            var me = Me;
            if ((me.transform.position - thing.transform.position).magnitude > 3f) me.transform.position = thing.transform.position + new Vector3(0, 0, 1.5f);
        }

        void Command(string[] c)
        {
            if (c.Length == 0) return;
            var arg = c.Length > 1 ? string.Join(" ", c.Skip(1)) : null;
            var gui = InventoryGui.instance;
            switch (c[0].ToLowerInvariant())
            {
                case "frames": Frames(ParseInt(c[1])); break;
                case "wait": Frames((int)Math.Ceiling(ParseFloat(c[1]) / StandInLoop.FrameSeconds)); break;
                case "key":
                    StandInLoop.Press(c.Skip(1).Select(KeyOf).ToArray());
                    Frames(1 + Settle);
                    break;
                case "pad":
                    StandInLoop.PressPad(c.Skip(1).ToArray());
                    Frames(1 + Settle);
                    break;
                case "move": Me.transform.position = new Vector3(ParseFloat(c[1]), ParseFloat(c[2]), ParseFloat(c[3])); Frames(1); break;
                case "as":
                {
                    var p = Player.GetPlayer(long.Parse(c[1], CultureInfo.InvariantCulture)) ?? throw new InvalidOperationException("no player " + c[1]);
                    gui.Hide();
                    if (Me.InPlaceMode()) Me.SetPlaceMode(null);
                    Player.m_localPlayer = p;
                    Print("You are now " + p.GetPlayerName() + ".");
                    Frames(Settle);
                    break;
                }
                case "open":
                {
                    if (arg == null) { gui.Show(null); Frames(Settle); PrintInventory("Bag", Me.GetInventory()); break; }
                    var chest = Thing<Container>(c[1]);
                    Me.m_hovering = chest.gameObject;
                    chest.Interact(Me, false, c.Length > 2 && c[2] == "alt");
                    Frames(Settle);
                    if (InventoryGui.IsVisible() && gui.m_currentContainer == chest) PrintInventory(chest.m_name, chest.GetInventory());
                    break;
                }
                case "close": gui.Hide(); Frames(Settle); break;
                case "at":
                {
                    var station = Thing<CraftingStation>(arg);
                    StandNear(station);
                    gui.Hide();
                    Me.m_currentStation = station;
                    gui.Show(null);
                    Frames(Settle);
                    PrintTree(gui.m_crafting.gameObject);
                    break;
                }
                case "recipe":
                {
                    if (!InventoryGui.IsVisible() || !Me.GetCurrentCraftingStation()) throw new InvalidOperationException("stand at a station first (at STATION)");
                    int index = gui.m_availableRecipes.FindIndex(r => string.Equals(r.m_item.gameObject.name, c[1], StringComparison.OrdinalIgnoreCase));
                    if (index < 0) throw new InvalidOperationException("no recipe for " + c[1] + " here");
                    int amount = c.Length > 2 ? ParseInt(c[2]) : 1;
                    gui.m_multiCrafting = amount > 1;
                    gui.m_multiCraftAmount = amount;
                    gui.SetRecipe(index, true);
                    Frames(Settle);
                    PrintTree(gui.m_crafting.gameObject);
                    break;
                }
                case "craft":
                {
                    if (!InventoryGui.IsVisible() || !gui.m_crafting.gameObject.activeInHierarchy) throw new InvalidOperationException("stand at a station first (at STATION)");
                    if (!gui.m_craftButton.interactable) { Print("Craft is not available: missing materials."); break; }
                    gui.m_craftButton.onClick.Invoke();
                    for (int i = 0; i < 15 * 30 && gui.m_craftTimer >= 0; i++) Frames(1);
                    Frames(Settle);
                    PrintTree(gui.m_crafting.gameObject);
                    break;
                }
                case "hammer":
                {
                    if (Me.InPlaceMode()) { Me.SetPlaceMode(null); Frames(Settle); Print("Hammer put away."); break; }
                    gui.Hide();
                    Me.SetPlaceMode(world.Hammer);
                    BuildUi.instance.OpenBuildMenu();
                    Frames(Settle);
                    PrintTree(BuildUi.instance.m_root);
                    break;
                }
                case "place":
                {
                    if (!Me.InPlaceMode()) throw new InvalidOperationException("equip the hammer first (hammer)");
                    int index = world.Hammer.m_pieces.FindIndex(p => string.Equals(p.name, c[1], StringComparison.OrdinalIgnoreCase));
                    if (index < 0) throw new InvalidOperationException("no piece " + c[1]);
                    world.Hammer.m_selected = index;
                    var before = Me.m_lastPlaced;
                    Me.m_placePos = new Vector3(ParseFloat(c[2]), ParseFloat(c[3]), ParseFloat(c[4]));
                    Me.m_placeRequested = true;
                    Frames(1);
                    for (int i = 0; i < 30 && Me.m_placeRequested; i++) Frames(1);
                    Frames(Settle);
                    if (Me.m_lastPlaced && Me.m_lastPlaced != before) Print("Placed " + c[1] + " at " + Me.m_lastPlaced.transform.position + " (" + Me.m_lastPlaced.name + ").");
                    break;
                }
                case "use": Use(Thing(c[1]), c.Length > 2 ? c[2] : null); Frames(Settle); break;
                case "hover":
                {
                    if (arg == null) { Me.m_hovering = null; Frames(2); break; }
                    var go = Thing(arg);
                    Me.m_hovering = go;
                    // Looking at a thing asks its hover text every frame, as the HUD does.
                    for (int i = 0; i < 2; i++) { HoverText(go); Frames(1); }
                    Print(HoverText(go));
                    break;
                }
                case "item":
                {
                    if (!InventoryGui.IsVisible()) throw new InvalidOperationException("open the inventory first (open)");
                    var item = Me.GetInventory().GetItem(c[1], -1, true) ?? throw new InvalidOperationException("no " + c[1] + " in the bag");
                    gui.OnSelectedItem(gui.m_playerGrid, item, item.m_gridPos, InventoryGrid.Modifier.Select);
                    Frames(Settle);
                    break;
                }
                case "click": Click(arg ?? throw new InvalidOperationException("click what?")); break;
                case "text":
                    if (!TextInput.instance.OnEnter(arg ?? "")) throw new InvalidOperationException("no text input is open");
                    Frames(Settle);
                    break;
                case "inv":
                    if (arg == null) PrintInventory("Bag", Me.GetInventory());
                    else { var chest = Thing<Container>(arg); PrintInventory(chest.m_name, chest.GetInventory()); }
                    break;
                case "zdo": PrintZdo(Thing(arg ?? throw new InvalidOperationException("zdo of what?"))); break;
                case "ui": PrintScreen(); break;
                case "set": Set(c[1], string.Join(" ", c.Skip(2))); Frames(Settle); break;
                case "quit": Quit(); break;
                default: throw new InvalidOperationException("unknown command " + c[0]);
            }
        }

        static Key KeyOf(string name)
        {
            var aliases = new Dictionary<string, Key>(StringComparer.OrdinalIgnoreCase)
            {
                ["Return"] = Key.Enter, ["Esc"] = Key.Escape, ["Shift"] = Key.LeftShift, ["Ctrl"] = Key.LeftCtrl, ["Up"] = Key.UpArrow,
                ["Down"] = Key.DownArrow, ["Left"] = Key.LeftArrow, ["Right"] = Key.RightArrow
            };
            if (aliases.TryGetValue(name, out var key) || Enum.TryParse(name, true, out key)) return key;
            throw new InvalidOperationException("unknown key " + name);
        }

        void Use(GameObject go, string what)
        {
            var me = Me;
            var thing = go.GetComponent<ProcessingStation>() ?? throw new InvalidOperationException(go.name + " is not a processing station");
            StandNear(thing);
            bool fuel = what != null && what.Equals("fuel", StringComparison.OrdinalIgnoreCase);
            var item = what == null || fuel ? null : me.GetInventory().GetItem(what, -1, true) ?? throw new InvalidOperationException("no " + what + " in the bag");
            bool isFuel(ItemDrop f) => fuel || (f && item != null && item.m_shared.m_name == f.m_itemData.m_shared.m_name);
            switch (thing)
            {
                case Smelter s: if (isFuel(s.m_fuelItem)) s.OnAddFuel(s.m_addWoodSwitch, me, item); else s.OnAddOre(s.m_addOreSwitch, me, item); break;
                case CookingStation s:
                    if (isFuel(s.m_fuelItem)) s.OnAddFuelSwitch(s.m_addFuelSwitch, me, item);
                    else if (item == null) s.OnInteract(s.m_addFoodSwitch, me, false, false);
                    else s.OnUseItem(me, item);
                    break;
                case Fermenter s: if (item == null) s.Interact(me, false, false); else s.UseItem(me, item); break;
                case Fireplace s: if (item == null) s.Interact(me, false, false); else s.UseItem(me, item); break;
                case ShieldGenerator s: s.OnAddFuel(s.m_addFuelSwitch, me, item); break;
                case Turret s: s.UseItem(me, item); break;
            }
        }

        static string HoverText(GameObject go)
        {
            var chest = go.GetComponent<Container>();
            if (chest) return chest.GetHoverText();
            var station = go.GetComponent<CraftingStation>();
            if (station) return station.m_name;
            switch (go.GetComponent<ProcessingStation>())
            {
                case Smelter s: return s.OnHoverAddOre() + (s.m_fuelItem ? "\n" + s.OnHoverAddFuel() : "");
                case CookingStation s: return s.GetHoverText() + (s.m_fuelItem ? "\n" + s.OnHoverFuelSwitch() : "");
                case Fermenter s: return s.GetHoverText();
                case Fireplace s: return s.GetHoverText();
                case ShieldGenerator s: return s.OnHoverAddFuel();
                case Turret s: return s.GetHoverText();
                default: return go.name;
            }
        }

        void Click(string label)
        {
            var buttons = new List<(Button, string)>();
            foreach (var root in Roots()) Buttons(root, buttons);
            var hit = buttons.FirstOrDefault(b => string.Equals(b.Item2, label, StringComparison.OrdinalIgnoreCase));
            if (hit.Item1 == null) hit = buttons.FirstOrDefault(b => b.Item2.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0);
            if (hit.Item1 != null)
            {
                if (!hit.Item1.interactable) { Print("[" + hit.Item2 + "] can't be pressed now."); Frames(1); return; }
                hit.Item1.onClick.Invoke();
                Frames(Settle);
                return;
            }
            var drawn = StandInLoop.Drawn.Where(d => d.Kind == "Button").Select(d => d.Text).ToList();
            var text = drawn.FirstOrDefault(t => string.Equals(t, label, StringComparison.OrdinalIgnoreCase))
                ?? drawn.FirstOrDefault(t => t.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0)
                ?? throw new InvalidOperationException("no visible button " + label);
            StandInLoop.QueueClick(text);
            Frames(1 + Settle);
        }

        static IEnumerable<GameObject> Children(GameObject go) =>
            go.GetComponentsInChildren<Transform>(true).Where(t => t.parent == go.transform).Select(t => t.gameObject).ToArray();

        static IEnumerable<GameObject> Roots() =>
            UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.parent == null).Select(t => t.gameObject);

        // A button's label: the texts under it, less those of buttons nested in it.
        static string Label(Button b)
        {
            var texts = new List<string>();
            void Walk(GameObject go)
            {
                if (!go.activeInHierarchy || go != b.gameObject && go.GetComponent<Button>()) return;
                var t = go.GetComponent<TMP_Text>();
                if (t && t.enabled && Strip(t.text).Trim().Length > 0) texts.Add(Strip(t.text).Trim());
                foreach (var child in Children(go)) Walk(child);
            }
            Walk(b.gameObject);
            return string.Join(" ", texts);
        }

        static void Buttons(GameObject go, List<(Button, string)> list)
        {
            if (!go.activeInHierarchy || go.GetComponent<InventoryGrid>()) return;
            var b = go.GetComponent<Button>();
            if (b) list.Add((b, Label(b)));
            foreach (var child in Children(go)) Buttons(child, list);
        }

        // ---- printing what the player sees ----
        static void PrintInventory(string title, Inventory inventory)
        {
            var items = inventory.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
            Print(title + " (" + items.Count + "/" + inventory.GetWidth() * inventory.GetHeight() + "):");
            foreach (var i in items) Print("  " + ItemLine(i));
            if (items.Count == 0) Print("  (empty)");
        }

        static string ItemLine(ItemDrop.ItemData i) =>
            (i.m_dropPrefab ? i.m_dropPrefab.name : Localization.instance.Localize(i.m_shared.m_name)) + " x" + i.m_stack +
            (i.m_quality != 1 ? " q" + i.m_quality : "") + (i.m_equipped ? " (equipped)" : "");

        void PrintZdo(GameObject go)
        {
            var view = go.GetComponent<ZNetView>() ?? throw new InvalidOperationException(go.name + " has no stored values");
            var zdo = view.GetZDO();
            Print(go.name + " " + zdo.m_uid + " owner " + zdo.GetOwner() + (zdo.IsOwner() ? " (this peer)" : " (another peer)"));
            foreach (var kv in zdo.m_values)
            {
                string value;
                if (kv.Value is byte[] bytes && kv.Key == ZDOVars.s_items)
                {
                    var saved = new Inventory("saved", null, 64, 64);
                    saved.Load(new ZPackage(bytes));
                    value = saved.GetAllItems().Count == 0 ? "(empty)" : string.Join(", ", saved.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(ItemLine));
                }
                else value = kv.Value is byte[] b ? b.Length + " bytes" : Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                Print("  " + kv.Key + " = " + value);
            }
        }

        void PrintScreen()
        {
            foreach (var root in Roots()) PrintTree(root);
            foreach (var d in StandInLoop.Drawn)
                if (!string.IsNullOrWhiteSpace(d.Text)) Print(d.Kind == "Label" ? d.Text : "[" + d.Text + "]" + (d.Enabled ? "" : " (disabled)"));
        }

        // Texts and buttons in hierarchy order; under a button only its nested buttons (its texts are its label).
        static void PrintTree(GameObject go, bool buttonsOnly = false)
        {
            if (!go.activeInHierarchy) return;
            var grid = go.GetComponent<InventoryGrid>();
            if (grid) { PrintGrid(grid); return; }
            var button = go.GetComponent<Button>();
            if (button) Print("[" + Label(button) + "]" + (button.interactable ? "" : " (disabled)"));
            var text = go.GetComponent<TMP_Text>();
            if (!button && !buttonsOnly && text && text.enabled && Strip(text.text).Trim().Length > 0) Print(text.text);
            foreach (var child in Children(go)) PrintTree(child, buttonsOnly || button);
        }

        static void PrintGrid(InventoryGrid grid)
        {
            var inventory = grid.GetInventory();
            if (inventory == null) return;
            var parts = new List<string>();
            foreach (var e in grid.m_elements)
            {
                var item = inventory.GetItemAt(e.Position.x, e.Position.y);
                if (item == null) continue;
                var tags = e.m_button.GetComponentsInChildren<TMP_Text>().Where(t => t != e.m_amount).Select(t => Strip(t.text).Trim()).Where(t => t.Length > 0);
                parts.Add(string.Join(" ", new[] { ItemLine(item) }.Concat(tags)));
            }
            Print((grid == InventoryGui.instance.m_playerGrid ? "Bag: " : "Chest: ") + (parts.Count == 0 ? "(empty)" : string.Join(", ", parts)));
        }

        static void Set(string name, string value)
        {
            int dot = name.IndexOf('.');
            if (dot < 0) throw new InvalidOperationException("use set SECTION.KEY VALUE");
            foreach (var file in BepInEx.Bootstrap.Chainloader.PluginInfos.Values.Select(p => p.Instance.Config))
                if (file.TrySet(name.Substring(0, dot), name.Substring(dot + 1), value)) { Print(name + " = " + value); return; }
            throw new InvalidOperationException("no setting " + name);
        }
    }
}
