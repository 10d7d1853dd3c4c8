/*
 * Runs a scripted game session through text commands to check that hammer placement charges a
 * piece's cost from the bag first, then from the player's own chests, and only once. Each test
 * builds its world from a script of items, a player, a bag, owned chests and pieces. It then runs
 * commands such as hammer, place, ui, zdo, hover and wait, and compares inventory counts, ZDO text
 * and messages.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace EasyCraftAndBuildFromOwnChests.Tests;

// Building with the hammer paid from the bag and own chests, and the rules it rests on.
public class BuildTests
{
    /// <summary>
    /// Chests written "by 101" belong to this player, Astrid.
    /// </summary>
    const string Start = "item Wood\nitem Stone\nplayer 101 Astrid at 0 0 0\n";

    static Inventory Bag => Player.m_localPlayer.GetInventory();
    /// <summary>
    /// Items are looked up as "$item_" plus the lower-cased prefab, so "Wood" becomes "$item_wood".
    /// </summary>
    static int Count(Inventory inv, string prefab) => inv.CountItems("$item_" + prefab.ToLowerInvariant(), -1, false);
    static Inventory Chest(string name) =>
        UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => c.m_name == name).GetInventory();

    [Fact]
    public void PlacingPaysFromBagThenOwnChestOnceAndShowsWhatIsAvailable()
    {
        using var game = new GameSession(Start + "bag : Wood 1\nchest Box at 10 0 0 by 101 : Wood 10\n" +
            "piece WoodWall : Wood 2\npiece Gate : Wood 10\npiece WoodChest chest 5x2 : Wood 3\n");
        // Gate costs 10 and is enabled because 11 Wood can be reached: 1 in the bag plus 10 in
        // Box.
        Assert.Contains("[Gate]\n", game.Run("hammer"));
        Assert.Contains("Available — Wood: 11", game.Run("ui"));

        // WoodWall costs 2: the bag's single Wood goes first, then one comes from Box, leaving 0
        // and 9.
        Assert.Contains("Placed WoodWall at (3.00, 0.00, 3.00)", game.Run("place WoodWall 3 0 3"));
        Assert.Equal(0, Count(Bag, "Wood"));
        Assert.Equal(9, Count(Chest("Box"), "Wood"));
        Assert.Contains("items = Wood x9", game.Run("zdo Box"));
        var ui = game.Run("ui");
        Assert.Contains("Available — Wood: 9", ui);
        // With only 9 Wood left, Gate (cost 10) is now shown disabled.
        Assert.Contains("[Gate] (disabled)", ui);

        // WoodChest costs 3, all from Box (9 to 6), and the new chest stores its builder's name in
        // its ZDO.
        game.Run("place WoodChest 6 0 6");
        Assert.Contains("easycraft_builder_name_v1 = Astrid", game.Run("zdo WoodChest"));
        Assert.Contains("Built by: Astrid (you)", game.Run("hover WoodChest"));
        Assert.Equal(6, Count(Chest("Box"), "Wood"));
    }

    [Fact]
    public void FailedPlacementLeavesInventoriesAsTheyWere()
    {
        // Remote is tied to peer 3003 with lag 2, so its contents are not usable at once and the
        // first WoodWall is refused until "wait 3" has run.
        using var game = new GameSession(Start + "bag : Wood 1, Stone 5\nchest Remote at 0 0 -15 by 101 peer 3003 lag 2 : Wood 10\n" +
            "piece WoodWall : Wood 2, Stone 1\npiece Tower : Wood 30\n");
        game.Run("hammer");
        // Tower needs 30 Wood, but only 11 exist in total.
        Assert.Contains("Missing requirements", game.Run("place Tower 3 0 3"));
        Assert.Contains("Easy craft: Preparing chest materials. Place again in a moment.", game.Run("place WoodWall 3 0 3"));
        Assert.Null(Player.m_localPlayer.m_lastPlaced);
        Assert.Equal((1, 5), (Count(Bag, "Wood"), Count(Bag, "Stone")));
        Assert.Contains("items = Wood x10", game.Run("zdo Remote"));

        game.Run("wait 3");
        Assert.Contains("Placed WoodWall", game.Run("place WoodWall 3 0 3"));
        // After the wait, Wood comes 1 from the bag and 1 from Remote (10 to 9), and Stone drops
        // from 5 to 4.
        Assert.Equal((0, 4), (Count(Bag, "Wood"), Count(Bag, "Stone")));
        Assert.Contains("items = Wood x9", game.Run("zdo Remote"));
    }

    [Fact]
    public void ReceiptTakesTheGamesOwnChargeOnceAndRefusesASecond()
    {
        // The finally block sets the plugin's private static faulted flag back to false, so this
        // test cannot leave it set for later tests in the same process.
        var faulted = typeof(Plugin).GetField("faulted", BindingFlags.NonPublic | BindingFlags.Static);
        try
        {
            using var game = new GameSession(Start + "bag : Wood 1, Stone 5\nchest Box at 10 0 0 by 101 : Wood 10\npiece WoodWall : Wood 2, Stone 1\n");
            game.Run("hammer");
            var me = Player.m_localPlayer;
            var piece = me.GetSelectedPiece();
            // This opens by hand the placement scope that a placement normally runs in, and the
            // finally closes it through FinishPlacement.
            Plugin.PlacementScope++;
            try
            {
                Plugin.PlaceWithResources(me, piece, new Vector3(3, 0, 3), Quaternion.identity, true, false);
                // This plays the game's own charge after placing: 1 bag Wood, 1 chest Wood and 1
                // Stone give (0, 4, 9).
                Plugin.ConsumeBuilding(me, piece.m_resources, 0, -1, 1);
                Assert.Equal((0, 4, 9), (Count(Bag, "Wood"), Count(Bag, "Stone"), Count(Chest("Box"), "Wood")));
                // Charging again for the same placement must throw and leave every count
                // unchanged.
                Assert.Throws<InvalidOperationException>(() => Plugin.ConsumeBuilding(me, piece.m_resources, 0, -1, 1));
                Assert.Equal((0, 4, 9), (Count(Bag, "Wood"), Count(Bag, "Stone"), Count(Chest("Box"), "Wood")));
                Assert.Contains("prevented a second charge", game.Output.ToString());
            }
            finally { Plugin.FinishPlacement(null); }
        }
        finally { faulted.SetValue(null, false); }
    }
}
