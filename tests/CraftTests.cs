/*
 * These tests drive a game session with text commands. They check that crafting at a station
 * counts and takes materials from the bag first and then from chests, and that changed chests are
 * written to their saved data. They also cover waiting for a chest that another peer holds and
 * rolling everything back when the crafted item cannot be stored. Finally, they check which chests
 * are counted by builder, sharing, range, tombstone and use. Each test describes its world as text
 * and reads the results from shown output, inventory counts and the "zdo" dump.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace EasyCraftAndBuildFromOwnChests.Tests;

// Crafting at a station with materials from the bag and own chests, and the rules it rests on.
public class CraftTests
{
    /// <summary>
    /// Shared world header: three item kinds, players 101 and 202, and a Workbench at x 2. Each
    /// test appends its own bag, chest and recipe lines.
    /// </summary>
    const string Items = "item Wood\nitem Stone\nitem Club type OneHandedWeapon\nplayer 101 Astrid at 0 0 0\nplayer 202 Bjorn at 4 0 0\n" +
        "station Workbench at 2 0 0\n";

    /// <summary>
    /// Reads the local player's inventory on every use instead of keeping a reference from an
    /// earlier moment.
    /// </summary>
    static Inventory Bag => Player.m_localPlayer.GetInventory();
    /// <summary>
    /// Single throws unless exactly one Container has this m_name, so chest names must be unique
    /// within a world.
    /// </summary>
    static Container Chest(string name) => Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => c.m_name == name);
    /// <summary>
    /// Builds the item token from the prefab name, for example "Club" gives "$item_club". The -1
    /// and false go to CountItems unchanged.
    /// </summary>
    static int Count(Inventory inv, string prefab) => inv.CountItems("$item_" + prefab.ToLowerInvariant(), -1, false);

    [Fact]
    public void CraftingTakesTheBagFirstThenOwnChestsAndSavesThem()
    {
        using var game = new GameSession(Items + "bag : Wood 3\nchest Box at 10 0 0 by 101 : Wood 10, Stone 20\n" +
            "recipe Club at Workbench : Wood 6\nrecipe FineWood at Workbench oneof : Wood 4, Stone 8\n");
        // 13 is the bag's 3 Wood plus Box's 10, set against the 6 the Club needs.
        Assert.Contains("Wood  13/6", game.Run("at Workbench"));
        var shown = game.Run("craft");
        Assert.Contains("Crafted Club x1", shown);
        // 13 − 6 leaves 7. The bag's 3 go first, which is why the bag ends with no Wood, and the
        // other 3 come from Box.
        Assert.Contains("Wood  7/6", shown);
        Assert.Equal(1, Count(Bag, "Club"));
        Assert.Equal(0, Count(Bag, "Wood"));
        Assert.Equal(7, Count(Chest("Box").GetInventory(), "Wood"));
        // The dump shows the chest's new contents reached its saved data, not only the live
        // inventory.
        Assert.Contains("items = Wood x7, Stone x20", game.Run("zdo Box"));

        // Two at once of a one-ingredient recipe: 7 Wood is short of 8, so 16 Stone is taken.
        Assert.Contains("Stone  20/16", game.Run("recipe FineWood 2"));
        // The "oneof" recipe is paid from one listed ingredient, so Wood stays at 7 and Stone
        // falls from 20 to 4.
        game.Run("craft");
        Assert.Equal(2, Count(Bag, "FineWood"));
        Assert.Contains("items = Wood x7, Stone x4", game.Run("zdo Box"));
    }

    [Fact]
    public void ChestOfAnotherPeerIsUsedOnceItsOwnerGrantsAccess()
    {
        // Remote belongs to player 101 but is held by peer 3003 with lag 1, so its contents can
        // only be used once that peer hands it over.
        using var game = new GameSession(Items + "chest Remote at 0 0 -15 by 101 peer 3003 lag 1 : Wood 10\nrecipe Club at Workbench : Wood 6\n");
        game.Run("at Workbench");
        var shown = game.Run("craft");
        // The preparing message shows the craft waited for the chest instead of failing at once.
        Assert.Contains("Easy craft: Preparing chest materials…", shown);
        Assert.Contains("Crafted Club x1", shown);
        Assert.Equal(1, Count(Bag, "Club"));
        var zdo = game.Run("zdo Remote");
        // The dump shows the chest's data now held by the local peer, with 10 − 6 = 4 Wood left.
        Assert.Contains("(this peer)", zdo);
        Assert.Contains("items = Wood x4", zdo);
    }

    [Fact]
    public void TransactionPlansTheBagFirstAndRollbackRestoresBagAndChest()
    {
        // The bag is full, so the two crafted clubs cannot be added once its 3 Wood are gone.
        using var game = new GameSession(Items.Replace("item Stone", "item Stone stack 1") +
            "bag : Wood 3, Stone 31\nchest Box at 10 0 0 by 101 : Wood 10\nrecipe Club x 2 at Workbench : Wood 6\n");
        game.Run("at Workbench");
        var box = Plugin.Cache.ByContainer[Chest("Box")];
        // Builds a transaction directly so its plan can be inspected without crafting.
        var plan = new CraftTransaction(Player.m_localPlayer, null);
        plan.Plan(new ResourceKey("$item_wood", -1, true), 6);
        // 6 Wood is split in order: all 3 from the bag, then the missing 3 from Box.
        Assert.Equal(new[] { (Bag, 3), (box.Inventory, 3) }, plan.Debits.Select(d => (d.Inventory, d.Amount)));
        // Sources lists only the chests drawn on, never the bag.
        Assert.Equal(new[] { box }, plan.Sources);
        // 50 Wood is more than the 13 that the bag and Box hold together, so Plan throws.
        Assert.Throws<System.InvalidOperationException>(() => plan.Plan(new ResourceKey("$item_wood", -1, true), 50));

        // After the failed craft every count is back to its start, both live and in the saved
        // dump.
        var shown = game.Run("craft");
        Assert.Contains("Easy craft: Operation cancelled; materials restored.", shown);
        Assert.Equal(0, Count(Bag, "Club"));
        Assert.Equal(3, Count(Bag, "Wood"));
        Assert.Equal(31, Count(Bag, "Stone"));
        Assert.Equal(10, Count(Chest("Box").GetInventory(), "Wood"));
        Assert.Contains("items = Wood x10", game.Run("zdo Box"));
        // No transaction is left open after the rollback.
        Assert.Null(Plugin.Current);
    }

    [Fact]
    public void OnlyOwnOrSharedUsableChestsWithin200MetresCountAndExcludedRecipesUseTheBag()
    {
        using var game = new GameSession(Items + "bag : Wood 1\n" +
            "chest Near at 10 0 0 by 101 : Wood 2\nchest Edge at 199 0 0 by 101 : Wood 4\nchest Far at 201 0 0 by 101 : Wood 50\n" +
            "chest Other at -8 0 0 by 202 : Wood 50\nchest Shared at -8 0 4 by 202 : Wood 8\n" +
            "chest Grave at 5 0 5 by 101 tombstone : Wood 50\nchest Busy at 0 0 8 by 101 inuse : Wood 50\n" +
            "recipe Club at Workbench : Wood 6\n");
        // Shared was built by 202, but its sharing record lists member "101", the local player, so
        // it counts.
        Chest("Shared").GetComponent<ZNetView>().GetZDO().Set(SharingService.DataKey, "{\"owner\":\"202\",\"creator\":202,\"revision\":1,\"members\":[\"101\"]}");
        game.Run("at Workbench");
        // Returns null when a chest counts, and otherwise the reason it is refused.
        string Failure(string name) => Plugin.Cache.AccessFailure(Plugin.Cache.ByContainer[Chest(name)]);
        Assert.Null(Failure("Near"));
        // Edge at 199 m passes and Far at 201 m fails, so the 200 m limit lies between them.
        Assert.Null(Failure("Edge"));
        Assert.Null(Failure("Shared"));
        Assert.Equal("chest outside 200 m range", Failure("Far"));
        Assert.Equal("builder or shared access denied", Failure("Other"));
        Assert.Equal("tombstone excluded", Failure("Grave"));
        Assert.Equal("chest open or busy", Failure("Busy"));
        // 15 = bag 1 + Near 2 + Edge 4 + Shared 8. The 50 Wood in each of Far, Other, Grave and
        // Busy is left out.
        Assert.Contains("Wood  15/6", game.Run("recipe Club"));

        // Listing Club here limits that recipe to the bag: 1 of 6 Wood, so the craft is refused
        // and Near keeps its 2 Wood.
        game.Run("set Compatibility.InventoryOnlyRecipePrefabs Club");
        Assert.Contains("Wood  1/6", game.Run("recipe Club"));
        Assert.Contains("Craft is not available", game.Run("craft"));
        Assert.Equal(2, Count(Chest("Near").GetInventory(), "Wood"));
    }
}
