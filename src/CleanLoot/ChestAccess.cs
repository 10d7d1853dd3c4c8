/*
 * Which chests sorting may use: only chests built by this character (never tombstones or chests
 * shared for crafting), within 80 m. Allowed is the gate for changing a chest's settings, Eligible
 * the gate for moving its items; both let the open chest pass although it is in use by us. Nearby
 * lists the eligible chests, nearest first. Prepare takes the ZDO ownership of one chest through the
 * crafting side's open-request handshake and reports the outcome once, before the deadline.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EasyCraftAndBuildFromOwnChests;
using UnityEngine;

namespace CleanLoot;

internal static class ChestAccess
{
    const string ExcludedKey = "com.modmaking.easycraftfromownchests.sortingExcluded";

    internal static ZNetView View(Container c) => StorageIdentity.View(c);

    internal static bool Own(Container c, Player player)
    {
        var piece = StorageIdentity.Piece(c);
        return piece && player && piece.GetCreator() != 0 && piece.GetCreator() == player.GetPlayerID() &&
               !c.GetComponent<TombStone>();
    }

    /// <summary>Whether the chest is left out of nearby sorting and sending (set in the sorting options).</summary>
    internal static bool Excluded(Container c)
    {
        var view = View(c);
        return view && view.IsValid() && view.GetZDO().GetBool(ExcludedKey, false);
    }

    /// <summary>
    /// held: the caller has set the chest's in-use flag itself, so only another client's use counts as busy.
    /// </summary>
    internal static bool Allowed(Container c, Player player, bool held)
    {
        if (!Own(c, player))
            return false;
        var view = View(c);
        if (!view || !view.IsValid() || (c.m_wagon && c.m_wagon.InUse()) || !Native.Access(c, player.GetPlayerID()) ||
            (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, false, false)))
            return false;
        return c == Native.OpenChest || ((held || !c.IsInUse()) && view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 0);
    }

    /// <summary>nearby: a several-chest operation, which leaves out excluded chests.</summary>
    internal static bool Eligible(Container c, Player player, bool nearby, bool held) =>
        Allowed(c, player, held) && ChestAssignment.InScope(c, player, player.transform.position) && !(nearby && Excluded(c));

    internal static List<Container> Nearby(Player player) =>
        Plugin.Cache.Chests.Select(chest => chest.Container).Where(c => Eligible(c, player, true, false))
            .OrderBy(c => (c.transform.position - player.transform.position).sqrMagnitude).ToList();

    /// <summary>
    /// Until retryNotBefore each chest is asked once; after it, a denied or lapsed request is sent again.
    /// </summary>
    internal static IEnumerator Prepare(Container c, Player player, float started, float retryNotBefore, float deadline,
        Action<bool> done)
    {
        Plugin.Cache.Add(c);
        Plugin.Cache.ByContainer.TryGetValue(c, out var chest);
        while (true)
        {
            if (chest == null || player != Player.m_localPlayer || !Eligible(c, player, false, false))
            {
                done(false);
                yield break;
            }

            if (chest.View.IsOwner() && Plugin.AccessReady(chest))
            {
                done(true);
                yield break;
            }

            if (Time.unscaledTime >= deadline)
            {
                done(false);
                yield break;
            }

            if (!Plugin.RequestPending(chest) && (!Plugin.RequestedSince(c, started) || Time.unscaledTime >= retryNotBefore))
                Plugin.Prepare(chest);
            yield return null;
        }
    }
}
