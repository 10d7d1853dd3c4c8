/*
 * Lets the local player's station crafting and building count and spend materials held in chests
 * tracked by ResourceCache, as well as the player's own inventory. Crafting goes through
 * BeginNative, which plans a CraftTransaction, acquires its chests and stores it in Current;
 * CommitAndRefresh commits it, and Finish either rolls it back or keeps it, then releases it.
 * Building wraps Player.PlacePiece in PlaceWithResources, with InstantiateBuilding and
 * ConsumeBuilding tracking world creation and payment. Prepare, AccessReady and Response manage
 * the RPC requests that ask a chest's current network owner for access. Current is the single
 * shared transaction, and Update does no background refresh while it is set; Fault turns the
 * feature off for the rest of the session.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace EasyCraftAndBuildFromOwnChests;

/// <summary>
/// BepInEx will not load this plugin together with a plugin registered under the id given in
/// BepInIncompatibility.
/// </summary>
[BepInIncompatibility("valheim.cleanloot"), BepInPlugin(Id, "Easy Craft & Build from own chests", "0.7.19")]
public sealed class Plugin : BaseUnityPlugin {
    /// <summary>
    /// Serves as both the BepInEx plugin GUID and the Harmony instance id, so UnpatchSelf removes
    /// only this plugin's patches.
    /// </summary>
    public const string Id = "com.modmaking.easycraftfromownchests";
    /// <summary>
    /// Set in Awake and cleared in OnDestroy; Warn and PreparationLog log nothing while it is null.
    /// </summary>
    internal static Plugin Instance;
    internal static ConfigEntry<bool> Enabled, HoverPreview;
    static ConfigEntry<string> ExcludedPrefabs;
    /// <summary>
    /// Per-container state of ownership requests sent by Prepare, keyed by Container; entries are
    /// removed only by ForgetRequest or by OnDestroy.
    /// </summary>
    static readonly Dictionary<Container, Request> requests = new();
    /// <summary>
    /// Output prefab names read from InventoryOnlyRecipePrefabs; recipes producing these use the
    /// inventory only, and names are matched with exact, case-sensitive comparison.
    /// </summary>
    static readonly HashSet<string> exclusions = new(StringComparer.Ordinal);
    internal static readonly ResourceCache Cache = new();
    /// <summary>
    /// Reflection handles resolved once when the class loads; RequireApi refuses to install the
    /// patches if any of the required ones is null.
    /// </summary>
    internal static readonly MethodInfo Load = AccessTools.Method(typeof(Container), "Load");
    internal static readonly MethodInfo Save = AccessTools.Method(typeof(Container), "Save");
    internal static readonly MethodInfo Access = AccessTools.Method(typeof(Container), "CheckAccess");
    internal static readonly MethodInfo Changed = AccessTools.Method(typeof(Inventory), "Changed");
    internal static readonly MethodInfo SetupEquipment = AccessTools.Method(typeof(Humanoid), "SetupEquipment");
    internal static readonly FieldInfo InUse = AccessTools.Field(typeof(Container), "m_inUse");
    static readonly FieldInfo RecipeField = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
    static readonly FieldInfo UpgradeField = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
    static readonly FieldInfo MultiField = AccessTools.Field(typeof(InventoryGui), "m_multiCrafting");
    static readonly FieldInfo AmountField = AccessTools.Field(typeof(InventoryGui), "m_multiCraftAmount");
    static readonly FieldInfo SelectedField = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
    /// <summary>
    /// Looked up on the runtime type of m_selectedRecipe. These are null when that field is
    /// missing, and SelectedItemGetter is optional because UpdateSelection falls back to quality 1
    /// without it.
    /// </summary>
    static readonly MethodInfo SelectedItemGetter = SelectedField == null ? null : AccessTools.PropertyGetter(SelectedField.FieldType, "ItemData");
    static readonly MethodInfo SelectedGetter = SelectedField == null ? null : AccessTools.PropertyGetter(SelectedField.FieldType, "Recipe");
    internal static readonly MethodInfo RefreshPanel = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");
    /// <summary>
    /// Not checked by RequireApi; WaitForCraftResources does nothing when it cannot be found.
    /// </summary>
    static readonly FieldInfo CraftTimer = AccessTools.Field(typeof(InventoryGui), "m_craftTimer");
    /// <summary>
    /// The one open resource transaction. While it is set, Count, GetItem, Remove and ItemCheated
    /// read and change its Sources directly instead of the cache, and any nested transaction is
    /// refused.
    /// </summary>
    internal static CraftTransaction Current;
    /// <summary>
    /// PlacementScope must be above zero for PlaceWithResources to pay from chests, and
    /// FinishPlacement lowers it. BuildDisplayDepth above zero makes Combine merge chest counts
    /// even when SuppressCount is set or Active is false.
    /// </summary>
    internal static int PlacementScope, BuildDisplayDepth;
    internal static int SuppressCount;
    /// <summary>
    /// Building state for a single placement: building holds the transaction during PlacePiece,
    /// buildingWorldStarted records that InstantiateBuilding ran, and buildingFailure is read and
    /// reset by FinishPlacement.
    /// </summary>
    static bool buildingWorldStarted, buildingFailure;
    static CraftTransaction building;
    static BuildReceipt receipt;
    /// <summary>
    /// A chest opening started by the player, together with the player id and chest owner at that
    /// moment; it counts as valid only until manualUntil, 8 seconds later.
    /// </summary>
    static Container manual;
    static long manualPlayer, manualOwner;
    static float manualUntil;
    /// <summary>
    /// Rate limit for Prepare: at most 4 requests within each 0.5-second window.
    /// </summary>
    static float requestWindow;
    static int sentInWindow;
    /// <summary>
    /// Nesting counters for GUI opening and crafting-panel updates; they are lowered with Math.Max
    /// so they never drop below zero.
    /// </summary>
    internal static int opening, panelDepth;
    /// <summary>
    /// faulted is set only by Fault or a failed Awake, and nothing in this class clears it, so a
    /// fault lasts until restart. wasRunning lets Update notice when Running changes.
    /// </summary>
    static bool installed, faulted, wasRunning;
    static Harmony harmony;
    static float nextPanel;
    /// <summary>
    /// True when the selected recipe is excluded, or when its selection could not be read.
    /// </summary>
    internal static bool DisplayExcluded;

    /// <summary>
    /// Proof that PlaceWithResources has already paid for a placement, so that exactly one matching
    /// ConsumeBuilding call in the same frame is absorbed instead of charging again.
    /// </summary>
    sealed class BuildReceipt {
        internal Player Player;
        internal Piece.Requirement[] Resources;
        internal int Frame;
        internal bool Consumed;
    }

    /// <summary>
    /// Owner is the chest's network owner when the request was sent. OwnedSince stays -1 until
    /// AccessReady first sees local ownership.
    /// </summary>
    sealed class Request {
        internal long Owner;
        internal float Sent;
        internal bool Granted, TimedOut, Completed;
        internal float OwnedSince = -1f;
    }

    /// <summary>
    /// Flushes the cache only when no transaction is open, so a display pass never changes sources
    /// that a transaction is using.
    /// </summary>
    internal static void BeginBuildDisplay() { BuildDisplayDepth++; if (Running && Current == null) Cache.Flush(); }
    internal static void EndBuildDisplay() => BuildDisplayDepth = Math.Max(0, BuildDisplayDepth - 1);
    internal static void PrepareHammer() {
        if (Running && Player.m_localPlayer && Current == null) { SharingService.RequestUse(); Cache.Poll(true); }
    }
    /// <summary>
    /// Adds chest counts only for the local player's own inventory; checked raises
    /// OverflowException instead of wrapping. Example: 5 wood carried plus 12 in cached chests
    /// returns 17.
    /// </summary>
    public static int BuildCount(Inventory inventory, string name, int quality, bool world) {
        int local = inventory.CountItems(name, quality, world);
        return Running && Player.m_localPlayer && inventory == Player.m_localPlayer.GetInventory()
            ? checked(local + Cache.Count(name, quality, world)) : local;
    }
    public static bool BuildHave(Inventory inventory, string name, bool world) => BuildCount(inventory, name, -1, world) > 0;
    /// <summary>
    /// Falls back to plain PlacePiece outside a placement scope, when the feature is off, for other
    /// players, when placement is free, or when the piece's free-build global key is set.
    /// </summary>
    public static void PlaceWithResources(Player player, Piece piece, Vector3 pos, Quaternion rot, bool attack, bool cheated) {
        if (PlacementScope == 0 || !Running || player != Player.m_localPlayer || player.PlacementCostDisabled ||
            ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) { player.PlacePiece(piece, pos, rot, attack, cheated); return; }
        // Thrown before any state changes, so the transaction that is already open stays
        // unchanged.
        if (Current != null) throw new InvalidOperationException("Nested resource transaction during building");
        CraftTransaction t = null;
        try {
            Cache.Poll(true); t = new CraftTransaction(player, null); var station = player.GetCurrentCraftingStation();
            // Takes only requirements whose upgrader flag matches whether the current station is
            // an upgrader; with no station that is false. Each one is planned for any quality,
            // with world counting on, at GetAmount(0).
            foreach (var r in piece.m_resources) if (r.m_resItem && r.m_upgraderResource == (station && station.m_upgrader))
                    t.Plan(new ResourceKey(r.m_resItem.m_itemData.m_shared.m_name, -1, true), r.GetAmount(0));
            // If planning picked no chest, the placement runs as usual and Current is never set.
            if (t.Sources.Count == 0) { player.PlacePiece(piece, pos, rot, attack, cheated); return; }
            Current = t; t.Acquire();
            // Loops over a copy of Remaining, so the loop is not affected if Remove changes it
            // while taking each outstanding amount through the transaction.
            foreach (var need in t.Remaining.ToArray())
                t.Remove(player.GetInventory(), need.Key.Name, need.Value, need.Key.Quality, need.Key.World);
            // Publishes the transaction so that InstantiateBuilding can mark the point where the
            // world has started to change.
            t.PrepareCommit(); building = t; buildingWorldStarted = false;
            // If any item debited from a chest is marked as cheated, the placement is flagged as
            // cheated too, unless cheat checks are bypassed.
            bool needsCheat = t.Debits.Any(d => d.Item.m_cheated);
            player.PlacePiece(piece, pos, rot, attack, cheated || (needsCheat && !PlayerProfile.s_bypassCheatChecks));
            // Written after PlacePiece returns, so only a consume call that comes later in the
            // same frame can match it.
            receipt = new BuildReceipt { Player = player, Resources = piece.m_resources, Frame = Time.frameCount };
            t.Commit();
        } catch (Exception e) {
            buildingFailure = true;
            if (t != null && buildingWorldStarted) { t.Committed = true; t.Publish();
                Fault("Placement failed after world creation began. Materials remain paid; inspect the placed piece and log before continuing."); }
            Finish(e); throw;
        } finally { building = null; buildingWorldStarted = false; Finish(null); }
    }
    /// <summary>
    /// Sets the flag only during a paid placement; otherwise it is a plain Instantiate.
    /// </summary>
    public static GameObject InstantiateBuilding(GameObject prefab, Vector3 pos, Quaternion rot) {
        if (building != null) buildingWorldStarted = true;
        return UnityEngine.Object.Instantiate(prefab, pos, rot);
    }
    /// <summary>
    /// When a receipt exists, the call is absorbed only once, and only for the same player, the
    /// same requirement array instance and the same frame, with quality 0, itemQuality -1 and
    /// multiplier 1. Any other combination faults and throws rather than charging twice.
    /// </summary>
    public static void ConsumeBuilding(Player player, Piece.Requirement[] resources, int quality, int itemQuality, int multiplier) {
        if (receipt != null) {
            var r = receipt;
            if (!r.Consumed && r.Player == player && r.Resources == resources && r.Frame == Time.frameCount &&
                quality == 0 && itemQuality == -1 && multiplier == 1) { r.Consumed = true; return; }
            Fault("Building resource receipt did not match; prevented a second charge.");
            throw new InvalidOperationException("Building payment sequence changed");
        }
        player.ConsumeResources(resources, quality, itemQuality, multiplier);
    }
    /// <summary>
    /// Returns the error the caller should still raise. Failures of the building transaction, and
    /// errors after a paid placement, are logged and swallowed, and the receipt is cleared only
    /// when the outermost scope ends.
    /// </summary>
    internal static Exception FinishPlacement(Exception error) {
        PlacementScope = Math.Max(0, PlacementScope - 1); bool paid = receipt != null;
        if (PlacementScope == 0) receipt = null;
        bool failed = buildingFailure; buildingFailure = false;
        if (failed) {
            // Turns off the placed-trigger flag that the interrupted placement may have left set.
            try { TerrainModifier.SetTriggerOnPlaced(false); } catch (Exception e) { Warn("Placement trigger cleanup failed", e); }
            if (error is ChestAccessPendingException) Tell("Preparing chest materials. Place again in a moment.");
            else if (error != null) Warn("Building transaction interrupted", error);
            return null;
        }
        if (paid && error != null) { Warn("Paid placement completed; later building feedback failed (not refunded)", error); return null; }
        return error;
    }
    /// <summary>
    /// Asks the chest's network owner for access when the local player may spend from it but does
    /// not own it. The same chest is asked again after 2 s, or after 0.5 s if its owner has
    /// changed. Example: a request sent to owner A at t=10 is skipped at t=10.3, but is sent at
    /// t=10.6 if owner B now holds it.
    /// </summary>
    internal static void Prepare(Chest c) {
        if (!Running || c == null || !c.Container || !c.View || !c.View.IsValid() || !Player.m_localPlayer ||
            !SharingService.CanSpend(c) || c.View.IsOwner()) return;
        long owner = c.View.GetZDO().GetOwner(); if (owner == 0 ||
            (requests.TryGetValue(c.Container, out var known) &&
            Time.unscaledTime - known.Sent < (known.Owner != owner ? 0.5f : 2f))) return;
        // Opens a new 0.5 s window once the old one has expired; a fifth request inside the same
        // window is dropped.
        if (Time.unscaledTime >= requestWindow) { requestWindow = Time.unscaledTime + 0.5f; sentInWindow = 0; }
        if (sentInWindow >= 4) return; sentInWindow++;
        requests[c.Container] = new Request { Owner = owner, Sent = Time.unscaledTime };
        c.View.InvokeRPC(owner, "RPC_RequestOpen", Player.m_localPlayer.GetPlayerID());
    }
    /// <summary>
    /// Counts as pending for 0.65 s after sending, unless the request timed out or the chest's
    /// owner has changed since then.
    /// </summary>
    internal static bool RequestPending(Chest c) => c != null && c.View && c.View.IsValid() &&
        requests.TryGetValue(c.Container, out var r) && !r.TimedOut && r.Owner != 0 && r.Owner == c.View.GetZDO().GetOwner() &&
        Time.unscaledTime - r.Sent < 0.65f;
    internal static bool RequestedSince(Container c, float since) => requests.TryGetValue(c, out var r) && r.Sent >= since;
    /// <summary>
    /// Builds a one-line log summary such as chest id, owner, whether the local client owns it, and
    /// the age and outcome of any request; it returns "unloaded" when no valid view exists.
    /// </summary>
    internal static string AccessDiagnostic(Container c) {
        var view = c ? StorageIdentity.View(c) : null;
        return !view || !view.IsValid() ? "unloaded" : "chest=" + view.GetZDO().m_uid + " owner=" +
            view.GetZDO().GetOwner() + " local=" + view.IsOwner() + (requests.TryGetValue(c, out var r) ?
            " requested=" + r.Owner + " age=" + (Time.unscaledTime - r.Sent).ToString("F1",
            System.Globalization.CultureInfo.InvariantCulture) + " granted=" + r.Granted : " no-request");
    }
    /// <summary>
    /// A chest with no request is ready as soon as it may be spent from. A completed request stays
    /// ready only while local ownership lasts; if ownership is lost, the request resets. Otherwise
    /// readiness needs local ownership plus either a grant or 0.25 s of continuous ownership.
    /// Example: ownership first seen at t=5.0 is not ready at t=5.1 but is ready at t=5.25.
    /// </summary>
    internal static bool AccessReady(Chest c) {
        if (!SharingService.CanSpend(c)) return false;
        if (!requests.TryGetValue(c.Container, out var request)) return true;
        if (request.Completed) {
            if (c.View.IsOwner()) return true;
            request.Completed = request.Granted = false; request.OwnedSince = -1; return false;
        }
        // Requests older than 8 s are marked timed out, which ends RequestPending, but ownership
        // can still make the chest ready later.
        if (Time.unscaledTime - request.Sent >= 8) request.TimedOut = true;
        if (!c.View.IsOwner()) { request.OwnedSince = -1; return false; }
        if (request.OwnedSince < 0) request.OwnedSince = Time.unscaledTime;
        if (request.Granted || Time.unscaledTime - request.OwnedSince >= 0.25f) { request.Completed = true; return true; }
        return false;
    }
    internal static void ClearManualIntent() { manual = null; manualPlayer = manualOwner = 0; manualUntil = 0; }
    internal static void ForgetRequest(Container c) => requests.Remove(c);
    /// <summary>
    /// Records a chest opening by the player for 8 seconds, so that Response can tell replies to it
    /// apart from background requests.
    /// </summary>
    internal static void ManualOpen(Container c) {
        manual = c; manualPlayer = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0;
        manualUntil = Time.unscaledTime + 8;
        var view = c ? StorageIdentity.View(c) : null;
        manualOwner = view && view.IsValid() ? view.GetZDO().GetOwner() : 0;
    }
    /// <summary>
    /// Returns true when the container has no tracked request, or when a manual opening is granted;
    /// all other replies return false. Only a reply from the owner that was asked updates Granted,
    /// and a denial also marks the request timed out. A manual reply may come from either the asked
    /// owner or the owner recorded at opening time.
    /// </summary>
    internal static bool Response(Container c, long sender, bool granted) {
        if (!requests.TryGetValue(c, out var r)) return true;
        Cache.ByContainer.TryGetValue(c, out var chest);
        if (sender == r.Owner) { r.Granted = granted; if (!granted) { r.TimedOut = true; r.Completed = false; } }
        bool manualResponse = manual == c && Time.unscaledTime <= manualUntil && Player.m_localPlayer &&
            Player.m_localPlayer.GetPlayerID() == manualPlayer && (sender == r.Owner || sender == manualOwner);
        if (manualResponse && granted) { r.Completed = true; r.TimedOut = false; ClearManualIntent(); if (chest != null) Cache.InventoryDirty(chest.Inventory); return true; }
        if (chest != null) Cache.Dirty(chest);
        if (manualResponse && !granted) Tell("Chest is busy or access was denied.");
        return false;
    }
    internal static bool Running => installed && !faulted && Enabled != null && Enabled.Value;
    /// <summary>
    /// Chest resources are in play while placing pieces, or at a crafting station while the
    /// inventory GUI is opening, updating its panel or visible.
    /// </summary>
    internal static bool Active { get { var p = Player.m_localPlayer; return Running && p &&
        (p.InPlaceMode() ||
        (p.GetCurrentCraftingStation() && (opening > 0 || panelDepth > 0 || InventoryGui.IsVisible()))); } }

    /// <summary>
    /// Binds the config and subscribes to changes before patching. Any failure while patching
    /// leaves the plugin faulted and unpatched. Containers that already exist are added to the
    /// cache here because they were loaded before the plugin.
    /// </summary>
    void Awake() {
        Instance = this;
        Enabled = Config.Bind("General", "Enabled", true, "Use loaded chests built by your character within 200 metres for station crafting and building (including Free Build Camera).");
        ExcludedPrefabs = Config.Bind("Compatibility", "InventoryOnlyRecipePrefabs", "Torvik_WaterproofingBrush",
            "Comma-separated output prefab names whose custom crafting handlers require inventory-only resources.");
        HoverPreview = Config.Bind("Chests", "ShowContentsOnHover", true,
            "Show a short read-only contents preview when looking at an accessible chest.");
        ReadExclusions(); ExcludedPrefabs.SettingChanged += ExclusionsChanged; Enabled.SettingChanged += EnabledChanged;
        harmony = new Harmony(Id);
        try {
            RequireApi(); Patches.Install(harmony); installed = true;
            foreach (var chest in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)) Cache.Add(chest);
            wasRunning = Running; LootModule.Start(this, Config, Logger);
        } catch (Exception apiFailure) {
            faulted = true; installed = false;
            try { harmony.UnpatchSelf(); } catch (Exception e) { Warn("Unpatch failed", e); }
            Warn("Incompatible game/mod layout; feature remains disabled until restart", apiFailure); return;
        }
        Logger.LogInfo("Easy Craft & Build from own chests 0.7.19: demand-only chest access; crafting at any usable station; 200m own/shared resources; 80m builder-only category sorting, marked deposits and hover contents. Single DLL; machine menus with Max.");
    }
    /// <summary>
    /// SelectedItemGetter and CraftTimer are left out of this check on purpose, because the code
    /// that uses them handles null.
    /// </summary>
    static void RequireApi() {
        foreach (MemberInfo m in new MemberInfo[]{Load,Save,Access,Changed,SetupEquipment,InUse,RecipeField,UpgradeField,MultiField,
            AmountField,SelectedField,SelectedGetter,RefreshPanel}) if (m == null) throw new MissingMemberException("Required crafting/inventory API missing");
    }
    static void ExclusionsChanged(object _, EventArgs __) { ReadExclusions(); UpdateSelection(InventoryGui.instance); Cache.PanelDirty = true; }
    void OnGUI() => SharingUi.Draw();
    /// <summary>
    /// Times each per-frame step: each Part call receives the previous stopwatch mark, and what it
    /// returns becomes the start of the next step.
    /// </summary>
    void LateUpdate() { long t = System.Diagnostics.Stopwatch.GetTimestamp();
        OrePicker.Tick(); t = LateWorkDiagnostics.Part("picker", t); OrePicker.Draw(); t = LateWorkDiagnostics.Part("draw", t);
        OrePicker.PointerTick(); t = LateWorkDiagnostics.Part("pointer", t); SharingUi.Tick(); LateWorkDiagnostics.Part("sharing", t); }
    /// <summary>
    /// Splits on commas, trims each entry and skips blank ones. Example: "A, B,,C" yields A, B and
    /// C.
    /// </summary>
    static void ReadExclusions() {
        exclusions.Clear(); foreach (var name in ExcludedPrefabs.Value.Split(','))
            if (!string.IsNullOrWhiteSpace(name)) exclusions.Add(name.Trim());
    }
    static void EnabledChanged(object _, EventArgs __) { Cache.InvalidateAll(); ResourceDemand.Clear(); ClearManualIntent(); Cache.PanelDirty = true; }
    /// <summary>
    /// SharingService ticks every frame. The rest is skipped while a transaction is open, so that
    /// cache pruning and polling cannot change chests in use. A change in Running, including one
    /// caused by a fault, invalidates the cache, and panel refreshes are limited to one every 0.15
    /// s.
    /// </summary>
    void Update() {
        SharingService.Tick();
        if (Current != null) return;
        try {
            Cache.Prune();
            if (wasRunning != Running) { Cache.InvalidateAll(); wasRunning = Running; }
            if (!Running) return;
            Cache.Poll(false); ResourceDemand.Tick();
            if (Cache.PanelDirty && opening == 0 && Active && InventoryGui.instance && InventoryGui.IsVisible() && Time.unscaledTime >= nextPanel) {
                Cache.PanelDirty = false; nextPanel = Time.unscaledTime + 0.15f;
                RefreshPanel.Invoke(InventoryGui.instance, new object[]{false});
            }
        } catch (Exception e) { Fault("Background resource refresh failed; feature disabled for this session."); Warn("Refresh error", e); }
    }
    /// <summary>
    /// Rolls back any open transaction first; the nested finally blocks make sure teardown,
    /// unpatching and clearing of state still happen even if that rollback or UnpatchSelf throws.
    /// </summary>
    void OnDestroy() { try { Finish(null); } finally {
        CleanLoot.ChestHoverContrast.Dispose();
        LootModule.Stop(); OrePicker.Close(); OrePicker.DisposeNative();
        SharingService.Clear();
        installed = false; if (Enabled != null) Enabled.SettingChanged -= EnabledChanged;
        if (ExcludedPrefabs != null) ExcludedPrefabs.SettingChanged -= ExclusionsChanged;
        try { harmony?.UnpatchSelf(); } finally { Cache.Dispose(); ResourceDemand.Clear(); CleanLoot.ChestPreview.Clear(); ChestBuilder.Clear(); requests.Clear();
            ClearManualIntent(); Instance = null; }
    } }
    /// <summary>
    /// Unwraps TargetInvocationException so that failures of reflective Invoke calls log their real
    /// cause.
    /// </summary>
    internal static void Warn(string message, Exception e = null) {
        if (Instance) Instance.Logger.LogWarning(message + (e == null ? "" : ": " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e)));
    }
    internal static void PreparationLog(string message) { if (Instance) Instance.Logger.LogInfo(message); }
    internal static void Tell(string text) { if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Easy craft: " + text); }
    /// <summary>
    /// Clears the cache as well as disabling the feature, so that no stale chest counts remain
    /// after a fault.
    /// </summary>
    internal static void Fault(string text) { faulted = true; Cache.Clear(); Warn(text); Tell(text); }
    /// <summary>
    /// Resetting nextPanel lets the next Update refresh the panel at once, without waiting for the
    /// 0.15 s throttle.
    /// </summary>
    internal static void Opening() {
        opening++; DisplayExcluded = false; Cache.PanelDirty = true; nextPanel = 0; if (!Running || Current != null) return;
        try { SharingService.RequestUse(); Cache.Poll(true); } catch (Exception e) { Fault("Could not prepare chest resources; normal inventory remains available."); Warn("Opening error", e); }
    }
    internal static void Opened() {
        opening = Math.Max(0, opening - 1);
        if (opening == 0 && Running && Player.m_localPlayer && Player.m_localPlayer.GetCurrentCraftingStation())
            if (Instance) Instance.Logger.LogInfo("[station] " + Player.m_localPlayer.GetCurrentCraftingStation().name +
                ": " + Cache.Chests.Count(c => c.Ready) + "/" + Cache.Chests.Count + " loaded chest candidates ready; range=200m; own/shared; any usable station.");
    }
    internal static void BeginPanel() { panelDepth++; DisplayExcluded = false; if (Running && Current == null) Cache.Flush(); }
    /// <summary>
    /// The panel depth is lowered even if UpdateSelection throws.
    /// </summary>
    internal static void EndPanel(InventoryGui gui) { try { UpdateSelection(gui); } finally { panelDepth = Math.Max(0, panelDepth - 1); } }
    /// <summary>
    /// A missing recipe or output item counts as not allowed, so those selections use the inventory
    /// only.
    /// </summary>
    internal static bool RecipeAllowed(Recipe recipe) => recipe && recipe.m_item && !exclusions.Contains(recipe.m_item.gameObject.name);
    /// <summary>
    /// Reads the selected recipe through reflection and sets DisplayExcluded, then starts demand
    /// for its chest ingredients. Quality is the upgrade item's quality plus one, or 1 for a new
    /// item; upgrading a quality 2 item asks for level 3 amounts. Any reflection failure falls back
    /// to treating the recipe as excluded.
    /// </summary>
    internal static void UpdateSelection(InventoryGui gui) {
        if (!gui || SelectedGetter == null) { DisplayExcluded = false; return; }
        try {
            var selected = SelectedField.GetValue(gui); var recipe = (Recipe)SelectedGetter.Invoke(selected, null);
            DisplayExcluded = !RecipeAllowed(recipe);
            var player = Player.m_localPlayer;
            if (DisplayExcluded || !Active || Current != null || !player || !player.GetCurrentCraftingStation() || player.NoCostCheat() ||
                ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) return;
            var item = SelectedItemGetter == null ? null : SelectedItemGetter.Invoke(selected, null) as ItemDrop.ItemData;
            int q = item == null ? 1 : item.m_quality + 1;
            if (recipe.m_requireOnlyOneIngredient) {
                var required = player.GetFirstRequiredItem(player.GetInventory(), recipe, q, out int amount, out int _);
                if (required != null) ResourceDemand.Start(new ResourceKey(required.m_shared.m_name, required.m_quality, true), amount);
            } else foreach (var r in recipe.m_resources)
                if (r.m_resItem && r.m_upgraderResource == player.GetCurrentCraftingStation().m_upgrader)
                    ResourceDemand.Start(new ResourceKey(r.m_resItem.m_itemData.m_shared.m_name, -1, true), r.GetAmount(q));
        } catch (Exception e) { DisplayExcluded = true; Warn("Custom recipe selection could not be identified; using inventory only", e); }
    }
    /// <summary>
    /// craftWait is -1 while no wait is in progress; nextCraftNotice limits how often progress
    /// messages appear.
    /// </summary>
    static float craftWait = -1, nextCraftNotice;
    internal static void CraftStarted() { craftWait = -1; nextCraftNotice = Time.unscaledTime + .5f; }
    /// <summary>
    /// While the craft timer runs, dt is forced to 0 until every ingredient is prepared in chests,
    /// which holds the timer back. After 8 s of waiting, the craft is cancelled by setting the
    /// timer to -1. Example: 3 per craft times a multi-craft amount of 4 prepares 12.
    /// </summary>
    internal static void WaitForCraftResources(InventoryGui gui, Player p, ref float dt) {
        if (!Active || !gui || !p || p != Player.m_localPlayer || !p.GetCurrentCraftingStation() || CraftTimer == null ||
            (float)CraftTimer.GetValue(gui) < 0 || Current != null) { craftWait = -1; return; }
        var recipe = (Recipe)RecipeField.GetValue(gui);
        if (!RecipeAllowed(recipe) || p.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) return;
        Cache.Poll(false);
        var selected = UpgradeField.GetValue(gui) as ItemDrop.ItemData; int quality = selected == null ? 1 : selected.m_quality + 1;
        int amount = (bool)MultiField.GetValue(gui) ? Math.Max(1, (int)AmountField.GetValue(gui)) : 1;
        bool ready = true;
        if (recipe.m_requireOnlyOneIngredient) {
            var required = p.GetFirstRequiredItem(p.GetInventory(), recipe, quality, out int quantity, out int _, amount);
            if (required != null) ready = ResourceDemand.Prepare(new ResourceKey(required.m_shared.m_name, required.m_quality, true), quantity);
        } else foreach (var r in recipe.m_resources)
            if (r.m_resItem && r.m_upgraderResource == p.GetCurrentCraftingStation().m_upgrader)
                ready &= ResourceDemand.Prepare(new ResourceKey(r.m_resItem.m_itemData.m_shared.m_name, -1, true), checked(r.GetAmount(quality) * amount));
        if (ready) { craftWait = -1; return; }
        // The first notice comes 0.5 s after CraftStarted, and then one every 3 s.
        dt = 0; if (craftWait < 0) craftWait = Time.unscaledTime;
        if (Time.unscaledTime - craftWait >= 8) {
            CraftTimer.SetValue(gui, -1f); craftWait = -1;
            Warn("[chest.prepare] Craft timed out; " + string.Join("; ", Cache.Chests.Where(c => c.Ready).Take(4).Select(c => AccessDiagnostic(c.Container))));
            Tell("Craft cancelled: required chest is busy, inaccessible, or its materials changed.");
        } else if (Time.unscaledTime >= nextCraftNotice) { Tell("Preparing chest materials…"); nextCraftNotice = Time.unscaledTime + 3; }
    }
    /// <summary>
    /// Only the local player's inventory is merged; BuildDisplayDepth takes priority over
    /// SuppressCount and Active.
    /// </summary>
    static bool Combine(Inventory inventory) => Running && Player.m_localPlayer && inventory == Player.m_localPlayer.GetInventory() &&
        (BuildDisplayDepth > 0 || (SuppressCount == 0 && Active));
    /// <summary>
    /// With no transaction, it adds cached totals; during a transaction, it adds live counts from
    /// that transaction's sources only, so the numbers match what can actually be removed.
    /// </summary>
    public static int Count(Inventory inventory, string name, int quality, bool world) {
        int local = inventory.CountItems(name, quality, world); if (!Combine(inventory)) return local;
        if (Current == null) return checked(local + Cache.Count(name, quality, world));
        foreach (var chest in Current.Sources) local = checked(local + chest.Inventory.CountItems(name, quality, world));
        return local;
    }
    public static bool HaveItem(Inventory inventory, string name, bool world) => Count(inventory, name, -1, world) > 0;
    /// <summary>
    /// Prefab lookups never fall through to chests. During a transaction, the first item in a
    /// source chest is returned only if its world level is at least the current one.
    /// </summary>
    public static ItemDrop.ItemData GetItem(Inventory inventory, string name, int quality, bool prefab) {
        var local = inventory.GetItem(name, quality, prefab); if (local != null || !Combine(inventory) || prefab) return local;
        if (Current == null) return Cache.First(name, quality);
        foreach (var chest in Current.Sources) {
            var found = chest.Inventory.GetItem(name, quality, prefab);
            if (found != null && found.m_worldLevel >= Game.m_worldLevel) return found;
        }
        return null;
    }
    /// <summary>
    /// Only the inventory of the transaction's player is routed through the transaction; every
    /// other inventory removes items directly.
    /// </summary>
    public static void Remove(Inventory inventory, string name, int amount, int quality, bool world) {
        if (Current == null || inventory != Current.Player.GetInventory()) { inventory.RemoveItem(name, amount, quality, world); return; }
        Current.Remove(inventory, name, amount, quality, world);
    }
    public static bool ItemCheated(Inventory inventory, Piece.Requirement[] requirements, int quality, bool world) {
        if (inventory.ItemCheated(requirements, quality, world)) return true;
        if (Current == null) return PlacementScope > 0 && Combine(inventory) && Cache.AnyCheated(requirements, quality, world);
        foreach (var debit in Current.Debits) if (debit.Item.m_cheated) return true;
        return false;
    }
    /// <summary>
    /// During a transaction, dropIfFull is forced off and the output count must rise by exactly
    /// amount; otherwise it throws so that Finish rolls back. Example: with 2 before and amount 1,
    /// there must be 3 after.
    /// </summary>
    public static ItemDrop.ItemData AddCrafted(Inventory inventory, string name, int amount, int quality, int variant, long creator, string creatorName, Vector2i pos, bool cheated, bool pickedUp, bool dropIfFull) {
        if (Current == null) return inventory.AddItem(name, amount, quality, variant, creator, creatorName, pos, cheated, pickedUp, dropIfFull);
        string output = Current.Recipe.m_item.m_itemData.m_shared.m_name; int before = inventory.CountItems(output, quality, false);
        Current.Mutated = true;
        var result = inventory.AddItem(name, amount, quality, variant, creator, creatorName, pos, cheated, pickedUp, false);
        if (result == null || inventory.CountItems(output, quality, false) - before != amount)
            throw new InvalidOperationException("Crafted output could not be inserted completely; recovering inventories");
        return result;
    }
    /// <summary>
    /// Returns true to let crafting continue and false to block it. An amount below 1 or unmet
    /// requirements block it. When no chest is needed, crafting continues without a transaction. A
    /// pending chest request blocks it with a retry message, and any other error rolls back through
    /// Finish.
    /// </summary>
    public static bool BeginNative(InventoryGui gui, Player player) {
        if (!Active || player != Player.m_localPlayer || !player.GetCurrentCraftingStation()) return true;
        if (Current != null) { Tell("Another resource transaction is active."); return false; }
        var recipe = (Recipe)RecipeField.GetValue(gui);
        if (!RecipeAllowed(recipe) || player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) return true;
        try {
            Cache.Poll(true);
            var selected = UpgradeField.GetValue(gui) as ItemDrop.ItemData; int quality = selected == null ? 1 : selected.m_quality + 1;
            int amount = (bool)MultiField.GetValue(gui) ? (int)AmountField.GetValue(gui) : 1;
            if (amount < 1 || !player.HaveRequirements(recipe, false, quality, amount)) return false;
            var transaction = new CraftTransaction(player, recipe);
            if (recipe.m_requireOnlyOneIngredient) {
                var required = player.GetFirstRequiredItem(player.GetInventory(), recipe, quality, out int single, out int multiple, amount);
                if (required == null) return false;
                transaction.Plan(new ResourceKey(required.m_shared.m_name, required.m_quality, true), single);
            } else foreach (var requirement in recipe.m_resources)
                if (requirement.m_resItem && requirement.m_upgraderResource == player.GetCurrentCraftingStation().m_upgrader)
                    transaction.Plan(new ResourceKey(requirement.m_resItem.m_itemData.m_shared.m_name, -1, true),
                        checked(requirement.GetAmount(quality) * amount));
            if (transaction.Sources.Count == 0) return true;
            Current = transaction; transaction.Acquire(); return true;
        } catch (ChestAccessPendingException) {
            Tell("Preparing chest materials. Please craft again in a moment."); return false;
        } catch (Exception e) { Warn("Craft preflight rejected", e); Finish(e); Tell("Materials or chest access changed. Please try again."); return false; }
    }
    /// <summary>
    /// Commit does not clear Current; the transaction stays open until Finish releases it.
    /// </summary>
    public static void CommitAndRefresh(InventoryGui gui, bool focus) {
        Current?.Commit(); RefreshPanel.Invoke(gui, new object[]{focus});
    }
    /// <summary>
    /// Blocks change handling for inventories that an open, uncommitted transaction manages, and
    /// marks that transaction as mutated; publishing and committed transactions let it through.
    /// </summary>
    internal static bool InventoryChanging(Inventory inventory) {
        var t = Current; if (t == null || !t.Manages(inventory) || t.Publishing || t.Committed) return true;
        t.Mutated = true; return false;
    }
    internal static bool ContainerChanged(Container c) => Current == null || Current.Committed || Current.Publishing || !Current.Manages(c.GetInventory());
    /// <summary>
    /// Returns the error unchanged when the caller does not own the scope or no transaction exists.
    /// Otherwise it rolls back uncommitted work or logs an error after commit, always releases and
    /// clears Current, and returns null because it has already reported the error.
    /// </summary>
    internal static Exception Finish(Exception error, bool ownsScope = true) {
        if (!ownsScope || Current == null) return error;
        var t = Current;
        try {
            if (!t.Committed) {
                bool restored = t.Rollback();
                if (error != null) { Warn(restored ? "Operation failed; inventory state restored" : "Operation failed; recovery uncertain", error);
                    Tell(restored ? "Operation cancelled; materials restored." : "Recovery is uncertain. Check the log before continuing."); }
            } else if (error != null) Warn("Paid operation completed; later feedback failed (not rolled back)", error);
        } catch (Exception recovery) {
            Fault("Unexpected recovery error. Reload before using Easy craft again.");
            Warn("Recovery error", recovery);
        } finally { try { t.Release(); } finally { Current = null; Cache.PanelDirty = true; } }
        return null;
    }
}
