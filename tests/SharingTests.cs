/*
 * Sharing tests at two levels. Full game sessions check that a builder can share a chest through
 * the F6 list and copy that list to nearby chests, and that the other player then crafts from it.
 * Direct calls check how SharingNames keeps learned player names. That store is static, so those
 * tests run inside a throwaway config root and reset the store before and after.
 */
using System;
using System.IO;
using System.Linq;
using EasyCraftAndBuildFromOwnChests;
using Xunit;

namespace EasyCraftAndBuildFromOwnChests.Tests;

public class SharingTests
{
    // Cara's chest is listed first, so a wrongly granted chest would be spent before Box.
    const string World = "item Wood\nitem Club type OneHandedWeapon\nplayer 101 Astrid at 0 0 0\nplayer 202 Bjorn at 4 0 0\n" +
        "player 303 Cara at 8 0 0\nchest CaraChest at -3 0 0 by 303 : Wood 40\nchest Box at 3 0 0 by 101 : Wood 10\n" +
        "station Workbench at 2 0 0\nrecipe Club at Workbench : Wood 6\n";

    [Fact]
    public void BuilderSharesChestWithF6AndTheOtherPlayerCraftsFromIt()
    {
        // All three players exist, but only Astrid, character 101, built Box.
        using var game = new GameSession(World);
        game.Run("hover Box");
        game.Run("key F6");
        game.Run("click Bjorn");
        game.Run("key F5");
        var screen = game.Run("ui");
        Assert.Contains("Chest sharing", screen);
        Assert.Contains("[[✓] Bjorn", screen);
        Assert.Contains("Saved. Crafting access updated.", screen);
        // The saved member list is written to the chest's network data under Bjorn's character
        // number.
        Assert.Contains("\"members\":[\"202\"]", game.Run("zdo Box"));
        game.Run("key Escape");

        // The session switches to Bjorn, 202, for the rest of the test.
        game.Run("as 202");
        Assert.Contains("Crafting access: shared with you", game.Run("hover Box"));
        Assert.DoesNotContain("shared with you", game.Run("hover CaraChest"));
        game.Run("at Workbench");
        game.Run("recipe Club");
        game.Run("craft");
        Assert.Contains("Club x1", game.Run("inv"));
        // Box drops from 10 to 4, paying all 6 wood for the Club.
        Assert.Contains("Wood x4", game.Run("inv Box"));
        // CaraChest is untouched, so the 40 wood in a chest never shared with Bjorn was not spent.
        Assert.Contains("Wood x40", game.Run("inv CaraChest"));
    }

    [Fact]
    public void CopyAndApplyGivesTheListToOwnChestsWithinTheRadiusOnly()
    {
        // All three chests are Astrid's, at 3, 8 and 15 m along one axis.
        using var game = new GameSession("player 101 Astrid at 0 0 0\nplayer 202 Bjorn at 4 0 0\nchest Box at 3 0 0 by 101\n" +
                                         "chest Near at 8 0 0 by 101\nchest Far at 15 0 0 by 101\n");
        game.Run("hover Box");
        game.Run("key F6");
        game.Run("click bjorn");
        game.Run("key F5");
        game.Run("click Copy & apply");
        game.Run("click Copy this list");
        game.Run("click 10 m");
        game.Run("click Apply");
        // Only one chest changed. Far is outside 10 m whether the distance is measured from Astrid
        // at 0 or from Box at 3.
        Assert.Contains("Finished: 1 changed", game.Run("ui"));
        Assert.Contains("\"members\":[\"202\"]", game.Run("zdo Near"));
        // Far gets no sharing entry at all, not even an empty one.
        Assert.DoesNotContain("easycraft_sharing", game.Run("zdo Far"));
    }

    static string NamesFile => Path.Combine(BepInEx.Paths.ConfigPath, "EasyCraftPlayers", "known-names-v1.txt");

    /// <summary>
    /// Each test gets its own temporary config root. The static name store is reset on both sides,
    /// and the root is deleted even when the test fails.
    /// </summary>
    static void InFreshConfig(Action test)
    {
        var root = Path.Combine(Path.GetTempPath(), "ecb-names-" + Guid.NewGuid().ToString("N"));
        BepInEx.Bootstrap.Chainloader.Initialize(root);
        SharingNames.Reset();
        try { test(); }
        finally { SharingNames.Reset(); Directory.Delete(root, true); }
    }

    [Fact]
    public void NamesAreSavedReadBackAndTakenFromTheBakWhenTheFileIsUnreadable() => InFreshConfig(() =>
    {
        SharingNames.Observe("202", "Bjorn");
        // This name is a placeholder, so it is never stored.
        SharingNames.Observe("303", "Unknown player");
        SharingNames.Save();
        SharingNames.Observe("202", "Bjorn Ironside");
        // The second save moves the earlier file, which still says Bjorn, to the .bak copy.
        SharingNames.Save();
        Assert.True(File.Exists(NamesFile + ".bak"));

        SharingNames.Reset();
        // Only 202 comes back after reloading, with its newest name. The placeholder for 303 was
        // never kept.
        Assert.Equal(new[] { "202:Bjorn Ironside" }, SharingNames.People().Select(p => p.key + ":" + p.name));
        Assert.Equal("Bjorn Ironside", SharingNames.Resolve("202", "Someone"));

        // The main file now holds an entry that cannot be decoded, so reading falls back to the
        // .bak copy from the first save.
        File.WriteAllText(NamesFile, "202\tnot base64!\n");
        SharingNames.Reset();
        Assert.Equal("Bjorn", SharingNames.Resolve("202", "Someone"));
    });

    [Fact]
    public void RealRejectsBlankAndPlaceholderNamesSoTheyNeverReplaceAStoredName() => InFreshConfig(() =>
    {
        // Placeholder names are matched without regard to letter case, and a blank name is
        // rejected too.
        Assert.True(SharingNames.Real("22", "Bo"));
        Assert.False(SharingNames.Real("22", " "));
        Assert.False(SharingNames.Real("22", "Player 22 (name not yet known)"));
        Assert.False(SharingNames.Real("22", "UNNAMED player"));
        Assert.False(SharingNames.Real("22", "unknown Player"));

        SharingNames.Observe("22", "Bo");
        SharingNames.Observe("22", "Unnamed player");
        SharingNames.Observe("22", "Player 22 (name not yet known)");
        // The later placeholder observations do not overwrite the real name Bo.
        Assert.Equal("Bo", SharingNames.Resolve("22", null));
        Assert.Equal("Player 33 (name not yet known)", SharingNames.Resolve("33", null));
        // Asking about an unknown key returns a generated placeholder but does not add that key to
        // the store.
        Assert.DoesNotContain(SharingNames.People(), p => p.key == "33");
    });
}
