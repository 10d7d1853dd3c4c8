/*
 * Sorts a single inventory and moves chosen items between inventories. Sort checks the grid with
 * Validate, merges stackable duplicates with Consolidate and orders the result with OrderGrouped.
 * It then writes grid positions row by row and checks the grid again. TransferMarked takes the
 * chosen items in CompareContents order and passes each one to Move: first only filling existing
 * stacks in the destinations, then allowing new stacks in slots found by FreeSlot. Consolidate and
 * Move both rely on Same to decide whether two items may share a stack, and the ordering reads its
 * settings from SortSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CleanLoot
{
    internal static class InventoryRules
    {
        /// <summary>
        /// Every instance field of the item type, public or not, is read once so that Same can
        /// compare items field by field without repeating the reflection lookup.
        /// </summary>
        static readonly FieldInfo[] Fields = typeof(ItemDrop.ItemData).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// An item can be moved only if it has shared data, holds at least one unit and is neither
        /// equipped nor a quest item.
        /// </summary>
        internal static bool Selectable(ItemDrop.ItemData item) { return item != null && item.m_shared != null && item.m_stack > 0 && !item.m_equipped && !item.m_shared.m_questItem; }
        /// <summary>
        /// Decides whether two items may merge into one stack; when the first item's maximum stack
        /// is one or less, the answer is always false.
        /// </summary>
        internal static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            if (a == null || b == null || a.m_shared == null || b.m_shared == null || a.m_shared.m_maxStackSize <= 1) return false;
            if (a.m_shared.m_name != b.m_shared.m_name || a.m_shared.m_maxStackSize != b.m_shared.m_maxStackSize || a.m_shared.m_itemType != b.m_shared.m_itemType || a.m_shared.m_useDurability != b.m_shared.m_useDurability || a.m_shared.m_questItem != b.m_shared.m_questItem) return false;
            if ((a.m_dropPrefab ? a.m_dropPrefab.name : null) != (b.m_dropPrefab ? b.m_dropPrefab.name : null)) return false;
            // Each remaining field must be equal under object.Equals on the boxed values, so a
            // field not named in the skip list below is compared automatically. m_equipped is not
            // skipped, so an equipped item never matches an unequipped one.
            foreach (FieldInfo field in Fields)
            {
                // Shared data and the prefab were checked above and custom data is checked after
                // the loop; the other listed fields are not compared at all.
                if (field.Name == "m_stack" || field.Name == "m_gridPos" || field.Name == "m_customData" || field.Name == "m_shared" ||
                    field.Name == "m_dropPrefab" || field.Name == "m_lastAttackTime" || field.Name == "m_lastProjectile" ||
                    field.Name == "m_stringBuilder" || field.Name == "m_pickedUp") continue;
                // Durability counts only for items that use it, so two such items match even when
                // their stored values differ.
                if (field.Name == "m_durability" && !a.m_shared.m_useDurability) continue;
                // The crafter name is ignored when neither item has a crafter id.
                if (field.Name == "m_crafterName" && a.m_crafterID == 0 && b.m_crafterID == 0) continue;
                if (!Equals(field.GetValue(a), field.GetValue(b))) return false;
            }
            // Custom data matches when both dictionaries are null, or when both hold the same keys
            // with the same values; a null dictionary never matches a non-null one, even an empty
            // one.
            Dictionary<string, string> ca = a.m_customData, cb = b.m_customData;
            if (ca == null || cb == null) return ca == cb;
            return ca.Count == cb.Count && ca.All(p => cb.TryGetValue(p.Key, out string value) && value == p.Value);
        }
        /// <summary>
        /// Throws instead of returning a flag, so Sort stops before it changes anything when the
        /// grid cannot be laid out again.
        /// </summary>
        internal static void Validate(Inventory inventory)
        {
            int width = inventory.GetWidth(), height = inventory.GetHeight();
            if (width <= 0 || height <= 0) throw new InvalidOperationException("Unsupported inventory size");
            HashSet<int> slots = new HashSet<int>();
            HashSet<ItemDrop.ItemData> seen = new HashSet<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Each position becomes a row-major index: in a grid 8 wide, position (3, 2) gives
                // 2 * 8 + 3 = 19, and a second item on index 19 throws. The same object listed
                // twice, a stack outside 1 to its maximum, or an out-of-grid position also throws.
                if (item == null || item.m_shared == null || item.m_stack <= 0 || item.m_stack > item.m_shared.m_maxStackSize || !seen.Add(item) || item.m_gridPos.x < 0 || item.m_gridPos.y < 0 || item.m_gridPos.x >= width || item.m_gridPos.y >= height || !slots.Add(item.m_gridPos.y * width + item.m_gridPos.x)) throw new InvalidOperationException("Inventory contains unsupported or overlapping slots; left unchanged");
            }
        }
        // Compares item contents only: category first, then the sort settings,
        // name, prefab and the remaining item values. Positions are not used.
        internal static int CompareContents(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            // Category rank comes first, so items group by category before any user sort setting
            // applies.
            int result = SortSettings.CategoryRank(Categories.Resolve(a)).CompareTo(SortSettings.CategoryRank(Categories.Resolve(b)));
            if (result != 0) return result;
            result = SortSettings.Compare(a, b);
            if (result != 0) return result;
            result = StringComparer.CurrentCultureIgnoreCase.Compare(Name(a), Name(b));
            if (result != 0) return result;
            result = StringComparer.Ordinal.Compare(Categories.Prefab(a), Categories.Prefab(b)); if (result != 0) return result;
            // Higher quality and larger stacks sort first; the later fields are ascending and only
            // break ties.
            result = b.m_quality.CompareTo(a.m_quality); if (result != 0) return result;
            result = b.m_stack.CompareTo(a.m_stack); if (result != 0) return result;
            result = a.m_variant.CompareTo(b.m_variant); if (result != 0) return result;
            result = a.m_worldLevel.CompareTo(b.m_worldLevel); if (result != 0) return result;
            result = a.m_crafterID.CompareTo(b.m_crafterID); if (result != 0) return result;
            result = StringComparer.Ordinal.Compare(a.m_crafterName, b.m_crafterName); if (result != 0) return result;
            result = a.m_durability.CompareTo(b.m_durability); if (result != 0) return result;
            result = a.m_cheated.CompareTo(b.m_cheated); if (result != 0) return result;
            result = a.m_equipped.CompareTo(b.m_equipped); if (result != 0) return result;
            result = a.m_pickedUp.CompareTo(b.m_pickedUp); if (result != 0) return result;
            Dictionary<string, string> ca = a.m_customData, cb = b.m_customData;
            // Custom data is compared by entry count first, then key by key in ordinal key order,
            // with each value compared right after its key. The counts are equal by this point, so
            // both key arrays have the same length.
            result = (ca == null ? 0 : ca.Count).CompareTo(cb == null ? 0 : cb.Count); if (result != 0) return result;
            if (ca == null || cb == null || ca.Count == 0) return 0;
            string[] ka = ca.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray(), kb = cb.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray();
            for (int i = 0; i < ka.Length; i++) { result = StringComparer.Ordinal.Compare(ka[i], kb[i]); if (result != 0) return result; result = StringComparer.Ordinal.Compare(ca[ka[i]], cb[kb[i]]); if (result != 0) return result; }
            return 0;
        }
        // CompareContents ignores positional fields; this comparator uses the
        // grid position as the final tie-breaker.
        internal static int Compare(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            int contents = CompareContents(a, b);
            if (contents != 0) return contents;
            // Row first, then column, so items with equal contents keep the order they have on the
            // grid.
            int row = a.m_gridPos.y.CompareTo(b.m_gridPos.y);
            return row == 0 ? a.m_gridPos.x.CompareTo(b.m_gridPos.x) : row;
        }
        /// <summary>
        /// Falls back to the raw shared name when Localization.instance is null.
        /// </summary>
        internal static string Name(ItemDrop.ItemData item) { return Localization.instance == null ? item.m_shared.m_name : Localization.instance.Localize(item.m_shared.m_name); }
        /// <summary>
        /// Consolidation can only lower the item count, and Validate has shown that every item had
        /// its own slot. So the compacted list always fits when laid out row by row.
        /// </summary>
        internal static void Sort(Inventory inventory)
        {
            Validate(inventory);
            var items = inventory.GetAllItems();
            Consolidate(items);
            var grouped = OrderGrouped(items);
            items.Clear(); items.AddRange(grouped);
            // Index i goes to column i % width and row i / width; in a grid 8 wide, index 10 lands
            // at (2, 1).
            for (int i = 0; i < items.Count; i++) items[i].m_gridPos = new Vector2i(i % inventory.GetWidth(), i / inventory.GetWidth());
            Validate(inventory);
        }

        // Orders items in groups of identical prefabs. Each group carries
        // aggregates from its own items, then its members are sorted by Compare.
        sealed class ItemGroup { internal List<ItemDrop.ItemData> Items; internal string Prefab, Name; internal int Category, Type, Quality; internal long Amount; }

        /// <summary>
        /// Groups items by prefab key using ordinal comparison. Each group takes its name, category
        /// rank and item type from its first item. Its quality is the highest in the group, and its
        /// amount is the stack total summed as long.
        /// </summary>
        internal static List<ItemDrop.ItemData> OrderGrouped(IEnumerable<ItemDrop.ItemData> items)
        {
            List<ItemGroup> groups = items.GroupBy(Categories.Prefab, StringComparer.Ordinal).Select(g => {
                ItemDrop.ItemData first = g.First();
                return new ItemGroup { Items = g.ToList(), Prefab = g.Key, Name = Name(first), Category = SortSettings.CategoryRank(Categories.Resolve(first)), Type = (int)first.m_shared.m_itemType, Quality = g.Max(i => i.m_quality), Amount = g.Sum(i => (long)i.m_stack) };
            }).ToList();
            // Category rank is always ascending; Descending reverses only the chosen key, and the
            // name and prefab tie-breakers stay ascending. With key Amount, wood totalling 150 and
            // stone totalling 30 in one category, stone comes first, or wood with Descending. Any
            // other key sorts by name.
            groups.Sort((a, b) => {
                int result = a.Category.CompareTo(b.Category); if (result != 0) return result;
                result = SortSettings.Key == SortKey.Amount ? a.Amount.CompareTo(b.Amount) : SortSettings.Key == SortKey.Quality ? a.Quality.CompareTo(b.Quality) : SortSettings.Key == SortKey.Type ? a.Type.CompareTo(b.Type) : StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name);
                if (result != 0) return SortSettings.Descending ? -result : result;
                result = StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name);
                // Prefab keys differ between groups, so this last step makes the group order
                // total.
                return result == 0 ? StringComparer.Ordinal.Compare(a.Prefab, b.Prefab) : result;
            });
            List<ItemDrop.ItemData> ordered = new List<ItemDrop.ItemData>();
            // Each group's members stay together, ordered by Compare.
            foreach (ItemGroup group in groups) { group.Items.Sort(Compare); ordered.AddRange(group.Items); }
            return ordered;
        }

        /// <summary>
        /// Merges stacks in one pass, filling earlier stacks first and keeping survivors in their
        /// original relative order. For each prefab key, openStacks holds the earlier stacks that
        /// still have room; the key only narrows the candidates, and Same decides whether they
        /// merge.
        /// </summary>
        internal static void Consolidate(List<ItemDrop.ItemData> items)
        {
            Dictionary<string, List<ItemDrop.ItemData>> openStacks = new Dictionary<string, List<ItemDrop.ItemData>>(StringComparer.Ordinal);
            int written = 0;
            for (int sourceIndex = 0; sourceIndex < items.Count; sourceIndex++) {
                ItemDrop.ItemData source = items[sourceIndex];
                string key = Categories.Prefab(source);
                if (!openStacks.TryGetValue(key, out var prefabStacks)) openStacks[key] = prefabStacks = new List<ItemDrop.ItemData>();
                for (int candidateIndex = 0; candidateIndex < prefabStacks.Count && source.m_stack > 0; ) {
                    ItemDrop.ItemData target = prefabStacks[candidateIndex];
                    if (Same(target, source)) {
                        // Moves as much as the target can still hold: with a maximum of 50, stacks
                        // of 30, 40 and 20 become 50 and 40, and the emptied third item is
                        // dropped.
                        int moved = Math.Min(target.m_shared.m_maxStackSize - target.m_stack, source.m_stack);
                        // The target becomes picked up once any units come from a picked-up
                        // source.
                        if (moved > 0) target.m_pickedUp = target.m_pickedUp || source.m_pickedUp;
                        target.m_stack += moved; source.m_stack -= moved;
                    }
                    // A full stack leaves the candidate list, and the index advances only when
                    // nothing was removed, so no candidate is skipped.
                    if (target.m_stack >= target.m_shared.m_maxStackSize) prefabStacks.RemoveAt(candidateIndex);
                    else candidateIndex++;
                }
                // Surviving items are compacted toward the front in place, and only stacks with
                // room are offered to later items.
                if (source.m_stack > 0) { items[written++] = source; if (source.m_stack < source.m_shared.m_maxStackSize) prefabStacks.Add(source); }
            }
            if (written < items.Count) items.RemoveRange(written, items.Count - written);
        }

        /// <summary>
        /// Ranks a destination for an item, where lower is better: 0 if it already holds the same
        /// prefab, 1 if it holds an item of the same category, 2 if it is empty, otherwise 3.
        /// </summary>
        internal static int Preference(Inventory destination, ItemDrop.ItemData item)
        {
            List<ItemDrop.ItemData> existing = destination.GetAllItems();
            if (existing.Any(i => Categories.Prefab(i) == Categories.Prefab(item))) return 0;
            if (existing.Any(i => Categories.Resolve(i) == Categories.Resolve(item))) return 1;
            if (existing.Count == 0) return 2;
            return 3;
        }
        /// <summary>
        /// Returns the number of units moved for each handled item. Entries whose item is not
        /// Selectable or no longer sits in the source are skipped.
        /// </summary>
        internal static Dictionary<ItemDrop.ItemData, int> TransferMarked(Inventory from, IList<Inventory> nearestFirst, IEnumerable<KeyValuePair<ItemDrop.ItemData, int>> selected, IDictionary<Inventory, CategorySelection> assignments = null)
        {
            var result = new Dictionary<ItemDrop.ItemData, int>();
            foreach (var row in selected.Where(x => Selectable(x.Key) && from.GetAllItems().Contains(x.Key)).OrderBy(x => x.Key, Comparer<ItemDrop.ItemData>.Create(CompareContents))) {
                ItemDrop.ItemData item = row.Key;
                // The requested amount is clamped to between zero and the current stack size.
                int remaining = Math.Min(Math.Max(0, row.Value), item.m_stack), moved = 0;
                Category category = Categories.Resolve(item);
                // Destinations keep their nearest-first order. A container whose assignment
                // reports Any goes to loose; otherwise it goes to categoryAssigned if its
                // assignment contains the item's category, or receives nothing. A container with
                // no entry uses the default selection.
                var categoryAssigned = new List<Inventory>(); var loose = new List<Inventory>();
                foreach (Inventory inv in nearestFirst) {
                    CategorySelection assignment = default(CategorySelection); assignments?.TryGetValue(inv, out assignment);
                    if (assignment.Any) loose.Add(inv); else if (assignment.Contains(category)) categoryAssigned.Add(inv);
                }
                // The first pass only fills matching stacks, so units join existing stacks in any
                // destination before a new stack is opened.
                foreach (Inventory destination in categoryAssigned.Concat(loose)) { int did = Move(from, destination, item, remaining, false); remaining -= did; moved += did; if (remaining == 0) break; }
                if (remaining > 0)
                    foreach (Inventory destination in categoryAssigned.OrderBy(i => Preference(i, item)).Concat(loose.OrderBy(i => Preference(i, item)))) {
                        int did = Move(from, destination, item, remaining); remaining -= did; moved += did; if (remaining == 0) break;
                    }
                // The total is recorded even when it is zero; by now the item object itself may
                // sit in a destination.
                result[item] = moved;
            }
            return result;
        }
        /// <summary>
        /// Scans row by row and returns the first empty cell, or (-1, -1) when the grid is full.
        /// </summary>
        static Vector2i FreeSlot(Inventory inventory) { for (int y = 0; y < inventory.GetHeight(); y++) for (int x = 0; x < inventory.GetWidth(); x++) if (inventory.GetItemAt(x, y) == null) return new Vector2i(x, y); return new Vector2i(-1, -1); }
        /// <summary>
        /// Moves up to the requested number of units and returns how many moved. It moves nothing
        /// when both inventories are the same, the item is not Selectable, or the item is not in
        /// the source.
        /// </summary>
        internal static int Move(Inventory from, Inventory to, ItemDrop.ItemData item, int requested, bool allowNewStack = true)
        {
            if (from == to || !Selectable(item) || !from.GetAllItems().Contains(item)) return 0;
            int remaining = Math.Min(item.m_stack, Math.Max(0, requested)), moved = remaining;
            foreach (var target in to.GetAllItems()) {
                if (remaining == 0) break;
                if (Same(item, target)) { int did = Math.Min(remaining, target.m_shared.m_maxStackSize - target.m_stack); if (did > 0) { target.m_pickedUp = target.m_pickedUp || item.m_pickedUp; target.m_stack += did; item.m_stack -= did; remaining -= did; } }
            }
            // If every remaining unit goes, the item object itself moves into the free slot;
            // otherwise a clone holding the remainder does. Requesting 30 from a stack of 40, with
            // a target at 45 of 50, moves 5 by filling and 25 in a clone, leaves 10 behind and
            // returns 30.
            if (remaining > 0 && allowNewStack) { Vector2i slot = FreeSlot(to); if (slot.x >= 0 && slot.y >= 0) { if (remaining == item.m_stack) { from.GetAllItems().Remove(item); item.m_gridPos = slot; to.GetAllItems().Add(item); remaining = 0; } else { ItemDrop.ItemData copy = item.Clone(); copy.m_stack = remaining; copy.m_gridPos = slot; to.GetAllItems().Add(copy); item.m_stack -= remaining; remaining = 0; } } }
            // An item emptied by filling other stacks is removed from the source.
            if (item.m_stack == 0) from.GetAllItems().Remove(item);
            // moved started as the clamped request, so subtracting what is left gives the number
            // of units transferred.
            return moved - remaining;
        }
    }
}
