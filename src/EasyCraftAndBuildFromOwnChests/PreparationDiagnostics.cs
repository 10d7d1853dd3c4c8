/*
 * Notes how long a crafting or building resource waited for chest access. Record remembers when a
 * key first reported not ready; when that key reports ready after waiting 1 s or more, one
 * "[chest.prepare]" line goes to the log through Plugin.PreparationLog, at most one every 3 s.
 * Clear forgets every key.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace EasyCraftAndBuildFromOwnChests;

internal static class PreparationDiagnostics
{
    static readonly Dictionary<ResourceKey, float> waitingSince = new();
    static float next;

    internal static void Clear()
    {
        waitingSince.Clear();
        next = 0f;
    }

    internal static void Record(ResourceKey key, int amount, bool ready)
    {
        if (!ready)
        {
            waitingSince.TryAdd(key, Time.unscaledTime);
            return;
        }

        if (!waitingSince.Remove(key, out var since))
            return;
        var waited = Time.unscaledTime - since;
        if (waited < 1f || Time.unscaledTime < next)
            return;
        next = Time.unscaledTime + 3f;
        Plugin.PreparationLog("[chest.prepare] key=" + key.Name + " amount=" + amount + " waited_s=" + waited.ToString("F1", CultureInfo.InvariantCulture));
    }
}
