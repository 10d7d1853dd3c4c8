/*
 * Keeps queues and chest access ahead of what the player will need. QueueCapacity tracks sends
 * that the caller's queue count has not yet shown, so free slots are not counted twice.
 * ResourceDemand warms chest access for a resource amount: SelectPiece starts one demand per
 * requirement of the build piece in hand. Start records any demand that Prepare cannot meet yet,
 * and Tick retries the pending demands every 0.15 s until each is met or its 4 s lifetime ends.
 * All ResourceDemand state is static and shared, and Clear resets it whenever the player or plugin
 * is unavailable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EasyCraftAndBuildFromOwnChests
{
    /// <summary>
    /// Reserve is called per send, and a later rise in the queue's current count retires the oldest
    /// reservations.
    /// </summary>
    internal sealed class QueueCapacity
    {
        internal const float ReservationSeconds = 3f;
        /// <summary>
        /// Send times in Reserve order, oldest first, so completions remove from the front.
        /// </summary>
        private readonly List<float> sent = new List<float>();
        private int observed;
        internal int Pending { get { return sent.Count; } }

        /// <summary>
        /// Result is maximum - current - still-pending reservations, never below 0. Example:
        /// observed was 2, three reservations, current is now 4: two completions drop two entries,
        /// one stays, and maximum 10 gives 10 - 4 - 1 = 5.
        /// </summary>
        internal int Free(int current, int maximum, float now = 0.0f)
        {
            // A rise in current counts as that many completed sends, capped at the reservations
            // held; a drop gives 0.
            int observedCompletions = Math.Min(sent.Count,
                Math.Max(0, current - observed));
            if (observedCompletions > 0)
                sent.RemoveRange(0, observedCompletions);
            observed = current;
            // Entries 3 s or older, and entries stamped later than now, stop holding a slot.
            sent.RemoveAll(time => now - time >= ReservationSeconds || now < time);
            return Math.Max(0, maximum - current - Pending);
        }

        internal void Reserve(float now = 0.0f)
        {
            sent.Add(now);
        }

        /// <summary>
        /// Undoes the newest reservation; does nothing when none are held.
        /// </summary>
        internal void Cancel()
        {
            if (sent.Count > 0)
                sent.RemoveAt(sent.Count - 1);
        }
    }

    internal sealed class ChestAccessPendingException : InvalidOperationException
    {
    }

    internal static class ResourceDemand
    {
        private sealed class Demand
        {
            internal ResourceKey Key;
            internal int Amount;
            internal float Until;
        }

        /// <summary>
        /// One entry per key; Start overwrites an existing entry instead of adding a second.
        /// </summary>
        private static readonly List<Demand> pending = new List<Demand>();
        private static float nextTick;
        /// <summary>
        /// Round-robin start index into Plugin.Cache.Chests, so repeated calls spread new access
        /// requests across chests.
        /// </summary>
        private static int requestCursor;
        private static Piece selectedPiece;
        /// <summary>
        /// Unscaled time before which the same selected piece is not warmed again (0.75 s
        /// throttle).
        /// </summary>
        private static float nextPieceWarm;
        internal static bool Pending { get { return pending.Count > 0; } }

        internal static void Clear()
        {
            pending.Clear();
            requestCursor = 0;
            selectedPiece = null;
            nextTick = nextPieceWarm = 0.0f;
        }

        /// <summary>
        /// Returns true only when the player's inventory plus owned, access-ready chests already
        /// cover the amount. Otherwise it counts chests whose requests are outstanding, and asks
        /// for more chests only if those still fall short. A false result means "not yet"; a later
        /// call turns true once access arrives.
        /// </summary>
        internal static bool Prepare(ResourceKey key, int amount)
        {
            Player player = Player.m_localPlayer;
            if (!Plugin.Running || !player)
                return false;
            int needed = amount - player.GetInventory().CountItems(
                key.Name, key.Quality, key.World);
            if (needed <= 0)
                return true;

            foreach (Chest chest in Plugin.Cache.Chests)
            {
                int count;
                if (chest.Ready && chest.Counts.TryGetValue(key, out count) &&
                    count > 0 && chest.View && chest.View.IsOwner() &&
                    Plugin.AccessReady(chest) &&
                    Plugin.Cache.Usable(chest, false))
                {
                    needed -= count;
                    if (needed <= 0)
                        return true;
                }
            }

            // Non-owned chests with an outstanding request count toward the need; if they cover
            // it, nothing new is requested.
            foreach (Chest chest in Plugin.Cache.Chests)
            {
                int count;
                if (chest.Ready && chest.Counts.TryGetValue(key, out count) &&
                    count > 0 && !chest.View.IsOwner() &&
                    Plugin.Cache.Usable(chest, false) &&
                    Plugin.RequestPending(chest))
                    needed -= count;
            }
            if (needed <= 0)
                return false;

            // Walks every chest once from the cursor. Example: 5 chests and cursor 7 start at
            // index 2.
            int eligible = Plugin.Cache.Chests.Count;
            int start = eligible == 0 ? 0 : requestCursor % eligible;
            for (int offset = 0; offset < eligible; offset++)
            {
                int index = (start + offset) % eligible;
                Chest chest = Plugin.Cache.Chests[index];
                int count;
                if (!(chest.Ready &&
                    chest.Counts.TryGetValue(key, out count) &&
                    count > 0 && Plugin.Cache.Usable(chest, false)))
                    continue;
                if (chest.View.IsOwner())
                {
                    // An owned chest that missed the first pass only gets its access nudged here,
                    // and it is not subtracted.
                    Plugin.AccessReady(chest);
                    continue;
                }
                if (Plugin.RequestPending(chest))
                    continue;
                Plugin.Prepare(chest);
                if (Plugin.RequestPending(chest))
                {
                    needed -= count;
                    // The cursor moves just past the last chest whose request went out.
                    requestCursor = (index + 1) % eligible;
                }
                if (needed <= 0)
                    break;
            }
            return false;
        }

        internal static void Start(ResourceKey key, int amount)
        {
            if (Prepare(key, amount))
                return;
            Demand demand = pending.Find(d => d.Key.Equals(key));
            if (demand == null)
            {
                demand = new Demand { Key = key };
                pending.Add(demand);
            }
            demand.Amount = amount;
            // Each Start for the same key resets the lifetime to 4 s from now.
            demand.Until = Time.unscaledTime + 4f;
        }

        internal static void SelectPiece(Piece piece)
        {
            Player player = Player.m_localPlayer;
            // Warming only runs in place mode with a real piece, and it is skipped when building
            // is free.
            if (!player || !player.InPlaceMode() || !piece)
                return;
            if (piece == selectedPiece && Time.unscaledTime < nextPieceWarm)
                return;
            selectedPiece = piece;
            nextPieceWarm = Time.unscaledTime + 0.75f;
            if (player.PlacementCostDisabled ||
                ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
                return;

            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                if (!requirement.m_resItem)
                    continue;
                // Quality -1 and world flag true are passed for each requirement; requirements
                // with no item are skipped.
                Start(new ResourceKey(requirement.m_resItem.m_itemData.m_shared.m_name,
                    -1, true), requirement.GetAmount(0));
            }
        }

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (!Plugin.Running || !player || player.IsDead() ||
                player.IsTeleporting())
            {
                Clear();
                return;
            }
            // Leaving place mode drops the piece; otherwise it is re-warmed, throttled by
            // SelectPiece itself.
            if (!player.InPlaceMode())
                selectedPiece = null;
            else if (selectedPiece)
                SelectPiece(selectedPiece);
            if (Time.unscaledTime < nextTick)
                return;
            nextTick = Time.unscaledTime + 0.15f;
            // Walks backwards so RemoveAt does not skip the next demand.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                if (Time.unscaledTime >= pending[i].Until ||
                    Prepare(pending[i].Key, pending[i].Amount))
                    pending.RemoveAt(i);
            }
        }

        /// <summary>
        /// Returns the first item for the key found in a ready, owned, access-ready chest, or null.
        /// </summary>
        internal static ItemDrop.ItemData FirstOwned(ResourceKey key)
        {
            foreach (Chest chest in Plugin.Cache.Chests)
            {
                ItemDrop.ItemData item;
                if (chest.Ready && chest.View && chest.View.IsOwner() &&
                    Plugin.AccessReady(chest) &&
                    Plugin.Cache.Usable(chest, false) &&
                    chest.First.TryGetValue(key, out item))
                    return item;
            }
            return null;
        }
    }
}
