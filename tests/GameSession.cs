using System;
using System.IO;
using EasyCraftAndBuildFromOwnChests;

namespace EasyCraftAndBuildFromOwnChests.Tests;

// Runs the stand-in game in process on a world of the test's own, with the plugin installed in a fresh
// game folder's BepInEx/plugins as the build installs it; Dispose quits the game so OnDestroy runs.
public sealed class GameSession : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "ecb-" + Guid.NewGuid().ToString("N"));
    public readonly StringWriter Output = new StringWriter();
    public readonly StandIn.Host Host;

    public GameSession(string world, Action<string> prepare = null)
    {
        var plugins = Path.Combine(Root, "BepInEx", "plugins");
        Directory.CreateDirectory(plugins);
        File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(plugins, Path.GetFileName(typeof(Plugin).Assembly.Location)));
        prepare?.Invoke(Path.Combine(Root, "BepInEx", "config"));
        Host = StandIn.Host.Start(world, Root, Output);
    }

    public string Run(string command) => Host.Run(command);

    public void Dispose()
    {
        Host.Quit();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
