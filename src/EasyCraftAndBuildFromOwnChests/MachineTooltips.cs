/*
 * While OrePicker is visible, Tick clears the HUD hover name and hides UITooltip's shared tooltip
 * object, which it reads by reflection from the static m_tooltip field, through
 * AfterTooltipUpdate; that method skips inactive objects.
 */
using UnityEngine;

namespace EasyCraftAndBuildFromOwnChests;

internal static class MachineTooltips
{
    private static readonly System.Reflection.FieldInfo Tooltip = HarmonyLib.AccessTools.Field(typeof(UITooltip), "m_tooltip");

    internal static void AfterTooltipUpdate(GameObject ___m_tooltip)
    {
        if (OrePicker.Visible && ___m_tooltip && ___m_tooltip.activeSelf)
            ___m_tooltip.SetActive(false);
    }

    internal static void Tick()
    {
        if (!OrePicker.Visible) return;
        if (Hud.instance && Hud.instance.m_hoverName) Hud.instance.m_hoverName.text = "";
        if (Tooltip != null) AfterTooltipUpdate(Tooltip.GetValue(null) as GameObject);
    }
}
