/*
 * Shows a picker that lets the local player load a smelting station with materials found in the
 * inventory and the chest cache, and adds them one unit at a time. OpenMachine takes over the
 * station interaction and captures its choices, the cursor state and a short input delay. While it
 * stays open, Tick handles keys and the gamepad, refreshes the lists and advances the batch,
 * PointerTick handles the mouse, and Draw rebuilds a throttled overlay canvas copied from the
 * InventoryGui template. Send checks the request and creates a MachineBatch, which TickBatch then
 * feeds item by item. Per-station QueueCapacity reservations, all static state and the sending
 * flag tie these paths together, and Close undoes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace EasyCraftAndBuildFromOwnChests
{
    /// <summary>
    /// Static state shared by every picker path, so at most one station can be open at a time.
    /// </summary>
    internal static class OrePicker
    {
        /// <summary>
        /// Turns mouse press, hold and release into a single button activation in PointerTick.
        /// </summary>
        readonly static PointerGesture<MachineMenuButton> pointer=new PointerGesture<MachineMenuButton>();
        /// <summary>
        /// Time until which the mouse counts as recently used, which keeps the cursor visible even
        /// when a gamepad is active.
        /// </summary>
        static float mouseUntil;
        static GameObject nativeRoot, nativePanel, nativeViewport, nativeContent;
        static InventoryGui nativeHost;
        static TMP_Text nativeTitle, nativeStock, nativeStatus, nativeHint, nativeAmountHint, nativeEmpty;
        static Button nativeClose;
        static ScrollRect nativeScroll;
        static readonly List<MachineRow> nativeRows=new List<MachineRow>();
        /// <summary>
        /// UI handles for one list row: the whole row acts as the select button, and there are up
        /// to five quantity buttons.
        /// </summary>
        sealed class MachineRow { public GameObject Root; public Image Background,Icon; public TMP_Text Name,Count; public Button Select; public Button[] Amounts=new Button[5]; }
        /// <summary>
        /// Set while code writes verticalNormalizedPosition, so the ScrollRect listener does not
        /// feed the value back into scroll.
        /// </summary>
        static bool settingScroll;
        /// <summary>
        /// Next time Draw may rebuild the UI; setting it to 0 forces a redraw on the next Draw.
        /// </summary>
        static float nextNativeRefresh;
        internal static bool MouseRecentlyUsed { get { return Time.unscaledTime<mouseUntil; } }
        /// <summary>
        /// Hit test against screen space, with a null camera as an overlay canvas needs; inactive
        /// or destroyed objects never match.
        /// </summary>
        static bool Contains(GameObject go,Vector2 point){ return go && go.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)go.transform,point,null); }
        /// <summary>
        /// Resolves the button under the pointer: Close first, then the quantity button inside the
        /// row that was hit, otherwise that row's select button; points outside the list viewport
        /// hit nothing.
        /// </summary>
        static MachineMenuButton PointerTarget(Vector2 position){
            if(Contains(nativeClose.gameObject,position))return nativeClose as MachineMenuButton;
            if(!Contains(nativeViewport,position))return null;
            for(int i=0;i<nativeRows.Count;i++){ var row=nativeRows[i]; if(Contains(row.Root,position)){ foreach(var a in row.Amounts)if(Contains(a.gameObject,position))return a as MachineMenuButton; return row.Select as MachineMenuButton; } }
            return null;
        }
        internal static void PointerTick(){
            var mouse=Mouse.current;
            // The pending gesture is cancelled whenever the picker is hidden or the window, a text
            // box, the console, the menu or chat has focus, so no click leaks through.
            if(!Visible||!nativeRoot||!nativeRoot.activeInHierarchy||!nativeClose||mouse==null||!Application.isFocused||TextInput.IsVisible()||Console.IsVisible()||Menu.IsVisible()||(Chat.instance&&Chat.instance.HasFocus())){pointer.Cancel();return;}
            var position=mouse.position.ReadValue();
            // Any mouse movement, click or wheel input keeps the cursor shown for 2 seconds.
            if(mouse.delta.ReadValue().sqrMagnitude>0||mouse.leftButton.wasPressedThisFrame||mouse.scroll.ReadValue().y!=0){mouseUntil=Time.unscaledTime+2f;ReleaseCursor();}
            float wheelY=mouse.scroll.ReadValue().y;
            // Each wheel notch moves by one row, clamped to the scrollable range. With 8 choices
            // the range is 0..(8-5)*66=198, and scroll.y=66 maps to a normalized position of
            // 1-66/198≈0.67. It also cancels the gesture and forces a redraw.
            if(wheelY!=0&&Contains(nativeViewport,position)){ pointer.Cancel(); scroll.y=Mathf.Clamp(scroll.y-Math.Sign(wheelY)*RowHeight,0,Math.Max(0,(choices.Count-5)*RowHeight)); settingScroll=true; nativeScroll.verticalNormalizedPosition=choices.Count>5?1-(scroll.y/((choices.Count-5)*RowHeight)):1; settingScroll=false; nextNativeRefresh=0; }
            var target=PointerTarget(position);
            if(target&&(!target.IsActive()||!target.IsInteractable()))target=null;
            // The final argument keeps presses from acting during the opening delay; only the
            // button returned on release is clicked.
            MachineMenuButton release=pointer.Step(target,target?target.Binding:null,position.x,position.y,mouse.leftButton.wasPressedThisFrame,mouse.leftButton.wasReleasedThisFrame,mouse.leftButton.isPressed,Time.unscaledTime>=readyAt);
            if(release)release.onClick.Invoke();
        }
        internal static void DisposeNative()
        {
            // Rows are children of nativeRoot and are destroyed with it, so the list is cleared
            // and EnsureNative rebuilds everything.
            if(nativeRoot)UnityEngine.Object.Destroy(nativeRoot);
            nativePanel=null;
            nativeRoot=null; nativeHost=null; nativeRows.Clear(); }
        /// <summary>
        /// Hides the canvas but keeps it for reuse; the reset refresh time makes the next show
        /// redraw at once.
        /// </summary>
        static void HideNative(){pointer.Cancel();if(nativeRoot)nativeRoot.SetActive(false);nextNativeRefresh=0;}
        static void EnsureNative()
        {
            // The canvas is reused while the same InventoryGui instance exists; a new instance
            // means the old template no longer applies, so the canvas is rebuilt.
            var host=InventoryGui.instance; if(!host)return; if(nativeRoot&&nativeHost==host){nativeRoot.SetActive(true);return;} DisposeNative();
            var template=NativeMenu.Template(host); if(!template)return;
            nativeHost=host;
            nativeRoot=new GameObject("Easy Craft machine menu",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler),typeof(GraphicRaycaster));
            nativeRoot.transform.SetParent(Plugin.Instance.transform,false);
            // Overlay canvas with sorting order 100 so it renders above the regular HUD canvases.
            var canvas=nativeRoot.GetComponent<Canvas>(); canvas.renderMode=RenderMode.ScreenSpaceOverlay; canvas.sortingOrder=100;
            // Scales against a 1080-pixel-high reference and matches height only; Draw sizes the
            // panel in these reference units.
            var scaler=nativeRoot.GetComponent<CanvasScaler>(); scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution=new Vector2(1920,1080); scaler.matchWidthOrHeight=1;
            nativePanel=NativeMenu.Rect(nativeRoot.transform,"Machine window");
            NativeMenu.Panel(nativePanel,host);
            var panel=(RectTransform)nativePanel.transform; panel.pivot=panel.anchorMax=panel.anchorMin=new Vector2(.5f,.5f); panel.anchoredPosition=Vector2.zero;
            var textTemplate=template.GetComponentInChildren<TMP_Text>(true);
            nativeTitle=NativeMenu.Text(panel,textTemplate,"Station title",28,TextAlignmentOptions.Center); nativeTitle.color=MenuTheme.Accent;
            nativeStock=NativeMenu.Text(panel,textTemplate,"Capacity",21,TextAlignmentOptions.Center);
            nativeEmpty=NativeMenu.Text(panel,textTemplate,"Empty state",22,TextAlignmentOptions.Center);
            nativeStatus=NativeMenu.Text(panel,textTemplate,"Action status",19,TextAlignmentOptions.Center); nativeStatus.color=MenuTheme.Accent;
            nativeHint=NativeMenu.Text(panel,textTemplate,"Shortcuts",18,TextAlignmentOptions.Center);
            nativeAmountHint=NativeMenu.Text(panel,textTemplate,"Selected amount",18,TextAlignmentOptions.MidlineLeft);
            // The binding string identifies this button to the pointer gesture.
            nativeClose=NativeMenu.Button(panel,template,"Close",()=>Close(),true); ((MachineMenuButton)nativeClose).Binding="close";
            nativeViewport=NativeMenu.Rect(panel,"Materials"); nativeViewport.AddComponent<Image>().color=new Color(.04f,.035f,.03f,.6f); nativeViewport.AddComponent<RectMask2D>();
            nativeContent=NativeMenu.Rect(nativeViewport.transform,"Rows"); NativeMenu.Bounds(nativeContent,0,0,748,0);
            nativeScroll=nativeViewport.AddComponent<MachineScrollRect>(); nativeScroll.viewport=(RectTransform)nativeViewport.transform; nativeScroll.content=(RectTransform)nativeContent.transform; nativeScroll.horizontal=false; nativeScroll.vertical=true; nativeScroll.movementType=ScrollRect.MovementType.Clamped; nativeScroll.scrollSensitivity=36;
            // Converts a user drag or scroll back into pixels: a normalized y of 0.5 with 8
            // choices gives scroll.y=(1-0.5)*198=99.
            nativeScroll.onValueChanged.AddListener(v=>{ if(!settingScroll)scroll.y=(1-v.y)*Math.Max(0,(choices.Count-5)*RowHeight); });
            nextNativeRefresh=0;
        }
        /// <summary>
        /// Rows are created once per index and reused, so each closure's index stays valid while
        /// Draw fills in the current choice at that position.
        /// </summary>
        static MachineRow CreateRow(int index)
        {
            var template=NativeMenu.Template(nativeHost); var text=template.GetComponentInChildren<TMP_Text>(true); var row=new MachineRow();
            row.Root=NativeMenu.Rect(nativeContent.transform,"Material "+index);
            row.Background=row.Root.AddComponent<Image>();
            // Clicking a row only selects it; loading happens through the quantity buttons or
            // Enter.
            row.Select=row.Root.AddComponent<MachineMenuButton>(); row.Select.targetGraphic=row.Background; row.Select.navigation=new Navigation{mode=Navigation.Mode.None}; row.Select.onClick.AddListener(()=>{selected=index;nextNativeRefresh=0;});
            var iconObject=NativeMenu.Rect(row.Root.transform,"Icon"); row.Icon=iconObject.AddComponent<Image>(); row.Icon.preserveAspect=true; row.Icon.raycastTarget=false; NativeMenu.Bounds(iconObject,6,7,50,50);
            row.Name=NativeMenu.Text(row.Root.transform,text,"Material",22,TextAlignmentOptions.MidlineLeft); NativeMenu.Bounds(row.Name.gameObject,65,0,198,62);
            row.Count=NativeMenu.Text(row.Root.transform,text,"Available",21,TextAlignmentOptions.MidlineRight); NativeMenu.Bounds(row.Count.gameObject,265,0,64,62);
            // Each quantity button selects its row and amount and sends at once; capture holds a
            // copy of the loop variable. Buttons sit at x=344, 422, 500, 578 and 656, each 72
            // wide, inside the 748-wide row.
            for(int option=0;option<5;option++){int capture=option; row.Amounts[option]=NativeMenu.Button(row.Root.transform,template,"Quantity "+option,()=>{selected=index;quantityIndex=capture;Send(quantities[capture]);nextNativeRefresh=0;},true); NativeMenu.Bounds(row.Amounts[option].gameObject,344+option*78,10,72,44);}
            return row;
        }
        internal static void Draw(){
            // Hides the UI rather than destroying it when the picker is closed, the station is
            // gone or there is no local player.
            if(!Visible||!station || !Player.m_localPlayer){HideNative();return;}
            MachineTooltips.Tick();
            EnsureNative();
            if(!nativeRoot||Time.unscaledTime<nextNativeRefresh)return;
            // Redraws at most every 0.04 s unless something resets nextNativeRefresh.
            nextNativeRefresh=Time.unscaledTime+.04f;
            bool empty=choices.Count==0,hasStatus=!string.IsNullOrEmpty(status);
            // Shows at most five rows, with 70 px for the empty message. Three choices give
            // 164+3*66=362 px of height, or 394 px with a status line.
            float listHeight=empty?70:Math.Min(5,choices.Count)*RowHeight,height=164+listHeight+(hasStatus?32:0);
            var panel=(RectTransform)nativePanel.transform; panel.sizeDelta=new Vector2(800,height);
            // Shrinks but never enlarges the panel so it fits both the width, measured in
            // 1080-high units minus a 32 px margin, and a 1048 px height. A 1080x1920 portrait
            // screen gives (607.5-32)/800≈0.72.
            float scale=Mathf.Min(1,(Screen.width*1080f/Screen.height-32)/800,1048/height); panel.localScale=new Vector3(scale,scale,1);
            NativeMenu.Bounds(nativeTitle.gameObject,16,8,768,40); nativeTitle.text=endpoint.Title;
            // Pending reservations for this station, from the fuel or the material map depending
            // on the endpoint.
            QueueCapacity queue; int pending=capacities.TryGetValue(station,out queue)?queue.Pending:0;
            // Largest amount the selected material could add now; 0 when the list is empty.
            int canAdd=selected<counts.Count?MachineBatch.Limit(int.MaxValue,endpoint.Maximum,endpoint.Level,pending,counts[selected]):0;
            NativeMenu.Bounds(nativeStock.gameObject,16,50,768,30); nativeStock.text=stationStock+"   ·   Can add: "+canAdd;
            NativeMenu.Bounds(nativeViewport,18,88,764,listHeight);nativeViewport.SetActive(!empty);
            nativeEmpty.gameObject.SetActive(empty);NativeMenu.Bounds(nativeEmpty.gameObject,18,88,764,listHeight);nativeEmpty.text=syncing?"Syncing chest contents…":"No materials available";
            while(nativeRows.Count<choices.Count)nativeRows.Add(CreateRow(nativeRows.Count));
            // Rows are added but never removed; those beyond the current choice count are just
            // hidden.
            for(int i=0;i<nativeRows.Count;i++){
                var row=nativeRows[i];bool active=i<choices.Count;row.Root.SetActive(active);
                if(!active)continue;
                // 66 px pitch with 62 px rows leaves a 4 px gap between rows.
                NativeMenu.Bounds(row.Root,0,i*RowHeight,748,62);
                ((MachineMenuButton)row.Select).Binding=choices[i].m_itemData.m_shared.m_name+":select";
                row.Background.color=i==selected?MenuTheme.Selection:new Color(.06f,.05f,.04f,.7f);
                // A missing icon leaves the sprite null and disables the Image instead of drawing
                // a blank white box.
                Sprite icon; icons.TryGetValue(choices[i],out icon);row.Icon.sprite=icon;row.Icon.enabled=icon;
                row.Name.text=names[choices[i]];row.Count.text=counts[i].ToString();
                // Loading is offered only after the opening delay, with no batch running, no
                // unconfirmed reservation, and room for at least one of this row's material.
                bool canLoad=Time.unscaledTime>=readyAt&&batch==null&&pending==0&&MachineBatch.Limit(int.MaxValue,endpoint.Maximum,endpoint.Level,pending,counts[i])>0;
                for(int option=0;option<5;option++){
                    // The quantity set can have fewer than five entries; unused buttons are
                    // hidden.
                    bool optionActive=option<quantities.Length;row.Amounts[option].gameObject.SetActive(optionActive);if(!optionActive)continue;
                    ((MachineMenuButton)row.Amounts[option]).Binding=choices[i].m_itemData.m_shared.m_name+":"+quantities[option]; row.Amounts[option].interactable=canLoad;NativeMenu.Label(row.Amounts[option],AmountLabel(quantities[option]));
                    // Highlights only the quantity chosen on the selected row.
                    row.Amounts[option].GetComponentInChildren<TMP_Text>().color=i==selected&&option==quantityIndex?MenuTheme.Accent:Color.white;
                }
            }
            // Content height is the full list height, so the ScrollRect can scroll past the five
            // visible rows.
            nativeContent.GetComponent<RectTransform>().sizeDelta=new Vector2(748,choices.Count*RowHeight);
            // Writes the code-side scroll value back to the ScrollRect under the settingScroll
            // guard, with Clamp01 guarding against a scroll.y that went out of range.
            settingScroll=true;nativeScroll.verticalNormalizedPosition=choices.Count>5?1-Mathf.Clamp01(scroll.y/((choices.Count-5)*RowHeight)):1;settingScroll=false;
            // Layout continues below the list: the status line, when present, pushes the hints
            // down by 30 px.
            float y=94+listHeight; nativeStatus.gameObject.SetActive(hasStatus);if(hasStatus){NativeMenu.Bounds(nativeStatus.gameObject,18,y,764,26);nativeStatus.text=status;y+=30;}
            NativeMenu.Bounds(nativeHint.gameObject,18,y,560,27); nativeHint.text=empty?"":(ZInput.IsGamepadActive()?"D-pad ↑↓: material   ←→: amount":"Arrows ↑↓: material   ←→: amount");nativeHint.alignment=TextAlignmentOptions.MidlineLeft;
            // The "maximum" option is int.MaxValue and shows the current canAdd instead of a
            // number.
            NativeMenu.Bounds(nativeAmountHint.gameObject,18,y+27,560,27);nativeAmountHint.text=empty?"":((ZInput.IsGamepadActive()?"A: add ":"Enter: add ")+(quantities[quantityIndex]==int.MaxValue?"maximum ("+canAdd+")":quantities[quantityIndex].ToString()));
            NativeMenu.Bounds(nativeClose.gameObject,624,y,158,42); NativeMenu.Label(nativeClose,ZInput.IsGamepadActive()?"Close [B]":"Close [Esc]");
        }
        /// <summary>
        /// Separate reservation maps for fuel and material, keyed by the station component, so both
        /// kinds of loading on one station are tracked apart.
        /// </summary>
        static readonly Dictionary<Component,QueueCapacity> materialCapacities=new Dictionary<Component,QueueCapacity>(), fuelCapacities=new Dictionary<Component,QueueCapacity>();
        /// <summary>
        /// Needs endpoint set; it is only read while a station is open.
        /// </summary>
        static Dictionary<Component,QueueCapacity> capacities{get{return endpoint.Fuel?fuelCapacities:materialCapacities;}}
        static List<ItemDrop> allChoices=new List<ItemDrop>();
        static readonly List<ItemDrop> choices=new List<ItemDrop>();
        static readonly List<int> counts=new List<int>();
        /// <summary>
        /// Placeholder options until the first RefreshChoices. amountCapacity starts at 0 and
        /// OpenMachine rejects a Maximum of 0 or less, so the first refresh always rebuilds them.
        /// </summary>
        static int[] quantities=MachineAmounts.ForCapacity(25);
        static Component station; static MachineInput endpoint;
        /// <summary>
        /// selected indexes choices and counts, quantityIndex indexes quantities, and
        /// amountCapacity is the Maximum that quantities was built for.
        /// </summary>
        static int selected,quantityIndex,amountCapacity;
        static MachineBatch batch;
        static string batchName,status="Choose an available material.";
        /// <summary>
        /// True while an insert call is running; Send and TickBatch both bail out on it, so an
        /// insert cannot start a nested batch.
        /// </summary>
        static bool sending;
        static float chestDeadline;
        /// <summary>
        /// readyAt gates all input after opening; nextRefresh limits RefreshChoices to every 0.2 s.
        /// </summary>
        static float readyAt,nextRefresh;
        /// <summary>
        /// Five rows of 66 px give the 330 px visible window that Tick uses when scrolling to the
        /// selection.
        /// </summary>
        const int RowHeight=66;
        static Vector2 scroll;
        static readonly Dictionary<ItemDrop,string> names=new Dictionary<ItemDrop,string>();
        static readonly Dictionary<ItemDrop,Sprite> icons=new Dictionary<ItemDrop,Sprite>();
        static CursorLockMode oldLock;
        static bool oldVisible;
        static string stationStock="";
        static bool syncing;
        /// <summary>
        /// Open state lives in PickerInput so its input blocking sees the same flag.
        /// </summary>
        static bool opened{get{return PickerInput.Open;}set{PickerInput.Open=value;}}
        internal static bool Visible{get{return opened;}}
        internal static bool Capturing{get{return PickerInput.Capturing;}}
        internal static bool BlockInput(ref bool __result){return PickerInput.BlockPlayerInput(ref __result);}
        /// <summary>
        /// Wraps the smelter and its switch in a MachineInput and applies the shared opening logic.
        /// </summary>
        internal static bool Open(Smelter __instance,Switch sw,Humanoid user,ItemDrop.ItemData item,ref bool __result){return OpenMachine(new MachineInput(__instance,false,sw),user,item,ref __result);}
        internal static bool OpenMachine(MachineInput machine,Humanoid user,ItemDrop.ItemData item,ref bool __result){
            // Returning true leaves the interaction to the game's own handler. This happens while
            // an insert is running, when the plugin is not running, for other users, or when a
            // specific item is used on the station.
            if(sending||!Plugin.Running||user!=Player.m_localPlayer||item!=null)return true;
            if(!machine.Valid||machine.Maximum<=0)return true;
            // Drops null entries and keeps one entry per shared item name, so duplicate prefabs
            // show up as a single row.
            var found=machine.Choices().Where(x=>x).GroupBy(x=>x.m_itemData.m_shared.m_name).Select(x=>x.First()).ToList();
            if(found.Count==0)return true;
            // From here the original interaction is suppressed, even when capturing or an access
            // check then stops the picker from opening.
            __result=false;
            if(Capturing)return false;
            if(!PrivateArea.CheckAccess(machine.Station.transform.position,0,true))return false;
            SharingService.RequestUse();
            Plugin.Cache.Poll(true);
            opened=true;
            endpoint=machine;station=machine.Station;batch=null;
            allChoices=found;
            selected=0;quantityIndex=0;scroll=Vector2.zero;
            // Saved so Close can restore the cursor exactly.
            oldLock=Cursor.lockState;oldVisible=Cursor.visible;
            // Input and clicks are ignored for 0.25 s after opening. The empty status and
            // nextRefresh=0 make the first Tick refresh at once.
            readyAt=Time.unscaledTime+.25f;nextRefresh=0;status="";
            names.Clear();
            icons.Clear();
            // Localized names and icons are looked up once per opening, and RefreshChoices and
            // Draw reuse them.
            foreach(var x in allChoices){names[x]=Localization.instance.Localize(x.m_itemData.m_shared.m_name);icons[x]=x.m_itemData.GetIcon();}
            RefreshChoices();ReleaseCursor();
            return false;
        }
        internal static void ReleaseCursor(){
            SharingUi.ReleaseCursor();
            if(Visible){
                Cursor.lockState=CursorLockMode.None;
                // The cursor is shown when the mouse was used within 2 s or no gamepad is active.
                Cursor.visible=MouseRecentlyUsed||!ZInput.IsGamepadActive();
            }
        }
        internal static void Close()
        {
            // Restores the cursor saved in OpenMachine and blocks player input for 0.2 s after
            // closing.
            if(Visible){Cursor.lockState=oldLock;Cursor.visible=oldVisible;PickerInput.BlockUntil=Time.unscaledTime+.2f;}
            HideNative();
            opened=false;batch=null;
            station=null;endpoint=null;
            // Clearing all lists keeps Draw and RefreshChoices from using stale items after a
            // close.
            allChoices.Clear();choices.Clear();counts.Clear();names.Clear();icons.Clear();
        }
        static int Available(ItemDrop from){
            var inventory=Player.m_localPlayer.GetInventory();
            return Processors.Count(inventory,from.m_itemData.m_shared.m_name,-1,true);
        }
        static void RefreshChoices()
        {
            // Rebuilds the quantity options when the station capacity changes and keeps the same
            // amount if it still exists. If the old choice was 10 and the new options lack 10, the
            // last option is selected.
            if(amountCapacity!=endpoint.Maximum){int chosen=quantities[quantityIndex];amountCapacity=endpoint.Maximum;quantities=MachineAmounts.ForCapacity(amountCapacity);quantityIndex=Array.IndexOf(quantities,chosen);if(quantityIndex<0)quantityIndex=quantities.Length-1;}
            int stock=endpoint.Occupied; stationStock="Loaded: "+stock+" / "+endpoint.Maximum;
            QueueCapacity queue;
            // Updates this station's reservations against the current stock and clears the waiting
            // message once nothing is pending.
            if(capacities.TryGetValue(station,out queue)){queue.Free(stock,endpoint.Maximum,Time.unscaledTime);if(queue.Pending==0&&status=="Waiting for station update.")status="";if(queue.Pending>0)stationStock+="  (+"+queue.Pending+" syncing)";}
            // Remembers the selected material by name so the selection follows it after the list
            // is rebuilt.
            string keep=selected>=0&&selected<choices.Count?choices[selected].m_itemData.m_shared.m_name:null;
            Plugin.Cache.Poll(false);
            syncing=Plugin.Cache.Chests.Any(c=>c.Pending);
            choices.Clear();
            counts.Clear();
            foreach(var item in allChoices){
                int available=Available(item);
                // Only materials with a positive count stay in the list; counts stays parallel to
                // choices.
                if(available>0){choices.Add(item);counts.Add(available);}
            }
            int kept=choices.FindIndex(x=>x.m_itemData.m_shared.m_name==keep);
            // Falls back to the old index, clamped. Selected 4 with 3 choices becomes 2; with no
            // choices it becomes 0, which the callers guard with selected<choices.Count.
            selected=kept>=0?kept:Math.Max(0,Math.Min(selected,choices.Count-1));
            scroll.y=Mathf.Clamp(scroll.y,0,Math.Max(0,(choices.Count-5)*RowHeight));

            // Asks ResourceDemand for one of the selected material while the station is not full.
            if(selected<choices.Count&&endpoint.Level<endpoint.Maximum)ResourceDemand.Start(new ResourceKey(choices[selected].m_itemData.m_shared.m_name,-1,true),1);
            nextNativeRefresh=0;
            nextRefresh=Time.unscaledTime+.2f;
        }
        internal static void Tick(){
            if(!Visible)return;
            // Closes when the station or endpoint is gone, the player is dead or missing, or the
            // player is more than 5 m away (squared distance 25).
            if(!station||!endpoint.Valid||!Plugin.Running||!Player.m_localPlayer||Player.m_localPlayer.IsDead()||(Player.m_localPlayer.transform.position-station.transform.position).sqrMagnitude>25){Close();return;}
            ReleaseCursor();
            if(Time.unscaledTime>=nextRefresh)RefreshChoices();
            // Refresh runs during the opening delay, but key input does not.
            if(Time.unscaledTime<readyAt)return;
            bool close,add;
            int selection,side;
            // Reading is set only around these reads and reset in finally, even if a read throws.
            PickerInput.Reading=true;
            try{
                close=ZInput.GetKeyDown(KeyCode.Escape,false)||ZInput.GetButtonDown("JoyButtonB");
                // Down gives +1 and up gives -1; if both are pressed, down wins.
                selection=(ZInput.GetKeyDown(KeyCode.DownArrow,false)||ZInput.GetButtonDown("JoyDPadDown"))?1:((ZInput.GetKeyDown(KeyCode.UpArrow,false)||ZInput.GetButtonDown("JoyDPadUp"))?-1:0);
                side=(ZInput.GetKeyDown(KeyCode.RightArrow,false)||ZInput.GetButtonDown("JoyDPadRight"))?1:((ZInput.GetKeyDown(KeyCode.LeftArrow,false)||ZInput.GetButtonDown("JoyDPadLeft"))?-1:0);
                add=ZInput.GetKeyDown(KeyCode.Return,false)||ZInput.GetButtonDown("JoyButtonA");
            }finally{PickerInput.Reading=false;}
            if(close){Close();return;}
            // Advances a running batch every frame that gets past the opening delay.
            TickBatch();
            if(selection!=0&&choices.Count>0)
            { selected=(selected+selection+choices.Count)%choices.Count; if(selected*RowHeight<scroll.y)scroll.y=selected*RowHeight; if((selected+1)*RowHeight>scroll.y+330)scroll.y=(selected-4)*RowHeight; }
            // Left and right wrap through the quantity options.
            if(side!=0)quantityIndex=(quantityIndex+side+quantities.Length)%quantities.Length;
            if(add)Send(quantities[quantityIndex]);
        }
        static void Send(int requested)
        {
            // Refuses while an insert or batch is running, before the delay ends, or with nothing
            // to choose.
            if(sending||batch!=null||!Visible||!station||!Plugin.Running||choices.Count==0||Time.unscaledTime<readyAt)return;
            var player=Player.m_localPlayer; if(!player||(player.transform.position-station.transform.position).sqrMagnitude>25){Close();return;}
            if(!PrivateArea.CheckAccess(station.transform.position,0,true)){status="Access denied.";return;}
            string material=choices[selected].m_itemData.m_shared.m_name;
            try{
                Plugin.Cache.Poll(true);
                // Destroyed stations compare as null and are removed before this station's queue
                // is looked up or created.
                foreach(var stale in capacities.Keys.Where(x=>!x).ToList())capacities.Remove(stale);
                QueueCapacity queue;
                if(!capacities.TryGetValue(station,out queue))capacities[station]=queue=new QueueCapacity();

                int stock=endpoint.Occupied;
                int free=queue.Free(stock,endpoint.Maximum,Time.unscaledTime);
                // New batches wait until earlier insertions on this station have been confirmed.
                if(queue.Pending>0){status="Waiting for station update.";return;}
                if(free<=0){status=queue.Pending>0?"Waiting for station update.":"The station is full.";return;}

                int available=Processors.Count(player.GetInventory(),material,-1,true);
                // The requested amount is capped by the station's room, its level, pending
                // reservations and the material actually owned.
                int count=MachineBatch.Limit(requested,endpoint.Maximum,endpoint.Level,queue.Pending,available);
                if(count<=0){status="That material is no longer available.";RefreshChoices();return;}
                // Starts the batch and runs TickBatch at once so the first items go in this frame;
                // the chest wait limit starts at 8 s.
                batchName=material;batch=new MachineBatch{Remaining=count};chestDeadline=Time.unscaledTime+8;status="Adding resources…";TickBatch();RefreshChoices();
            }catch(Exception exception){status="Could not add material. Check the log.";Plugin.Warn(status,exception);}
            finally{sending=false;Processors.PickerBatch=false;}
        }
        /// <summary>
        /// Inserts the batch one item per pass, up to 8 passes per call. A pass waits for the
        /// station level to confirm the previous item, prepares chest stock, finds an item,
        /// reserves capacity, inserts, and checks that exactly one unit left the inventory. Any
        /// failure clears the batch and leaves a status message.
        /// </summary>
        static void TickBatch()
        {
            if(batch==null||sending)return;
            try{
                var player=Player.m_localPlayer;
                // Stops the batch when the player, endpoint or plugin is gone, the player is dead
                // or out of range, or access fails.
                if(!player||!endpoint.Valid||!Plugin.Running||player.IsDead()||(player.transform.position-station.transform.position).sqrMagnitude>25||!PrivateArea.CheckAccess(station.transform.position,0,false)){status="Loading stopped: station is no longer accessible.";batch=null;return;}
                // Send always creates this station's entry before it starts a batch.
                var queue=capacities[station];
                for(int pass=0;pass<8&&batch!=null;pass++){
                    if(batch.Waiting){
                        // 0 means the level has not changed yet, so it waits for a later tick; a
                        // negative value gives up. A confirmed item drops its reservation and the
                        // loop continues.
                        int observed=batch.Observe(endpoint.Level,Time.unscaledTime);
                        if(observed==0){status="Added "+batch.Sent+"; waiting for station update…";return;}
                        if(observed<0){status="Station update unconfirmed; loading stopped.";batch=null;return;}
                        queue.Cancel();
                    }
                    if(batch.Remaining<=0){status="Added "+batch.Sent+".";batch=null;return;}
                    Plugin.Cache.Poll(false);Plugin.Cache.Flush();
                    var inventory=player.GetInventory();
                    // If the chest material is not ready, it waits and gives up 8 s after the last
                    // successful preparation.
                    if(!ResourceDemand.Prepare(new ResourceKey(batchName,-1,true),1)){status="Preparing chest materials…";if(Time.unscaledTime>=chestDeadline){status="Chest busy or unavailable. Added "+batch.Sent+".";batch=null;}return;}chestDeadline=Time.unscaledTime+8;
                    // Prefers a stack already in the inventory at or above the current world
                    // level, otherwise takes the first owned item from ResourceDemand.
                    var item=inventory.GetAllItems().FirstOrDefault(x=>x.m_stack>0&&x.m_shared.m_name==batchName&&x.m_worldLevel>=Game.m_worldLevel)??ResourceDemand.FirstOwned(new ResourceKey(batchName,-1,true));
                    if(item==null){status="Loading stopped: no more available material.";batch=null;return;}
                    if(!endpoint.CanInsert(item)){status="Station full, blocked, or unable to accept this material.";batch=null;return;}

                    // Baseline level and inventory count let the next steps confirm that one unit
                    // moved.
                    float baseline=endpoint.Level;int inventoryBefore=Processors.Count(inventory,batchName,-1,true);
                    // Capacity is reserved before inserting, so concurrent checks see it as taken.
                    queue.Reserve(Time.unscaledTime);
                    sending=true;Processors.PickerBatch=true;bool acceptedByEndpoint;
                    // If the insert throws without being dispatched, the reservation is cancelled;
                    // the exception still goes to the outer catch.
                    try{try{acceptedByEndpoint=endpoint.Insert(player,item);}
                    catch(Exception exception){if(ProcessorDebitException.WasNotDispatched(exception))queue.Cancel();throw;}}
                    finally{sending=false;Processors.PickerBatch=false;}
                    Plugin.Cache.Flush(int.MaxValue,false);
                    // Exactly one unit must be consumed. When none was consumed, the reservation
                    // is released, because the station received nothing.
                    int consumed=inventoryBefore-Processors.Count(inventory,batchName,-1,true);
                    if(!acceptedByEndpoint||consumed!=1)
                    {if(consumed==0)queue.Cancel();status="Loading stopped: insertion was not confirmed.";batch=null;return;}

                    // Records the baseline so the next pass's Observe can wait for the station
                    // level to change.
                    batch.Dispatched(baseline,Time.unscaledTime);
                }
            }catch(Exception exception){batch=null;status="Loading stopped. Check the log and station contents.";Plugin.Warn(status,exception);}
            finally{sending=false;Processors.PickerBatch=false;nextRefresh=0f;}
        }
        /// <summary>
        /// int.MaxValue means "as many as possible" and is labeled Max.
        /// </summary>
        static string AmountLabel(int amount){return amount==int.MaxValue?"Max":"+"+amount;}
    }
}
