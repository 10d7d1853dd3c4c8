/*
 * This test covers sending marked bag stacks to own chests within 80 m. It gives Ores the Ore
 * category and tries to send with nothing marked. It then marks every stack (the quest item
 * refuses), sends, and checks where each stack landed and what stayed. Last, it clears the marks
 * and checks the message when no own chest is in range.
 */
using Xunit;

namespace EasyCraftAndBuildFromOwnChests.Tests;

public class SendTests
{
    [Fact]
    public void MarkedLootGoesToOwnNearbyChestsByCategoryAndExistingStacks()
    {
        using var game = new GameSession("item Wood\nitem Stone\nitem CopperOre\nitem RawMeat type Consumable stack 20\n" +
                                         "item Resin\nitem DragonEgg type Misc quest\nplayer 1 Astrid at 0 0 0\nplayer 2 Bjorn at 4 0 0\n" +
                                         "bag : Wood 40, Stone 30, CopperOre 12, RawMeat 5, Resin 10, DragonEgg 1\n" +
                                         "chest Bj at -3 0 0 by 2 : Wood 2\nchest Box1 at 4 0 0 by 1 size 3x1\n" +
                                         "chest Box2 at 8 0 0 by 1 size 1x1 : Stone 45\nchest Ores at 12 0 0 by 1 size 2x1\n" +
                                         "chest Far at 100 0 0 by 1 : Wood 5\n");
        // Sets Ores to the Ore category, then opens the bag and sends with nothing marked.
        foreach (var command in new[] { "open Ores", "key F5", "click Ore", "key F5", "click OK", "close", "open", "key F9" })
            game.Run(command);
        Assert.Contains("Mark the stacks you want to send first.", game.Run("ui"));
        foreach (var command in new[] { "key F8", "item Wood", "item Stone", "item CopperOre", "item RawMeat", "item Resin", "item DragonEgg" })
            game.Run(command);
        var ui = game.Run("ui");
        // The quest DragonEgg stays unmarked, so 5 stacks are selected.
        Assert.Contains("Equipped and quest items cannot be sent.", ui);
        Assert.Contains("Bag: Wood x40 SEND, Stone x30 SEND, CopperOre x12 SEND, RawMeat x5 SEND, Resin x10 SEND, DragonEgg x1", ui);
        // Clicking RawMeat twice unmarks it and marks it again.
        game.Run("item RawMeat");
        game.Run("item RawMeat");
        Assert.Contains("5 stack(s) selected.", game.Run("ui"));
        // Pressing F8 again ends marking and keeps the marks.
        game.Run("key F8");
        Assert.Contains("Marks kept.", ui = game.Run("ui"));
        Assert.Contains("RawMeat x5 SEND", ui);

        // Wood opens Box1, stone tops up Box2 and then takes a slot in Box1, ore goes to the Ore chest
        // although Box1 is nearer, the meat takes Box1's last slot and the resin finds no room.
        game.Run("key F9");
        game.Run("wait 1");
        ui = game.Run("ui");
        // 87 = 40 Wood + 30 Stone + 12 CopperOre + 5 RawMeat. Stone splits as 5 to Box2 and 25 to
        // Box1.
        Assert.Contains("Sent 87 items to 3 chest(s).", ui);
        Assert.Contains("1 stack(s) left", ui);
        Assert.Contains("Bag: Resin x10 SEND, DragonEgg x1", ui);
        Assert.Contains("items = Wood x40, Stone x25, RawMeat x5", game.Run("zdo Box1"));
        Assert.Contains("items = Stone x50", game.Run("zdo Box2"));
        Assert.Contains("items = CopperOre x12", game.Run("zdo Ores"));
        // Bjorn's chest and Far, 100 m away, are left untouched.
        Assert.Contains("items = Wood x2", game.Run("zdo Bj"));
        Assert.Contains("items = Wood x5", game.Run("zdo Far"));

        // Shift + F8 clears every mark.
        game.Run("key LeftShift F8");
        Assert.DoesNotContain("SEND", game.Run("ui"));
        // From 200 m no chest built by the player is within 80 m.
        game.Run("move 200 0 0");
        foreach (var command in new[] { "key F8", "item Resin", "key F9" })
            game.Run(command);
        Assert.Contains("No available chests built by you within 80 m.", game.Run("ui"));
    }
}
