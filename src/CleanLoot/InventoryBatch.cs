/*
 * Guards a move of items between inventories. The constructor records each inventory's items,
 * stacks, slots and picked-up flags plus stack totals per item kind, Validate checks that the
 * totals still match, and Restore writes the recorded state back. Both records are taken at
 * construction, so the batch must be built before anything moves.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CleanLoot
{
    internal sealed class InventoryBatch
    {
        readonly List<Snapshot> snapshots;
        readonly Dictionary<string, long> before;

        internal InventoryBatch(IEnumerable<Inventory> inventories)
        {
            // Repeated inventories are merged. One item object appearing twice anywhere throws
            // before anything is recorded.
            var distinct = inventories.Distinct().ToArray();
            foreach (var inventory in distinct) InventoryRules.Validate(inventory);
            var seen = new HashSet<ItemDrop.ItemData>();
            foreach (var inventory in distinct)
                foreach (var item in inventory.GetAllItems())
                    if (!seen.Add(item))
                        throw new InvalidOperationException("An item is shared by multiple inventories; left unchanged");
            snapshots = distinct.Select(i => new Snapshot(i)).ToList();
            before = Totals(distinct);
        }

        /// <summary>
        /// Two items share a key when saving a one-stack clone gives the same bytes. Before saving,
        /// stack, slot, picked-up flag, unused durability, crafter name without a crafter ID, and
        /// custom data order are normalized.
        /// </summary>
        static string Key(ItemDrop.ItemData i)
        {
            var package = new ZPackage();
            var one = new Inventory("CleanLoot audit", null, 1, 1);
            var clone = i.Clone(); clone.m_stack = 1; clone.m_gridPos = new Vector2i(0, 0); clone.m_pickedUp = false;
            if (!clone.m_shared.m_useDurability) clone.m_durability = 0f;
            if (clone.m_crafterID == 0L) clone.m_crafterName = "";
            if (clone.m_customData != null) clone.m_customData = clone.m_customData.OrderBy(x => x.Key, StringComparer.Ordinal)
                .ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
            one.GetAllItems().Add(clone); one.Save(package);
            return Convert.ToBase64String(package.GetArray());
        }

        static Dictionary<string, long> Totals(IEnumerable<Inventory> inventories)
        {
            var result = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var inventory in inventories)
                foreach (var item in inventory.GetAllItems())
                {
                    var key = Key(item); long old; result.TryGetValue(key, out old);
                    // checked makes an overflowing total throw instead of wrapping.
                    result[key] = checked(old + item.m_stack);
                }
            return result;
        }

        internal void Validate()
        {
            foreach (var snapshot in snapshots) InventoryRules.Validate(snapshot.Inventory);
            var after = Totals(snapshots.Select(s => s.Inventory));
            // Totals must match key for key. For example, 20 wood split into 15 and 5 still
            // passes, but one lost wood fails.
            if (before.Count != after.Count || before.Any(p => !after.TryGetValue(p.Key, out var a) || p.Value != a))
                throw new InvalidOperationException("Item conservation check failed");
        }
        internal bool Changed(Inventory inventory)
        {
            // Inventories outside the batch report false.
            var s = snapshots.FirstOrDefault(x => x.Inventory == inventory);
            return s != null && s.Changed();
        }
        internal void Restore() { foreach (var s in snapshots) s.Restore(); }

        sealed class Snapshot
        {
            internal Inventory Inventory; internal ItemDrop.ItemData[] Originals;
            internal int[] Stacks; internal Vector2i[] Slots; internal bool[] PickedUp;
            internal Snapshot(Inventory inventory)
            {
                Inventory = inventory; Originals = inventory.GetAllItems().ToArray();
                Stacks = Originals.Select(i => i.m_stack).ToArray();
                Slots = Originals.Select(i => i.m_gridPos).ToArray();
                PickedUp = Originals.Select(i => i.m_pickedUp).ToArray();
            }
            internal bool Changed()
            {
                var currentItems = Inventory.GetAllItems();
                if (currentItems.Count != Originals.Length) return true;
                for (int i = 0; i < Originals.Length; ++i)
                {
                    // Any added, removed or reordered item, or any change of stack, picked-up flag
                    // or slot, counts as a change. Other fields are not compared.
                    if (!ReferenceEquals(currentItems[i], Originals[i]) || currentItems[i].m_stack != Stacks[i] ||
                        currentItems[i].m_pickedUp != PickedUp[i] || currentItems[i].m_gridPos.x != Slots[i].x ||
                        currentItems[i].m_gridPos.y != Slots[i].y) return true;
                }
                return false;
            }
            internal void Restore()
            {
                // Only stack, slot and picked-up flag are written back. The list is then reset to
                // the original items in their original order, dropping anything added since.
                for (int i = 0; i < Originals.Length; ++i)
                { Originals[i].m_stack = Stacks[i]; Originals[i].m_gridPos = Slots[i]; Originals[i].m_pickedUp = PickedUp[i]; }
                Inventory.GetAllItems().Clear(); Inventory.GetAllItems().AddRange(Originals);
            }
        }
    }
}
