// The stand-in game's own code (not a game type): reads a world file (design.md, "The stand-in game") and
// builds its items, characters, chests, stations, recipes and hammer pieces.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace StandIn
{
    public sealed class World
    {
        static readonly string[] Keywords = { "at", "by", "size", "peer", "type", "stack", "value", "level", "x", "ore", "cook", "ferment",
            "fuel", "ammo", "maxore", "maxfuel", "maxammo", "slots", "chest", "ward", "tombstone", "inuse", "private", "lag", "oneof", "quest" };
        public readonly Dictionary<string, GameObject> Things = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        public readonly PieceTable Hammer = new PieceTable();
        readonly Transform prefabs;

        World() { var root = new GameObject("Prefabs"); root.SetActive(false); prefabs = root.transform; }

        public static World Build(string text)
        {
            var world = new World();
            ulong hash = 14695981039346656037;
            foreach (char ch in text) hash = (hash ^ ch) * 1099511628211;
            ZNet.instance.m_world.m_uid = (long)(hash & 0x7fffffffffff);
            int number = 0;
            foreach (var raw in text.Split('\n'))
            {
                number++;
                var line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                try { world.Line(line); }
                catch (Exception e) { throw new FormatException("world line " + number + " (" + line + "): " + e.Message, e); }
            }
            return world;
        }

        static float ParseFloat(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static int ParseInt(string s) => int.Parse(s, CultureInfo.InvariantCulture);
        static string Opt(string[] t, string key) { int i = Array.IndexOf(t, key); return i >= 0 && i + 1 < t.Length ? t[i + 1] : null; }
        static List<string> After(string[] t, string key)
        {
            var list = new List<string>();
            int i = Array.IndexOf(t, key);
            if (i >= 0) for (i++; i < t.Length && !Keywords.Contains(t[i]); i++) list.Add(t[i]);
            return list;
        }
        static Vector3 At(string[] t)
        {
            int i = Array.IndexOf(t, "at");
            if (i < 0 || i + 3 >= t.Length) throw new FormatException("expected 'at X Y Z'");
            return new Vector3(ParseFloat(t[i + 1]), ParseFloat(t[i + 2]), ParseFloat(t[i + 3]));
        }
        static (int, int) Size(string s, int w, int h)
        {
            if (s == null || !s.Contains('x')) return (w, h);
            var p = s.Split('x');
            return (ParseInt(p[0]), ParseInt(p[1]));
        }

        public ItemDrop Item(string name)
        {
            var go = ObjectDB.instance.GetItemPrefab(name);
            if (go) return go.GetComponent<ItemDrop>();
            go = new GameObject(name);
            go.transform.SetParent(prefabs, false);
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_dropPrefab = go;
            Localization.instance.m_words["item_" + name.ToLowerInvariant()] = name;
            ObjectDB.instance.m_items.Add(go);
            return drop;
        }

        // "PREFAB N, PREFAB N": each kind with its amount (1 when left out).
        IEnumerable<(ItemDrop, int)> Amounts(string list)
        {
            foreach (var part in (list ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var t = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                yield return (Item(t[0]), t.Length > 1 ? ParseInt(t[1]) : 1);
            }
        }

        Piece.Requirement[] Requirements(string list) =>
            Amounts(list).Select(a => new Piece.Requirement { m_resItem = a.Item1, m_amount = a.Item2, m_amountPerLevel = a.Item2 }).ToArray();

        static void Fill(Inventory inventory, IEnumerable<(ItemDrop, int)> items)
        {
            foreach (var (drop, n) in items)
                if (inventory.AddItem(drop.gameObject.name, n, 1, 0, 0, "", new Vector2i(-1, -1), false, false, false) == null)
                    throw new FormatException("no room for " + drop.gameObject.name + " x" + n);
        }

        CraftingStation Station(string name) =>
            name == null ? null : Things.TryGetValue(name, out var go) && go.GetComponent<CraftingStation>() ? go.GetComponent<CraftingStation>()
                : throw new FormatException("unknown station " + name);

        T Machine<T>(string[] t) where T : ProcessingStation
        {
            var go = new GameObject(t[1]);
            go.transform.position = At(t);
            go.AddComponent<ZNetView>();
            var s = go.AddComponent<T>();
            s.m_name = t[1];
            Things[t[1]] = go;
            return s;
        }

        static Switch Switch(Component parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go.AddComponent<Switch>();
        }

        void Line(string line)
        {
            int colon = line.IndexOf(':');
            string list = colon >= 0 ? line.Substring(colon + 1) : null;
            var t = (colon >= 0 ? line.Substring(0, colon) : line).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            switch (t[0])
            {
                case "item":
                {
                    var shared = Item(t[1]).m_itemData.m_shared;
                    var type = Opt(t, "type");
                    if (type != null) shared.m_itemType = Enum.Parse<ItemDrop.ItemData.ItemType>(type, true);
                    var gear = type != null && shared.m_itemType != ItemDrop.ItemData.ItemType.Material && shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable &&
                        shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo && shared.m_itemType != ItemDrop.ItemData.ItemType.AmmoNonEquipable &&
                        shared.m_itemType != ItemDrop.ItemData.ItemType.Fish && shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy;
                    shared.m_maxStackSize = Opt(t, "stack") is string s ? ParseInt(s) : gear ? 1 : 50;
                    if (Opt(t, "value") is string v) shared.m_value = ParseInt(v);
                    shared.m_questItem = t.Contains("quest");
                    break;
                }
                case "player":
                {
                    var go = new GameObject("Player " + t[2]);
                    go.transform.position = At(t);
                    var view = go.AddComponent<ZNetView>();
                    var p = go.AddComponent<Player>();
                    p.m_playerID = long.Parse(t[1], CultureInfo.InvariantCulture);
                    p.m_playerName = p.m_name = t[2];
                    view.GetZDO().Set(ZDOVars.s_playerID, p.m_playerID);
                    if (!Player.m_localPlayer) Player.m_localPlayer = p;
                    if (Opt(t, "level") is string level) Game.m_worldLevel = ParseInt(level);
                    ZNet.instance.m_world.m_playerHistory.Add(new PlayerHistoryEntry { m_playerID = p.m_playerID, m_displayName = p.m_playerName });
                    Things[t[2]] = go;
                    break;
                }
                case "bag":
                    Fill(Player.m_localPlayer.GetInventory(), Amounts(list));
                    break;
                case "chest":
                {
                    var go = new GameObject(t[1]);
                    go.SetActive(false);
                    go.transform.position = At(t);
                    var view = go.AddComponent<ZNetView>();
                    var piece = go.AddComponent<Piece>();
                    piece.m_name = "Chest";
                    var c = go.AddComponent<Container>();
                    c.m_name = t[1];
                    (c.m_width, c.m_height) = Size(Opt(t, "size"), 5, 2);
                    c.m_private = t.Contains("private");
                    if (t.Contains("tombstone")) go.AddComponent<TombStone>();
                    go.SetActive(true);
                    long by = long.Parse(Opt(t, "by") ?? "0", CultureInfo.InvariantCulture);
                    piece.SetCreator(by);
                    int index = ZNet.instance.m_world.m_playerHistory.FindIndex(h => h.m_playerID == by);
                    if (index >= 0) view.GetZDO().Set(ZDOVars.s_creatorIndex, index);
                    Fill(c.GetInventory(), Amounts(list));
                    if (Opt(t, "peer") is string peer) view.GetZDO().SetOwner(long.Parse(peer, CultureInfo.InvariantCulture));
                    if (Opt(t, "lag") is string lag) ZNet.instance.m_peerLag[view.GetZDO().GetOwner()] = ParseFloat(lag);
                    if (t.Contains("inuse")) view.GetZDO().Set(ZDOVars.s_inUse, 1);
                    if (t.Contains("ward"))
                    {
                        var ward = new GameObject("Ward " + t[1]);
                        ward.transform.position = go.transform.position;
                        ward.AddComponent<PrivateArea>().m_radius = 2f;
                    }
                    Things[t[1]] = go;
                    break;
                }
                case "station":
                {
                    var go = new GameObject(t[1]);
                    go.transform.position = At(t);
                    go.AddComponent<CraftingStation>().m_name = t[1];
                    Things[t[1]] = go;
                    break;
                }
                case "recipe":
                {
                    var r = ScriptableObject.CreateInstance<Recipe>();
                    r.name = "Recipe_" + t[1];
                    r.m_item = Item(t[1]);
                    r.m_amount = Opt(t, "x") is string x ? ParseInt(x) : 1;
                    r.m_craftingStation = Station(Opt(t, "at"));
                    r.m_requireOnlyOneIngredient = t.Contains("oneof");
                    r.m_resources = Requirements(list);
                    Recipe.s_all.Add(r);
                    break;
                }
                case "piece":
                {
                    var go = new GameObject(t[1]);
                    go.transform.SetParent(prefabs, false);
                    go.AddComponent<ZNetView>();
                    var piece = go.AddComponent<Piece>();
                    piece.m_name = t[1];
                    piece.m_resources = Requirements(list);
                    piece.m_craftingStation = Station(Opt(t, "at"));
                    if (t.Contains("chest"))
                    {
                        var c = go.AddComponent<Container>();
                        c.m_name = t[1];
                        (c.m_width, c.m_height) = Size(Opt(t, "chest"), 5, 2);
                    }
                    Hammer.m_pieces.Add(go);
                    break;
                }
                case "smelter":
                {
                    var s = Machine<Smelter>(t);
                    foreach (var pair in After(t, "ore")) { var p = pair.Split('>'); s.m_conversion.Add(new Smelter.ItemConversion { m_from = Item(p[0]), m_to = Item(p[1]) }); }
                    if (Opt(t, "fuel") is string fuel) s.m_fuelItem = Item(fuel);
                    if (Opt(t, "maxore") is string maxOre) s.m_maxOre = ParseInt(maxOre);
                    if (Opt(t, "maxfuel") is string maxFuel) s.m_maxFuel = ParseInt(maxFuel);
                    s.m_addOreSwitch = Switch(s, "Add ore");
                    if (s.m_fuelItem) s.m_addWoodSwitch = Switch(s, "Add fuel");
                    break;
                }
                case "cooking":
                {
                    var s = Machine<CookingStation>(t);
                    foreach (var pair in After(t, "cook")) { var p = pair.Split('>'); s.m_conversion.Add(new CookingStation.ItemConversion { m_from = Item(p[0]), m_to = Item(p[1]) }); }
                    if (Opt(t, "fuel") is string fuel) s.m_fuelItem = Item(fuel);
                    if (Opt(t, "maxfuel") is string maxFuel) s.m_maxFuel = ParseInt(maxFuel);
                    int slots = Opt(t, "slots") is string n ? ParseInt(n) : 2;
                    s.m_slots = Enumerable.Range(0, slots).Select(i => { var g = new GameObject("slot" + i); g.transform.SetParent(s.transform, false); return g.transform; }).ToArray();
                    s.m_addFoodSwitch = Switch(s, "Add food");
                    if (s.m_fuelItem) s.m_addFuelSwitch = Switch(s, "Add fuel");
                    break;
                }
                case "fermenter":
                {
                    var s = Machine<Fermenter>(t);
                    foreach (var pair in After(t, "ferment")) { var p = pair.Split('>'); s.m_conversion.Add(new Fermenter.ItemConversion { m_from = Item(p[0]), m_to = Item(p[1]) }); }
                    break;
                }
                case "fireplace":
                {
                    var s = Machine<Fireplace>(t);
                    s.m_fuelItem = Item(Opt(t, "fuel") ?? throw new FormatException("expected 'fuel PREFAB'"));
                    if (Opt(t, "maxfuel") is string maxFuel) s.m_maxFuel = ParseFloat(maxFuel);
                    break;
                }
                case "shield":
                {
                    var s = Machine<ShieldGenerator>(t);
                    foreach (var fuel in After(t, "fuel")) s.m_fuelItems.Add(Item(fuel));
                    if (Opt(t, "maxfuel") is string maxFuel) s.m_maxFuel = ParseInt(maxFuel);
                    s.m_addFuelSwitch = Switch(s, "Add fuel");
                    break;
                }
                case "turret":
                {
                    var s = Machine<Turret>(t);
                    foreach (var ammo in After(t, "ammo")) s.m_allowedAmmo.Add(new Turret.AmmoType { m_ammo = Item(ammo) });
                    if (Opt(t, "maxammo") is string maxAmmo) s.m_maxAmmo = ParseInt(maxAmmo);
                    break;
                }
                default: throw new FormatException("unknown line kind '" + t[0] + "'");
            }
        }
    }
}
