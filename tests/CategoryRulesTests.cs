/*
 * Checks how items map to storage categories and how a chest's accepted categories are chosen. It
 * covers CategorySelection built from one optional category or from a bit mask, and
 * Categories.Resolve on hand-made item data. It also covers ChestAssignment reading a chest's
 * selection from two ZDO keys, where the v2 mask takes precedence over the v1 single value.
 */
using System.Linq;
using CleanLoot;
using UnityEngine;
using Xunit;
using Type = ItemDrop.ItemData.ItemType;

namespace EasyCraftAndBuildFromOwnChests.Tests;

public class CategoryRulesTests
{
    /// <summary>
    /// Only the shared name, type, value and quest flag are set; the prefab name stands in as
    /// m_name.
    /// </summary>
    static ItemDrop.ItemData Item(string prefab, Type type = Type.Material, int value = 0, bool quest = false) =>
        new ItemDrop.ItemData { m_shared = { m_name = prefab, m_itemType = type, m_value = value, m_questItem = quest } };

    static Container Chest(string name) =>
        UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => c.name == name);

    [Fact]
    public void SelectionConvertsFromOneCategoryAndAcceptsAnyOneOrSeveral()
    {
        // A null category converts to a selection that accepts every category, Quest included.
        var any = (CategorySelection)(Category?)null;
        Assert.True(any.Any && any.Accepts(Category.Quest));
        var ore = (CategorySelection)(Category?)Category.Ore;
        Assert.True(ore.Accepts(Category.Ore));
        Assert.False(ore.Accepts(Category.Wood));
        // Bits 0, 1, 3 and 16 are set, and Values gives Wood, Stone, Metal, Other in that order.
        var four = new CategorySelection(1 << 16 | 0b1011);
        Assert.Equal(new[] { Category.Wood, Category.Stone, Category.Metal, Category.Other }, four.Values);
    }

    [Fact]
    public void ResolvePutsEachItemInOneCategory()
    {
        var cases = new (ItemDrop.ItemData, Category)[]
        {
            (Item("Wood", quest: true), Category.Quest), (Item("TrophyDeer", Type.Trophy), Category.Trophies),
            (Item("ArrowWood", Type.Ammo), Category.Ammo), (Item("ShieldWood", Type.Shield), Category.Armor),
            (Item("Torch", Type.Torch), Category.Tools), (Item("PickaxeAntler", Type.TwoHandedWeapon), Category.Tools),
            (Item("Club", Type.OneHandedWeapon), Category.Weapons), (Item("Wishbone", Type.Utility), Category.Utility),
            (Item("MeadHealthMinor", Type.Consumable), Category.Mead), (Item("CookedMeat", Type.Consumable), Category.Food),
            (Item("Perch", Type.Fish), Category.Food), (Item("FineWood"), Category.Wood), (Item("Grausten"), Category.Stone),
            (Item("CopperOre"), Category.Ore), (Item("BronzeScrap"), Category.Ore), (Item("Iron"), Category.Metal),
            (Item("CarrotSeeds"), Category.Seeds), (Item("MeadBaseTasty"), Category.Mead),
            (Item("Amber", value: 5), Category.Valuables), (Item("Resin"), Category.Materials), (Item("Thing", Type.Misc), Category.Other),
        };
        // Some cases show which rule wins: the quest flag outranks the name Wood, a two-handed
        // PickaxeAntler counts as a tool, and Amber with value 5 is Valuables. A plain
        // MeadBaseTasty material is Mead, and a Perch fish is Food.
        foreach (var (item, category) in cases)
            Assert.True(Categories.Resolve(item) == category, item.m_shared.m_name + " is " + Categories.Resolve(item));
        // The item's name is "$item_wood" but its drop prefab is named Wood; Prefab returns the
        // drop prefab's name, so Resolve gives Wood.
        var dropped = Item("$item_wood");
        dropped.m_dropPrefab = new GameObject("Wood");
        Assert.Equal("Wood", Categories.Prefab(dropped));
        Assert.Equal(Category.Wood, Categories.Resolve(dropped));
    }

    [Fact]
    public void SelectionReadsTheV2MaskBeforeTheV1Value()
    {
        using var game = new GameSession("player 1 Astrid at 0 0 0\nchest Mid at 20 0 0 by 1\n");
        var mid = Chest("Mid");
        var zdo = ChestAccess.View(mid).GetZDO();
        // No key is set yet, so the selection accepts any category.
        Assert.True(ChestAssignment.GetSelection(mid).Any);
        zdo.Set("com.modmaking.easycraftfromownchests.storageCategory.v1", (int)Category.Ore);
        Assert.Equal(new[] { Category.Ore }, ChestAssignment.GetSelection(mid).Values);
        // Mask 0b101 sets bits 0 and 2, which give Wood and Ore, and this overrides the v1 value.
        zdo.Set("com.modmaking.easycraftfromownchests.storageCategories.v2", 0b101);
        Assert.Equal(new[] { Category.Wood, Category.Ore }, ChestAssignment.GetSelection(mid).Values);
        // Mask 1 << 17 sets no bit the selection uses, so the v1 value Ore applies again.
        zdo.Set("com.modmaking.easycraftfromownchests.storageCategories.v2", 1 << 17);
        Assert.Equal(new[] { Category.Ore }, ChestAssignment.GetSelection(mid).Values);
        // A v1 value of 17 gives no single category, so the selection falls back to accepting any.
        zdo.Set("com.modmaking.easycraftfromownchests.storageCategory.v1", 17);
        Assert.True(ChestAssignment.GetSelection(mid).Any);
    }
}
