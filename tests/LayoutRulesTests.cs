/*
 * These tests check where the hint box is placed relative to the screen's safe area, the game's
 * own hint box and open panels, keeping a gap of 10. They also check how the sorting options draft
 * steps through keys, direction, group order and exclusion.
 */
using System.Collections.Generic;
using CleanLoot;
using Xunit;

namespace EasyCraftAndBuildFromOwnChests.Tests;

public class LayoutRulesTests
{
    static readonly ScreenBox Safe = new ScreenBox(0, 0, 1000, 800);
    static readonly ScreenBox Native = new ScreenBox(600, 100, 300, 200);

    [Fact]
    public void PlaceSitsAboveTheNativeHintsRightAligned()
    {
        // 200 × 100 right-aligned with the hint box (right edge 900, so x 700), starting 10 past
        // its top edge (100 + 200 + 10 = 310). The first choice scores 0.
        Assert.True(InventoryHintLayout.Place(Safe, Native, new List<ScreenBox>(), 200, 100, 10, out var box, out var score));
        Assert.Equal(new ScreenBox(700, 310, 200, 100), box);
        Assert.Equal(0f, score);
    }

    [Fact]
    public void PlaceAvoidsPanelsAndFailsWhenNothingFits()
    {
        // This panel covers the first spot. The chosen box keeps the gap from the panel and the
        // hint box.
        var panels = new List<ScreenBox> { new ScreenBox(650, 300, 300, 300) };
        Assert.True(InventoryHintLayout.Place(Safe, Native, panels, 200, 100, 10, out var box, out _));
        foreach (var p in panels) Assert.False(InventoryHintLayout.Overlaps(box, p, 10));
        Assert.False(InventoryHintLayout.Overlaps(box, Native, 10));
        // A width of 1200 exceeds the 1000-wide safe area, so placement fails.
        Assert.False(InventoryHintLayout.Place(Safe, Native, panels, 1200, 100, 10, out _, out _));
    }

    [Fact]
    public void TryKeepHoldsTheTopRightCornerOnlyWhileItFitsAndOverlapsNothing()
    {
        var previous = new ScreenBox(700, 310, 200, 100);
        Assert.True(InventoryHintLayout.TryKeep(Safe, Native, new List<ScreenBox>(), previous, 250, 100, 10, out var kept));
        // Keeping the corner at (900, 410) for width 250 gives x 650, y 310.
        Assert.Equal(new ScreenBox(650, 310, 250, 100), kept);
        // Height 120 would bring y to 290, within the gap above the hint box.
        Assert.False(InventoryHintLayout.TryKeep(Safe, Native, new List<ScreenBox>(), previous, 250, 120, 10, out _));
        // This panel reaches x 690 inside the box's span.
        Assert.False(InventoryHintLayout.TryKeep(Safe, Native, new List<ScreenBox> { new ScreenBox(0, 300, 690, 50) }, previous, 250, 100, 10, out _));
        // A box at x 900 with width 200 ends at 1100, past the safe area.
        Assert.False(InventoryHintLayout.TryKeep(Safe, Native, new List<ScreenBox>(), new ScreenBox(900, 700, 200, 100), 200, 100, 10, out _));
    }

    [Fact]
    public void SortingDraftCyclesKeysWithTheirNaturalDirectionAndTogglesTheRest()
    {
        var draft = new SortingDraft(SortKey.Type, false, GroupOrder.MaterialsFirst, false, default);
        // Change(0) steps Type → Name (ascending, "A to Z") → Amount (descending, "High to low").
        // Change(1) flips direction, Change(2) toggles group order, and Change(5) toggles
        // exclusion.
        draft.Change(0);
        Assert.Equal(SortKey.Name, draft.Key); Assert.False(draft.Descending); Assert.Equal("A to Z", draft.Direction);
        draft.Change(0);
        Assert.Equal(SortKey.Amount, draft.Key); Assert.True(draft.Descending); Assert.Equal("High to low", draft.Direction);
        draft.Change(1);
        Assert.False(draft.Descending);
        draft.Change(2);
        Assert.Equal(GroupOrder.GearFirst, draft.Groups);
        draft.Change(2);
        Assert.Equal(GroupOrder.MaterialsFirst, draft.Groups);
        draft.Change(5);
        Assert.True(draft.Excluded);
        Assert.Equal("Any items", draft.CategoryLabel);
    }
}
