/*
 * Installs Harmony patches that send the game's container, inventory, crafting, building, machine
 * and input calls into Plugin and the helper classes below. Hook patches one target with callbacks
 * named in a given class, then reads Harmony's patch info back and throws unless each requested
 * callback is registered under this Harmony id, so a renamed game method stops installation
 * instead of silently going unpatched. Install runs the prefix/postfix/finalizer hooks first and
 * the call-rewriting transpilers over Targets last. Transpiler redirects chosen Inventory, Player
 * and InventoryGui calls to same-named static Plugin methods and throws when the number of
 * rewrites doesn't match the expected layout for that method.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
namespace EasyCraftAndBuildFromOwnChests {
static class Patches {
  static void Hook(Harmony h,MethodBase method,Type callbacks,string pre=null,string post=null,
                   string trans=null,string final=null){
    // A lookup that found nothing arrives here as null; failing before CreateProcessor keeps a
    // partial patch from being applied.
    if(method==null) throw new MissingMethodException("Required patch target missing");
    // Each callback name is resolved against the callbacks type; null names yield no HarmonyMethod
    // and are skipped below.
    Func<string,HarmonyMethod> callback=n=>n==null?null:new HarmonyMethod(AccessTools.Method(callbacks,n));
    var p=h.CreateProcessor(method);
    if(pre!=null)p.AddPrefix(callback(pre));
    if(post!=null)p.AddPostfix(callback(post));
    if(trans!=null)p.AddTranspiler(callback(trans));
    if(final!=null)p.AddFinalizer(callback(final));
    p.Patch();
    var patches=Harmony.GetPatchInfo(method);
    if(patches==null) throw new InvalidOperationException("No Harmony registration for "+method);
    Action<string,IEnumerable<Patch>> verify=(n,list)=>{
      // The owner check means patches from other Harmony instances on the same method don't count
      // as this hook's registration.
      if(n!=null&&!list.Any(x=>x.owner==h.Id
        &&x.PatchMethod==AccessTools.Method(callbacks,n)))
        throw new InvalidOperationException("Hook registration missing: "+method+" / "+n);
    };
    verify(pre,patches.Prefixes);verify(post,patches.Postfixes);
    verify(trans,patches.Transpilers);verify(final,patches.Finalizers);
  }
  internal static void Install(Harmony h){
    Hook(h,AccessTools.Method(typeof(UITooltip),"LateUpdate"),typeof(MachineTooltips),null,
      "AfterTooltipUpdate");
    Hook(h,AccessTools.Method(typeof(Container),"Awake"),typeof(Register),null,"Postfix");
    Hook(h,AccessTools.Method(typeof(Container),"Load"),typeof(Loaded),null,"Postfix");
    Hook(h,AccessTools.Method(typeof(Container),"SetInUse"),typeof(Busy),null,"Postfix");
    Hook(h,AccessTools.Method(typeof(Container),"OnContainerChanged"),typeof(SaveGate),"Prefix");
    Hook(h,AccessTools.Method(typeof(Container),"Interact"),typeof(Manual),"Prefix");
    Hook(h,AccessTools.Method(typeof(Container),"RPC_OpenResponse"),typeof(Response),"Prefix");
    Hook(h,AccessTools.Method(typeof(Inventory),"Changed"),typeof(ChangeGate),"Prefix","Postfix");
    Hook(h,AccessTools.Method(typeof(InventoryGui),"Show"),typeof(Opening),"Prefix",null,null,"Finalizer");
    Hook(h,AccessTools.Method(typeof(InventoryGui),
             "UpdateCraftingPanel"),typeof(Panel),"Prefix",null,null,"Finalizer");
    Hook(h,AccessTools.Method(typeof(InventoryGui),
             "SetupRequirementList"),typeof(Requirements),"Prefix");
    Hook(h,AccessTools.Method(typeof(InventoryGui),"Hide"),typeof(Hidden),null,"Postfix");
    Hook(h,AccessTools.Method(typeof(InventoryGui),"SetRecipe"),typeof(Selection),null,
      "Postfix");
    Hook(h,AccessTools.Method(typeof(InventoryGui),"SetupRequirement"),typeof(Display),
      "Prefix",null,null,"Finalizer");
    Hook(h,AccessTools.Method(typeof(Player),
             "HaveRequirementItems"),typeof(RecipeScope),"Prefix",null,null,
             "Finalizer");
    Hook(h,AccessTools.Method(typeof(Player),
             "GetFirstRequiredItem"),typeof(FirstScope),"Prefix",null,null,
             "Finalizer");
    Hook(h,AccessTools.Method(typeof(InventoryGui),"DoCrafting"),typeof(Craft),"Prefix",
      null,null,"Finalizer");
    Hook(h,AccessTools.Method(typeof(InventoryGui),
             "OnCraftPressed"),typeof(CraftStart),null,"Postfix");
    Hook(h,AccessTools.Method(typeof(InventoryGui),
             "UpdateRecipe"),typeof(CraftWait),"Prefix");
    Hook(h,AccessTools.Method(AccessTools.TypeByName("BuildUi"),
             "OpenBuildMenu"),typeof(HammerMenu),"Prefix","Postfix");
    Hook(h,AccessTools.Method(AccessTools.TypeByName("BuildUi"),
             "Update"),typeof(BuildWindowRefresh),null,"Tick");
    Hook(h,AccessTools.Method(AccessTools.TypeByName("Hud"),
             "SetupPieceInfo"),typeof(BuildDisplay),"Prefix","Postfix",null,"Finalizer");
    Hook(h,AccessTools.Method(typeof(Player),
             "SetPlaceMode"),typeof(ToolEquipped),null,"Postfix");
    Hook(h,AccessTools.Method(typeof(Player),
             "UpdatePlacement"),typeof(BuildScope),"Prefix",null,null,"Finalizer");
    Hook(h,AccessTools.Method(typeof(Container),"GetHoverText"),typeof(BuilderHover),null,
      "Postfix");
    Hook(h,AccessTools.Method(typeof(Piece),"SetCreator"),typeof(BuilderCreated),null,
      "Postfix");
    // Each entry is "Type:Method,Method"; for example "Smelter:OnHoverAddOre,OnHoverAddFuel"
    // splits into two hooks, both getting StationStock.Hover as postfix.
    foreach(string s in new[]{"Smelter:OnHoverAddOre,OnHoverAddFuel",
      "CookingStation:GetHoverText,OnHoverFuelSwitch","Fermenter:GetHoverText",
      "Fireplace:GetHoverText","ShieldGenerator:OnHoverAddFuel"}){
      string[] p=s.Split(':');foreach(string m in p[1].Split(','))
        Hook(h,AccessTools.Method(AccessTools.TypeByName(p[0]),m),typeof(StationStock),
          null,"Hover");}
    foreach(var m in Processors.Targets())
      Hook(h,m,typeof(Processors),null,null,"Transpiler","Finalizer");
    foreach(string t in new[]{"Smelter","CookingStation","Fermenter"})
      Hook(h,AccessTools.Method(AccessTools.TypeByName(t),"FindCookableItem"),typeof(Processors),
        null,"Find");
    Hook(h,AccessTools.Method(typeof(Smelter),"OnAddOre"),typeof(OrePicker),"Open");
    Hook(h,AccessTools.Method(typeof(Smelter),"OnAddFuel"),typeof(MachineMenus),"SmelterFuel");
    Hook(h,AccessTools.Method(typeof(CookingStation),"OnAddFuelSwitch"),typeof(MachineMenus),
      "CookingFuel");
    Hook(h,AccessTools.Method(typeof(CookingStation),"OnInteract"),typeof(MachineMenus),"Cooking");
    Hook(h,AccessTools.Method(typeof(Fermenter),"Interact"),typeof(MachineMenus),"Fermenting");
    Hook(h,AccessTools.Method(typeof(Fireplace),"Interact"),typeof(MachineMenus),"Fire");
    Hook(h,AccessTools.Method(typeof(ShieldGenerator),"OnAddFuel"),typeof(MachineMenus),"Shield");
    Hook(h,AccessTools.Method(typeof(Turret),"UseItem"),typeof(MachineMenus),"Ammo");
    Hook(h,AccessTools.Method(typeof(Turret),"FindAmmoItem"),typeof(Processors),null,"FindAmmo");
    Hook(h,AccessTools.Method(typeof(GameCamera),"UpdateMouseCapture"),typeof(OrePicker),null,
      "ReleaseCursor");
    Hook(h,AccessTools.Method(typeof(Player),"TakeInput"),typeof(OrePicker),"BlockInput");
    // Button, axis and vector reads each get a PickerInput prefix that can replace the game's
    // value with false, zero or Vector2.zero.
    foreach(string n in new[]{"GetButton","GetButtonDown","GetButtonUp","GetMouseButton",
      "GetMouseButtonDown","GetMouseButtonUp"})
      Hook(h,AccessTools.Method(typeof(ZInput),n),typeof(PickerInput),"BlockGameButton");
    foreach(string n in new[]{"GetJoyLeftStickX","GetJoyLeftStickY","GetJoyRightStickX",
      "GetJoyRightStickY","GetJoyLTrigger","GetJoyRTrigger","GetMouseScrollWheel"})
      Hook(h,AccessTools.Method(typeof(ZInput),n),typeof(PickerInput),"BlockGameAxis");
    foreach(string n in new[]{"GetJoyLeftStick","GetJoyRightStick","GetMouseDelta"})
      Hook(h,AccessTools.Method(typeof(ZInput),n),typeof(PickerInput),"BlockGameVector");
    Hook(h,AccessTools.Method(AccessTools.TypeByName("Menu"),"Update"),typeof(PickerInput),
      "BlockMenus");
    // The call-rewriting transpiler is applied after all other hooks; several of these targets
    // also carry the prefix/finalizer scopes installed above.
    foreach(MethodBase method in Targets())
      Hook(h,method,typeof(Patches),null,null,"Transpiler");
  }

  internal static IEnumerable<MethodBase> Targets(){
    yield return AccessTools.Method(typeof(Player),"HaveRequirementItems");
    yield return AccessTools.Method(typeof(Player),"GetFirstRequiredItem");
    yield return AccessTools.Method(typeof(InventoryGui),"SetupRequirement");
    yield return AccessTools.Method(typeof(Player),"ConsumeResources");
    yield return AccessTools.Method(typeof(InventoryGui),"DoCrafting");
    // The explicit parameter types select the Piece/RequirementMode overload of HaveRequirements.
    yield return AccessTools.Method(typeof(Player),"HaveRequirements",
      new[]{typeof(Piece),typeof(Player.RequirementMode)});
    yield return AccessTools.Method(typeof(Player),"TryPlacePiece");
    yield return AccessTools.Method(typeof(Player),"PlacePiece");
    yield return AccessTools.Method(typeof(Player),"UpdatePlacement");
  }

  internal static IEnumerable<CodeInstruction>Transpiler(IEnumerable<CodeInstruction>instructions,
                                                         MethodBase __originalMethod,
                                                         ILGenerator generator){
    var list=instructions.ToList();int replacements=0;string target=__originalMethod.Name;
    // For DoCrafting a guard is prepended: BeginNative gets the instance and first argument, and
    // only a true result branches to the original first instruction; otherwise the method returns
    // immediately. The label must be attached to list[0] before the loop yields it.
    if(target=="DoCrafting"){
      Label begin=generator.DefineLabel();list[0].labels.Add(begin);
      yield return new CodeInstruction(OpCodes.Ldarg_0);
      yield return new CodeInstruction(OpCodes.Ldarg_1);
      yield return new CodeInstruction(OpCodes.Call,
        AccessTools.Method(typeof(Plugin),"BeginNative"));
      yield return new CodeInstruction(OpCodes.Brtrue,begin);yield return new CodeInstruction(OpCodes.Ret);}
    // Only instructions whose operand is a MethodInfo are considered; each match sets rep to the
    // name of the Plugin method that will replace the call.
    foreach(var ins in list){MethodInfo method=ins.operand as MethodInfo;string rep=null;
      if(method!=null&&method.DeclaringType==typeof(Inventory)){
      // The three-parameter CountItems goes to BuildCount inside HaveRequirements and to Count in
      // every other target.
      if(method.Name=="CountItems"&&method.GetParameters().Length==3)
        rep=target=="HaveRequirements"?"BuildCount":"Count";
      if(method.Name=="HaveItem"&&target=="HaveRequirements"&&method.GetParameters().Length==2)
        rep="BuildHave";
      if(method.Name=="GetItem"&&target=="GetFirstRequiredItem"&&method.GetParameters().Length==3)
        rep="GetItem";
      if(method.Name=="RemoveItem"&&method.GetParameters().Length==4
        &&method.GetParameters()[0].ParameterType==typeof(string))rep="Remove";
      if(method.Name=="ItemCheated"&&method.GetParameters().Length==3
        &&method.GetParameters()[0].ParameterType==typeof(Piece.Requirement[]))rep="ItemCheated";
      if(method.Name=="AddItem"&&target=="DoCrafting"&&method.GetParameters().Length==10)
        rep="AddCrafted";}
    if(method!=null&&target=="DoCrafting"&&method.DeclaringType==typeof(InventoryGui)
      &&method.Name=="UpdateCraftingPanel")rep="CommitAndRefresh";
    if(method!=null&&target=="TryPlacePiece"&&method.DeclaringType==typeof(Player)
      &&method.Name=="PlacePiece")rep="PlaceWithResources";
    if(method!=null&&target=="UpdatePlacement"&&method.DeclaringType==typeof(Player)
      &&method.Name=="ConsumeResources")rep="ConsumeBuilding";
    if(method!=null&&target=="PlacePiece"&&method.DeclaringType==typeof(UnityEngine.Object)
      &&method.Name=="Instantiate"&&method.IsGenericMethod
      &&method.GetGenericArguments()[0]==typeof(GameObject)
      &&method.GetParameters().Length==3)
      rep="InstantiateBuilding";
    // The opcode becomes a static call even if the original was callvirt, so the Plugin method
    // must take the receiver as an extra leading parameter followed by the original arguments.
    // Mutating the existing instruction keeps its labels and exception blocks.
    if(rep!=null){
      ins.opcode=OpCodes.Call;
      ins.operand=AccessTools.Method(typeof(Plugin),rep);replacements++;}
    yield return ins;}
    // Precedence makes this DoCrafting → 7, GetFirstRequiredItem/HaveRequirements/TryPlacePiece →
    // 2, every other target → 1.
    int expected=target=="DoCrafting"?7:target=="GetFirstRequiredItem"
      ||target=="HaveRequirements"||target=="TryPlacePiece"?2:1;
    // Being inside an iterator, this throw happens only once Harmony has enumerated every
    // instruction, and it aborts patching of that method.
    if(replacements!=expected)
      throw new InvalidOperationException("Unsupported "+target+" layout: expected "+expected
        +", found "+replacements);
  }
  class BuilderHover{static void Postfix(Container __instance,ref string __result){
    // The hover text passes through ChestBuilder first, then SharingUi, then ChestPreview, each
    // receiving the previous result.
    __result=CleanLoot.ChestPreview.Hover(__instance,SharingUi.Hover(__instance,
      ChestBuilder.Hover(__instance,__result)));}}
  class BuilderCreated{static void Postfix(Piece __instance){
    ChestBuilder.Created(__instance);}}
  class Register{ static void Postfix(Container __instance)=>Plugin.Cache.Add(__instance); }
  class Loaded{static void Postfix(Container __instance,bool __result){
    // The inventory is marked dirty only when Load reports success.
    if(__result)Plugin.Cache.InventoryDirty(__instance.GetInventory());}}
  class Busy{ static void Postfix(Container __instance)=>Plugin.Cache.Loaded(__instance); }
  class SaveGate{
    /// <summary>
    /// Returning false skips the game's OnContainerChanged.
    /// </summary>
    static bool Prefix(Container __instance)=>Plugin.ContainerChanged(__instance);
  }
  class Manual{
    static bool Prefix(Container __instance,Humanoid character,bool hold,bool alt,ref bool __result){
      // When SharingUi handles the interaction it returns false, the original Interact is skipped,
      // and __result keeps whatever SharingUi set.
      if(!SharingUi.Interact(__instance,character,hold,alt,ref __result))return false;
      if(character==Player.m_localPlayer&&!hold)Plugin.ManualOpen(__instance);
      return true;}
  }
  class Response{
    static bool Prefix(Container __instance,long uid,bool granted)=>Plugin.Response(__instance,uid,granted);
  }
  class ChangeGate{
    /// <summary>
    /// Harmony runs the postfix even when this prefix skips Changed, so the cache is marked dirty
    /// either way.
    /// </summary>
    static bool Prefix(Inventory __instance)=>Plugin.InventoryChanging(__instance);
    static void Postfix(Inventory __instance){Plugin.Cache.InventoryDirty(__instance);}
  }
  class Opening{
    static void Prefix()=>Plugin.Opening();
    /// <summary>
    /// Finalizers run on both normal and exceptional exit; returning __exception rethrows it
    /// unchanged while still closing the Opening/Opened pair.
    /// </summary>
    static Exception Finalizer(Exception __exception){Plugin.Opened();return __exception;}
  }
  class Panel{
    static void Prefix()=>Plugin.BeginPanel();
    static Exception Finalizer(Exception __exception,InventoryGui __instance){Plugin.EndPanel(
      __instance);return __exception;}
  }
  class Requirements{static void Prefix(InventoryGui __instance)=>Plugin.UpdateSelection(__instance);}
  class Hidden{static void Postfix()=>Plugin.ClearManualIntent();}
  class Selection{static void Postfix(InventoryGui __instance)=>Plugin.UpdateSelection(__instance);}
  class Display{
    static void Prefix(bool craft,out bool __state){
      // For craft rows suppression needs DisplayExcluded and no place mode; for other rows it
      // applies whenever there is no local player or it isn't in place mode.
      __state=craft?(Plugin.DisplayExcluded&&(Player.m_localPlayer==null||!Player.m_localPlayer.InPlaceMode())):
        (Player.m_localPlayer==null||!Player.m_localPlayer.InPlaceMode());
      if(__state)Plugin.SuppressCount++;}
    /// <summary>
    /// Decrementing only when the prefix incremented keeps SuppressCount balanced even if
    /// SetupRequirement throws.
    /// </summary>
    static Exception Finalizer(Exception __exception,bool __state){
      if(__state)Plugin.SuppressCount--;return __exception;}
  }
  class RecipeScope{
    /// <summary>
    /// __0 is the first argument of HaveRequirementItems; FirstScope reads __1 because
    /// GetFirstRequiredItem takes the recipe second.
    /// </summary>
    static void Prefix(Recipe __0,out bool __state){__state=!Plugin.RecipeAllowed(__0);
      if(__state)Plugin.SuppressCount++;}
    static Exception Finalizer(Exception __exception,bool __state){
      if(__state)Plugin.SuppressCount--;return __exception;}
  }
  class FirstScope{
    static void Prefix(Recipe __1,out bool __state){__state=!Plugin.RecipeAllowed(__1);
      if(__state)Plugin.SuppressCount++;}
    static Exception Finalizer(Exception __exception,bool __state){
      if(__state)Plugin.SuppressCount--;return __exception;}
  }
  class CraftStart{static void Postfix()=>Plugin.CraftStarted();}
  class CraftWait{static void Prefix(
    InventoryGui __instance,Player player,ref float dt)=>
      Plugin.WaitForCraftResources(__instance,player,ref dt);}
  class Craft{
    [HarmonyPriority(Priority.Last)]
    static bool Prefix(out bool __state){__state=Plugin.Current==null;return __state;}
    static Exception Finalizer(Exception __exception,bool __state)
      =>Plugin.Finish(__exception,__state);
  }
  class HammerMenu{static void Prefix()=>Plugin.PrepareHammer();
    static void Postfix(object __instance)=>BuildWindowRefresh.Opened(__instance);}
  class ToolEquipped{static void Postfix(Player __instance){
    if(__instance==Player.m_localPlayer&&__instance.InPlaceMode())Plugin.PrepareHammer();}}
  class BuildDisplay{
    static void Prefix()=>Plugin.BeginBuildDisplay();
    static void Postfix(object __instance,Piece piece)=>HoeStock.Show(__instance,piece);
    static Exception Finalizer(Exception __exception){Plugin.EndBuildDisplay();return __exception;}
  }
  class BuildScope{static bool Prefix(Player __instance,out bool __state){
      // Only the local player's placement is scoped; other players always run the original and
      // their finalizer passes exceptions through.
      __state=__instance==Player.m_localPlayer&&Plugin.Current==null;
      if(__state){Plugin.PlacementScope++;
        // The cache is polled only while Running and in place mode, before placement reads chest
        // contents.
        if(Plugin.Running&&__instance.InPlaceMode())Plugin.Cache.Poll(false);}
      // Returning false skips the local player's UpdatePlacement while Plugin.Current is set.
      return __instance!=Player.m_localPlayer||Plugin.Current==null;}
    static Exception Finalizer(Exception __exception,bool __state)
      =>!__state?__exception:Plugin.FinishPlacement(__exception);
  }
}
}
