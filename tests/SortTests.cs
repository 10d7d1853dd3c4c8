/*
 * Tests the CleanLoot sorter inside full game sessions. F10 sorts the open chest, and Shift+F10
 * groups items across nearby chests. Both act only on chests built by the current character, and
 * the results are checked in the UI and in the chests' saved network data.
 */
using System.Linq;
using CleanLoot;
using UnityEngine;
using Xunit;

namespace EasyCraftAndBuildFromOwnChests.Tests;

public class SortTests
{
    [Fact]
    public void F10SortsTheOpenOwnChestIntoFullStacksAndLeavesAnotherBuildersChest()
    {
        // Box belongs to player 1 and Bjorns to player 2. Its 50 wood is split by hand below.
        using var game = new GameSession("item Wood\nitem Stone\nitem Club type OneHandedWeapon\nplayer 1 Astrid at 0 0 0\n" +
                                         "player 2 Bjorn at 4 0 0\nchest Box at 5 0 0 by 1 : Club 1, Wood 50, Wood 20, Stone 7\n" +
                                         "chest Bjorns at -5 0 0 by 2 : Stone 3, Wood 2\n");
        // The player split the full wood stack by hand: 35 stay, 15 went to the last free slot.
        var box = Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => c.m_name == "Box").GetInventory();
        // Picks the 50-wood stack and lowers it to 35. The clone takes the other 15.
        var wood = box.GetAllItems().First(i => i.m_stack == 50);
        var split = wood.Clone();
        wood.m_stack = 35; split.m_stack = 15; split.m_gridPos = new Vector2i(4, 0);
        box.GetAllItems().Add(split);
        // The inventory is told it changed, so the session sees the extra stack.
        box.Changed(false, false);
        // The listing follows grid position, so the 15 split off to slot 4 comes last.
        Assert.Contains("Club x1\n  Wood x35\n  Wood x20\n  Stone x7\n  Wood x15", game.Run("open Box"));
        game.Run("key F10");
        var ui = game.Run("ui");
        // The 35 and 15 stacks merge back into one 50. With Wood 20, Stone 7 and Club 1 that makes
        // four stacks.
        Assert.Contains("Chest: Wood x50, Wood x20, Stone x7, Club x1", ui);
        Assert.Contains("Sorted 4 stacks in 1 chest(s).", ui);
        Assert.Contains("items = Wood x50, Wood x20, Stone x7, Club x1", game.Run("zdo Box"));

        game.Run("close");
        game.Run("open Bjorns");
        game.Run("key F10");
        // The chest built by player 2 is refused, and its contents stay as they were.
        Assert.Equal("Open a chest built by this character to sort.", LootController.Status);
        Assert.Contains("items = Stone x3, Wood x2", game.Run("zdo Bjorns"));
    }

    [Fact]
    public void ShiftF10GroupsOwnNearbyChestsByCategoryOrLeavesThemAsTheyWereWhenTheyCannotFit()
    {
        // A holds 3 slots and B and R hold 2 each. R sits 15 m away and belongs to peer 3003 with
        // lag. Ex, the far chest and Bjorn's chest must stay untouched.
        using var game = new GameSession("item Wood\nitem Stone\nitem CopperOre\nitem Copper\nitem Club type OneHandedWeapon\n" +
                                         "item Amber value 5\nplayer 1 Astrid at 0 0 0\nplayer 2 Bjorn at 4 0 0\n" +
                                         "chest A at 5 0 0 by 1 size 3x1 : Wood 20, Club 1, Amber 2\n" +
                                         "chest B at 10 0 0 by 1 size 2x1 : Stone 7, Copper 3\n" +
                                         "chest R at 0 0 -15 by 1 peer 3003 lag 1 size 2x1 : Wood 4, CopperOre 4\n" +
                                         "chest Ex at -10 0 0 by 1 : Stone 1\nchest Far at 100 0 0 by 1 : Wood 5\n" +
                                         "chest Bj at -5 0 0 by 2 : Wood 2\n");
        // This setup leaves Ex out of the nearby sort and sets A to accept only wood. The later
        // counts and Ex's unchanged contents show this.
        foreach (var command in new[] { "open Ex", "key F4", "key F11", "click OK", "close", "open A", "key F5", "click Wood", "key F5", "click OK" })
            game.Run(command);
        game.Run("key LeftShift F10");
        var ui = game.Run("ui");
        Assert.Contains("Sort all nearby chests?", ui);
        // Three chests qualify: A, B and R. Ex is left out, Far is 100 m away and Bj belongs to
        // player 2.
        Assert.Contains("Eligible chests: 3", ui);
        game.Run("key Escape");
        // Escape closes the prompt without sorting, and the plain chest view returns.
        Assert.DoesNotContain("Sort all nearby chests?", ui = game.Run("ui"));
        Assert.Contains("[Sort chest F10]", ui);

        // A takes wood only; the five other kinds can't fit in the four slots of B and R.
        game.Run("key LeftShift F10");
        game.Run("click Sort all");
        Assert.Contains("Checking chest access…", game.Run("ui"));
        game.Run("click Take all");
        // Clicking Take all while access is being checked leaves the bag empty.
        Assert.Contains("Bag (0/32)", game.Run("inv"));
        game.Run("wait 2");
        Assert.Contains("Stopped: Not enough matching chest space. Free matching slots or set a chest to Any items; contents unchanged.", game.Run("ui"));
        Assert.Contains("items = Wood x20, Club x1, Amber x2", game.Run("zdo A"));
        Assert.Contains("Wood x4\n  CopperOre x4", game.Run("inv R")); // merged into A's wood before the check failed, then restored

        // A is still open, so its filter is switched to Any items before the sort is run again.
        foreach (var command in new[] { "key F5", "click Any items", "key F5", "click OK", "key LeftShift F10", "click Sort all", "wait 2" })
            game.Run(command);
        // Six stacks now fit across three chests. A takes wood 20+4=24 and Stone 7, B takes
        // CopperOre 4 and Copper 3, and R takes Club 1 and Amber 2.
        Assert.Contains("Grouped 6 stacks in 3 chest(s).", game.Run("ui"));
        Assert.Contains("items = Wood x24, Stone x7", game.Run("zdo A"));
        Assert.Contains("items = CopperOre x4, Copper x3", game.Run("zdo B"));
        var remote = game.Run("zdo R");
        // Writing to R made this peer the owner of its network data.
        Assert.Contains("(this peer)", remote);
        Assert.Contains("items = Club x1, Amber x2", remote);
        Assert.Contains("items = Stone x1", game.Run("zdo Ex"));
        Assert.Contains("items = Wood x5", game.Run("zdo Far"));
        Assert.Contains("items = Wood x2", game.Run("zdo Bj"));
    }
}
