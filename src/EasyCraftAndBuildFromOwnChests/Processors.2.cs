/*
 * Extends station interactions (smelters, cooking stations, fermenters, fireplaces, shield
 * generators, turrets) so they count and take materials from chests as well as from the local
 * player's inventory. Targets names the methods to patch. Transpiler rewrites their Inventory
 * calls into the static methods here, which take the inventory as the first argument. The count
 * wrappers add Plugin.Cache totals. The removal wrappers fall back to Debit when the player's own
 * inventory cannot cover a removal; Debit runs a CraftTransaction against chests. Find and
 * FindAmmo fill an empty item lookup from the cache, and Finalizer logs any failure and rethrows
 * it.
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
    internal static class Processors
    {
        /// <summary>
        /// When set, Debit flushes up to 16 cache entries instead of a full Poll before planning.
        /// </summary>
        internal static bool PickerBatch;

        /// <summary>
        /// Chest redirection applies only to the local player's inventory while the plugin runs;
        /// any other inventory goes to the plain Inventory call.
        /// </summary>
        internal static bool Local(Inventory inv)
        {
            return Plugin.Running && Player.m_localPlayer &&
                inv == Player.m_localPlayer.GetInventory();
        }

        /// <summary>
        /// Reads the station's m_conversion list by reflection and yields each entry's m_from item.
        /// It yields nothing when the field is absent or not enumerable.
        /// </summary>
        internal static IEnumerable<ItemDrop> Inputs(object station)
        {
            var field = AccessTools.Field(station.GetType(), "m_conversion");
            var items = field == null ? null
                : field.GetValue(station) as IEnumerable;
            if (items == null)
                yield break;

            foreach (var conversion in items)
            {
                ItemDrop item = AccessTools.Field(conversion.GetType(), "m_from")
                    .GetValue(conversion) as ItemDrop;
                if (item)
                    yield return item;
            }
        }

        internal static void Find(object __instance, Inventory inventory,
            ref ItemDrop.ItemData __result)
        {
            // A result already found by the station's own lookup is kept.
            if (__result != null || !Local(inventory))
                return;

            foreach (ItemDrop input in Inputs(__instance))
            {
                // The first conversion input with any quality in a cached chest wins, in
                // conversion order.
                ItemDrop.ItemData item = Plugin.Cache.First(
                    input.m_itemData.m_shared.m_name, -1);
                if (item != null)
                {
                    __result = item;
                    return;
                }
            }
        }

        public static int Count(Inventory inv, string name, int quality, bool world)
        {
            // checked makes an overflowing total throw instead of wrapping negative.
            return checked(inv.CountItems(name, quality, world) +
                (Local(inv) ? Plugin.Cache.Count(name, quality, world) : 0));
        }

        public static bool Have(Inventory inv, string name, bool world)
        {
            return Count(inv, name, -1, world) > 0;
        }

        public static int CountNames(Inventory inv, string[] names, int quality,
            bool world, bool stacks)
        {
            int result = inv.CountItemsByName(names, quality, world, stacks);
            // Stack counts, null names and non-local inventories keep the plain result.
            if (!Local(inv) || stacks || names == null)
                return result;
            // Distinct stops a repeated name from adding the same chest total twice.
            foreach (string name in names.Distinct())
                result = checked(result + Plugin.Cache.Count(name, quality, world));
            return result;
        }

        public static bool RemoveOne(Inventory inv, ItemDrop.ItemData item)
        {
            return RemoveExact(inv, item, 1);
        }

        /// <summary>
        /// An item held by the player (or any non-local call) uses normal removal. Otherwise the
        /// instance must be in a chest; the debit then succeeds or throws, so true is the only
        /// return here.
        /// </summary>
        public static bool RemoveExact(Inventory inv, ItemDrop.ItemData item, int amount)
        {
            if (!Local(inv) || inv.GetAllItems().Contains(item))
                return inv.RemoveItem(item, amount);
            if (item == null || amount <= 0)
                throw new InvalidOperationException("Invalid processor debit");
            Debit(inv, item.m_shared.m_name, amount, item.m_quality, true, item);
            return true;
        }

        public static void RemoveNamed(Inventory inv, string name, int amount,
            int quality, bool world)
        {
            // Chests are touched only when the player's own stock is short.
            if (!Local(inv) || inv.CountItems(name, quality, world) >= amount)
            {
                inv.RemoveItem(name, amount, quality, world);
                return;
            }
            Debit(inv, name, amount, quality, world, null);
        }

        /// <summary>
        /// Only one transaction may be active at a time, through Plugin.Current. The cache is
        /// refreshed first. Then either Plan picks sources by key, or a single debit is built for
        /// the exact instance. Acquire, Remove and Commit then run in that order.
        /// </summary>
        internal static void Debit(Inventory inv, string name, int amount,
            int quality, bool world, ItemDrop.ItemData exact)
        {
            if (Plugin.Current != null)
                throw new InvalidOperationException("Another inventory transaction is active");
            if (!PickerBatch)
                Plugin.Cache.Poll(true);
            else
                Plugin.Cache.Flush(16);
            var key = new ResourceKey(name, quality, world);
            var tx = new CraftTransaction(Player.m_localPlayer, null);
            try
            {
                if (exact == null)
                {
                    tx.Plan(key, amount);
                }
                else
                {
                    var chest = Plugin.Cache.Chests.FirstOrDefault(x =>
                        x.Ready && x.Inventory.GetAllItems().Contains(exact));
                    // The exact item must sit in a usable, owned, access-ready chest with a large
                    // enough stack and, for world items, a high enough world level.
                    if (chest == null || !Plugin.Cache.Usable(chest, false) ||
                        !chest.View.IsOwner() || !Plugin.AccessReady(chest) ||
                        exact.m_stack < amount || (world && exact.m_worldLevel <
                        Game.m_worldLevel))
                    {
                        throw new InvalidOperationException(
                            "Selected processor material is no longer available");
                    }
                    tx.Sources.Add(chest);
                    tx.Remaining[key] = amount;
                    tx.Debits.Add(new CraftTransaction.Debit
                    {
                        Inventory = chest.Inventory,
                        Item = exact,
                        Amount = amount,
                        Cost = key
                    });
                }
                Plugin.Current = tx;
                tx.Acquire();
                tx.Remove(inv, name, amount, quality, world);
                tx.Commit();
            }
            catch (Exception ex)
            {
                Plugin.Finish(ex, true);
                throw new ProcessorDebitException(ex);
            }
            finally
            {
                // The success path ends the transaction here; this runs only while it is still
                // Plugin.Current.
                if (ReferenceEquals(Plugin.Current, tx))
                    Plugin.Finish(null, true);
            }
        }

        internal static IEnumerable<MethodBase> Targets()
        {
            // Each spec is "Type:method,method"; a type that cannot be resolved throws
            // MissingMemberException.
            foreach (string spec in new[]
            {
                "Smelter:OnAddOre,OnAddFuel,CanUseItems",
                "CookingStation:CookItem,OnAddFuelSwitch,CanUseItems",
                "Fermenter:AddItem",
                "Fireplace:Interact,UseItem,CanUseItems",
                "ShieldGenerator:OnAddFuel",
                "Turret:UseItem"
            })
            {
                string[] parts = spec.Split(':');
                Type type = AccessTools.TypeByName(parts[0]);
                if (type == null)
                    throw new MissingMemberException(parts[0]);
                foreach (string name in parts[1].Split(','))
                    yield return AccessTools.Method(type, name);
            }
        }

        /// <summary>
        /// Swaps each matching Inventory call for a static call with the same arguments; the
        /// instance already on the stack becomes the inv parameter. After the last instruction it
        /// compares the swap count with the one expected per method. Example: Fireplace.UseItem
        /// needs 3, Smelter.OnAddFuel 2, Fermenter.AddItem 1; any other count throws.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                var method = instruction.operand as MethodInfo;
                string target = null;
                if (method != null && method.DeclaringType == typeof(Inventory))
                {
                    var parameters = method.GetParameters();
                    // Overloads are told apart by parameter count and first parameter type, to
                    // match the wrapper signatures.
                    if (method.Name == "HaveItem" && parameters.Length == 2 &&
                        parameters[0].ParameterType == typeof(string))
                        target = "Have";
                    if (method.Name == "CountItems" && parameters.Length == 3)
                        target = "Count";
                    if (method.Name == "CountItemsByName" && parameters.Length == 4)
                        target = "CountNames";
                    if (method.Name == "RemoveOneItem" && parameters.Length == 1)
                        target = "RemoveOne";
                    if (method.Name == "RemoveItem" && parameters.Length == 2 &&
                        parameters[0].ParameterType == typeof(ItemDrop.ItemData))
                        target = "RemoveExact";
                    if (method.Name == "RemoveItem" && parameters.Length == 4 &&
                        parameters[0].ParameterType == typeof(string))
                        target = "RemoveNamed";
                }
                if (target != null)
                {
                    // The wrappers are static, so Call replaces any callvirt.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(Processors), target);
                    replaced++;
                }
                yield return instruction;
            }

            string name = __originalMethod.DeclaringType.Name + "." +
                __originalMethod.Name;
            int expected = name == "Fireplace.UseItem" ? 3
                : (name == "Smelter.OnAddFuel" || name == "Smelter.CanUseItems" ||
                   name == "CookingStation.OnAddFuelSwitch" ||
                   name == "Fireplace.Interact" ||
                   name == "ShieldGenerator.OnAddFuel") ? 2 : 1;
            if (replaced != expected)
                throw new InvalidOperationException(
                    "Unsupported processor layout: " + name +
                    "; expected " + expected + ", got " + replaced);
        }

        /// <summary>
        /// Logs a warning with any exception and returns it unchanged, so the original failure
        /// still propagates; null passes through.
        /// </summary>
        internal static Exception Finalizer(Exception __exception)
        {
            if (__exception != null)
                Plugin.Warn("Station interaction failed. Check material and " +
                    "station state before retrying; no automatic post-dispatch refund.",
                    __exception);
            return __exception;
        }

        internal static void FindAmmo(Turret __instance, Inventory inventory,
            bool onlyCurrentlyLoadableType, ref ItemDrop.ItemData __result)
        {
            if (__result != null || !Local(inventory))
                return;
            // When only the loadable type is wanted and ammo is already loaded, allowed ammo is
            // filtered by the prefab name GetAmmoType returns.
            string type = onlyCurrentlyLoadableType && __instance.GetAmmo() > 0
                ? (string)MachineInput.Call(__instance, "GetAmmoType")
                : null;
            foreach (Turret.AmmoType allowed in __instance.m_allowedAmmo)
            {
                ItemDrop drop = allowed.m_ammo;
                if (!drop || (type != null && drop.gameObject.name != type))
                    continue;
                // The first allowed ammo type, in m_allowedAmmo order, that has a cached chest
                // item wins.
                ItemDrop.ItemData item = Plugin.Cache.First(
                    drop.m_itemData.m_shared.m_name, -1);
                if (item != null)
                {
                    __result = item;
                    return;
                }
            }
        }
    }
}
