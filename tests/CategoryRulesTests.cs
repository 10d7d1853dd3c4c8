using System.Linq;
using CleanLoot;
using UnityEngine;
using Xunit;
using Type = ItemDrop.ItemData.ItemType;

namespace EasyCraftAndBuildFromOwnChests.Tests;

public class CategoryRulesTests
{
    static ItemDrop.ItemData Item(string prefab, Type type = Type.Material, int value = 0, bool quest = false) =>
        new ItemDrop.ItemData { m_shared = { m_name = prefab, m_itemType = type, m_value = value, m_questItem = quest } };

    static Container Chest(string name) =>
        UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => c.name == name);

    [Fact]
    public void SelectionConvertsFromOneCategoryAndLabelsAnyOneOrSeveral()
    {
        var any = (CategorySelection)(Category?)null;
        Assert.Equal(0, any.Mask);
        Assert.True(any.Any && any.Accepts(Category.Quest));
        Assert.Equal(-1, any.LegacyValue);
        Assert.Equal("Any items", any.Label);
        var ore = (CategorySelection)(Category?)Category.Ore;
        Assert.Equal(1 << 2, ore.Mask);
        Assert.Equal(2, ore.LegacyValue);
        Assert.True(ore.Accepts(Category.Ore));
        Assert.False(ore.Accepts(Category.Wood));
        Assert.Equal("Ore", ore.ShortLabel);
        var four = new CategorySelection(1 << 16 | 0b1011);
        Assert.Equal(new[] { Category.Wood, Category.Stone, Category.Metal, Category.Other }, four.Values);
        Assert.Equal(-1, four.LegacyValue);
        Assert.Equal("Wood, Stone, Metal, Other", four.Label);
        Assert.Equal("Wood, Stone +2", four.ShortLabel);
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
        foreach (var (item, category) in cases)
            Assert.True(Categories.Resolve(item) == category, item.m_shared.m_name + " is " + Categories.Resolve(item));
        var dropped = Item("$item_wood");
        dropped.m_dropPrefab = new GameObject("Wood");
        Assert.Equal("Wood", Categories.Prefab(dropped));
        Assert.Equal(Category.Wood, Categories.Resolve(dropped));
    }

    [Fact]
    public void SortingUsesOwnChestsWithin80mLeavesOutExcludedAndTombstonesAndReadsTheV2MaskBeforeTheV1Value()
    {
        using var game = new GameSession("player 1 Astrid at 0 0 0\nchest Edge at 79 0 0 by 1\nchest Far at 81 0 0 by 1\n" +
                                         "chest Mid at 20 0 0 by 1\nchest Skip at 10 0 0 by 1\nchest Bjorns at 5 0 0 by 2\n" +
                                         "chest Grave at 3 0 0 by 1 tombstone\n");
        var me = Player.m_localPlayer;
        ChestAccess.View(Chest("Skip")).GetZDO().Set("com.modmaking.easycraftfromownchests.sortingExcluded", true);
        Assert.True(ChestAccess.Own(Chest("Far"), me));
        Assert.False(ChestAccess.Own(Chest("Bjorns"), me));
        Assert.False(ChestAccess.Own(Chest("Grave"), me));
        Assert.True(ChestAccess.Excluded(Chest("Skip")));
        Assert.True(ChestAccess.Eligible(Chest("Skip"), me, false, false));
        Assert.False(ChestAccess.Eligible(Chest("Skip"), me, true, false));
        Assert.False(ChestAccess.Eligible(Chest("Far"), me, false, false));
        Assert.Equal(new[] { "Mid", "Edge" }, ChestAccess.Nearby(me).Select(c => c.name));

        var mid = Chest("Mid");
        var zdo = ChestAccess.View(mid).GetZDO();
        Assert.True(ChestAssignment.GetSelection(mid).Any);
        zdo.Set("com.modmaking.easycraftfromownchests.storageCategory.v1", (int)Category.Ore);
        Assert.Equal("Ore", ChestAssignment.GetSelection(mid).Label);
        zdo.Set("com.modmaking.easycraftfromownchests.storageCategories.v2", 0b101);
        Assert.Equal("Wood, Ore", ChestAssignment.GetSelection(mid).Label);
        zdo.Set("com.modmaking.easycraftfromownchests.storageCategories.v2", 1 << 17);
        Assert.Equal("Ore", ChestAssignment.GetSelection(mid).Label);
        zdo.Set("com.modmaking.easycraftfromownchests.storageCategory.v1", 17);
        Assert.True(ChestAssignment.GetSelection(mid).Any);
    }
}
