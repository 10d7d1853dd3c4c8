using System.Linq;
using UnityEngine;
using Xunit;

namespace EasyCraftAndBuildFromOwnChests.Tests;

// Filling processing stations from own chests through the machine menu, and the rule it rests on
// that MachineRulesTests does not cover: a debit that fails sends nothing to the station.
public class StationTests
{
    const string World = "item CopperOre\nitem Copper\nitem Coal\nplayer 101 Astrid at 0 0 0\nbag : Wood 3\n" +
        "chest Box at 10 0 0 by 101 : CopperOre 12, Coal 5\n" +
        "smelter Smelter1 at 3 0 3 ore CopperOre>Copper fuel Coal maxore 10 maxfuel 20\n";
    // Forty more own chests in reach, one ore each: more chests than one frame's refresh budget.
    static readonly string ManyChests = World + string.Concat(Enumerable.Range(0, 40).Select(i => $"chest Ore{i} at {i % 8} 0 {8 + i / 8} by 101 : CopperOre 1\n"));

    static Container Box => Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => c.m_name == "Box");
    static Smelter Smelter => Object.FindObjectsByType<Smelter>(FindObjectsSortMode.None).Single();
    static int Count(Inventory inv, string prefab) => inv.CountItems("$item_" + prefab.ToLowerInvariant(), -1, false);

    [Fact]
    public void MachineMenuOpensAndMaxLoadsTheSmelterFromAnOwnChest()
    {
        using var game = new GameSession(ManyChests);
        game.Run("use Smelter1");
        var menu = game.Run("ui");
        Assert.Contains("Smelter1 — Materials\nLoaded: 0 / 10   ·   Can add: 10\n", menu);
        Assert.Contains("[CopperOre 52]\n[+1]\n[+5]\n[+10]\n[Max]\n", menu);

        game.Run("click Max");
        game.Run("wait 1");
        var loaded = game.Run("ui");
        Assert.Contains("Loaded: 10 / 10   ·   Can add: 0\nAdded ", loaded);
        Assert.Equal(10, Smelter.GetQueueSize());
        Assert.Equal(2, Count(Box.GetInventory(), "CopperOre"));
        Assert.Contains("items = CopperOre x2, Coal x5", game.Run("zdo Box"));

        game.Run("key Return");
        Assert.Contains("The station is full.", game.Run("ui"));
        Assert.Equal(10, Smelter.GetQueueSize());
        game.Run("key Escape");
        Assert.DoesNotContain("Smelter1 — Materials", game.Run("ui"));
        Assert.Contains("(42 CopperOre left in chests)", game.Run("hover Smelter1"));
    }

    [Fact]
    public void DebitThatFailsSendsNothingToTheStation()
    {
        using var game = new GameSession(World);
        Assert.Contains("(12 CopperOre left in chests)", game.Run("hover Smelter1"));
        var me = Player.m_localPlayer;
        var items = Box.GetInventory().GetAllItems();
        var ore = items.Single(i => i.m_shared.m_name == "$item_copperore");
        var coal = items.Single(i => i.m_shared.m_name == "$item_coal");
        // Someone opens the chest after the cache counted it: its stacks can no longer be debited.
        Box.SetInUse(true);

        // By name (fuel: HaveItem counts the cached chest, RemoveItem(name) must debit it) and by exact chest stack (ore).
        var error = Assert.Throws<ProcessorDebitException>(() => Smelter.OnAddFuel(Smelter.m_addWoodSwitch, me, coal));
        Assert.True(ProcessorDebitException.WasNotDispatched(error));
        Assert.Throws<ProcessorDebitException>(() => Smelter.OnAddOre(Smelter.m_addOreSwitch, me, ore));

        Assert.Equal(0f, Smelter.GetFuel());
        Assert.Equal(0, Smelter.GetQueueSize());
        Assert.Equal(12, ore.m_stack);
        Assert.Equal(5, coal.m_stack);
        Assert.Contains("items = CopperOre x12, Coal x5", game.Run("zdo Box"));
        Assert.Null(Plugin.Current);
        Assert.Contains("Station interaction failed", game.Output.ToString());
    }
}
