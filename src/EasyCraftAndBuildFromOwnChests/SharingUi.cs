/*
 * Runs a modal IMGUI panel where the owner of a chest picks which remembered players get crafting
 * access, and can copy that list or apply it to nearby chests. Tick opens the panel when F6 is
 * pressed on a hovered chest, and Interact opens it for the gamepad alt-use. Open asks
 * SharingService for the chest's data, and Receive fills in the record and the players. After
 * that, Tick reads input each frame and Draw paints the panel. All state is static and belongs to
 * the one open panel, and Close resets it. The same file adds "left in chests" counts to station
 * hover text and finds a container's Piece and ZNetView.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace EasyCraftAndBuildFromOwnChests {
 internal static class SharingUi {
  /// <summary>
  /// A non-null chest means the panel is open. On the players page, row 0 is the search button and
  /// row n maps to visible[n-1]. On the tools page, row indexes Actions(). While pending is true, a
  /// query or save is still waiting for Receive.
  /// </summary>
  static Container chest;
  static string id,status,search="";
  static SharePerson[] people=new SharePerson[0],visible=new SharePerson[0];
  static HashSet<string>selected=new HashSet<string>();
  static readonly SearchReceiver searchReceiver=new SearchReceiver();
  static ShareChest record;
  static int row,radiusIndex=2;
  static bool toolsPage,confirming,batchStarted;
  static Vector2 scroll;
  static bool pending,dirty,oldVisible,searchFocused;
  /// <summary>
  /// openedAt starts both the 8 s timeout and the 0.25 s input delay in Tick. searchOpenedAt gives
  /// the search dialog a 0.25 s grace period.
  /// </summary>
  static float openedAt,searchOpenedAt;
  static CursorLockMode oldLock;
  static GUIStyle title,label,button,small;
  sealed class SearchReceiver:TextReceiver{
   public string GetText(){return search;}
   /// <summary>
   /// Ignores text that arrives when the panel is closed or when this panel did not request the
   /// input. Line breaks become spaces, and the text is cut to 80 characters before the list is
   /// filtered again.
   /// </summary>
   public void SetText(string value){
    if(!Visible||!PickerInput.ExternalText)return;
    search=(value??"").Replace("\n"," ").Replace("\r"," ");
    if(search.Length>80)search=search.Substring(0,80);
    Filter();
   }
  }
  internal static bool Visible=>chest && PickerInput.SharingOpen;
  /// <summary>
  /// A chest counts as owned when its creator ID is nonzero and equals the local player's ID, and
  /// the object is not a tombstone.
  /// </summary>
  static bool Own(Container c){Piece p=c?StorageIdentity.Piece(c):null;return p&&Player.m_localPlayer&&p.GetCreator()!=0&&p.GetCreator()==Player.m_localPlayer.GetPlayerID()&&!c.GetComponent<TombStone>();}
  internal static string Hover(Container c,string text){
   if(!Plugin.Running||!c)return text;
   if(Own(c)){string buttons=ZInput.IsGamepadActive()?(ZInput.IsNonClassicFunctionality()?"$KEY_JoyAltKeys":"$KEY_JoyAltPlace"):"$KEY_AltPlace",use=ZInput.IsGamepadActive()?"$KEY_JoyUse":"$KEY_Use";text+="\n"+(ZInput.IsGamepadActive()?Localization.instance.Localize("[<color=yellow>"+buttons+" + "+use+"</color>] Crafting access"):"[<color=yellow>F6</color>] Crafting access");}
   else if(SharingService.IsSharedWithMe(c))text+="\n<color=#FFD479>Crafting access: shared with you</color>";
   string summary=SharingService.Summary(c);
   // Summaries longer than 92 characters are cut to 91 characters plus an ellipsis. For example, a
   // 100-character summary shows as 91 characters and "…".
   if(!string.IsNullOrEmpty(summary))text+="\n<color=#FFD479>"+(summary.Length>92?summary.Substring(0,91)+"…":summary)+"</color>";
   return text;
  }
  internal static bool Interact(Container c,Humanoid user,bool hold,bool alt,ref bool result){
   // Returns true, leaving result untouched, for keyboard input, another user, a non-alt press, or
   // a chest the player does not own. Past this point result is always false and the method
   // returns false.
   if(!Plugin.Running||user!=Player.m_localPlayer||!ZInput.IsGamepadActive()||!alt||!Own(c))return true;
   result=false;
   if(hold||Visible||OrePicker.Visible)return false;
   // 36 is 6 m squared. The same range check is used in Tick.
   if((c.transform.position-Player.m_localPlayer.transform.position).sqrMagnitude>36f)return false;
   Open(c);return false;
  }
  static void OpenSearch(){
   if(pending||SharingBatch.Running||!TextInput.instance||TextInput.IsVisible())return;
   // ExternalText makes Draw and Tick step aside while the game's text dialog is open.
   PickerInput.ExternalText=true;searchOpenedAt=Time.unscaledTime;
   TextInput.instance.RequestText(searchReceiver,"Search remembered players",80);
  }
  static void Open(Container c){
   id=SharingService.ChestId(c);
   // Without a chest ID nothing is opened, so Visible stays false.
   if(id==null)return;
   // Stores the cursor state so Close can restore it, and resets all per-chest state. pending
   // stays true until a matching Receive arrives or the 8 s timeout in Tick fires.
   chest=c;PickerInput.SharingOpen=true;oldLock=Cursor.lockState;oldVisible=Cursor.visible;batchStarted=confirming=toolsPage=false;search="";searchFocused=false;record=null;people=visible=new SharePerson[0];selected.Clear();row=0;scroll=Vector2.zero;pending=true;dirty=false;openedAt=Time.unscaledTime;status="Loading remembered players…";
   SharingService.Query(id);ReleaseCursor();
  }
  internal static void Receive(ShareMessage response){
   // Drops responses that arrive after closing or that belong to another chest.
   if(!Visible||response.chest!=id)return;pending=false;
   if(!string.IsNullOrEmpty(response.error)){status=response.error;return;}
   if(response.record==null||response.people==null){status="Invalid sharing response.";return;}
   // Removes the owner from the choices, then fills the selection from the saved members. This
   // discards any unsaved toggles.
   record=response.record;people=response.people.Where(p=>p!=null&&p.key!=record.owner).ToArray();
   selected.Clear();foreach(string key in record.members)selected.Add(key);
   dirty=false;Filter();status=response.operation=="edit"?"Saved. Crafting access updated.":"Only you can change this chest's sharing list.";
  }
  static void Filter(){
   // Selected players come first, then the rest in case-insensitive name order. The search keeps
   // names that contain the text anywhere.
   visible=people.OrderByDescending(p=>selected.Contains(p.key)).ThenBy(p=>p.name,StringComparer.OrdinalIgnoreCase)
    .Where(p=>string.IsNullOrWhiteSpace(search)||(p.name??"").IndexOf(search,StringComparison.OrdinalIgnoreCase)>=0).ToArray();
   // Clamps row to 0..visible.Length because row 0 is the search button. For example, with 3
   // matches a row of 7 becomes 3, the last player.
   row=Math.Max(0,Math.Min(row,visible.Length));scroll=Vector2.zero;
  }
  static void Toggle(int index){
   if(pending||record==null||index<0||index>=visible.Length)return;
   string key=visible[index].key;
   // Removing a player already selected always succeeds. Adding stops at 64, and dirty then blocks
   // SwitchPage until the list is saved.
   if(!selected.Remove(key)){
    if(selected.Count>=64){status="Select at most 64 players.";return;}
    selected.Add(key);
   }
   dirty=true;status="Unsaved changes — Save to apply.";
  }
  static void Save(){
   if(pending||SharingBatch.Running||record==null)return;
   pending=true;status="Saving…";openedAt=Time.unscaledTime;
   // Sends the revision from the last response along with the full selection. The reply comes back
   // through Receive, which clears pending.
   SharingService.Change(id,record.revision,selected.ToArray());
  }
  internal static void Close(){
   if(PickerInput.ExternalText&&TextInput.instance)TextInput.instance.Hide();
   PickerInput.ExternalText=false;
   // Cursor state is restored only if the panel was open. BlockUntil is set 0.2 s ahead.
   if(PickerInput.SharingOpen){Cursor.lockState=oldLock;Cursor.visible=oldVisible;PickerInput.BlockUntil=Time.unscaledTime+.2f;}
   SharingBatch.Cancel();chest=null;id=null;PickerInput.SharingOpen=false;record=null;people=visible=new SharePerson[0];selected.Clear();
  }
  internal static void ReleaseCursor(){
   if(!Visible||PickerInput.ExternalText)return;
   Cursor.lockState=CursorLockMode.None;Cursor.visible=!ZInput.IsGamepadActive();
  }
  internal static void Tick(){
   if(!PickerInput.SharingOpen){
    Player player=Player.m_localPlayer;
    // While closed, F6 is accepted only when no other menu, console, chat or text dialog has
    // focus.
    if(Plugin.Running&&player&&!player.IsDead()&&!OrePicker.Visible&&!TextInput.IsVisible()&&ZInput.GetKeyDown(KeyCode.F6)&&!InventoryGui.IsVisible()&&!Menu.IsVisible()&&!Console.IsVisible()&&(!Chat.instance||!Chat.instance.HasFocus())){
     GameObject hover=player.GetHoverObject();
     Container c=hover?hover.GetComponentInParent<Container>():null;
     if(Own(c)&&(c.transform.position-player.transform.position).sqrMagnitude<=36f)Open(c);
    }
    return;
   }
   // Closes the panel when the chest is gone, no longer owned, or more than 6 m away, and when the
   // player dies or the plugin stops.
   if(!Visible||!Plugin.Running||!Player.m_localPlayer||Player.m_localPlayer.IsDead()||!Own(chest)||(chest.transform.position-Player.m_localPlayer.transform.position).sqrMagnitude>36f){Close();return;}
   // After the dialog is gone, clearing ExternalText and restarting openedAt means input is
   // ignored for another 0.25 s.
   if(PickerInput.ExternalText){if(Time.unscaledTime-searchOpenedAt<.25f||TextInput.IsVisible())return;PickerInput.ExternalText=false;openedAt=Time.unscaledTime;row=0;return;}
   ReleaseCursor();
   // When a batch finishes, the chest is queried again so the record shows the new list.
   if(batchStarted){status=SharingBatch.Status;if(!SharingBatch.Running){batchStarted=confirming=false;SharingService.Query(id);status=SharingBatch.Status;}}
   if(pending&&Time.unscaledTime-openedAt>8f){pending=false;status="Chest access timed out. Reopen and try again.";}
   if(Time.unscaledTime-openedAt<.25f)return;
   bool escape,back,select,apply,switchPage;int vertical,horizontal;
   // Reading is true only during the reads below, and the finally block resets it even if a read
   // throws.
   PickerInput.Reading=true;
   try{
    escape=ZInput.GetKeyDown(KeyCode.Escape);back=escape||ZInput.GetButtonDown("JoyButtonB");select=ZInput.GetButtonDown("JoyButtonA");apply=ZInput.GetButtonDown("JoyButtonX");switchPage=ZInput.GetButtonDown("JoyButtonY")||ZInput.GetKeyDown(KeyCode.Tab);
    horizontal=ZInput.GetButtonDown("JoyDPadRight")?1:ZInput.GetButtonDown("JoyDPadLeft")?-1:0;vertical=ZInput.GetButtonDown("JoyDPadDown")?1:ZInput.GetButtonDown("JoyDPadUp")?-1:0;
    if(!searchFocused){
     if(ZInput.GetKeyDown(KeyCode.RightArrow))horizontal=1;else if(ZInput.GetKeyDown(KeyCode.LeftArrow))horizontal=-1;
     select|=ZInput.GetKeyDown(KeyCode.Return);apply|=ZInput.GetKeyDown(KeyCode.F5);if(ZInput.GetKeyDown(KeyCode.DownArrow))vertical=1;else if(ZInput.GetKeyDown(KeyCode.UpArrow))vertical=-1;
    }
   }finally{PickerInput.Reading=false;}
   // B on the confirm screen goes back to the tools list, while Escape always closes the panel.
   if(back){if(!escape&&confirming&&!SharingBatch.Running){confirming=false;SharingBatch.Cancel();row=0;return;}Close();return;}
   if(switchPage)SwitchPage();
   if(SharingBatch.Running)return;
   int count=toolsPage?Actions().Length:visible.Length+1;
   // Moving past either end wraps around. With 3 players, count is 4, so pressing up on row 0
   // gives (0-1+4)%4=3. The scroll offset keeps five rows above the selected one, at 52 px per
   // row.
   if(vertical!=0&&count>0){row=(row+vertical+count)%count;scroll.y=Math.Max(0,row-5)*52;}
   // Left and right change the radius only on the Radius row, wrapping through SharingBatch.Radii.
   if(toolsPage&&!confirming&&row==2&&horizontal!=0)radiusIndex=(radiusIndex+horizontal+SharingBatch.Radii.Length)%SharingBatch.Radii.Length;
   if(select){if(toolsPage)Action(row);else if(row==0)OpenSearch();else Toggle(row-1);}
   if(apply)Save();
  }
  static void SwitchPage(){
   if(pending||SharingBatch.Running)return;
   // Refuses to switch pages while there are unsaved toggles, so the copy and apply actions always
   // use the saved list.
   if(dirty){status="Save your changes before copying or applying sharing.";return;}
   toolsPage=!toolsPage;confirming=false;SharingBatch.Cancel();row=0;scroll=Vector2.zero;searchFocused=false;
  }
  /// <summary>
  /// Indexes match Action: 0 copy, 1 paste, 2 radius, 3 apply. The confirm screen has only two
  /// rows, apply and cancel.
  /// </summary>
  static string[] Actions()=>confirming?new[]{"Apply to "+SharingBatch.Count+" chest(s)","Cancel"}:new[]{"Copy saved list","Paste onto this chest","Radius","Apply"};
  /// <summary>
  /// Paste previews with radius 0 and then waits for confirmation. Apply previews the chosen radius
  /// and starts right away. Any exception's message is shown as the status.
  /// </summary>
  static void Action(int action){
   if(pending||SharingBatch.Running||record==null)return;
   try{
   if(confirming){
    if(action==0&&SharingBatch.Count>0){SharingBatch.Start();batchStarted=SharingBatch.Running;}
    else{confirming=false;SharingBatch.Cancel();row=0;}
   }else if(action==0)SharingBatch.Copy(id);
   else if(action==2){radiusIndex=(radiusIndex+1)%SharingBatch.Radii.Length;return;}
   else if(action==1||action==3){
    SharingBatch.Preview(id,action==1?0:SharingBatch.Radii[radiusIndex]);
    if(action==3){SharingBatch.Start();batchStarted=SharingBatch.Running;if(!batchStarted){status="No eligible chests within the selected radius.";return;}}
    else{confirming=true;row=0;scroll=Vector2.zero;}
   }
   status=SharingBatch.Status;
   }catch(Exception ex){status=ex.Message;}
  }
  static void Styles(){
   if(title!=null)return;
   title=MenuTheme.Title();
   label=MenuTheme.Label(22);
   small=MenuTheme.Label(19);
   button=MenuTheme.Button();
  }
  static bool ToolButton(Rect rect,string text,int focus,bool enabled=true){
   if(row==focus)MenuTheme.Fill(new Rect(rect.x-3,rect.y-3,rect.width+6,rect.height+6),new Color(.8f,.59f,.24f));
   // Disabled while a response is pending or a batch is running. The previous GUI.enabled value is
   // restored after drawing.
   bool old=GUI.enabled;GUI.enabled=old&&enabled&&!pending&&!SharingBatch.Running;
   bool pressed=GUI.Button(rect,text,button);GUI.enabled=old;
   if(pressed){row=focus;Action(focus);}
   return pressed;
  }
  static void DrawPlayers(){
   searchFocused=false;
   if(row==0)MenuTheme.Fill(new Rect(21,101,738,42),MenuTheme.Selection);
   if(GUI.Button(new Rect(24,104,624,36),string.IsNullOrEmpty(search)?"Search players…":"Search: "+search,button)){row=0;OpenSearch();}
   if(GUI.Button(new Rect(660,104,96,36),"Clear",button)){search="";Filter();}
   GUI.Label(new Rect(24,149,732,28),selected.Count+" selected · offline players included",small);
   // The content is 52 px per player and never shorter than the 336 px view.
   scroll=GUI.BeginScrollView(new Rect(24,186,732,336),scroll,new Rect(0,0,708,Math.Max(336,visible.Length*52)));
   try{
    if(visible.Length==0)GUI.Label(new Rect(12,14,678,100),record==null?status:"No matching players. Nearby players are remembered automatically.",label);
    for(int i=0;i<visible.Length;i++){
     if(i+1==row)MenuTheme.Fill(new Rect(0,i*52,708,50),MenuTheme.Selection);
     // Shows the last four hex digits of the character ID, zero-padded. For example, 0x1A2B3C
     // gives "2B3C" and 0x1F gives "001F".
     string mark=selected.Contains(visible[i].key)?"[✓] ":"[  ] ",hex=((ulong)visible[i].character).ToString("X").PadLeft(4,'0').Substring(Math.Max(0,((ulong)visible[i].character).ToString("X").Length-4));
     bool oldEnabled=GUI.enabled;GUI.enabled=oldEnabled&&!pending;
     if(GUI.Button(new Rect(3,i*52+3,702,44),mark+(visible[i].name??"Unnamed")+"  · "+hex,button)){row=i+1;Toggle(i);}
     GUI.enabled=oldEnabled;
    }
   }finally{GUI.EndScrollView();}
  }
  static void DrawTools(){
   searchFocused=false;
   if(confirming){
    GUI.Label(new Rect(24,113,732,40),"Confirm sharing changes",title);
    GUI.Label(new Rect(24,164,732,70),SharingBatch.Count+" eligible chest(s) • "+SharingBatch.MemberCount+" shared player(s)",label);
    GUI.Label(new Rect(24,228,732,82),SharingRoster.Names(people,new ShareChest{members=SharingBatch.RecipientKeys}),small);
    GUI.Label(new Rect(24,317,732,82),"Replaces the sharing list on your accessible chests.",label);if(SharingBatch.MemberCount==0)GUI.Label(new Rect(24,401,732,30),"The empty list makes these chests private.",small);
    // Stops drawing as soon as a button acts, because Action may have changed the page state.
    if(ToolButton(new Rect(28,436,350,50),"Apply to "+SharingBatch.Count+" chest(s)",0,SharingBatch.Count>0))return;
    ToolButton(new Rect(404,436,348,50),"Back",1);
    return;
   }
   GUI.Label(new Rect(24,108,732,32),"Saved sharing on this chest",label);
   GUI.Label(new Rect(24,145,732,68),record==null?"Loading…":SharingService.Names(record),small);
   if(ToolButton(new Rect(28,228,350,48),"Copy this list",0))return;
   if(ToolButton(new Rect(404,228,348,48),"Paste copied list",1,SharingBatch.HasCopy))return;
   GUI.Label(new Rect(24,286,732,44),SharingBatch.HasCopy?"Copied: "+SharingBatch.CopiedCount+" players":"Copy a list, then paste it into another chest.",small);
   GUI.Label(new Rect(24,341,732,34),"Apply nearby",label);
   if(row==2)MenuTheme.Fill(new Rect(21,387,738,54),MenuTheme.Selection);
   for(int i=0;i<SharingBatch.Radii.Length;i++){
    Rect radius=new Rect(27+i*146,393,140,42);
    bool oldEnabled=GUI.enabled;GUI.enabled=oldEnabled&&!pending&&!SharingBatch.Running;
    string text=(radiusIndex==i?"✓ ":"")+SharingBatch.Radii[i]+" m";
    if(GUI.Button(radius,text,button)){radiusIndex=i;row=2;}
    GUI.enabled=oldEnabled;
   }
   if(ToolButton(new Rect(28,459,724,48),"Apply",3))return;
   GUI.Label(new Rect(24,516,732,28),"Only your accessible chests within this radius.",small);
  }
  internal static void Draw(){
   if(!Visible||PickerInput.ExternalText)return;
   Styles();
   const float W=780,H=720;
   // The layout is fixed at 780×720 and scaled as a whole. For example, with a scale of 1 on a
   // 1920 px wide screen, the panel starts at x=(1920-780)/2=570.
   float scale=MenuTheme.Scale(W,H);
   Matrix4x4 oldMatrix=GUI.matrix;
   try{
    GUI.matrix=Matrix4x4.TRS(Vector3.zero,Quaternion.identity,new Vector3(scale,scale,1));
    Rect rect=new Rect((Screen.width/scale-W)/2,(Screen.height/scale-H)/2,W,H);
    MenuTheme.Panel(rect);GUI.BeginGroup(rect);
    try{
     GUI.Label(new Rect(24,12,732,42),"Chest sharing",title);
     if(!toolsPage)MenuTheme.Fill(new Rect(22,61,364,39),new Color(.55f,.4f,.16f));else MenuTheme.Fill(new Rect(394,61,364,39),new Color(.55f,.4f,.16f));
     if(GUI.Button(new Rect(24,63,360,35),"Players",button)&&toolsPage)SwitchPage();
     if(GUI.Button(new Rect(396,63,360,35),"Copy & apply",button)&&!toolsPage)SwitchPage();
     if(toolsPage)DrawTools();else DrawPlayers();
     GUI.Label(new Rect(24,558,732,60),status??"",small);
     MenuTheme.Footer(new Rect(0,620,W,100));bool oldEnabled=GUI.enabled;GUI.enabled=oldEnabled&&!pending&&record!=null&&!SharingBatch.Running;
     if(!toolsPage&&GUI.Button(new Rect(24,632,350,44),ZInput.IsGamepadActive()?"Save changes [X]":"Save changes [F5]",button))Save();
     GUI.enabled=oldEnabled;
     if(GUI.Button(new Rect(404,632,352,44),SharingBatch.Running?"Stop remaining & close":"Close",button))Close();
     string hints=ZInput.IsGamepadActive()?"D-pad: navigate   A: select   Y: tab   B: close":"Arrows: navigate   Enter: select   Tab: tab   Esc: close";
     GUI.Label(new Rect(24,683,732,28),hints,small);
    }finally{GUI.EndGroup();}
    // Marks mouse presses and scroll events as used after the panel is drawn.
    if(Event.current.type==EventType.MouseDown||Event.current.type==EventType.ScrollWheel)Event.current.Use();
   }finally{GUI.matrix=oldMatrix;}
  }
 }
 internal static class StationStock {
  /// <summary>
  /// Harmony supplies these parameters by name. Charcoal kilns and fireplaces with infinite fuel
  /// are skipped. Fuel hovers use the m_fuelItem field found by reflection, or a shield generator's
  /// fuel when it has exactly one item.
  /// </summary>
  internal static void Hover(object __instance,MethodBase __originalMethod,ref string __result){
   if(!Plugin.Running||!Player.m_localPlayer||string.IsNullOrEmpty(__result))return;
   if(__instance is Smelter smelter&&smelter.gameObject.name.Replace("(Clone)","").Trim()=="charcoal_kiln")return;
   Type type=__instance.GetType();
   bool fuel=__originalMethod.Name.Contains("Fuel")||__instance is Fireplace;
   if(__instance is Fireplace fireplace&&fireplace.m_infiniteFuel)return;
   if(fuel){
    if(AccessTools.Field(type,"m_fuelItem")?.GetValue(__instance) is ItemDrop one&&one)Append(one,ref __result);
    else if(__instance is ShieldGenerator generator&&generator.m_fuelItems.Count==1)Append(generator.m_fuelItems[0],ref __result);
    return;
   }
   // Inputs are reduced to one per shared item name, and a count is added only when exactly one
   // distinct input remains.
   List<ItemDrop>needs=Processors.Inputs(__instance).GroupBy(x=>x.m_itemData.m_shared.m_name).Select(x=>x.First()).ToList();
   if(needs.Count==1)foreach(ItemDrop item in needs)Append(item,ref __result);
  }
  /// <summary>
  /// Calls Watch before Count on the shared cache. The count comes from Cache.Count with -1 and
  /// true.
  /// </summary>
  static void Append(ItemDrop item,ref string text){if(!item)return;Plugin.Cache.Watch();string name=item.m_itemData.m_shared.m_name;int count=Plugin.Cache.Count(name,-1,true);text+="\n<color=#FFD479>("+count+" "+Localization.instance.Localize(name)+" left in chests)</color>";}
 }
 internal static class StorageIdentity {
  /// <summary>
  /// Uses the root override when one is set, and otherwise the container's own ZNetView.
  /// </summary>
  internal static ZNetView View(Container c){return !c?null:!c.m_rootObjectOverride?c.GetComponent<ZNetView>():c.m_rootObjectOverride;}
  /// <summary>
  /// Looks on the container first, then on the object that holds its ZNetView.
  /// </summary>
  internal static Piece Piece(Container c){if(!c)return null;Piece piece=c.GetComponent<Piece>();if(piece)return piece;ZNetView view=View(c);return view?view.GetComponent<Piece>():null;}
 }
}
