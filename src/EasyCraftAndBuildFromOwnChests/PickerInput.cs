/*
 * Shared flags let picker and sharing windows take input from the game: Capturing holds while
 * either window is open or until BlockUntil in unscaled time. The Block methods are Harmony
 * prefixes that skip the game's read and report false, zero or Vector2.zero, except while Reading
 * or ExternalText is set.
 */
using UnityEngine;

namespace EasyCraftAndBuildFromOwnChests {
static class PickerInput {
  internal static bool Open,SharingOpen,Reading,ExternalText;
  internal static float BlockUntil;
  internal static bool Capturing=>Open||SharingOpen||Time.unscaledTime<BlockUntil;
  internal static bool BlockPlayerInput(ref bool __result){if(!Capturing)return true;
    __result=false;return false;}
  internal static bool BlockGameButton(ref bool __result){
    if(!Capturing||Reading||ExternalText)return true;__result=false;return false;}
  internal static bool BlockGameAxis(ref float __result){
    if(!Capturing||Reading||ExternalText)return true;__result=0f;return false;}
  internal static bool BlockGameVector(ref Vector2 __result){
    if(!Capturing||Reading||ExternalText)return true;__result=Vector2.zero;return false;}
  /// <summary>
  /// Menu.Update runs only when nothing captures input and neither CleanLoot modal nor category
  /// picker is visible.
  /// </summary>
  internal static bool BlockMenus()=>!Capturing&&!CleanLoot.Ui.ModalVisible
    &&!CleanLoot.CategoryPicker.Visible;
}
/// <summary>
/// Reports a target only when press and release hit the same target and key while held throughout.
/// </summary>
sealed class PointerGesture<T> where T:class {
  T pressed;string binding;float startX,startY;
  internal void Cancel(){pressed=default;binding=null;}
  internal T Step(T target,string key,float x,float y,bool down,bool up,bool held,
                  bool allowed){
    if(!allowed){Cancel();return default;}
    if(down){pressed=target;binding=key;startX=x;startY=y;}
    // Squared distance over 100 means the pointer moved more than 10 units from the press point,
    // which cancels the gesture.
    if(pressed!=null&&(x-startX)*(x-startX)+(y-startY)*(y-startY)>100f)Cancel();
    T activated=default;
    if(up){if(pressed!=null&&pressed==target&&binding==key)activated=target;Cancel();}
    else if(!held)Cancel();return activated;}
}
}
