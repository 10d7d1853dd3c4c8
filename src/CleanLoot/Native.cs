/*
 * Connects the mod to the game's inventory screen through reflection and Harmony patches. Native
 * caches handles to private fields and methods of InventoryGui, Container and Inventory, so other
 * code can read the open chest, save or load it, and check whether sorting may begin. The patch
 * classes hook the game's own UI methods. Before clipping, they fit the layout while
 * LootController is visible. During marking, they turn item clicks into Toggle calls. While Busy,
 * Marking or InputBlocked is set, they veto inventory actions, button reads, Escape and player
 * input, and hiding the inventory restores the layout and clears the marks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CleanLoot {
internal static class Native {
 /// <summary>
 /// Returns null when there is no InventoryGui instance; otherwise it casts whatever the private
 /// current-container field holds.
 /// </summary>
 internal static Container OpenChest => InventoryGui.instance ? (Container)Current.GetValue(InventoryGui.instance) : null;

 internal static readonly FieldInfo Current=AccessTools.Field(typeof(InventoryGui),"m_currentContainer");
 internal static readonly FieldInfo Drag=AccessTools.Field(typeof(InventoryGui),"m_dragItem");
 internal static readonly FieldInfo CraftTimer=AccessTools.Field(typeof(InventoryGui),"m_craftTimer");
 internal static readonly FieldInfo InUse=AccessTools.Field(typeof(Container),"m_inUse");
 static readonly FieldInfo Split=AccessTools.Field(typeof(InventoryGui),"m_splitDialog");
 static readonly FieldInfo PlayerGrid=AccessTools.Field(typeof(InventoryGui),"m_playerGrid");
 /// <summary>
 /// These are open-instance delegates, so each call passes the target object as the first argument
 /// instead of going through MethodInfo.Invoke.
 /// </summary>
 internal static readonly Action<Container> Save=(Action<Container>)Delegate.CreateDelegate(typeof(Action<Container>),AccessTools.Method(typeof(Container),"Save",Type.EmptyTypes));
 internal static readonly Func<Container,bool> Load=(Func<Container,bool>)Delegate.CreateDelegate(typeof(Func<Container,bool>),AccessTools.Method(typeof(Container),"Load",Type.EmptyTypes));
 internal static readonly Func<Container,long,bool> Access=(Func<Container,long,bool>)Delegate.CreateDelegate(typeof(Func<Container,long,bool>),AccessTools.Method(typeof(Container),"CheckAccess",new[]{typeof(long)}));
 internal static readonly Action<Inventory,bool,bool> Changed=(Action<Inventory,bool,bool>)Delegate.CreateDelegate(typeof(Action<Inventory,bool,bool>),AccessTools.Method(typeof(Inventory),"Changed",new[]{typeof(bool),typeof(bool)}));
 static readonly Func<InventoryGui,bool> SplitDropping=(Func<InventoryGui,bool>)Delegate.CreateDelegate(typeof(Func<InventoryGui,bool>),AccessTools.PropertyGetter(typeof(InventoryGui),"IsSplitDropping"));
 static readonly Action<InventoryGui,UIGroupHandler,bool> ActiveGroup=(Action<InventoryGui,UIGroupHandler,bool>)Delegate.CreateDelegate(typeof(Action<InventoryGui,UIGroupHandler,bool>),AccessTools.Method(typeof(InventoryGui),"SetActiveGroup",new[]{typeof(UIGroupHandler),typeof(bool)}));

 /// <summary>
 /// True only when every blocker is clear: the GUI exists and the loot view is visible, the picker
 /// is hidden, nothing is dragged, the craft timer is negative, no split drop or active split
 /// dialog, and no text input, menu, console or focused chat. For example, a craft timer of 0.5
 /// refuses and -1 allows.
 /// </summary>
 internal static bool CanStart { get {
  var gui=InventoryGui.instance;if(!gui||!LootController.Visible||CategoryPicker.Visible)return false;
  var split=Split.GetValue(gui)as Component;
  return Drag.GetValue(gui)==null&&(float)CraftTimer.GetValue(gui)<0&&!SplitDropping(gui)&&(!split||!split.gameObject.activeInHierarchy)&&!TextInput.IsVisible()&&!Menu.IsVisible()&&!Console.IsVisible()&&(!Chat.instance||!Chat.instance.HasFocus());
 }}
 /// <summary>
 /// Moves UI group focus to the player grid, and does nothing if the GUI or the grid cannot be
 /// found.
 /// </summary>
 internal static void FocusPlayer(){var gui=InventoryGui.instance;if(!gui)return;var grid=PlayerGrid.GetValue(gui)as InventoryGrid;if(grid)ActiveGroup(gui,grid.m_uiGroup,false);}
 internal static void Verify() {
  // Only the six field handles are checked, and the first null one throws with a single generic
  // message.
  foreach(var member in new MemberInfo[] {Current,Drag,CraftTimer,InUse,Split,PlayerGrid}) if(member==null)throw new MissingMemberException("Inventory API unavailable");
 }
}

 /// <summary>
 /// Layout runs as a prefix to the clipper cull, so the fitted rectangles are in place before
 /// clipping uses them. When the loot view is hidden, the original layout is put back.
 /// </summary>
 [HarmonyPatch(typeof(ClipperRegistry),nameof(ClipperRegistry.Cull))]
 internal static class LayoutBeforeClippingPatch {
  static bool reported;
  static void Prefix(){
   // On failure the layout is restored every time, but the warning is logged only once because of
   // the reported flag.
   try{if(LootController.Visible){Ui.Layout();InventoryHints.Layout();}else Ui.RestoreLayout();}
   catch(Exception error){Ui.RestoreLayout();if(!reported){reported=true;LootController.Warn("Inventory layout could not be fitted",error);}}
  }
 }

 [HarmonyPatch(typeof(InventoryGui),"OnSelectedItem")]
 internal static class SelectPatch {
  /// <summary>
  /// Runs ahead of other prefixes on this method. The arguments are taken by position: grid, item
  /// and modifier.
  /// </summary>
  [HarmonyPriority(Priority.First)]
  static bool Prefix(InventoryGrid __0,ItemDrop.ItemData __1,InventoryGrid.Modifier __3){
   // The order of checks matters. Not ready passes through, Busy or blocked swallows the click,
   // and a Move modifier passes even while marking. While marking, only clicks on the player's own
   // inventory toggle a mark, and clicks on other grids are swallowed.
   if(!LootController.Ready)return true;
   if(LootController.Busy||LootController.InputBlocked)return false;
   if(__3==InventoryGrid.Modifier.Move)return true;
   if(!LootController.Marking)return true;
   if(Player.m_localPlayer&&__0.GetInventory()==Player.m_localPlayer.GetInventory()){Native.FocusPlayer();LootController.Toggle(__1);}
   return false;
  }
 }
 [HarmonyPatch(typeof(InventoryGrid),"UpdateGui")]
 internal static class MarksPatch {
  /// <summary>
  /// Marks are drawn after the grid redraws itself, so the redraw does not cover them.
  /// </summary>
  static void Postfix(InventoryGrid __instance){if(LootController.Ready)Ui.DrawMarks(__instance);}
 }
 [HarmonyPatch(typeof(InventoryGui),"Hide")]
 internal static class HidePatch {
  /// <summary>
  /// Closing the inventory cancels any running controller work, leaves marking mode and empties the
  /// marks, so nothing carries into the next opening.
  /// </summary>
  static void Postfix(){Ui.RestoreLayout();if(LootController.Instance)LootController.Instance.Cancel();LootController.Marking=false;LootController.Marks.Clear();}
 }
 [HarmonyPatch]
 internal static class MutationInputPatch {
  /// <summary>
  /// Yields 13 methods across three types, and every one of them receives the same gating prefix.
  /// </summary>
  static IEnumerable<MethodBase> TargetMethods(){
   foreach(var name in new[] {"OnRightClickItem","OnReleasedItem","OnDropOutside","OnTakeAll","OnStackAll","OnCraftPressed","OnRepairPressed","SetupDragItem","ShowSplitDialog"}) yield return AccessTools.Method(typeof(InventoryGui),name);
   foreach(var name in new[] {"OnBeginDrag","EquipHovered"}) yield return AccessTools.Method(typeof(InventoryGrid),name);
   foreach(var name in new[] {"StackAll","TakeAll"}) yield return AccessTools.Method(typeof(Container),name);
  }
  /// <summary>
  /// The original runs when the controller is not Ready, or when none of Busy, Marking and
  /// InputBlocked is set. For example, Ready while Marking skips the action.
  /// </summary>
  static bool Prefix(){return !LootController.Ready||(!LootController.Busy&&!LootController.Marking&&!LootController.InputBlocked);}
 }
 [HarmonyPatch]
 internal static class ButtonPatch {
  static IEnumerable<MethodBase> TargetMethods(){
   foreach(var name in new[] {nameof(ZInput.GetButtonDown),nameof(ZInput.GetButton),nameof(ZInput.GetButtonUp)}) yield return AccessTools.Method(typeof(ZInput),name,new[]{typeof(string)});
  }
  /// <summary>
  /// Runs after other prefixes. While input is blocked, each button read returns false and the
  /// original is skipped.
  /// </summary>
  [HarmonyPriority(Priority.Last)]
  static bool Prefix(ref bool __result){if(!LootController.InputBlocked)return true;__result=false;return false;}
 }
 [HarmonyPatch(typeof(ZInput),nameof(ZInput.GetKeyDown),new[]{typeof(KeyCode),typeof(bool)})]
 internal static class ModalEscapePatch {
  // Only Escape is affected. It reads false while a modal or the picker is shown, or until
  // unscaled time reaches BlockUntil. For example, with BlockUntil at 10.2, a press at time 10.0
  // is ignored.
  static bool Prefix(KeyCode __0,ref bool __result){if(__0!=KeyCode.Escape||(!Ui.ModalVisible&&!CategoryPicker.Visible&&Time.unscaledTime>=LootController.BlockUntil))return true;__result=false;return false;}
 }
 [HarmonyPatch(typeof(Player),"TakeInput")]
 internal static class PlayerInputPatch {
  /// <summary>
  /// Returning false with a false result makes player controls ignore input while work runs or an
  /// overlay is open.
  /// </summary>
  static bool Prefix(ref bool __result){if(!LootController.Busy&&!CategoryPicker.Visible&&!Ui.ModalVisible)return true;__result=false;return false;}
 }
}
