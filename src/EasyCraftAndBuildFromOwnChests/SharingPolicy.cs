/*
 * Holds the serializable sharing records and the rules that check them. SharePerson names a
 * player, ShareChest is one chest's owner, builder, revision and member keys, and ShareDatabase
 * groups both lists. SharingPolicy decides access and builds the next record for an edit.
 * SharingRecord.Bind checks a stored record before it is tied to a chest's current network ID.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EasyCraftAndBuildFromOwnChests
{
    [Serializable]
    internal sealed class SharePerson
    {
        public string key;
        public string name;
        public long character;
    }

    [Serializable]
    internal sealed class ShareChest
    {
        public string id;
        public string owner;
        public long creator;
        public int revision;
        public string[] members = new string[0];
        public SharePerson[] players = new SharePerson[0];
    }

    [Serializable]
    internal sealed class ShareDatabase
    {
        public int format = 1;
        public List<SharePerson> people = new List<SharePerson>();
        public List<ShareChest> chests = new List<ShareChest>();
    }

    internal static class SharingPolicy
    {
        /// <summary>
        /// Only the owner key or a listed member may use a chest; a null record or an empty actor
        /// is refused.
        /// </summary>
        internal static bool CanUse(ShareChest chest, string actor)
        {
            return chest != null && !string.IsNullOrEmpty(actor) &&
                (chest.owner == actor || chest.members.Contains(actor));
        }

        /// <summary>
        /// Checks in order: the actor is the builder; at most 64 keys are passed (counted before
        /// clean-up); an existing record matches actor and builder; expected equals the stored
        /// revision (0 when none). The returned record is new; db is not changed. Example: stored
        /// revision 3 with expected 3 gives 4, and expected 2 throws.
        /// </summary>
        internal static ShareChest Edit(ShareDatabase db, string id, long creator,
            SharePerson actor, int expected, string[] members)
        {
            if (actor == null || creator == 0L || creator != actor.character)
                throw new InvalidOperationException(
                    "Only the original builder can manage sharing.");
            if (members == null || members.Length > 64)
                throw new InvalidOperationException(
                    "Select at most 64 players.");
            ShareChest item = db.chests.FirstOrDefault(c => c.id == id);
            if (item != null && (item.owner != actor.key || item.creator != creator))
                throw new InvalidOperationException(
                    "Chest ownership does not match the registered builder.");
            if ((item == null ? 0 : item.revision) != expected)
                throw new InvalidOperationException(
                    "Sharing changed. Reopen the list before saving.");
            // Drops the actor's own key, removes duplicates and sorts ordinally, so the same
            // selection always gives the same list.
            string[] normalized = members.Where(k => k != actor.key).Distinct()
                .OrderBy(k => k, StringComparer.Ordinal).ToArray();
            if (normalized.Any(k => !db.people.Any(p => p.key == k)))
                throw new InvalidOperationException(
                    "A selected player is not registered on this world.");
            return new ShareChest { id = id, creator = creator, owner = actor.key,
                revision = checked(expected + 1), members = normalized };
        }
    }

    internal static class SharingRecord
    {
        /// <summary>
        /// Value is 16 * 1024 = 16384.
        /// </summary>
        internal const int MaximumLength = 16 * 1024;

        /// <summary>
        /// Fails with a short reason on the first broken rule. Member keys must parse as nonzero
        /// invariant integers, match SharingRoster.Key for that number exactly, and be unique. Only
        /// a passing record has its id overwritten with currentId.
        /// </summary>
        internal static bool Bind(ShareChest value, string currentId, long creator,
            out string reason)
        {
            reason = null;
            if (value == null) { reason = "missing record"; return false; }
            if (creator == 0L || value.creator != creator) {
                reason = "builder mismatch or not replicated"; return false; }
            if (value.owner != SharingRoster.Key(creator)) {
                reason = "owner does not match builder"; return false; }
            if (value.revision < 0) { reason = "invalid revision"; return false; }
            if (value.members == null || value.members.Length > 64) {
                reason = "invalid recipient list"; return false; }
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string member in value.members)
            {
                long character;
                if (!long.TryParse(member, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out character) ||
                    character == 0L || member != SharingRoster.Key(character) ||
                    !seen.Add(member)) {
                    reason = "invalid or duplicate recipient ID"; return false; }
            }
            if (string.IsNullOrEmpty(currentId)) {
                reason = "chest network identity unavailable"; return false; }
            value.id = currentId;
            return true;
        }
    }
}
