/*
 * Takes the materials for one recipe from the local player's inventory and from locally owned
 * chests, then either keeps the result or restores the prior state. Plan is called for each cost
 * and books specific stacks as debits. Acquire then snapshots the player inventory and every
 * source chest. Remove consumes exactly those debits as the craft deducts its costs. Commit checks
 * each chest's change against the plan, saves the chests and notifies them; Rollback instead
 * rewrites the snapshots and equipment references. Remaining holds the planned but unremoved
 * amount for each key, and it must reach zero before a commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace EasyCraftAndBuildFromOwnChests
{
    internal sealed class CraftTransaction
    {
        internal readonly Player Player;
        internal readonly Recipe Recipe;
        internal readonly List<Chest> Sources = new List<Chest>();
        internal readonly List<Debit> Debits = new List<Debit>();
        /// <summary>
        /// Plan adds to each key and Remove subtracts from it, so at commit time every entry must
        /// be zero.
        /// </summary>
        internal readonly Dictionary<ResourceKey, int> Remaining = new Dictionary<ResourceKey, int>();
        internal readonly List<Snapshot> Snapshots = new List<Snapshot>();
        /// <summary>
        /// Filled by Acquire and cleared by Release, after Release marks each reserved chest's
        /// inventory dirty.
        /// </summary>
        internal readonly List<Chest> Reservations = new List<Chest>();
        /// <summary>
        /// Holds one value per EquipmentFields entry, in the same order, captured at construction
        /// so Rollback can put the references back.
        /// </summary>
        private readonly object[] equipment;
        /// <summary>
        /// Mutated is set just before the first native removal, so Rollback has nothing to undo
        /// when a craft fails earlier.
        /// </summary>
        internal bool Committed, Mutated, Publishing, Acquired, Prepared;
        /// <summary>
        /// Used both to compare item metadata and to copy cloned values back during Restore;
        /// readonly fields are excluded.
        /// </summary>
        private static readonly FieldInfo[] ItemFields = typeof(ItemDrop.ItemData).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(f => !f.IsInitOnly).ToArray();
        /// <summary>
        /// Every field of Humanoid or Player whose type is ItemData, covering the slots that
        /// reference equipped items.
        /// </summary>
        private static readonly FieldInfo[] EquipmentFields = typeof(Humanoid).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Concat(typeof(Player).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)).Where(f => f.FieldType == typeof(ItemDrop.ItemData)).ToArray();
        internal CraftTransaction(Player player, Recipe recipe) { Player = player; Recipe = recipe; equipment = EquipmentFields.Select(f => f.GetValue(player)).ToArray(); }
        internal void Plan(ResourceKey key, int amount)
        {
            // Repeated calls for one key add up, and checked makes an overflowing total throw.
            // Zero or negative amounts are ignored.
            if (amount <= 0) return; int current; Remaining.TryGetValue(key, out current); Remaining[key] = checked(current + amount);
            // The player inventory is searched first, then the cached chests that are ready,
            // usable, locally owned and access-ready. Each search lowers needed.
            int needed = amount; PlanInventory(Player.GetInventory(), null, key, ref needed);
            foreach (var chest in Plugin.Cache.Chests)
                if (needed == 0) break;
                else if (chest.Ready && Plugin.Cache.Usable(chest, false) && chest.View.IsOwner() && Plugin.AccessReady(chest)) PlanInventory(chest.Inventory, chest, key, ref needed);
            if (needed != 0)
            {
                // The material exists somewhere but not where it can be reached yet. For example,
                // Remaining 10 with 3 carried and 8 in cached chests gives 11 >= 10, so a demand
                // starts and the caller gets a pending-access exception instead of a failure.
                if (Plugin.Cache.Count(key.Name, key.Quality, key.World) + Player.GetInventory().CountItems(key.Name, key.Quality, key.World) >= Remaining[key])
                {
                    ResourceDemand.Start(key, Remaining[key]);
                    throw new ChestAccessPendingException();
                }
                throw new InvalidOperationException("Materials are no longer available: " + key.Name);
            }
        }
        private void PlanInventory(Inventory inventory, Chest chest, ResourceKey key, ref int needed)
        {
            foreach (var item in inventory.GetAllItems())
                if (needed == 0) break;
                else if (item.m_shared.m_name != key.Name || key.Quality >= 0 && item.m_quality != key.Quality || key.World && item.m_worldLevel < Game.m_worldLevel) continue;
                else
                {
                    // Subtracts what earlier Plan calls already booked on this same stack, so two
                    // keys that match one stack cannot overbook it. A stack of 20 with 15 booked
                    // and 10 needed yields a take of 5.
                    int already = 0; foreach (var d in Debits) if (ReferenceEquals(d.Item, item)) already += d.Amount;
                    int take = Math.Min(needed, item.m_stack - already); if (take <= 0) continue;
                    Debits.Add(new Debit { Inventory = inventory, Item = item, Amount = take, Cost = key });
                    if (chest != null && !Sources.Contains(chest)) Sources.Add(chest);
                    needed -= take;
                }
        }
        /// <summary>
        /// Takes the player snapshot first, then each source chest's. If chest access changed since
        /// planning, it throws partway through and Acquired stays false.
        /// </summary>
        internal void Acquire() { Snapshots.Add(new Snapshot(Player.GetInventory(), null)); foreach (var chest in Sources) { if (!Plugin.Cache.Usable(chest, false) || !chest.View.IsOwner() || !Plugin.AccessReady(chest)) throw new InvalidOperationException("Chest access changed before crafting"); Snapshots.Add(new Snapshot(chest.Inventory, chest)); Reservations.Add(chest); } Acquired = true; }
        internal bool Reserves(Chest chest) { return Reservations.Contains(chest); }
        internal bool Manages(Inventory inventory)
        { if (ReferenceEquals(inventory, Player.GetInventory())) return true; foreach (var chest in Sources) if (ReferenceEquals(chest.Inventory, inventory)) return true; return false; }
        internal void Remove(Inventory inventory, string name, int amount, int quality, bool world)
        {
            // The craft's debit must target the player inventory, but it is fulfilled from the
            // planned debits, which may sit in chests.
            if (Committed || inventory != Player.GetInventory()) throw new InvalidOperationException("Unexpected nested crafting debit");
            // The key is built from the same arguments, so quality and world flag must match a
            // planned key exactly, and the amount may not exceed what is still unspent.
            var key = new ResourceKey(name, quality, world); int remaining; if (amount < 0 || !Remaining.TryGetValue(key, out remaining) || amount > remaining) throw new InvalidOperationException("Crafting cost differs from the validated plan");
            var need = amount;
            foreach (var planned in Debits)
                if (need == 0) break;
                else if (!planned.Cost.Equals(key)) continue;
                else
                {
                    // Each debit can supply only what remains of it, Amount minus Taken, and fully
                    // spent debits are skipped.
                    int take = Math.Min(need, planned.Amount - planned.Taken); if (take == 0) continue;
                    if (!planned.Inventory.GetAllItems().Contains(planned.Item) || planned.Item.m_stack < take) throw new InvalidOperationException("Planned item stack changed");
                    int before = planned.Item.m_stack; Mutated = true;
                    // The removal must report success. If the stack is still present, it must have
                    // shrunk by exactly take.
                    if (!planned.Inventory.RemoveItem(planned.Item, take) || planned.Item.m_stack != before - take && planned.Inventory.GetAllItems().Contains(planned.Item)) throw new InvalidOperationException("Native item removal did not apply the planned quantity");
                    // A stack may disappear only when this take empties it.
                    if (before > take && !planned.Inventory.GetAllItems().Contains(planned.Item)) throw new InvalidOperationException("Native item removal removed too much");
                    planned.Taken += take; need -= take;
                }
            if (need != 0) throw new InvalidOperationException("Crafting debit incomplete"); Remaining[key] = remaining - amount;
        }
        internal bool StillOwnsAll()
        { foreach (var chest in Sources) if (!chest.Container || !chest.View || !chest.View.IsValid() || !chest.View.IsOwner()) return false; return true; }
        /// <summary>
        /// Every field except stack and custom data is compared with object.Equals. Custom data
        /// counts as equal when both are null, or when both hold the same keys and values.
        /// </summary>
        private static bool SameMetadata(ItemDrop.ItemData a, ItemDrop.ItemData b)
        { foreach (var f in ItemFields) if (f.Name != "m_stack" && f.Name != "m_customData" && !object.Equals(f.GetValue(a), f.GetValue(b))) return false;
            if (a.m_customData == null || b.m_customData == null) return a.m_customData == b.m_customData;
            return a.m_customData.Count == b.m_customData.Count && a.m_customData.All(p => { string value; return b.m_customData.TryGetValue(p.Key, out value) && value == p.Value; }); }
        internal void ValidateChestDeltas()
        { foreach (var s in Snapshots) if (s.Chest != null) {
            var current = s.Inventory.GetAllItems(); int expectedCount = 0;
            for (int i = 0; i < s.Originals.Length; i++)
            {
                var original = s.Originals[i]; int taken = 0; foreach (var d in Debits) if (ReferenceEquals(d.Item, original)) taken += d.Taken;
                int expected = s.Copies[i].m_stack - taken;
                if (expected > 0) { expectedCount++; if (!current.Contains(original) || original.m_stack != expected || !SameMetadata(original, s.Copies[i])) throw new InvalidOperationException("Chest changed outside the planned debit"); }
                else if (current.Contains(original)) throw new InvalidOperationException("Consumed stack is still in the chest");
            }
            if (current.Count != expectedCount) throw new InvalidOperationException("Unexpected items appeared in the reserved chest");
        } }
        internal sealed class Debit { internal Inventory Inventory; internal ItemDrop.ItemData Item; internal int Amount, Taken; internal ResourceKey Cost; }
        internal sealed class Snapshot
        {
            internal readonly Inventory Inventory; internal readonly ItemDrop.ItemData[] Originals, Copies; internal readonly Chest Chest;
            /// <summary>
            /// Originals keep the live item objects, so Restore can rewrite them in place while
            /// Copies keep the values.
            /// </summary>
            internal Snapshot(Inventory inventory, Chest chest) { Inventory = inventory; Chest = chest; Originals = inventory.GetAllItems().ToArray(); Copies = Originals.Select(i => i.Clone()).ToArray(); }
            /// <summary>
            /// Each restore works from a fresh clone, leaving Copies untouched. The list is then
            /// refilled with the original objects in their original order.
            /// </summary>
            internal void Restore() { for (int i = 0; i < Originals.Length; i++) { var copy = Copies[i].Clone(); foreach (var field in ItemFields) field.SetValue(Originals[i], field.GetValue(copy)); } var list = Inventory.GetAllItems(); list.Clear(); list.AddRange(Originals); }
        }
        internal void PrepareCommit()
        {
            // Acquire must have run and every planned amount must have been removed.
            if (!Acquired || Remaining.Values.Any(n => n != 0)) throw new InvalidOperationException("Craft ended before all planned materials were spent");
            if (Player != global::Player.m_localPlayer) throw new InvalidOperationException("Local player changed during crafting"); if (!StillOwnsAll()) throw new InvalidOperationException("Chest ownership changed during crafting");
            foreach (var chest in Sources) { var failure = Plugin.Cache.AccessFailure(chest, true); if (failure != null) throw new InvalidOperationException("Chest access rejected before commit: " + failure); }
            ValidateChestDeltas();
            // Chests are saved only after all checks pass, so a rejected commit writes nothing.
            foreach (var chest in Sources) Plugin.Save.Invoke(chest.Container, null);
            Prepared = true;
        }
        internal void Commit()
        {
            if (Committed) return;
            // Commit runs once, and it prepares itself when the caller skipped PrepareCommit.
            if (!Prepared) PrepareCommit();
            Committed = true;
            Publish();
        }
        internal void Publish()
        {
            Publishing = true;
            // A failed notification is logged and not rethrown, so every remaining inventory is
            // still notified and marked dirty in the cache.
            try { foreach (var s in Snapshots) { try { Plugin.Changed.Invoke(s.Inventory, new object[] { false, false }); } catch (Exception e) { Plugin.Warn("Inventory notification failed after inventory state was settled", e); } Plugin.Cache.InventoryDirty(s.Inventory); } }
            finally { Publishing = false; }
        }
        internal bool Rollback()
        {
            // Returns true with nothing to undo when the craft committed or never removed
            // anything.
            if (Committed || !Mutated) return true;
            // Restoring without ownership would write stale chest state, so it reports a fault and
            // returns false instead.
            if (!StillOwnsAll()) { Plugin.Fault("Ownership changed during a failed craft; inventory outcome is uncertain. No stale chest snapshot was written."); return false; }
            bool success = true;
            // Each recovery step runs on despite earlier failures, and success records whether all
            // of them held.
            foreach (var s in Snapshots) try { s.Restore(); } catch (Exception e) { success = false; Plugin.Warn("Inventory recovery failed", e); }
            for (int i = 0; i < EquipmentFields.Length; i++) try { EquipmentFields[i].SetValue(Player, equipment[i]); } catch (Exception e) { success = false; Plugin.Warn("Equipment reference recovery failed", e); }
            foreach (var chest in Sources) try { Plugin.Save.Invoke(chest.Container, null); } catch (Exception e) { success = false; Plugin.Warn("Restored chest could not be saved", e); }
            // A failed visual refresh is only logged and does not affect the returned result.
            Publish(); try { Plugin.SetupEquipment.Invoke(Player, null); } catch (Exception e) { Plugin.Warn("Equipment visual refresh failed", e); }
            if (!success) Plugin.Fault("Craft recovery could not be fully verified. Stop crafting and inspect the log before continuing.");
            return success;
        }
        /// <summary>
        /// Marks each reserved chest dirty so the cache recounts it, then drops the reservations.
        /// </summary>
        internal void Release() { foreach (var chest in Reservations) Plugin.Cache.InventoryDirty(chest.Inventory); Reservations.Clear(); }
    }
}
