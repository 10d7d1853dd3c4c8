/*
 * Redirects the inventory calls of smelters, cooking stations, fermenters, fireplaces, shield
 * generators and turrets so that the local player's counts, checks and removals also draw on items
 * in cached chests. The transpiled call sites reach the static helpers here. These add cache
 * counts, and when the player's own stacks fall short they debit chests through a CraftTransaction
 * held in Plugin.Current. ProcessorSpend tallies what one insertion took between Begin and End.
 * QueueCapacity reserves queue slots, ResourceDemand requests access to chests before building,
 * and SharingBatch rewrites sharing lists on many chests, one chest per tick.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EasyCraftAndBuildFromOwnChests
{
    /// <summary>Refill local processors only from containers proven to be readable.</summary>
    internal static class Processors
    {
        /// <summary>
        /// When true, Debit calls Plugin.Cache.Flush before planning instead of Poll(true).
        /// </summary>
        internal static bool PickerBatch;
        /// <summary>
        /// Every helper checks this first; any inventory other than the running local player's own
        /// gets the unmodified game call.
        /// </summary>
        internal static bool Local(Inventory inv)
        {
            return Plugin.Running && Player.m_localPlayer && inv == Player.m_localPlayer.GetInventory();
        }
        /// <summary>
        /// Reads the m_conversion list by reflection, so a station type without that field, or with
        /// a null list, yields nothing. For each entry it yields m_from in list order; the Unity
        /// bool test skips null or destroyed objects.
        /// </summary>
        internal static IEnumerable<ItemDrop> Inputs(object station)
        {
            FieldInfo conversion = AccessTools.Field(station.GetType(), "m_conversion");
            IEnumerable options = conversion == null ? null : conversion.GetValue(station) as IEnumerable;
            if (options == null) yield break;
            foreach (object option in options)
            {
                FieldInfo input = AccessTools.Field(option.GetType(), "m_from");
                ItemDrop from = input.GetValue(option) as ItemDrop;
                if (from) yield return from;
            }
        }

        /// <summary>
        /// Postfix shape: it only acts when the game found nothing in the player's inventory. It
        /// then returns the first cached chest item for any conversion input, in conversion order.
        /// If the first input has no chest stock but the second does, the second input's chest item
        /// becomes the result.
        /// </summary>
        internal static void Find(object __instance, Inventory inventory, ref ItemDrop.ItemData __result)
        {
            if (__result != null || !Local(inventory)) return;
            foreach (ItemDrop ingredient in Inputs(__instance))
            {
                ItemDrop.ItemData item = Plugin.Cache.First(ingredient.m_itemData.m_shared.m_name, -1);
                if (item != null) { __result = item; return; }
            }
        }

        public static int Count(Inventory inv, string name, int quality, bool world)
        {
            // Chest stock is added only for the local inventory, and checked turns an overflowing
            // sum into an OverflowException. Example: 5 in the bag and 12 in chests gives 17.
            return checked(inv.CountItems(name, quality, world) + (Local(inv) ? Plugin.Cache.Count(name, quality, world) : 0));
        }
        /// <summary>
        /// Stands in for HaveItem(string, bool); quality -1 counts every quality, so any combined
        /// stack makes it true.
        /// </summary>
        public static bool Have(Inventory inv, string name, bool world) { return Count(inv, name, -1, world) > 0; }
        public static int CountNames(Inventory inv, string[] names, int quality, bool world, bool stacks)
        {
            int count = inv.CountItemsByName(names, quality, world, stacks);
            // When stacks are being counted, or there are no names, the player's figure is
            // returned alone without chest stock.
            if (!Local(inv) || stacks || names == null) return count;
            // Distinct keeps a name listed twice from adding its chest count twice.
            foreach (string name in names.Distinct()) count = checked(count + Plugin.Cache.Count(name, quality, world));
            return count;
        }
        public static bool RemoveOne(Inventory inv, ItemDrop.ItemData item) { return RemoveExact(inv, item, 1); }
        /// <summary>
        /// Handles three cases: a non-local inventory gets the plain call; an item inside the
        /// player's inventory is removed there and its spend recorded; any other item is taken to
        /// be a chest stack, for example one returned by Find, and is debited from that exact
        /// instance.
        /// </summary>
        public static bool RemoveExact(Inventory inv, ItemDrop.ItemData item, int amount)
        {
            if (!Local(inv)) return inv.RemoveItem(item, amount);
            if (inv.GetAllItems().Contains(item))
            {
                int before = item.m_stack;
                bool ok = inv.RemoveItem(item, amount);
                // Spend is measured as the drop in stack size, or the whole previous stack if the
                // item left the inventory. Example: a stack of 10 minus 3 leaves 7, so 3 is spent.
                // A stack of 3 minus 3 disappears, giving 3 - 0 = 3.
                int spent = before - (inv.GetAllItems().Contains(item) ? item.m_stack : 0);
                if (ok) ProcessorSpend.Record(inv, item.m_shared.m_name, spent);
                return ok;
            }
            // The prefix identified this exact chest stack. Preserve that instance and never fall back to another copy.
            if (item == null || amount <= 0) throw new InvalidOperationException("Invalid processor debit");
            // Reaching the return means Debit finished; any failure inside it escapes as
            // ProcessorDebitException instead of a false result.
            Debit(inv, item.m_shared.m_name, amount, item.m_quality, true, item);
            return true;
        }
        /// <summary>
        /// If the player's own stacks cover the amount, only they are used, and the spend is
        /// recorded as the actual drop in their count. Otherwise the whole amount is passed to
        /// Debit, not just the shortfall. Example: 5 wanted and 2 held sends 5 to Debit.
        /// </summary>
        public static void RemoveNamed(Inventory inv, string name, int amount, int quality, bool world)
        {
            if (!Local(inv)) { inv.RemoveItem(name, amount, quality, world); return; }
            int held = inv.CountItems(name, quality, world);
            if (held >= amount)
            {
                inv.RemoveItem(name, amount, quality, world);
                ProcessorSpend.Record(inv, name, held - inv.CountItems(name, quality, world));
                return;
            }
            Debit(inv, name, amount, quality, world, null);
        }
        /// <summary>
        /// Needs no transaction already active. It refreshes the cache and builds a
        /// CraftTransaction, either planned for the key or pinned to one exact stack. It then runs
        /// Acquire, Remove and Commit with Plugin.Current set. A failure is passed to Plugin.Finish
        /// and rethrown wrapped, and spend is recorded only after success.
        /// </summary>
        internal static void Debit(Inventory inv, string name, int amount, int quality, bool world, ItemDrop.ItemData exact)
        {
            if (Plugin.Current != null) throw new InvalidOperationException("Another inventory transaction is active");
            if (!PickerBatch) Plugin.Cache.Poll(true); else Plugin.Cache.Flush();
            ResourceKey key = new ResourceKey(name, quality, world);
            CraftTransaction tx = new CraftTransaction(Player.m_localPlayer, null);
            try
            {
                if (exact == null) tx.Plan(key, amount);
                else
                {
                    // Finds the chest that holds this very item instance, compared by reference.
                    Chest chest = Plugin.Cache.Chests.FirstOrDefault(x => x.Ready && x.Inventory.GetAllItems().Contains(exact));
                    // Every condition must still hold at debit time. Example: if the pinned stack
                    // has dropped to 4 and 5 are asked, the debit throws instead of using another
                    // stack.
                    if (chest == null || !Plugin.Cache.Usable(chest, false) || !chest.View.IsOwner() || !Plugin.AccessReady(chest) || exact.m_stack < amount || (world && exact.m_worldLevel < Game.m_worldLevel)) throw new InvalidOperationException("Selected processor material is no longer available");
                    // Fills the transaction by hand instead of calling Plan: one source chest, the
                    // remaining need for the key, and a single debit against the pinned stack.
                    tx.Sources.Add(chest); tx.Remaining[key] = amount;
                    tx.Debits.Add(new CraftTransaction.Debit { Inventory = chest.Inventory, Item = exact, Amount = amount, Cost = key });
                }
                // Current is set before Acquire. The finally block compares against it, so
                // Finish(null) runs only if tx is still current once the try or catch is done.
                Plugin.Current = tx;
                tx.Acquire();
                tx.Remove(inv, name, amount, quality, world);
                tx.Commit();
            }
            catch (Exception error)
            {
                Plugin.Finish(error);
                // The wrapped exception escapes into the patched station method; Finalizer below
                // logs it and lets it propagate.
                throw new ProcessorDebitException(error);
            }
            finally { if (Plugin.Current == tx) Plugin.Finish(null); }
            // Reached only when no exception escaped; the requested amount is recorded against the
            // player's inventory and this name.
            ProcessorSpend.Record(inv, name, amount);
        }
        /// <summary>
        /// Names each station method to patch as "Type:method,method". A type the game lacks throws
        /// MissingMemberException, so patching stops instead of skipping that station.
        /// </summary>
        internal static IEnumerable<MethodBase> Targets()
        {
            foreach (string group in new[] { "Smelter:OnAddOre,OnAddFuel,CanUseItems", "CookingStation:CookItem,OnAddFuelSwitch,CanUseItems", "Fermenter:AddItem", "Fireplace:Interact,UseItem,CanUseItems", "ShieldGenerator:OnAddFuel", "Turret:UseItem" })
            {
                string[] split = group.Split(new[] { ':' });
                Type type = AccessTools.TypeByName(split[0]);
                if (type == null) throw new MissingMemberException(split[0]);
                foreach (string name in split[1].Split(new[] { ',' })) yield return AccessTools.Method(type, name);
            }
        }
        /// <summary>
        /// Rewrites each call to one of the matched Inventory overloads into a static call to the
        /// helper of the given name. Each helper takes the Inventory first and then the original
        /// arguments, so the operands already on the stack fit unchanged. Afterwards it checks how
        /// many calls it replaced.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                MethodInfo method = instruction.operand as MethodInfo;
                string helper = null;
                if (method != null && method.DeclaringType == typeof(Inventory))
                {
                    ParameterInfo[] p = method.GetParameters();
                    if (method.Name == "HaveItem" && p.Length == 2 && p[0].ParameterType == typeof(string)) helper = "Have";
                    if (method.Name == "CountItems" && p.Length == 3) helper = "Count";
                    if (method.Name == "CountItemsByName" && p.Length == 4) helper = "CountNames";
                    if (method.Name == "RemoveOneItem" && p.Length == 1) helper = "RemoveOne";
                    // Overloads are told apart by parameter count and first parameter type: an
                    // ItemData removal goes to RemoveExact, a by-name removal with four parameters
                    // goes to RemoveNamed.
                    if (method.Name == "RemoveItem" && p.Length == 2 && p[0].ParameterType == typeof(ItemDrop.ItemData)) helper = "RemoveExact";
                    if (method.Name == "RemoveItem" && p.Length == 4 && p[0].ParameterType == typeof(string)) helper = "RemoveNamed";
                }
                if (helper != null)
                {
                    // The instance receiver becomes the helper's first argument, so a callvirt
                    // turns into a plain static call.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(Processors), helper);
                    replaced++;
                }
                yield return instruction;
            }
            string target = __originalMethod.DeclaringType.Name + "." + __originalMethod.Name;
            // Fireplace.UseItem must hold 3 matched calls, the five methods listed here 2 each,
            // and every other target 1. Example: Smelter.OnAddOre must have exactly one.
            int expected = target == "Fireplace.UseItem" ? 3 : target == "Smelter.OnAddFuel" || target == "Smelter.CanUseItems" || target == "CookingStation.OnAddFuelSwitch" || target == "Fireplace.Interact" || target == "ShieldGenerator.OnAddFuel" ? 2 : 1;
            // This runs only after the last instruction has been yielded, so a changed method
            // layout fails the patch when Harmony finishes enumerating, not part-way through.
            if (replaced != expected) throw new InvalidOperationException("Unsupported processor layout: " + target + "; expected " + expected + ", got " + replaced);
        }
        /// <summary>
        /// Logs any exception thrown by the patched station method and returns it unchanged, so it
        /// still propagates; a null exception leaves the call as it was.
        /// </summary>
        internal static Exception Finalizer(Exception __exception)
        {
            if (__exception != null) Plugin.Warn("Station interaction failed. Check material and station state before retrying; no automatic post-dispatch refund.", __exception);
            return __exception;
        }

        /// <summary>
        /// Works like Find, but for turrets. When only the loadable type is wanted and ammo is
        /// already loaded, the name returned by GetAmmoType filters m_allowedAmmo by prefab object
        /// name. Otherwise any allowed ammo qualifies, and the first in m_allowedAmmo order with
        /// chest stock wins.
        /// </summary>
        internal static void FindAmmo(Turret __instance, Inventory inventory, bool onlyCurrentlyLoadableType, ref ItemDrop.ItemData __result)
        {
            if (__result != null || !Local(inventory)) return;
            string type = onlyCurrentlyLoadableType && __instance.GetAmmo() > 0
                ? (string)MachineInput.Call(__instance, "GetAmmoType")
                : null;
            foreach (Turret.AmmoType allowed in __instance.m_allowedAmmo)
            {
                ItemDrop ammo = allowed.m_ammo;
                if (!ammo || (type != null && ammo.gameObject.name != type)) continue;
                ItemDrop.ItemData item = Plugin.Cache.First(ammo.m_itemData.m_shared.m_name, -1);
                if (item != null) { __result = item; return; }
            }
        }
    }

    /// <summary>
    /// Holds a single tally slot, so only one insertion can be tracked at a time. The source
    /// inventory is compared by reference, and End both returns the total and frees the slot for
    /// the next Begin.
    /// </summary>
    internal static class ProcessorSpend
    {
        private static object inventory;
        private static string resource;
        private static int taken;
        internal static void Begin(object source, string name)
        {
            if (inventory != null) throw new InvalidOperationException("Nested machine insertion");
            inventory = source; resource = name; taken = 0;
        }
        internal static void Record(object source, string name, int amount)
        {
            // Other inventories, other resource names and non-positive amounts are ignored;
            // checked turns an overflowing total into an exception.
            if (inventory != null && source == inventory && name == resource && amount > 0) taken = checked(taken + amount);
        }
        internal static int End()
        {
            int result = taken;
            inventory = null; resource = null; taken = 0;
            return result;
        }
    }

    /// <summary>
    /// Counts queue slots that have been sent but not yet confirmed. Each is kept as the time it
    /// was reserved, so Free can subtract them from the capacity still open.
    /// </summary>
    internal sealed class QueueCapacity
    {
        internal const float ReservationSeconds = 3f;
        private readonly List<float> sent = new List<float>();
        private int observed;
        internal int Pending { get { return sent.Count; } }
        // Protocol observations prevent double-release; the 3s clock releases spent tokens for a dropped RPC.
        internal int Free(int current, int maximum, float now = 0)
        {
            // Each rise in the current count retires one of the oldest reservations, but never
            // more than are held. Example: observed 4, now 6, two sent, so both retire; with
            // maximum 10 the result is 10 - 6 - 0 = 4.
            int observedReceives = Math.Min(sent.Count, Math.Max(0, current - observed));
            if (observedReceives > 0) sent.RemoveRange(0, observedReceives);
            observed = current;
            // Also drops reservations stamped later than now, which happens when the caller's
            // clock goes backward.
            sent.RemoveAll(time => now - time >= ReservationSeconds || now < time);
            return Math.Max(0, maximum - current - Pending);
        }
        internal void Reserve(float now = 0) { sent.Add(now); }
        /// <summary>
        /// Removes the newest reservation, undoing the last Reserve.
        /// </summary>
        internal void Cancel() { if (sent.Count > 0) sent.RemoveAt(sent.Count - 1); }
    }
    internal sealed class ChestAccessPendingException : InvalidOperationException
    {
        public ChestAccessPendingException() { }
    }

    /// <summary>Pending builder resource needs; the selected piece requests its materials from usable chests.</summary>
    internal static class ResourceDemand
    {
        /// <summary>
        /// One Demand per key; Until is the unscaled time at which Tick gives it up.
        /// </summary>
        private sealed class Demand { internal ResourceKey Key; internal int Amount; internal float Until; }
        private static readonly List<Demand> pending = new List<Demand>();
        private static float nextTick;
        private static int requestCursor;
        internal static bool Pending { get { return pending.Count > 0; } }

        internal static void Clear()
        {
            pending.Clear();
            requestCursor = 0;
            // Clearing the selected piece and its warm-up time lets the next selection request
            // materials at once.
            selectedPiece = null;
            nextTick = nextPieceWarm = 0;
            PreparationDiagnostics.Clear();
        }

        internal static bool Prepare(ResourceKey key, int amount)
        {
            bool ready = PrepareCore(key, amount);
            PreparationDiagnostics.Record(key, amount, ready);
            return ready;
        }

        private struct Candidate { internal Chest Chest; internal int Count; internal int Order; }
        /// <summary>
        /// Orders by larger cached count first, and breaks ties by scan order. Example: two chests
        /// with 8 each, at orders 2 and 0, put order 0 first.
        /// </summary>
        private static int CompareCandidates(Candidate a, Candidate b)
        {
            int byCount = b.Count.CompareTo(a.Count);
            return byCount == 0 ? a.Order.CompareTo(b.Order) : byCount;
        }

        /// <summary>
        /// Returns true only when the bag plus chests this client already owns with access ready
        /// cover the amount. Otherwise it counts access that is already on its way and asks for
        /// more chests, then returns false. Readiness comes from a later call, made by Tick.
        /// </summary>
        private static bool PrepareCore(ResourceKey key, int amount)
        {
            Player player = Player.m_localPlayer;
            if (!Plugin.Running || !player) return false;
            // Example: 20 wanted and 6 in the bag leaves 14 needed.
            int needed = amount - player.GetInventory().CountItems(key.Name, key.Quality, key.World);
            if (needed <= 0) return true;
            // Count candidates already owned by this player before asking the network to authorize them.
            foreach (Chest chest in Plugin.Cache.Chests)
            {
                int count;
                if (chest.Ready && chest.Counts.TryGetValue(key, out count) && count > 0 && chest.View && chest.View.IsOwner() && Plugin.AccessReady(chest) && Plugin.Cache.Usable(chest, false))
                {
                    // Uses the chest's live inventory count here, not the cached Counts.
                    needed -= chest.Inventory.CountItems(key.Name, key.Quality, key.World);
                    if (needed <= 0) return true;
                }
            }
            // Requests already pending for chests owned elsewhere count toward the need.
            foreach (Chest chest in Plugin.Cache.Chests)
            {
                int count;
                // Chests owned elsewhere with a request already pending count at their cached
                // amount.
                if (chest.Ready && chest.Counts.TryGetValue(key, out count) && count > 0 && !chest.View.IsOwner() && Plugin.Cache.Usable(chest, false) && Plugin.RequestPending(chest)) needed -= count;
            }
            // Pending requests already cover the need, so no new requests are sent, but the result
            // is still false.
            if (needed <= 0) return false;
            int total = Plugin.Cache.Chests.Count;
            // Scanning starts at the rotating cursor, so repeated calls spread their requests
            // across chests.
            int start = total == 0 ? 0 : requestCursor % total;
            List<Candidate> candidates = new List<Candidate>();
            for (int step = 0; step < total; step++)
            {
                int index = (start + step) % total;
                Chest chest = Plugin.Cache.Chests[index];
                int count;
                if (!chest.Ready || !chest.Counts.TryGetValue(key, out count) || count <= 0 || !Plugin.Cache.Usable(chest, false)) continue;
                // Owned chests whose access is not ready yet count as coming; owned chests that
                // are ready were counted in the first pass and are skipped.
                if (chest.View.IsOwner()) { if (!Plugin.AccessReady(chest)) needed -= count; continue; }
                if (!Plugin.RequestPending(chest)) candidates.Add(new Candidate { Chest = chest, Count = count, Order = step });
            }
            if (needed <= 0) return false;
            candidates.Sort(CompareCandidates);
            foreach (Candidate candidate in candidates)
            {
                Chest chest = candidate.Chest;
                Plugin.Prepare(chest);
                // A chest counts once Prepare has left a request pending or this client has
                // ownership, and the cursor moves past it. Example: total 5, start 3 and order 1
                // gives index 4, and the cursor becomes (3+1+1)%5 = 0.
                if (Plugin.RequestPending(chest) || chest.View.IsOwner()) { needed -= candidate.Count; requestCursor = (start + candidate.Order + 1) % total; }
                if (needed <= 0) break;
            }
            return false;
        }

        /// <summary>
        /// Returns at once if the need is already met. Otherwise a repeated key refreshes its
        /// existing Demand with the new amount and four more seconds.
        /// </summary>
        internal static void Start(ResourceKey key, int amount)
        {
            if (Prepare(key, amount)) return;
            Demand demand = pending.Find(d => d.Key.Equals(key));
            if (demand == null) { demand = new Demand { Key = key }; pending.Add(demand); }
            demand.Amount = amount; demand.Until = Time.unscaledTime + 4;
        }

        private static Piece selectedPiece;
        private static float nextPieceWarm;
        /// <summary>
        /// A different piece triggers at once, while the same piece is re-requested at most every
        /// 0.75 seconds. Each requirement is asked for at its level-0 amount, any quality, with the
        /// world-level check on.
        /// </summary>
        internal static void SelectPiece(Piece piece)
        {
            Player player = Player.m_localPlayer;
            if (!player || !player.InPlaceMode() || !piece) return;
            if (piece == selectedPiece && Time.unscaledTime < nextPieceWarm) return;
            selectedPiece = piece;
            nextPieceWarm = Time.unscaledTime + 0.75f;
            // Nothing is requested when placement is free, whether through the player's setting or
            // the piece's free-build global key.
            if (player.PlacementCostDisabled || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) return;
            foreach (Piece.Requirement req in piece.m_resources)
                if (req.m_resItem) Start(new ResourceKey(req.m_resItem.m_itemData.m_shared.m_name, -1, true), req.GetAmount(0));
        }

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            // A dead or teleporting player, or no player at all, drops every pending demand.
            if (!Plugin.Running || !player || player.IsDead() || player.IsTeleporting()) { Clear(); return; }
            if (!player.InPlaceMode()) selectedPiece = null; else SelectPiece(player.GetSelectedPiece());
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.15f;
            // Retries at most every 0.15 seconds. Walking backward lets RemoveAt drop demands that
            // expired or became ready without skipping the next one.
            for (int i = pending.Count - 1; i >= 0; i--)
                if (Time.unscaledTime >= pending[i].Until || Prepare(pending[i].Key, pending[i].Amount)) pending.RemoveAt(i);
        }

        /// <summary>
        /// Applies the same chest conditions as PrepareCore's first pass. Quality -1 matches any
        /// quality, and a world key needs a stack whose world level is at least the game's current
        /// level.
        /// </summary>
        internal static ItemDrop.ItemData FirstOwned(ResourceKey key)
        {
            foreach (Chest chest in Plugin.Cache.Chests)
            {
                int count;
                if (chest.Ready && chest.Counts.TryGetValue(key, out count) && count > 0 && chest.View && chest.View.IsOwner() && Plugin.AccessReady(chest) && Plugin.Cache.Usable(chest, false))
                    foreach (ItemDrop.ItemData item in chest.Inventory.GetAllItems())
                        if (item != null && item.m_shared != null && item.m_stack > 0 && item.m_shared.m_name == key.Name && (key.Quality < 0 || item.m_quality == key.Quality) && (!key.World || item.m_worldLevel >= Game.m_worldLevel)) return item;
            }
            return null;
        }
    }

    /// <summary>User-initiated mass sharing. Each write is checked against the revision seen in the preview.</summary>
    internal static class SharingBatch
    {
        internal static bool Running { get; private set; }
        internal static int Count { get { return targets.Count; } }
        internal static string[] RecipientKeys { get { return members == null ? new string[0] : members.ToArray(); } }
        internal static int MemberCount { get { return members == null ? 0 : members.Length; } }
        internal static int CopiedCount { get { return HasCopy ? clipboard.Length : 0; } }
        /// <summary>
        /// The copy belongs to the player ID that made it, so after switching characters HasCopy is
        /// false and the clipboard is ignored.
        /// </summary>
        internal static bool HasCopy { get { return clipboard != null && Player.m_localPlayer && clipboardPlayer == Player.m_localPlayer.GetPlayerID(); } }
        internal static string Status = "";
        /// <summary>
        /// The only radii accepted for spreading a list; a distance of 0 means paste the clipboard
        /// onto the anchor chest alone.
        /// </summary>
        internal static readonly int[] Radii = new[] { 1, 5, 10, 20, 50 };
        /// <summary>
        /// Revision is the chest's sharing revision as read in Preview.
        /// </summary>
        private sealed class Target { internal Chest chest; internal int revision; }
        private static readonly List<Target> targets = new List<Target>();
        private static string[] clipboard;
        private static string[] members;
        private static long clipboardPlayer;
        private static Chest anchor;
        private static Vector3 center;
        private static int radius, index, saved, skipped;
        private static float deadline;

        /// <summary>
        /// Unlike Cancel, this also discards the copied list.
        /// </summary>
        internal static void Clear()
        {
            Cancel();
            clipboard = null; clipboardPlayer = 0; Status = "";
        }

        internal static void Cancel()
        { Running = false; targets.Clear(); anchor = null; members = null; }

        internal static void Copy(string id)
        {
            if (Running) throw new InvalidOperationException("Wait for the current operation to finish.");
            Chest chest = SharingService.Find(id); SharingService.Validate(chest);
            // Takes its own array of the members, so later changes to the chest's list do not
            // alter the clipboard.
            clipboard = SharingService.Current(chest).members.ToArray();
            clipboardPlayer = Player.m_localPlayer.GetPlayerID();
            Status = "Copied " + clipboard.Length + " shared player(s). Open another chest and choose Paste.";
        }

        /// <summary>
        /// Distance 0 pastes the clipboard onto the anchor chest. A listed radius spreads the
        /// anchor's current members to the player's other chests within that radius. Each target's
        /// revision is taken now, for Start and Tick to use.
        /// </summary>
        internal static void Preview(string id, int distance)
        {
            if (Running) throw new InvalidOperationException("Wait for the current operation to finish.");
            Cancel(); anchor = SharingService.Find(id); SharingService.Validate(anchor);
            if (distance != 0 && !Radii.Contains(distance)) throw new InvalidOperationException("Unsupported radius.");
            if (distance == 0 && !HasCopy) throw new InvalidOperationException("Copy a sharing list first.");
            radius = distance; center = anchor.Container.transform.position;
            members = (distance == 0 ? clipboard : SharingService.Current(anchor).members).ToArray();
            // A chest whose current sharing can't be read is left out of the targets without any
            // error.
            foreach (Chest chest in Plugin.Cache.Chests) if (Eligible(chest)) try { targets.Add(new Target { chest = chest, revision = SharingService.Current(chest).revision }); } catch { }
            Status = "Replace sharing on " + Count + " chest(s) with " + MemberCount + " shared player(s)?";
        }

        private static bool Eligible(Chest c)
        {
            if (c == null || !Plugin.Cache.Usable(c, false) || c.Piece.GetCreator() != Player.m_localPlayer.GetPlayerID()) return false;
            // Distance is compared squared. Example: radius 5 includes chests up to 25 in squared
            // distance from the anchor.
            return radius == 0 ? c == anchor : c != anchor && (c.Container.transform.position - center).sqrMagnitude <= radius * radius;
        }

        internal static void Start()
        {
            if (Running || targets.Count == 0) return;
            SharingService.Validate(anchor);
            // Each target gets 9 seconds before Tick gives up on it as timed out.
            index = saved = skipped = 0; deadline = Time.unscaledTime + 9; Running = true;
            Status = "Applying sharing…";
        }

        /// <summary>
        /// Handles at most one target per call. While waiting for ownership or access it returns
        /// with done false, so the same target is tried again next tick. Any exception counts it as
        /// skipped and moves on, and closing the sharing UI cancels the rest.
        /// </summary>
        internal static void Tick()
        {
            if (!Running) return;
            if (!SharingUi.Visible) { Cancel(); return; }
            try { SharingService.Validate(anchor); } catch { Status = "Stopped: source chest unavailable. " + saved + " changed; remaining unchanged."; Running = false; return; }
            Target target = targets[index]; Chest c = target.chest; bool done = false;
            try
            {
                if (!Eligible(c)) throw new InvalidOperationException();
                if (Time.unscaledTime > deadline) throw new TimeoutException();
                if (!c.View.IsOwner()) { Plugin.Prepare(c); return; }
                if (!Plugin.AccessReady(c)) return;
                // Passes the revision seen in Preview, so a chest whose sharing changed since then
                // fails here and is counted as skipped.
                SharingService.Write(c, target.revision, members); saved++; done = true;
            }
            catch { skipped++; done = true; }
            if (!done) return;
            index++; deadline = Time.unscaledTime + 9;
            if (index == targets.Count) { Running = false; Status = "Finished: " + saved + " changed, " + skipped + " skipped (busy, changed or unavailable)."; }
            else Status = "Applying: " + index + " / " + targets.Count + " checked, " + saved + " changed.";
        }
    }
}
