/*
 * Checks settings by driving a scripted game session with text commands and reading back its
 * screens, inventories and config files. The first test turns General.Enabled off and on at
 * runtime and checks chest use on hover, the hammer and crafting. The second seeds the config
 * folder with an old sorter file before start. It checks that the file is imported once and that
 * the plugin's own saved choice wins over it after a restart.
 */
using System.IO;
using Xunit;

namespace EasyCraftAndBuildFromOwnChests.Tests;

public class SettingsTests
{
    [Fact]
    public void EnabledFalseStopsChestUseAndTrueResumesIt()
    {
        // Player 1 builds Box, which holds 20 wood. The bag holds 2 more, and the Club recipe
        // needs 6.
        using var game = new GameSession("item Wood\nitem Club type OneHandedWeapon\nplayer 1 Astrid at 0 0 0\nbag : Wood 2\n" +
                                         "chest Box at 5 0 0 by 1 : Wood 20\nstation Workbench at 2 0 0\nrecipe Club at Workbench : Wood 6\n" +
                                         "piece WoodWall : Wood 4\n");
        // The setting is changed while the session runs, so the test shows the switch takes effect
        // without a restart.
        game.Run("set General.Enabled false");
        Assert.DoesNotContain("Built by", game.Run("hover Box"));
        Assert.Contains("[WoodWall] (disabled)", game.Run("hammer"));
        game.Run("hammer");
        game.Run("at Workbench");
        game.Run("recipe Club");
        // While disabled, the chest's 20 wood does not count, and the 2 bag wood cannot cover the
        // 6 needed.
        Assert.Contains("Craft is not available", game.Run("craft"));
        game.Run("set General.Enabled true");
        Assert.Contains("Built by: Astrid (you)", game.Run("hover Box"));
        game.Run("at Workbench");
        game.Run("recipe Club");
        game.Run("craft");
        Assert.Contains("Club x1", game.Run("inv"));
        // Box drops from 20 to 16, so 4 came from the chest and the bag's 2 wood covered the rest
        // of the 6.
        Assert.Contains("Wood x16", game.Run("inv Box"));
    }

    [Fact]
    public void OldSorterSettingsAreImportedOnceAndOwnSettingsSurviveARestart()
    {
        const string World = "player 1 Astrid at 0 0 0\nchest Box at 5 0 0 by 1 : Wood 3\n";
        string Old(string key) => "[Sorting]\nSortBy = " + key + "\nDescending = true\nGroupOrder = GearFirst\n";
        string saved;
        // The callback gets the config folder before the session starts, so the old sorter file is
        // already there when the plugin loads.
        using (var game = new GameSession(World, dir => { Directory.CreateDirectory(dir); File.WriteAllText(Path.Combine(dir, "valheim.cleanloot.cfg"), Old("Amount")); }))
        {
            game.Run("open Box");
            // Amount, Descending and GearFirst from the old file all show up in the sort line.
            Assert.Contains("Sort: Amount · High to low · Gear first", game.Run("ui"));
            game.Run("key F4");
            game.Run("key F6");
            game.Run("key F4");
            // The plugin's own config sits under BepInEx/config and is named after Plugin.Id.
            saved = File.ReadAllText(Path.Combine(game.Root, "BepInEx", "config", Plugin.Id + ".cfg"));
            Assert.Contains("CleanLootPreferencesImported = true", saved);
            // After the key presses, the saved file has both the import flag and a sort key that
            // differs from the imported Amount.
            Assert.Contains("SortBy = Quality", saved);
        }
        // The restart reuses the saved config and adds a fresh old file with a different key,
        // Name.
        using (var game = new GameSession(World, dir =>
               {
                   Directory.CreateDirectory(dir);
                   File.WriteAllText(Path.Combine(dir, Plugin.Id + ".cfg"), saved);
                   File.WriteAllText(Path.Combine(dir, "valheim.cleanloot.cfg"), Old("Name"));
               }))
        {
            game.Run("open Box");
            // Quality stays and Name is ignored, because the stored import flag stops a second
            // import.
            Assert.Contains("Sort: Quality · High to low · Gear first", game.Run("ui"));
        }
    }
}
