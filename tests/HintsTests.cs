/*
 * One session walks through the inventory hint rows. It checks which rows show, which are
 * disabled, and that clicking a row runs its action: marking, sending, sorting or opening the
 * options. It also checks that key labels follow the last input, keyboard or gamepad.
 */
using Xunit;

namespace EasyCraftAndBuildFromOwnChests.Tests;

public class HintsTests
{
    const string World = "item Wood\nitem Club type OneHandedWeapon\nplayer 1 Astrid at 0 0 0\nbag : Wood 3\n" +
                         "chest Box at 5 0 0 by 1 : Club 1, Wood 4\n";

    [Fact]
    public void HintRowsFollowTheInputAndTheChestAndDoTheirActionWhenClicked()
    {
        using var game = new GameSession(World);
        game.Run("open");
        var ui = game.Run("ui");
        Assert.Contains("[Mark loot F8]", ui);
        // Sending and clearing stay disabled until a stack is marked.
        Assert.Contains("[Send to chest F9] (disabled)", ui);
        Assert.Contains("[Clear marks Shift + F8] (disabled)", ui);
        game.Run("click Mark loot");
        game.Run("item Wood");
        game.Run("click Finish marking");
        game.Run("click Send to chest");
        // Lets time pass so the send has finished before its result is read.
        game.Run("wait 2");
        Assert.Contains("Sent 3 items to 1 chest(s).", game.Run("ui"));
        // The bag's 3 Wood joined the chest's 4.
        Assert.Contains("Wood x7", game.Run("inv Box"));
        // A gamepad press switches every label to pad chords, and a key press switches them back.
        game.Run("pad DpadUp");
        Assert.Contains("[Mark loot LB + RB + A]", game.Run("ui"));
        game.Run("close");
        game.Run("open Box");
        ui = game.Run("ui");
        Assert.Contains("[Sort chest LB + RB + X]", ui);
        Assert.Contains("[Sorting options LB + RB + Start]", ui);
        game.Run("key F1");
        ui = game.Run("ui");
        Assert.Contains("[Sort chest F10]", ui);
        Assert.Contains("[Sort nearby (80 m) Shift + F10]", ui);
        Assert.Contains("[Sorting options F4]", ui);
        game.Run("click Sort chest");
        // Sorting puts the material Wood ahead of the weapon Club.
        Assert.Contains("Chest: Wood x7, Club x1", game.Run("ui"));
        game.Run("click Sorting options");
        Assert.Contains("Sorting Options", game.Run("ui"));
    }
}
