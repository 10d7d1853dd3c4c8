/*
 * These unit tests run the inventory rules without a live game. They cover item sameness and stack
 * merging, grid sorting, ordering by category groups under the shared sort settings, chest
 * reorganizing, conserving batches with restore, single moves, and sending marked stacks to
 * chests. Items are built directly as ItemData with a drop prefab kept per name. Chests are bare
 * Inventory objects whose item lists are filled directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CleanLoot;
using UnityEngine;
using Xunit;
using Type = ItemDrop.ItemData.ItemType;

namespace EasyCraftAndBuildFromOwnChests.Tests;

public class InventoryRulesTests
{
    /// <summary>
    /// One GameObject per prefab name, so items of the same prefab share a drop prefab.
    /// </summary>
    static readonly Dictionary<string, GameObject> Prefabs = new();

    // The order settings are shared static state: every test starts from the defaults.
    public InventoryRulesTests() { SortSettings.Key = SortKey.Type; SortSettings.Descending = false; SortSettings.Groups = GroupOrder.MaterialsFirst; }

    /// <summary>
    /// Any prefab not listed here is a Material.
    /// </summary>
    static readonly Dictionary<string, Type> Types = new() { ["Club"] = Type.OneHandedWeapon, ["Bow"] = Type.Bow, ["Sledge"] = Type.TwoHandedWeapon, ["RawMeat"] = Type.Consumable };

    // An item of a prefab kind as the game makes it: materials otherwise, weapons don't stack.
    static ItemDrop.ItemData Item(string prefab, int stack, int x = 0, int y = 0, int quality = 1)
    {
        // The `!go` check makes a new object when Unity has destroyed the cached one.
        if (!Prefabs.TryGetValue(prefab, out var go) || !go) Prefabs[prefab] = go = new GameObject(prefab);
        var type = Types.GetValueOrDefault(prefab, Type.Material);
        // Materials and consumables stack to 50 and everything else to 1, which the stack counts
        // below rely on.
        var shared = new ItemDrop.ItemData.SharedData { m_name = prefab, m_itemType = type, m_maxStackSize = type is Type.Material or Type.Consumable ? 50 : 1 };
        return new ItemDrop.ItemData { m_shared = shared, m_stack = stack, m_gridPos = new Vector2i(x, y), m_quality = quality, m_dropPrefab = go };
    }

    static Inventory Chest(int width, int height, params ItemDrop.ItemData[] items)
    {
        var inventory = new Inventory("chest", null, width, height);
        // Adding straight to the item list skips any placement check, so tests can build
        // overlapping items.
        inventory.GetAllItems().AddRange(items);
        return inventory;
    }

    /// <summary>
    /// Lists prefab, stack and grid position in list order.
    /// </summary>
    static string Show(Inventory inventory) => string.Join(", ", inventory.GetAllItems().Select(i => $"{i.m_dropPrefab.name} {i.m_stack} {i.m_gridPos}"));

    [Fact]
    public void SameItemsMergeIntoFullStacksInListOrder()
    {
        var wood = Item("Wood", 1);
        // Same ignores the stack size and a crafter name alone. Quality, prefab, a set crafter id
        // or custom data make items differ.
        Assert.True(InventoryRules.Same(wood, Item("Wood", 30)));
        Assert.False(InventoryRules.Same(wood, Item("Wood", 1, quality: 2)));
        Assert.False(InventoryRules.Same(wood, Item("Stone", 1)));
        // Two identical Clubs are not Same, because their stack limit is 1.
        Assert.False(InventoryRules.Same(Item("Club", 1), Item("Club", 1)));
        var named = Item("Wood", 1); named.m_crafterName = "Astrid";
        Assert.True(InventoryRules.Same(wood, named));
        named.m_crafterID = 7;
        Assert.False(InventoryRules.Same(wood, named));
        var tagged = Item("Wood", 1); tagged.m_customData["mark"] = "1";
        Assert.False(InventoryRules.Same(wood, tagged));

        ItemDrop.ItemData a = Item("Wood", 30), stone = Item("Stone", 10), b = Item("Wood", 30), c = Item("Wood", 45), better = Item("Wood", 10, quality: 2);
        var list = new List<ItemDrop.ItemData> { a, stone, b, c, better };
        // The 105 quality-1 Wood fills in list order: a takes 20 from b (50, 10), b takes 40 from
        // c (50, 5). The list keeps all five items, and the quality-2 stack stays apart.
        InventoryRules.Consolidate(list);
        Assert.Equal(new[] { a, stone, b, c, better }, list);
        Assert.Equal(new[] { 50, 10, 50, 5, 10 }, list.Select(i => i.m_stack));
    }

    [Fact]
    public void SortMergesAndOrdersTheInventoryFromTheFirstSlotOrLeavesAnOverlappingOneUnchanged()
    {
        var inventory = Chest(4, 2, Item("Club", 1), Item("Wood", 30, 1, 0), Item("Stone", 7, 2, 0),
            Item("Wood", 30, 3, 1), Item("RawMeat", 5, 0, 1), Item("CopperOre", 4, 1, 1));
        var list = inventory.GetAllItems();
        // Sort keeps the same list object. The 60 Wood becomes 50 + 10, and slots fill row by row
        // in the 4-wide grid from (0, 0): materials, then the consumable, then the weapon.
        InventoryRules.Sort(inventory);
        Assert.Same(list, inventory.GetAllItems());
        Assert.Equal("Wood 50 (0, 0), Wood 10 (1, 0), Stone 7 (2, 0), CopperOre 4 (3, 0), RawMeat 5 (0, 1), Club 1 (1, 1)", Show(inventory));

        var overlapping = Chest(2, 1, Item("Wood", 3, 1, 0), Item("Stone", 2, 1, 0));
        // Two items at (1, 0) make Sort throw, and items and positions stay as they were.
        Assert.Throws<InvalidOperationException>(() => InventoryRules.Sort(overlapping));
        Assert.Equal("Wood 3 (1, 0), Stone 2 (1, 0)", Show(overlapping));
    }

    [Fact]
    public void GroupsFollowTheSortKeyAndDirectionWithinTheCategoryOrder()
    {
        // Three Clubs, one quality-3 Bow, two quality-2 Sledges and Wood. Distinct in Order
        // reduces each result to first appearances.
        var items = new[] { Item("Club", 1), Item("Club", 1), Item("Club", 1), Item("Bow", 1, quality: 3), Item("Sledge", 1, quality: 2),
            Item("Sledge", 1, quality: 2), Item("Wood", 5) };
        string Order(SortKey key, bool descending, GroupOrder groups)
        {
            SortSettings.Key = key; SortSettings.Descending = descending; SortSettings.Groups = groups;
            return string.Join(" ", InventoryRules.OrderGrouped(items).Select(i => i.m_dropPrefab.name).Distinct());
        }
        try
        {
            Assert.Equal("Wood Club Bow Sledge", Order(SortKey.Type, false, GroupOrder.MaterialsFirst));
            // By name Bow, Club, Sledge. By amount 1 Bow, 2 Sledges, 3 Clubs. By quality 1, 2, 3
            // ascending, reversed when descending.
            Assert.Equal("Wood Bow Club Sledge", Order(SortKey.Name, false, GroupOrder.MaterialsFirst));
            Assert.Equal("Wood Bow Sledge Club", Order(SortKey.Amount, false, GroupOrder.MaterialsFirst));
            Assert.Equal("Wood Club Sledge Bow", Order(SortKey.Quality, false, GroupOrder.MaterialsFirst));
            Assert.Equal("Wood Bow Sledge Club", Order(SortKey.Quality, true, GroupOrder.MaterialsFirst));
            // Gear first moves Wood to the end. With materials first it leads whatever the key.
            Assert.Equal("Sledge Club Bow Wood", Order(SortKey.Name, true, GroupOrder.GearFirst));
        }
        finally { SortSettings.Key = SortKey.Type; SortSettings.Descending = false; SortSettings.Groups = GroupOrder.MaterialsFirst; }
    }

    [Fact]
    public void ReorganizeFillsAssignedChestsThenGivesEachCategoryItsOwnAnyChestAndRefusesWhenItCannotFit()
    {
        // A selection is a bit mask with one bit per category.
        var wood = new CategorySelection(1 << (int)Category.Wood);
        Inventory assigned = Chest(2, 1, Item("Stone", 50, 0, 0), Item("CopperOre", 5, 1, 0)),
                  small = Chest(1, 1, Item("Wood", 30)), large = Chest(2, 1, Item("Wood", 30, 0, 0), Item("Stone", 20, 1, 0));
        // The Wood-only chest takes all 60 Wood (50 + 10) and gives up its Stone and ore. The ore
        // then takes small and the 70 Stone takes large as 50 + 20.
        ChestOrganizer.Reorganize(new[] { assigned, small, large }, new Dictionary<Inventory, CategorySelection> { [assigned] = wood });
        Assert.Equal("Wood 50 (0, 0), Wood 10 (1, 0)", Show(assigned));
        Assert.Equal("CopperOre 5 (0, 0)", Show(small));
        Assert.Equal("Stone 50 (0, 0), Stone 20 (1, 0)", Show(large));

        Inventory woodOnly = Chest(1, 1, Item("Stone", 5)), any = Chest(1, 1, Item("CopperOre", 3));
        // Stone fits neither the Wood-only chest nor the one slot left after the ore, so
        // Reorganize throws and both chests stay unchanged.
        var error = Assert.Throws<InvalidOperationException>(() =>
            ChestOrganizer.Reorganize(new[] { woodOnly, any }, new Dictionary<Inventory, CategorySelection> { [woodOnly] = wood }));
        Assert.StartsWith("Not enough matching chest space.", error.Message);
        Assert.Equal("Stone 5 (0, 0)", Show(woodOnly));
        Assert.Equal("CopperOre 3 (0, 0)", Show(any));
    }

    [Fact]
    public void BatchPassesAConservingMoveAndRestoresEverythingWhenItemsGoMissing()
    {
        ItemDrop.ItemData wood = Item("Wood", 20, 0, 0), stone = Item("Stone", 10, 1, 0), chestWood = Item("Wood", 45, 0, 0);
        Inventory bag = Chest(2, 1, wood, stone), chest = Chest(2, 1, chestWood);
        // The bag is listed twice for the same batch.
        var batch = new InventoryBatch(new[] { bag, chest, bag });
        InventoryRules.Move(bag, chest, wood, 20);
        // Moving 20 Wood keeps every total, so Validate passes and both inventories count as
        // changed.
        batch.Validate();
        Assert.True(batch.Changed(bag));
        Assert.True(batch.Changed(chest));

        // Dropping Stone from 10 to 4 loses 6 items and fails the check. Restore then puts back
        // the original item objects, stacks and slots, and clears Changed.
        stone.m_stack = 4;
        Assert.Equal("Item conservation check failed", Assert.Throws<InvalidOperationException>(batch.Validate).Message);
        batch.Restore();
        Assert.Equal(new[] { wood, stone }, bag.GetAllItems());
        Assert.Equal(new[] { chestWood }, chest.GetAllItems());
        Assert.Equal("Wood 20 (0, 0), Stone 10 (1, 0)", Show(bag));
        Assert.Equal("Wood 45 (0, 0)", Show(chest));
        Assert.False(batch.Changed(bag) || batch.Changed(chest));
    }

    [Fact]
    public void MoveFillsExistingStacksBeforeAFreeSlotAndSplitsWhatIsAsked()
    {
        ItemDrop.ItemData wood = Item("Wood", 20), stone = Item("Stone", 30, 1, 0);
        Inventory bag = Chest(2, 1, wood, stone), chest = Chest(3, 1, Item("Wood", 45, 0, 0), Item("Wood", 48, 2, 0));
        // Of 20 Wood, 5 top up the 45 and 2 top up the 48. The last 13 move as the same object
        // into the free slot (1, 0).
        Assert.Equal(20, InventoryRules.Move(bag, chest, wood, 20));
        Assert.Equal("Wood 50 (0, 0), Wood 50 (2, 0), Wood 13 (1, 0)", Show(chest));
        Assert.Same(wood, chest.GetAllItems()[2]);
        // The chest has no free slot, so nothing moves. With the last argument false even an empty
        // one-slot chest takes nothing.
        Assert.Equal(0, InventoryRules.Move(bag, chest, stone, 10));
        Assert.Equal(0, InventoryRules.Move(bag, Chest(1, 1), stone, 10, false));
        var other = Chest(2, 1);
        // Sending 10 of 30 Stone splits the stack: 20 stay in the bag's slot and 10 start at (0,
        // 0).
        Assert.Equal(10, InventoryRules.Move(bag, other, stone, 10));
        Assert.Equal("Stone 20 (1, 0)", Show(bag));
        Assert.Equal("Stone 10 (0, 0)", Show(other));
        stone.m_equipped = true;
        // An equipped stack moves nothing.
        Assert.Equal(0, InventoryRules.Move(bag, other, stone, 10));
    }

    [Fact]
    public void MarkedStacksGoInContentOrderToAssignedThenAnyChestsAndPartsStayWhenFull()
    {
        ItemDrop.ItemData wood = Item("Wood", 40, 0, 0), stone = Item("Stone", 30, 1, 0), ore = Item("CopperOre", 12, 2, 0),
                          club = Item("Club", 1, 3, 0);
        club.m_equipped = true;
        Inventory bag = Chest(4, 1, wood, stone, ore, club), near = Chest(2, 1, Item("Stone", 45)),
                  ores = Chest(1, 1, Item("CopperOre", 45)), far = Chest(1, 1, Item("Wood", 5));
        // Each marked stack maps to the amount to send. Sending follows the bag's order, not this
        // dictionary's.
        var marks = new Dictionary<ItemDrop.ItemData, int> { [club] = 1, [ore] = 12, [stone] = 10, [wood] = 40 };
        var moved = InventoryRules.TransferMarked(bag, new[] { near, ores, far }, marks,
            new Dictionary<Inventory, CategorySelection> { [ores] = new CategorySelection(1 << (int)Category.Ore) });
        // The equipped Club stays and is left out of the result. Wood 40 tops far's 5 up to 45.
        // Stone fills near's 45 to 50 and then its free slot with 5. Ore tops the Ore chest up to
        // 50 with 5 and leaves 7 in the bag.
        Assert.Equal(new Dictionary<ItemDrop.ItemData, int> { [wood] = 40, [stone] = 10, [ore] = 5 }, moved);
        Assert.Equal("Stone 20 (1, 0), CopperOre 7 (2, 0), Club 1 (3, 0)", Show(bag));
        Assert.Equal("Stone 50 (0, 0), Stone 5 (1, 0)", Show(near));
        Assert.Equal("CopperOre 50 (0, 0)", Show(ores));
        Assert.Equal("Wood 45 (0, 0)", Show(far));
    }
}
