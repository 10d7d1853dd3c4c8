/*
 * Applies one chest's sharing list to other chests the local player built. Copy stores a member
 * list on a clipboard tied to the copying player. Preview picks the members and the targets: the
 * anchor chest alone for a paste (radius 0), or the player's other chests within a radius. It also
 * records each target's revision. Start arms the run, and Tick handles one target per call,
 * waiting for ownership and access. Each target has a 9 s deadline, and Status carries the
 * progress text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace EasyCraftAndBuildFromOwnChests
{
    internal static class SharingBatch
    {
        /// <summary>
        /// Allowed preview radii; 0 is separate and means paste the clipboard onto the anchor.
        /// </summary>
        internal static readonly int[] Radii = { 1, 5, 10, 20, 50 };
        private static readonly List<Target> targets = new List<Target>();
        private static string[] clipboard;
        private static string[] members;
        private static long clipboardPlayer;
        private static Chest anchor;
        private static Vector3 center;
        private static int radius, index, saved, skipped;
        private static float deadline;
        internal static bool Running { get; private set; }
        internal static string Status = "";
        internal static int Count { get { return targets.Count; } }
        /// <summary>
        /// Returns a copy so callers cannot change the list being written.
        /// </summary>
        internal static string[] RecipientKeys { get { return members == null ? new string[0] : members.ToArray(); } }
        internal static int MemberCount { get { return members == null ? 0 : members.Length; } }
        internal static int CopiedCount { get { return HasCopy ? clipboard.Length : 0; } }
        /// <summary>
        /// A clipboard made by a different player ID counts as no copy.
        /// </summary>
        internal static bool HasCopy { get { return clipboard != null && Player.m_localPlayer && clipboardPlayer == Player.m_localPlayer.GetPlayerID(); } }

        /// <summary>
        /// Cancel keeps the clipboard; Clear also drops it and the status.
        /// </summary>
        internal static void Clear()
        {
            Cancel();
            clipboard = null;
            clipboardPlayer = 0L;
            Status = "";
        }

        internal static void Cancel()
        {
            Running = false;
            targets.Clear();
            anchor = null;
            members = null;
        }

        internal static void Copy(string id)
        {
            if (Running)
                throw new InvalidOperationException("Wait for the current operation to finish.");
            Chest chest = SharingService.Find(id);
            SharingService.Validate(chest);
            clipboard = SharingService.Current(chest).members.ToArray();
            clipboardPlayer = Player.m_localPlayer.GetPlayerID();
            Status = "Copied " + clipboard.Length + " shared player(s). Open another chest and choose Paste.";
        }

        /// <summary>
        /// Rebuilds the target list from scratch. Chests whose current sharing cannot be read are
        /// left out silently.
        /// </summary>
        internal static void Preview(string id, int distance)
        {
            if (Running)
                throw new InvalidOperationException("Wait for the current operation to finish.");
            Cancel();
            anchor = SharingService.Find(id);
            SharingService.Validate(anchor);
            if (distance != 0 && !Radii.Contains(distance))
                throw new InvalidOperationException("Unsupported radius.");
            if (distance == 0 && !HasCopy)
                throw new InvalidOperationException("Copy a sharing list first.");
            radius = distance;
            center = anchor.Container.transform.position;
            members = (distance == 0 ? clipboard
                : SharingService.Current(anchor).members).ToArray();
            foreach (Chest chest in Plugin.Cache.Chests)
            {
                if (!Eligible(chest))
                    continue;
                // The revision seen now is what Write later receives for that chest.
                try { targets.Add(new Target {
                    chest = chest, revision = SharingService.Current(chest).revision }); }
                catch { }
            }
            Status = "Replace sharing on " + Count + " chest(s) with " +
                MemberCount + " shared player(s)?";
        }

        /// <summary>
        /// Only usable chests whose creator is the local player qualify. Radius 0 accepts only the
        /// anchor; other radii take every other chest within a sphere, comparing squared distance.
        /// Example: radius 5 accepts sqrMagnitude up to 25.
        /// </summary>
        private static bool Eligible(Chest c)
        {
            if (c == null || !Plugin.Cache.Usable(c, false) ||
                c.Piece.GetCreator() != Player.m_localPlayer.GetPlayerID())
                return false;
            return radius == 0 ? c == anchor
                : c != anchor && (c.Container.transform.position - center)
                    .sqrMagnitude <= radius * radius;
        }

        internal static void Start()
        {
            // Does nothing while running or with no targets.
            if (Running || targets.Count == 0)
                return;
            SharingService.Validate(anchor);
            index = saved = skipped = 0;
            deadline = Time.unscaledTime + 9f;
            Running = true;
            Status = "Applying sharing…";
        }

        /// <summary>
        /// Handles at most one target per call. A non-owned chest gets Prepare and waits, and so
        /// does a chest whose access is not ready; both retry on later ticks. An ineligible chest,
        /// a passed deadline or any exception counts as skipped, and a Write counts as saved.
        /// Closing the UI cancels, and losing the anchor stops the run.
        /// </summary>
        internal static void Tick()
        {
            if (!Running)
                return;
            if (!SharingUi.Visible)
            {
                Cancel();
                return;
            }
            try { SharingService.Validate(anchor); }
            catch
            {
                Status = "Stopped: source chest unavailable. " +
                    saved + " changed; remaining unchanged.";
                Running = false;
                return;
            }
            // index is below Count here, because Running turns false as soon as index reaches
            // Count.
            Target item = targets[index];
            Chest c = item.chest;
            bool processed = false;
            try
            {
                if (!Eligible(c))
                    throw new InvalidOperationException();
                if (Time.unscaledTime > deadline)
                    throw new TimeoutException();
                if (!c.View.IsOwner())
                {
                    Plugin.Prepare(c);
                    return;
                }
                if (!Plugin.AccessReady(c))
                    return;
                SharingService.Write(c, item.revision, members);
                saved++;
                processed = true;
            }
            catch { skipped++; processed = true; }
            if (!processed)
                return;
            index++;
            // Each new target gets its own 9 s window.
            deadline = Time.unscaledTime + 9f;
            if (index == targets.Count)
            {
                Running = false;
                Status = "Finished: " + saved + " changed, " +
                    skipped + " skipped (busy, changed or unavailable).";
            }
            else
                Status = "Applying: " + index + " / " + targets.Count +
                    " checked, " + saved + " changed.";
        }

        private sealed class Target
        {
            internal Chest chest;
            internal int revision;
        }
    }
}
