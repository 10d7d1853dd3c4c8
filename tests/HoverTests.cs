/*
 * These tests check a chest's hover text: title with slots in use, open prompt, builder,
 * crafting-access hint, category, and a contents summary by group. The text is shorter for private
 * chests and tombstones, shows a syncing note for unsynced contents, and changes with a setting.
 * While a chest is hovered the label's font material is swapped, and it is restored afterwards.
 * The tests also check the order ChestBuilder.Resolve tries for a builder's name, and how
 * ChestBuilder.Clean makes names fit to show.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace EasyCraftAndBuildFromOwnChests.Tests;

// What a chest's hover text tells, and the builder-name rules it rests on.
public class HoverTests
{
    const string Players = "item CopperOre\nitem Eitr\nplayer 101 Astrid at 0 0 0\nplayer 202 Bjorn at 4 0 0\n";

    static Container Chest(string name) => Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => c.m_name == name);
    /// <summary>
    /// Reads the hover label's shared material so the swap and its restoration can be compared by
    /// reference.
    /// </summary>
    static Material HoverMaterial => Hud.instance.m_hoverName.fontSharedMaterial;

    [Fact]
    public void HoverTellsBuilderAccessCategoryAndContents()
    {
        using var game = new GameSession(Players + "chest Mine at 3 0 0 by 101 : Wood 10, CopperOre 12\n" +
            "chest Theirs at -3 0 0 by 202 : Wood 4\nchest Locked at -3 0 3 by 202 private : Stone 5\nchest Loot at 0 0 3 : Stone 2\n" +
            "chest Grave at 2 0 2 by 101 tombstone : Wood 1\nchest Remote at 0 0 -5 by 101 peer 3003 : Eitr 6\n" +
            "chest Empty at 0 0 -8 by 101 peer 3003\n");
        var original = HoverMaterial;
        // Contents are named by group, so CopperOre shows as "Ore".
        Assert.Contains("Mine (2/10)\n[E] Open\nBuilt by: Astrid (you)\n[F6] Crafting access\nChest Category: Any items\n2/10 slots\nContains: Wood, Ore\n",
            game.Run("hover Mine"));
        Assert.EndsWith("(chest hover contrast)", HoverMaterial.name);
        Assert.Contains("Built by: Bjorn\nChest Category: Any items\n1/10 slots\nContains: Wood\n", game.Run("hover Theirs"));
        // Locked is private to Bjorn, so the text stops at the builder line with no category or
        // contents.
        Assert.EndsWith("Built by: Bjorn\n", game.Run("hover Locked"));
        // A chest with no recorded builder gets this fallback line.
        Assert.Contains("Built by: World / no recorded builder\n", game.Run("hover Loot"));
        // A tombstone shows only its title and the open prompt.
        Assert.EndsWith("Grave (1/10)\n[E] Open\n", game.Run("hover Grave"));
        // Contents of a chest held by another peer are still summarised, with Eitr shown as
        // "Materials".
        Assert.Contains("1/10 slots\nContains: Materials\n", game.Run("hover Remote"));
        // An empty chest held by another peer shows this note instead of a contents line.
        Assert.Contains("Contents are syncing…", game.Run("hover Empty"));
        game.Run("hover");
        // Clearing the hover puts back the very same material object.
        Assert.Same(original, HoverMaterial);

        game.Run("pad LB");
        Assert.Contains("[LB + A] Crafting access", game.Run("hover Mine"));
        game.Run("set Chests.ShowContentsOnHover false");
        var shown = game.Run("hover Mine");
        Assert.EndsWith("Chest Category: Any items\n", shown);
        Assert.DoesNotContain("slots", shown);
    }

    [Fact]
    public void BuilderNameComesFromLivePlayerThenStoredNameThenMemoryThenHistory()
    {
        using var game = new GameSession(Players + "chest Theirs at -3 0 0 by 202\nchest Gone at 3 0 0 by 303\n");
        var theirs = Chest("Theirs");
        var zdo = theirs.GetComponent<ZNetView>().GetZDO();
        zdo.Set(ChestBuilder.IdKey, 202L); zdo.Set(ChestBuilder.NameKey, "Stored");
        // The live player 202 wins over the stored name "Stored", which is overwritten with
        // "Bjorn".
        Assert.Equal("Bjorn", ChestBuilder.Resolve(theirs.GetComponent<Piece>(), theirs.GetComponent<ZNetView>()));
        Assert.Equal("Bjorn", zdo.GetString(ChestBuilder.NameKey));

        // 303 is not a live player: the stored name counts only under the stored id that matches.
        var gone = Chest("Gone");
        Piece piece = gone.GetComponent<Piece>(); ZNetView view = gone.GetComponent<ZNetView>(); zdo = view.GetZDO();
        // With no stored id the stored name is ignored, and with a mismatched id 999 it is ignored
        // too.
        Assert.Null(ChestBuilder.Resolve(piece, view));
        zdo.Set(ChestBuilder.IdKey, 999L); zdo.Set(ChestBuilder.NameKey, "Wrong");
        Assert.Null(ChestBuilder.Resolve(piece, view));
        zdo.Set(ChestBuilder.IdKey, 303L); zdo.Set(ChestBuilder.NameKey, "Cyra");
        // Once the stored id matches 303, the stored name is used.
        Assert.Equal("Cyra", ChestBuilder.Resolve(piece, view));
        zdo.Set(ChestBuilder.IdKey, 999L); zdo.Set(ChestBuilder.NameKey, "Wrong");
        // The resolved name is remembered, and the stored id is written back as 303 despite the
        // 999 set before.
        Assert.Equal("Cyra", ChestBuilder.Resolve(piece, view));
        Assert.Equal(303L, zdo.GetLong(ChestBuilder.IdKey, 0));

        var history = ZNet.instance.GetWorld().m_playerHistory;
        history.Add(new PlayerHistoryEntry { m_playerID = 303, m_displayName = "Cy <b>R</b>" });
        zdo.Set(ZDOVars.s_creatorIndex, history.Count - 1);
        zdo.Set(ChestBuilder.IdKey, 999L);
        // Clearing the remembered names lets Resolve reach the world's player history.
        ChestBuilder.Clear();
        // The history name is cleaned and marked "(account)".
        Assert.Equal("Cy ‹b›R‹/b› (account)", ChestBuilder.Resolve(piece, view));
    }

    [Fact]
    public void CleanDefusesRichTextFoldsLinesAndCapsAt80()
    {
        // Null, or text that is only whitespace, gives null.
        Assert.Null(ChestBuilder.Clean(" \t\n"));
        Assert.Null(ChestBuilder.Clean(null));
        // Ends are trimmed, tag brackets become ‹ and ›, and each tab, CR or LF becomes a space,
        // so "\r\n" leaves two spaces.
        Assert.Equal("‹color=red›Eve‹/color› the  great", ChestBuilder.Clean("  <color=red>Eve</color>\tthe\r\ngreat \n"));
        // Names longer than 80 characters are cut to 80.
        Assert.Equal(new string('x', 80), ChestBuilder.Clean(new string('x', 100)));
    }
}
