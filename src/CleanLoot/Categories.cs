/*
 * Puts every item in exactly one Category, from the fields the game keeps per item kind: quest items
 * and trophies first, then gear by item type, consumables as mead or food, and the raw materials by
 * their prefab name (wood, stone, ore, metal, seeds, mead bases). Whatever is left is a valuable
 * when traders pay for it, else plain materials or other. Prefab is the identity key that groups
 * the stacks of one item kind.
 */
using System;
using System.Collections.Generic;

namespace CleanLoot;

internal static class Categories
{
    static readonly HashSet<string> Wood = new(StringComparer.Ordinal)
        { "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood" };
    static readonly HashSet<string> Stone = new(StringComparer.Ordinal) { "Stone", "Grausten", "BlackMarble" };
    static readonly HashSet<string> Metal = new(StringComparer.Ordinal)
        { "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "Flametal", "FlametalNew" };
    static readonly HashSet<string> Seeds = new(StringComparer.Ordinal) { "Acorn", "FirCone", "PineCone" };

    internal static Category Resolve(ItemDrop.ItemData item)
    {
        var shared = item.m_shared;
        var prefab = Prefab(item);
        if (shared.m_questItem)
            return Category.Quest;
        switch (shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Trophy:
                return Category.Trophies;
            case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                return Category.Ammo;
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Hands:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Shield:
                return Category.Armor;
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                return Category.Tools;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                // Pickaxes and the fishing rod are wielded like weapons but are tools.
                return prefab.StartsWith("Pickaxe", StringComparison.Ordinal) || prefab == "FishingRod"
                    ? Category.Tools : Category.Weapons;
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Trinket:
                return Category.Utility;
            case ItemDrop.ItemData.ItemType.Consumable:
                return prefab.StartsWith("Mead", StringComparison.Ordinal) ||
                       prefab.StartsWith("BarleyWine", StringComparison.Ordinal) ? Category.Mead : Category.Food;
            case ItemDrop.ItemData.ItemType.Fish:
                return Category.Food;
        }

        if (Wood.Contains(prefab))
            return Category.Wood;
        if (Stone.Contains(prefab))
            return Category.Stone;
        if (prefab.EndsWith("Ore", StringComparison.Ordinal) || prefab.EndsWith("Scrap", StringComparison.Ordinal))
            return Category.Ore;
        if (Metal.Contains(prefab))
            return Category.Metal;
        if (Seeds.Contains(prefab) || prefab.EndsWith("Seeds", StringComparison.Ordinal))
            return Category.Seeds;
        if (prefab.StartsWith("MeadBase", StringComparison.Ordinal) || prefab.StartsWith("BarleyWineBase", StringComparison.Ordinal))
            return Category.Mead;
        if (shared.m_value > 0 || prefab == "Coins")
            return Category.Valuables;
        return shared.m_itemType == ItemDrop.ItemData.ItemType.Material ? Category.Materials : Category.Other;
    }

    /// <summary>The item's prefab name, or its shared name when it has no drop prefab; never null.</summary>
    internal static string Prefab(ItemDrop.ItemData item) =>
        (item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name) ?? "";
}
