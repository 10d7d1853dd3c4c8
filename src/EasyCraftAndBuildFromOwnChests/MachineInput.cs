/*
 * Wraps one input of a game station (smelter, cooking station, fermenter, fireplace, shield
 * generator or turret) as either its fuel slot or its material/ammo slot. It reports the slot's
 * capacity, current fill and accepted items, and passes insertion to the station's own add
 * handlers. Private station members are reached by reflection through per-type caches. CanInsert
 * compares Occupied with Maximum and adds per-station rules; Insert only dispatches and returns
 * the handler's result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EasyCraftAndBuildFromOwnChests;

internal sealed class MachineInput
{
  /// <summary>
  /// Both caches are keyed "TypeFullName:member". A failed lookup is stored as null, so later calls
  /// throw straight away without searching again.
  /// </summary>
  private static readonly Dictionary<string, MethodInfo> methods = new();
  private static readonly Dictionary<string, FieldInfo> fields = new();
  /// <summary>
  /// Args go unchanged to Invoke, so their count and types must fit whatever method AccessTools
  /// finds by name on the target's runtime type.
  /// </summary>
  internal static object Call(object target, string name, params object[] args)
  {
    string key = target.GetType().FullName + ":" + name;
    if (!methods.TryGetValue(key, out MethodInfo method)) methods[key] = method = AccessTools.Method(target.GetType(), name);
    if (method == null) throw new MissingMethodException(key);
    return method.Invoke(target, args);
  }
  private static T Field<T>(object target, string name)
  {
    string key = target.GetType().FullName + ":" + name;
    if (!fields.TryGetValue(key, out FieldInfo field)) fields[key] = field = AccessTools.Field(target.GetType(), name);
    if (field == null) throw new MissingFieldException(key);
    return (T)field.GetValue(target);
  }
  internal readonly Component Station;
  internal readonly bool Fuel;
  /// <summary>
  /// The Switch the player used. It is forwarded to the smelter, cooking-fuel and shield handlers,
  /// and is null when none was given.
  /// </summary>
  private readonly Switch input;
  internal MachineInput(Component station, bool fuel, Switch sw = null)
  {
    Station = station;
    Fuel = fuel;
    input = sw;
  }
  internal ZNetView View => Field<ZNetView>(Station, "m_nview");
  internal bool Valid => Station && View && View.IsValid();
  /// <summary>
  /// A turret's non-fuel slot is titled " — Ammo"; every other non-fuel slot gets " — Materials".
  /// </summary>
  internal string Title => Localization.instance.Localize(Field<string>(Station, "m_name")) + (Fuel ? " — Fuel" : Station is Turret ? " — Ammo" : " — Materials");
  /// <summary>
  /// Capacity in units compared with Occupied. A fermenter takes a single batch, so 1. Fireplace
  /// fuel is a float rounded up, e.g. 10.5 to 11. Unknown station types give 0, which makes
  /// CanInsert refuse.
  /// </summary>
  internal int Maximum { get
  {
    if (Station is Smelter smelter) return Fuel ? smelter.m_maxFuel : smelter.m_maxOre;
    if (Station is CookingStation cooking) return Fuel ? cooking.m_maxFuel : cooking.m_slots.Length;
    if (Station is Fermenter) return 1;
    if (Station is Fireplace fire) return Mathf.CeilToInt(fire.m_maxFuel);
    if (Station is ShieldGenerator shield) return shield.m_maxFuel;
    if (Station is Turret turret) return turret.m_maxAmmo;
    return 0;
  } }
  internal float Level { get
  {
    // For a smelter this is the fuel amount or the number of queued ore.
    if (Station is Smelter) return Convert.ToSingle(Call(Station, Fuel ? "GetFuel" : "GetQueueSize"));
    if (Station is CookingStation cooking)
    {
      if (Fuel) return Convert.ToSingle(Call(cooking, "GetFuel"));
      int occupied = 0;
      ZDO zdo = View.GetZDO();
      // A slot counts as filled when its ZDO string "slotN" is non-empty.
      for (int i = 0; i < cooking.m_slots.Length; i++) if (zdo.GetString("slot" + i, "") != "") occupied++;
      return occupied;
    }
    // A fermenter reads 1 whenever GetContent is non-zero.
    if (Station is Fermenter) return Convert.ToInt32(Call(Station, "GetContent")) != 0 ? 1 : 0;
    if (Station is Fireplace) return View.GetZDO().GetFloat(ZDOVars.s_fuel);
    if (Station is ShieldGenerator) return Convert.ToSingle(Call(Station, "GetFuel"));
    if (Station is Turret turret) return turret.GetAmmo();
    return 0f;
  } }
  /// <summary>
  /// Partial fuel rounds up and negatives clamp to 0. For example, a level of 9.2 gives 10, so with
  /// Maximum 10 CanInsert already refuses.
  /// </summary>
  internal int Occupied => Mathf.CeilToInt(Math.Max(0f, Level));
  internal IEnumerable<ItemDrop> Choices()
  {
    // Shield, fireplace and turret are checked before the Fuel flag because their item lists sit
    // in their own fields. Other fuel comes from the reflected m_fuelItem, and materials come from
    // Processors.Inputs.
    if (Station is ShieldGenerator shield) return shield.m_fuelItems;
    if (Station is Fireplace fire) return new[] { fire.m_fuelItem };
    if (Station is Turret turret) return turret.m_allowedAmmo.Select(a => a.m_ammo);
    if (Fuel) return new[] { Field<ItemDrop>(Station, "m_fuelItem") };
    return Processors.Inputs(Station);
  }
  internal bool CanInsert(ItemDrop.ItemData item)
  {
    if (!Valid || item == null || Maximum <= Occupied) return false;
    // A turret that already holds ammo accepts only the same prefab name; an empty turret accepts
    // any allowed item.
    if (Station is Turret turret && turret.GetAmmo() > 0 && (string)Call(turret, "GetAmmoType") != item.m_dropPrefab.name) return false;
    if (Station is Fireplace fire && (!fire.m_canRefill || fire.m_infiniteFuel)) return false;
    if (Station is Fermenter)
    {
      // UpdateCover runs first so that m_hasRoof and m_exposed are current when they are read.
      Call(Station, "UpdateCover", 0f, true);
      if (!Field<bool>(Station, "m_hasRoof") || Field<bool>(Station, "m_exposed")) return false;
    }
    return true;
  }
  internal bool Insert(Player player, ItemDrop.ItemData item)
  {
    if (Station is Smelter) return (bool)Call(Station, Fuel ? "OnAddFuel" : "OnAddOre", input, player, item);
    if (Station is CookingStation cooking)
    {
      if (Fuel) return (bool)Call(cooking, "OnAddFuelSwitch", input, player, item);
      bool accepted = (bool)Call(cooking, "OnUseItem", player, item);
      // An accepted cooking item raises the station's skill by 0.4, unless the station has no
      // skill.
      if (accepted && cooking.m_skill != Skills.SkillType.None) player.RaiseSkill(cooking.m_skill, 0.4f);
      return accepted;
    }
    if (Station is Fermenter fermenter) return fermenter.UseItem(player, item);
    if (Station is Fireplace fire) return fire.UseItem(player, item);
    if (Station is ShieldGenerator) return (bool)Call(Station, "OnAddFuel", input, player, item);
    if (Station is Turret turret) return turret.UseItem(player, item);
    return false;
  }
}
