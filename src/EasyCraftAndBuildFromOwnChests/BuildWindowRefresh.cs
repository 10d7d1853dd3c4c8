/*
 * Re-runs the requirement checks on the build menu's piece buttons, including the special button,
 * whenever the chest cache's Revision has changed. Repaints happen at most once per 0.1 s of
 * unscaled time. Opened clears the remembered revision and the throttle, so the next Tick repaints
 * at once. Tick does the same reset when it is handed a different window instance.
 */
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace EasyCraftAndBuildFromOwnChests
{
 internal static class BuildWindowRefresh
 {
  private static readonly FieldInfo Buttons=AccessTools.Field(typeof(BuildUi),"m_pieceButtons");
  private static readonly FieldInfo Special=AccessTools.Field(typeof(BuildUi),"m_specialPieceButton");
  private static int revision=-1;private static object lastWindow;private static float nextRefresh;
  internal static void Opened(object window){revision=-1;nextRefresh=0f;Tick(window);}
  internal static void Tick(object __instance)
  {
   if(!Plugin.Running||!Player.m_localPlayer||!Player.m_localPlayer.InPlaceMode())return;
   if(!ReferenceEquals(lastWindow,__instance)){lastWindow=__instance;revision=-1;}
   // Returns early when the revision is unchanged, or when the 0.1 s throttle window is still
   // open.
   if(revision==Plugin.Cache.Revision||Time.unscaledTime<nextRefresh)return;
   if(Buttons.GetValue(__instance) is IEnumerable buttons)foreach(BuildUiPieceButton button in buttons)if(button&&button.Piece)button.UpdateRequirements();
   if(Special.GetValue(__instance) is BuildUiPieceButton special&&special&&special.Piece)special.UpdateRequirements();
   revision=Plugin.Cache.Revision;nextRefresh=Time.unscaledTime+0.1f;
  }
 }
}
