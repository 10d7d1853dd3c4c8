/*
 * This test sets a chest's sort order and categories through the options window. The order goes to
 * the plugin's config file and the categories to the chest's saved data. While a crafting
 * transaction is open the options cannot be changed, and a chest built by another player opens
 * neither window.
 */
using System.IO;
using CleanLoot;
using Xunit;

namespace EasyCraftAndBuildFromOwnChests.Tests;

public class OptionsTests
{
    /// <summary>
    /// Box is built by the local player 1 and Bjorns by player 2.
    /// </summary>
    const string World = "item Wood\nplayer 1 Astrid at 0 0 0\nchest Box at 5 0 0 by 1 : Wood 3\nchest Bjorns at -5 0 0 by 2 : Wood 1\n";

    [Fact]
    public void OptionsSaveTheOrderToTheSettingsAndTheCategoriesToTheChest()
    {
        using var game = new GameSession(World);
        game.Run("open Box");
        // These keys and clicks set name order, Z to A, choose Wood and Ore, confirm the picker
        // and then save.
        game.Run("key F4");
        game.Run("key F6");
        game.Run("key F7");
        game.Run("key F5");
        game.Run("click Wood");
        game.Run("click Ore");
        game.Run("click OK [F5]");
        Assert.Contains("[Set chest category: Wood, Ore F5]", game.Run("ui"));
        game.Run("click OK");
        var ui = game.Run("ui");
        Assert.Contains("Sort: Name · Z to A · Materials first", ui);
        Assert.Contains("Category: Wood, Ore · Nearby sorting: Yes", ui);
        Assert.Contains("Saved · Chest Category: Wood, Ore", ui);
        var zdo = game.Run("zdo Box");
        // The categories are saved under the v2 key, and the v1 key holds −1.
        Assert.Contains("storageCategories.v2 = 5", zdo);
        Assert.Contains("storageCategory.v1 = -1", zdo);
        Assert.Contains("sortingExcluded = False", zdo);
        // The sort order lives in the plugin's .cfg file, not on the chest.
        var settings = File.ReadAllText(Path.Combine(game.Root, "BepInEx", "config", Plugin.Id + ".cfg"));
        Assert.Contains("SortBy = Name", settings);
        Assert.Contains("Descending = true", settings);

        // While a crafting transaction is open the picker stays shut and OK can't be pressed.
        Plugin.Current = new CraftTransaction(Player.m_localPlayer, null);
        try
        {
            game.Run("key F5");
            Assert.DoesNotContain("Chest category", game.Run("ui"));
            game.Run("key F4");
            Assert.Contains("[OK Save and close] (disabled)", game.Run("ui"));
        }
        finally { Plugin.Current = null; }
        game.Run("close");
        // On another player's chest neither the options nor the category picker opens.
        game.Run("open Bjorns");
        game.Run("key F4");
        game.Run("key F5");
        Assert.DoesNotContain("Sorting Options", ui = game.Run("ui"));
        Assert.DoesNotContain("Chest category", ui);
    }
}
