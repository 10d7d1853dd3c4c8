/*
 * Checks that starting the loader brings up both plugins with their log lines, patches and config
 * file, and that ending the session removes every Harmony patch and clears the running flag.
 */
using System.Linq;
using CleanLoot;
using HarmonyLib;
using Xunit;

namespace EasyCraftAndBuildFromOwnChests.Tests;

public class StartTests
{
    const string World = "player 1 Astrid at 0 0 0\nchest Box at 5 0 0 by 1 : Wood 3\n";

    [Fact]
    public void LoaderStartsThePluginWithEveryPatchInstalledAndQuitRemovesThem()
    {
        using (var game = new GameSession(World))
        {
            var log = game.Output.ToString();
            // The startup log has no incompatibility line, so no layout check failed.
            Assert.Contains("Easy Craft & Build from own chests 0.7.19: ", log);
            Assert.Contains("Inventory sorting loaded: ", log);
            Assert.DoesNotContain("Incompatible game/mod layout", log);
            Assert.True(Plugin.Running);
            Assert.True(LootController.Ready);
            // Each target listed by Patches has a transpiler owned by this plugin.
            foreach (var target in Patches.Targets())
                Assert.Contains(Harmony.GetPatchInfo(target).Transpilers, p => p.owner == Plugin.Id);
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(LootController.Id));
            // Starting alone creates the plugin's config file.
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(game.Root, "BepInEx", "config", Plugin.Id + ".cfg")));
        }
        // Once the session is disposed, no patched method keeps any owner, from either plugin.
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Any());
        Assert.False(Plugin.Running);
    }
}
