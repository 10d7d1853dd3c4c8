// Stand-in for the game's processing stations (Smelter, CookingStation, Fermenter, Fireplace, ShieldGenerator,
// Turret and their Switch), written from the plugin's calls; not the real game. Adding one item takes one from
// the user's inventory and raises the station's level in its ZDO at once; nothing is processed over time.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Each station keeps its state in the ZDO of its ZNetView: fuel, queued ore, cooking slots,
/// fermenter content, and turret ammo with its type. Awake must therefore have run on an object
/// that has that component before any other member is used. Most add and use methods find a
/// matching item when none is passed and check it against the station's list and capacity. They
/// then remove one item from the user's inventory, write the ZDO and show a center message, and
/// most refusals show a message and return false. Switch is empty here, unlike the game's Switch,
/// which holds the use and hover callbacks that call into stations.
/// </summary>
public class Switch : MonoBehaviour { }

// What every station shares: its network view, name, and a fuel level kept in the ZDO.
public abstract class ProcessingStation : MonoBehaviour
{
    public string m_name = "";
    protected ZNetView m_nview;
    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();
    protected ZDO Zdo => m_nview.GetZDO();
    protected float Fuel { get => Zdo.GetFloat(ZDOVars.s_fuel); set => Zdo.Set(ZDOVars.s_fuel, value); }
    protected static string Name(ItemDrop item) => item.m_itemData.m_shared.m_name;
    protected static string Shown(string name) => Localization.instance.Localize(name);
    protected static bool Tell(Humanoid user, string text) { user.Message(MessageHud.MessageType.Center, text); return false; }
    protected static ItemDrop.ItemData First<T>(Inventory inventory, IEnumerable<T> list, System.Func<T, ItemDrop> from)
    {
        foreach (var entry in list) { var item = inventory.GetItem(Name(from(entry)), -1, false); if (item != null) return item; }
        return null;
    }
}

public class Smelter : ProcessingStation
{
    public class ItemConversion { public ItemDrop m_from, m_to; }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10, m_maxFuel = 20;
    public Switch m_addOreSwitch, m_addWoodSwitch;

    public int GetQueueSize() => Zdo.GetInt(ZDOVars.s_queued);
    public float GetFuel() => Fuel;
    bool Allowed(ItemDrop.ItemData item) => m_conversion.Exists(c => Name(c.m_from) == item.m_shared.m_name);

    public ItemDrop.ItemData FindCookableItem(Inventory inventory) => First(inventory, m_conversion, c => c.m_from);

    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inv = user.GetInventory();
        if (item == null) item = FindCookableItem(inv);
        if (item == null) return Tell(user, "No ore to add");
        if (!Allowed(item)) return Tell(user, "This can't go in here");
        if (GetQueueSize() >= m_maxOre) return Tell(user, "It's full");
        string prefab = item.m_dropPrefab.name, name = item.m_shared.m_name;
        if (!inv.RemoveItem(item, 1)) return false;
        int n = GetQueueSize();
        Zdo.Set("item" + n, prefab);
        Zdo.Set(ZDOVars.s_queued, n + 1);
        user.Message(MessageHud.MessageType.Center, "Added " + Shown(name));
        return true;
    }

    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_fuelItem) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuel) return Tell(user, "Wrong fuel");
        if (GetFuel() > m_maxFuel - 1) return Tell(user, "It's full");
        Inventory inv = user.GetInventory();
        if (!inv.HaveItem(fuel, true)) return Tell(user, "You have no " + Shown(fuel));
        inv.RemoveItem(fuel, 1, -1, true);
        Fuel = GetFuel() + 1;
        user.Message(MessageHud.MessageType.Center, "Added " + Shown(fuel));
        return true;
    }

    public bool CanUseItems(Player player, bool sendExceptionMessage = true)
    {
        Inventory inv = player.GetInventory();
        if (m_fuelItem && GetFuel() < m_maxFuel && inv.HaveItem(m_fuelItem.m_itemData.m_shared.m_name, true)) return true;
        if (GetQueueSize() < m_maxOre)
            foreach (var c in m_conversion) if (inv.HaveItem(c.m_from.m_itemData.m_shared.m_name, true)) return true;
        return false;
    }

    public string OnHoverAddOre() => m_name + " (" + GetQueueSize() + "/" + m_maxOre + " queued)\n[E] Add ore";
    public string OnHoverAddFuel() => m_fuelItem ? m_name + " (" + Shown(Name(m_fuelItem)) + " " + GetFuel() + "/" + m_maxFuel + ")\n[E] Add " + Shown(Name(m_fuelItem)) : "";
}

public class CookingStation : ProcessingStation
{
    public class ItemConversion { public ItemDrop m_from, m_to; }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public Transform[] m_slots = new Transform[0];
    public Skills.SkillType m_skill = Skills.SkillType.Cooking;
    public Switch m_addFoodSwitch, m_addFuelSwitch;

    public float GetFuel() => Fuel;
    string Slot(int i) => Zdo.GetString("slot" + i, "");
    int FreeSlot() { for (int i = 0; i < m_slots.Length; i++) if (Slot(i) == "") return i; return -1; }
    bool Allowed(ItemDrop.ItemData item) => m_conversion.Exists(c => Name(c.m_from) == item.m_shared.m_name);

    public ItemDrop.ItemData FindCookableItem(Inventory inventory) => First(inventory, m_conversion, c => c.m_from);

    public bool HaveDoneItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (m_conversion.Exists(c => c.m_to && c.m_to.gameObject.name == Slot(i))) return true;
        return false;
    }

    public bool OnInteract(Switch sw, Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        var item = FindCookableItem(user.GetInventory());
        if (item == null) return Tell(user, "Nothing to cook");
        return CookItem(user, item);
    }

    public bool OnUseItem(Humanoid user, ItemDrop.ItemData item) => Allowed(item) ? CookItem(user, item) : Tell(user, "This can't be cooked");

    bool CookItem(Humanoid user, ItemDrop.ItemData item)
    {
        int slot = FreeSlot();
        if (slot < 0) return Tell(user, "It's full");
        string prefab = item.m_dropPrefab.name, name = item.m_shared.m_name;
        if (!user.GetInventory().RemoveOneItem(item)) return false;
        Zdo.Set("slot" + slot, prefab);
        user.Message(MessageHud.MessageType.Center, "Added " + Shown(name));
        return true;
    }

    public bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_fuelItem) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuel) return Tell(user, "Wrong fuel");
        if (GetFuel() > m_maxFuel - 1) return Tell(user, "It's full");
        Inventory inv = user.GetInventory();
        if (!inv.HaveItem(fuel, true)) return Tell(user, "You have no " + Shown(fuel));
        inv.RemoveItem(fuel, 1, -1, true);
        Fuel = GetFuel() + 1;
        return true;
    }

    public bool CanUseItems(Player player, bool sendExceptionMessage = true)
    {
        Inventory inv = player.GetInventory();
        if (m_fuelItem && GetFuel() < m_maxFuel && inv.HaveItem(m_fuelItem.m_itemData.m_shared.m_name, true)) return true;
        return FreeSlot() >= 0 && FindCookableItem(inv) != null;
    }

    public string GetHoverText()
    {
        int used = 0;
        for (int i = 0; i < m_slots.Length; i++) if (Slot(i) != "") used++;
        return m_name + " (" + used + "/" + m_slots.Length + " cooking)\n[E] Cook";
    }

    public string OnHoverFuelSwitch() => m_fuelItem ? m_name + " (" + Shown(Name(m_fuelItem)) + " " + GetFuel() + "/" + m_maxFuel + ")\n[E] Add " + Shown(Name(m_fuelItem)) : "";
}

public class Fermenter : ProcessingStation
{
    public class ItemConversion { public ItemDrop m_from, m_to; }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public bool m_hasRoof = true, m_exposed;

    public int GetContent() => Zdo.GetString(ZDOVars.s_content, "") == "" ? 0 : 1;
    /// <summary>
    /// This stub ignores dt, and when forced it always reports a roof and no exposure. The game's
    /// Fermenter measures the cover around the station instead. Because AddItem forces this call
    /// just before its check, the "Needs a roof" refusal never happens with this stub.
    /// </summary>
    public void UpdateCover(float dt, bool forceUpdate) { if (forceUpdate) { m_hasRoof = true; m_exposed = false; } }
    bool Allowed(ItemDrop.ItemData item) => m_conversion.Exists(c => Name(c.m_from) == item.m_shared.m_name);

    public ItemDrop.ItemData FindCookableItem(Inventory inventory) => First(inventory, m_conversion, c => c.m_from);

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (GetContent() != 0) return Tell(user, "Fermenting");
        var item = FindCookableItem(user.GetInventory());
        return item == null ? Tell(user, "Nothing to ferment") : AddItem(user, item);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => AddItem(user, item);

    bool AddItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (GetContent() != 0) return Tell(user, "It's full");
        if (!Allowed(item)) return Tell(user, "This can't be fermented");
        UpdateCover(0f, true);
        if (!m_hasRoof || m_exposed) return Tell(user, "Needs a roof");
        string prefab = item.m_dropPrefab.name, name = item.m_shared.m_name;
        if (!user.GetInventory().RemoveItem(item, 1)) return false;
        Zdo.Set(ZDOVars.s_content, prefab);
        user.Message(MessageHud.MessageType.Center, "Added " + Shown(name));
        return true;
    }

    public string GetHoverText() => m_name + (GetContent() != 0 ? " (fermenting " + Zdo.GetString(ZDOVars.s_content) + ")" : " (empty)\n[E] Add");
}

public class Fireplace : ProcessingStation
{
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public bool m_canRefill = true, m_infiniteFuel, m_canTurnOff;
    public List<ItemDrop> m_fireworkItems = new List<ItemDrop>();

    public float GetFuel() => Fuel;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_canTurnOff && !alt && GetFuel() > 0) { Zdo.Set(ZDOVars.s_enabled, !Zdo.GetBool(ZDOVars.s_enabled, true)); return true; }
        if (!m_canRefill || m_infiniteFuel) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        Inventory inv = user.GetInventory();
        if (!inv.HaveItem(fuel, true)) return Tell(user, "You have no " + Shown(fuel));
        if (GetFuel() > m_maxFuel - 1) return Tell(user, "It's full");
        inv.RemoveItem(fuel, 1, -1, true);
        Fuel = GetFuel() + 1;
        user.Message(MessageHud.MessageType.Center, "Added " + Shown(fuel));
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inv = user.GetInventory();
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (item.m_shared.m_name == fuel)
        {
            if (!m_canRefill || m_infiniteFuel) return false;
            if (GetFuel() > m_maxFuel - 1) return Tell(user, "It's full");
            if (inv.CountItems(fuel, -1, true) < 1) return false;
            inv.RemoveItem(item, 1);
            Fuel = GetFuel() + 1;
            user.Message(MessageHud.MessageType.Center, "Added " + Shown(fuel));
            return true;
        }
        foreach (var firework in m_fireworkItems)
            if (firework && Name(firework) == item.m_shared.m_name)
            {
                inv.RemoveItem(item.m_shared.m_name, 1, -1, true);
                user.Message(MessageHud.MessageType.Center, "Launched " + Shown(item.m_shared.m_name));
                return true;
            }
        return false;
    }

    public bool CanUseItems(Player player, bool sendExceptionMessage = true)
    {
        if (!m_canRefill || m_infiniteFuel || GetFuel() > m_maxFuel - 1) return false;
        return player.GetInventory().HaveItem(m_fuelItem.m_itemData.m_shared.m_name, true);
    }

    public string GetHoverText() => m_name + " (" + Shown(Name(m_fuelItem)) + " " + GetFuel() + "/" + m_maxFuel + ")\n[E] Add " + Shown(Name(m_fuelItem));
}

public class ShieldGenerator : ProcessingStation
{
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public int m_maxFuel = 10;
    public Switch m_addFuelSwitch;

    public float GetFuel() => Fuel;

    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inv = user.GetInventory();
        if (item == null) item = First(inv, m_fuelItems, f => f);
        if (item == null) return Tell(user, "You have no fuel for this");
        bool allowed = false;
        foreach (var f in m_fuelItems) if (f && Name(f) == item.m_shared.m_name) allowed = true;
        if (!allowed) return Tell(user, "Wrong fuel");
        if (GetFuel() > m_maxFuel - 1) return Tell(user, "It's full");
        string name = item.m_shared.m_name;
        if (!inv.HaveItem(name, true)) return false;
        inv.RemoveItem(name, 1, -1, true);
        Fuel = GetFuel() + 1;
        user.Message(MessageHud.MessageType.Center, "Added " + Shown(name));
        return true;
    }

    public string OnHoverAddFuel() => m_name + " (fuel " + GetFuel() + "/" + m_maxFuel + ")\n[E] Add fuel";
}

public class Turret : ProcessingStation
{
    public class AmmoType { public ItemDrop m_ammo; }
    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();
    public int m_maxAmmo = 40;

    public int GetAmmo() => Zdo.GetInt(ZDOVars.s_ammo);
    public string GetAmmoType() => Zdo.GetString(ZDOVars.s_ammoType, "");

    public ItemDrop.ItemData FindAmmoItem(Inventory inventory, bool onlyCurrentlyLoadableType)
    {
        foreach (var allowed in m_allowedAmmo)
        {
            if (!allowed.m_ammo || (onlyCurrentlyLoadableType && GetAmmo() > 0 && allowed.m_ammo.gameObject.name != GetAmmoType())) continue;
            var item = inventory.GetItem(Name(allowed.m_ammo), -1, false);
            if (item != null) return item;
        }
        return null;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null) item = FindAmmoItem(user.GetInventory(), true);
        if (item == null) return Tell(user, "No ammo to load");
        if (!m_allowedAmmo.Exists(a => a.m_ammo && Name(a.m_ammo) == item.m_shared.m_name)) return Tell(user, "Wrong ammo");
        string type = item.m_dropPrefab.name;
        if (GetAmmo() > 0 && GetAmmoType() != type) return Tell(user, "Loaded with other ammo");
        if (GetAmmo() >= m_maxAmmo) return Tell(user, "It's full");
        if (!user.GetInventory().RemoveItem(item, 1)) return false;
        Zdo.Set(ZDOVars.s_ammo, GetAmmo() + 1);
        Zdo.Set(ZDOVars.s_ammoType, type);
        user.Message(MessageHud.MessageType.Center, "Added " + Shown(item.m_shared.m_name));
        return true;
    }

    public string GetHoverText() => m_name + " (" + GetAmmo() + "/" + m_maxAmmo + (GetAmmo() > 0 ? " " + GetAmmoType() : "") + ")\n[E] Load ammo";
}
