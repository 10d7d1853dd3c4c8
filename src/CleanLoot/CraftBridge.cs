/*
 * Sorting's view of the crafting side. While a crafting, building or station transaction is open,
 * its chests are reserved and snapshotted for rollback, so sorting leaves chests alone. Ready tells
 * whether the crafting side is done with one chest: tracked, loaded, not reserved and its
 * open-request handshake complete.
 */
using EasyCraftAndBuildFromOwnChests;

namespace CleanLoot;

internal static class CraftBridge
{
    internal static bool TransactionActive => Plugin.Current != null;

    internal static bool Ready(Container c) =>
        Plugin.Cache.ByContainer.TryGetValue(c, out var chest) && !chest.Broken &&
        (Plugin.Current == null || !Plugin.Current.Reserves(chest)) && Plugin.AccessReady(chest);
}
