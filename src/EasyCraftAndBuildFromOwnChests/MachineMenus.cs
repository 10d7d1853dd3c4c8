/*
 * Prefix handlers in Harmony's convention: returning true lets the game's original method run.
 * Each handler wraps the station in a MachineInput and returns OrePicker.OpenMachine's result,
 * which also sets __result. The fuel, shield and ammo handlers pass the item straight through. The
 * cooking, fermenter and fire handlers first keep normal behaviour when the plugin isn't running
 * or the user isn't the local player.
 */
using System;

namespace EasyCraftAndBuildFromOwnChests;

internal static class MachineMenus
{
  internal static bool SmelterFuel(Smelter __instance, Switch sw, Humanoid user, ItemDrop.ItemData item, ref bool __result) => OrePicker.OpenMachine(new(__instance, true, sw), user, item, ref __result);
  internal static bool CookingFuel(CookingStation __instance, Switch sw, Humanoid user, ItemDrop.ItemData item, ref bool __result) => OrePicker.OpenMachine(new(__instance, true, sw), user, item, ref __result);
  internal static bool Cooking(CookingStation __instance, Humanoid user, ref bool __result)
  {
    if (!Plugin.Running || user != Player.m_localPlayer) return true;
    // When HaveDoneItem is true, the station's own interaction runs.
    if ((bool)MachineInput.Call(__instance, "HaveDoneItem")) return true;
    return OrePicker.OpenMachine(new(__instance, false), user, null, ref __result);
  }
  internal static bool Fermenting(Fermenter __instance, Humanoid user, bool hold, ref bool __result)
  {
    if (!Plugin.Running || user != Player.m_localPlayer) return true;
    // If the use key is held or the fermenter reports any content, its normal interaction is kept.
    if (hold || Convert.ToInt32(MachineInput.Call(__instance, "GetContent")) != 0) return true;
    return OrePicker.OpenMachine(new(__instance, false), user, null, ref __result);
  }
  internal static bool Fire(Fireplace __instance, Humanoid user, bool hold, bool alt, ref bool __result)
  {
    if (!Plugin.Running || user != Player.m_localPlayer) return true;
    if (hold || !__instance.m_canRefill || __instance.m_infiniteFuel) return true;
    MachineInput input = new(__instance, true);
    if (!input.Valid) return true;
    // A fireplace that can be turned off and still has fuel keeps its normal interaction unless
    // the alternate action is used.
    if (__instance.m_canTurnOff && !alt && input.Level > 0f) return true;
    return OrePicker.OpenMachine(input, user, null, ref __result);
  }
  internal static bool Shield(ShieldGenerator __instance, Switch sw, Humanoid user, ItemDrop.ItemData item, ref bool __result) => OrePicker.OpenMachine(new(__instance, true, sw), user, item, ref __result);
  /// <summary>
  /// The turret's slot is built with fuel false, so its title reads " — Ammo".
  /// </summary>
  internal static bool Ammo(Turret __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result) => OrePicker.OpenMachine(new(__instance, false), user, item, ref __result);
}
