// Stand-in for the game's item and inventory types (ItemDrop, ItemData, Inventory, ObjectDB, Vector2i),
// written from the plugin's calls; not the real game.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => $"({x}, {y})";
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft,
            AmmoNonEquipable, Trinket
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 50;
            public bool m_useDurability, m_questItem;
            public int m_value;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public float m_durability;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;
        public bool m_equipped, m_pickedUp, m_cheated;
        public GameObject m_dropPrefab;

        // Shallow copy; only the custom data dictionary is copied.
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = m_customData == null ? null : new Dictionary<string, string>(m_customData);
            return copy;
        }

        /// <summary>
        /// This stub always returns null, while the game returns the item's icon sprite for its
        /// variant.
        /// </summary>
        public Sprite GetIcon() => null;
    }
}

// The item prefabs by name (the stand-in game's own registry).
public class ObjectDB
{
    public static ObjectDB instance = new ObjectDB();
    public readonly List<GameObject> m_items = new List<GameObject>();
    public GameObject GetItemPrefab(string name) => m_items.Find(g => g && g.name == name);
}

public class Inventory
{
    readonly string m_name;
    readonly int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    /// <summary>
    /// The background sprite is dropped here, unlike the game's inventory, which keeps it for its
    /// screen.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;

    public void Changed(bool dropped, bool added) => m_onChanged?.Invoke();

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    static bool Matches(ItemDrop.ItemData item, string name, int quality, bool world) =>
        item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) && (!world || item.m_worldLevel >= Game.m_worldLevel);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (var item in m_inventory) if (Matches(item, name, quality, matchWorldLevel)) n += item.m_stack;
        return n;
    }

    public int CountItemsByName(string[] names, int quality, bool matchWorldLevel, bool countStacks)
    {
        int n = 0;
        foreach (var item in m_inventory)
            if (Array.IndexOf(names, item.m_shared.m_name) >= 0 && (quality < 0 || item.m_quality == quality) &&
                (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel)) n += countStacks ? 1 : item.m_stack;
        return n;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name, -1, matchWorldLevel) > 0;

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (var item in m_inventory)
            if (isPrefabName ? item.m_dropPrefab && item.m_dropPrefab.name == name && (quality < 0 || item.m_quality == quality)
                             : Matches(item, name, quality, false)) return item;
        return null;
    }

    public bool ItemCheated(Piece.Requirement[] requirements, int quality, bool matchWorldLevel)
    {
        foreach (var r in requirements)
            if (r.m_resItem)
                foreach (var item in m_inventory)
                    if (item.m_cheated && Matches(item, r.m_resItem.m_itemData.m_shared.m_name, quality, matchWorldLevel)) return true;
        return false;
    }

    // Removes exactly that many from the stacks that match, smallest stacks first.
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        var stacks = m_inventory.FindAll(i => Matches(i, name, itemQuality, worldLevelBased));
        stacks.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (var item in stacks)
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take; amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed(true, false);
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(true, false);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(true, false);
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    Vector2i FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    static bool Stackable(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel &&
        a.m_cheated == b.m_cheated && a.m_stack < a.m_shared.m_maxStackSize;

    // Puts the whole item in: first onto unfilled stacks of the same kind, then into free slots.
    // Adds nothing and returns false when it does not fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int room = 0, free = 0;
        foreach (var other in m_inventory) if (Stackable(other, item)) room += other.m_shared.m_maxStackSize - other.m_stack;
        for (int y = 0; y < m_height; y++) for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) free++;
        if (room + free * item.m_shared.m_maxStackSize < item.m_stack) return false;
        int left = item.m_stack;
        foreach (var other in m_inventory)
        {
            if (left == 0) break;
            if (!Stackable(other, item)) continue;
            int put = Math.Min(left, other.m_shared.m_maxStackSize - other.m_stack);
            other.m_stack += put; left -= put;
        }
        while (left > 0)
        {
            var copy = item.Clone();
            copy.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            copy.m_gridPos = FreeSlot();
            m_inventory.Add(copy);
            left -= copy.m_stack;
        }
        Changed(false, true);
        return true;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool cheated, bool pickedUp, bool dropIfFull)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(name);
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop || stack <= 0) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab; item.m_stack = stack; item.m_quality = quality; item.m_variant = variant;
        item.m_crafterID = crafterID; item.m_crafterName = crafterName ?? ""; item.m_cheated = cheated;
        item.m_pickedUp = pickedUp; item.m_worldLevel = Game.m_worldLevel;
        if (position.x >= 0 && position.y >= 0 && GetItemAt(position.x, position.y) == null && stack <= item.m_shared.m_maxStackSize)
        {
            item.m_gridPos = position; m_inventory.Add(item); Changed(false, true); return item;
        }
        if (!AddItem(item))
        {
            if (dropIfFull && Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Inventory full");
            return null;
        }
        return GetItem(item.m_shared.m_name, quality);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab ? i.m_dropPrefab.name : ""); pkg.Write(i.m_stack); pkg.Write(i.m_durability);
            pkg.Write(i.m_gridPos.x); pkg.Write(i.m_gridPos.y); pkg.Write(i.m_equipped); pkg.Write(i.m_quality);
            pkg.Write(i.m_variant); pkg.Write(i.m_crafterID); pkg.Write(i.m_crafterName ?? ""); pkg.Write(i.m_worldLevel);
            pkg.Write(i.m_pickedUp); pkg.Write(i.m_cheated);
            pkg.Write(i.m_customData == null ? 0 : i.m_customData.Count);
            if (i.m_customData != null) foreach (var kv in i.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
    }

    // Replaces the contents of this same inventory with the saved items.
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int n = 0; n < count; n++)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            var item = prefab ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemDrop.ItemData();
            item.m_dropPrefab = prefab; item.m_stack = pkg.ReadInt(); item.m_durability = pkg.ReadSingle();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt()); item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt(); item.m_variant = pkg.ReadInt(); item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString(); item.m_worldLevel = pkg.ReadInt(); item.m_pickedUp = pkg.ReadBool();
            item.m_cheated = pkg.ReadBool();
            item.m_customData = new Dictionary<string, string>();
            for (int c = pkg.ReadInt(); c > 0; c--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            if (prefab) m_inventory.Add(item);
        }
    }
}
