/*
 * Runs a Unity component that sorts owned chests, groups items into chests by category, and sends
 * marked inventory stacks to nearby chests while the inventory GUI is open. Initialize binds the
 * settings, imports the old preferences once, checks the native hooks and applies the Harmony
 * patches before it sets Ready. Each frame Update clears work and marks when the player changes or
 * the GUI closes, then passes F-keys or the LB+RB gamepad chord to the actions. Every action ends
 * in Begin, which starts the Run coroutine: Run waits for chest access in a timed batch, then
 * Commit holds the chests, checks access again, changes and saves them, and restores the snapshot
 * if a step fails. Internal statics carry Ready, Busy, Marking, Marks, Status and BlockUntil to
 * the rest of the mod.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EasyCraftAndBuildFromOwnChests;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CleanLoot;

/// <summary>
/// Static members such as Clear, SaveOrder and Sort go through Instance, so Initialize must run
/// before any of them.
/// </summary>
public sealed class LootController : MonoBehaviour
{
    /// <summary>
    /// Also serves as the Harmony id, so UnpatchSelf removes only the patches registered under it.
    /// </summary>
    internal const string Id = "com.modmaking.easycraftfromownchests.sorting";
    ManualLogSource Logger;
    internal static LootController Instance;
    /// <summary>
    /// Maps each marked stack, by reference, to the count still to send: Toggle sets it to the full
    /// stack, Prune caps it at the current stack size, and Commit subtracts the moved amounts and
    /// removes an entry once it reaches zero.
    /// </summary>
    internal static readonly Dictionary<ItemDrop.ItemData, int> Marks = new();
    internal static string Status = "Only chests built by this character are used.";
    /// <summary>
    /// Ready becomes true only after patching succeeds; Busy stays true while a Run coroutine is
    /// active; Marking makes inventory clicks call Toggle.
    /// </summary>
    internal static bool Ready, Busy, Marking;
    /// <summary>
    /// Unscaled time until which FixedInputBlocked reports input as blocked; it is set 0.2 s ahead
    /// when a job ends or is cancelled.
    /// </summary>
    internal static float BlockUntil;
    /// <summary>
    /// The last local player seen by Update; a different player cancels work and drops all marks.
    /// </summary>
    Player session;
    Coroutine job;
    /// <summary>
    /// Kept beside job so Cancel can dispose the iterator as well as stop the coroutine.
    /// </summary>
    IEnumerator run;
    Harmony harmony;
    /// <summary>
    /// faulted is set only after a failed recovery and, once set, stops every later Begin for the
    /// life of this instance.
    /// </summary>
    bool cancelled, faulted;
    ConfigEntry<SortKey> sortKey;
    ConfigEntry<bool> descending;
    ConfigEntry<GroupOrder> groupOrder;
    internal static bool Visible => Ready && Plugin.Running && !PickerInput.Capturing && Player.m_localPlayer &&
                                    InventoryGui.IsVisible();
    internal static bool InputBlocked => FixedInputBlocked();

    /// <summary>
    /// Set when the LB+RB chord is seen, and held until every sorting button is released, so
    /// buttons used in the chord do not reach the game.
    /// </summary>
    static bool SortingCaptured;

    /// <summary>
    /// A property pattern on null is false, so a missing gamepad never counts as the chord.
    /// </summary>
    static bool SortingChord(Gamepad p) => p is { leftShoulder.isPressed: true, rightShoulder.isPressed: true };

    static bool SortingButtonsHeld(Gamepad p) => p.buttonSouth.isPressed ||
                                                 p.buttonEast.isPressed ||
                                                 p.buttonWest.isPressed ||
                                                 p.buttonNorth.isPressed ||
                                                 p.dpad.up.isPressed ||
                                                 p.dpad.down.isPressed ||
                                                 p.dpad.left.isPressed ||
                                                 p.dpad.right.isPressed ||
                                                 p.rightStickButton.isPressed ||
                                                 p.leftStickButton.isPressed ||
                                                 p.startButton.isPressed;

    /// <summary>
    /// Example: hold LB+RB and press West, then let go of the shoulders first; West is still held,
    /// so SortingCaptured stays true and the game does not see West, and it clears only once every
    /// listed button is up.
    /// </summary>
    internal static bool FixedInputBlocked()
    {
        // Before loading, or while the picker captures input, nothing is blocked and the latch is
        // cleared.
        if (!Ready || PickerInput.Capturing)
        {
            SortingCaptured = false;
            return false;
        }

        var p = Gamepad.current;
        if (!Visible || p is null)
        {
            SortingCaptured = false;
        }
        else if (SortingChord(p))
        {
            SortingCaptured = true;
        }
        else if (!SortingButtonsHeld(p))
        {
            SortingCaptured = false;
        }

        // Input is also blocked during a job, while a picker or modal is open, and in the grace
        // window after a job.
        return Busy || CategoryPicker.Visible || Ui.ModalVisible || Time.unscaledTime < BlockUntil || SortingCaptured;
    }

    /// <summary>
    /// While Busy it returns the current gamepad with no chord check, so Update can watch for
    /// cancel buttons. Otherwise, with the chord held, it runs the first action in this else-if
    /// order whose button was pressed this frame.
    /// </summary>
    static Gamepad ReadSortingGamepad()
    {
        var p = Gamepad.current;
        if (Busy)
            return p;
        if (!SortingChord(p))
            return null;
        SortingCaptured = true;
        if (p.buttonWest.wasPressedThisFrame) Sort(false);
        else if (p.buttonNorth.wasPressedThisFrame) Sort(true);
        else if (p.buttonSouth.wasPressedThisFrame) ToggleMarking();
        else if (p.buttonEast.wasPressedThisFrame) Send();
        else if (p.dpad.left.wasPressedThisFrame) CycleSortKey();
        else if (p.dpad.right.wasPressedThisFrame) ReverseSort();
        else if (p.dpad.up.wasPressedThisFrame) CycleGroups();
        else if (p.dpad.down.wasPressedThisFrame) Clear();
        else if (p.rightStickButton.wasPressedThisFrame) ToggleExclusion();
        else if (p.leftStickButton.wasPressedThisFrame) CategoryPicker.Open();
        else if (p.startButton.wasPressedThisFrame) Ui.ToggleOptions();
        // It returns null here even after an action starts a job, so the East press that started
        // Send is not also read as a cancel in the same frame.
        return null;
    }

    /// <summary>
    /// Config values are copied into SortSettings only after the migration below, so imported
    /// values take effect at once.
    /// </summary>
    internal void Initialize(ConfigFile config, ManualLogSource logger)
    {
        Instance = this;
        Logger = logger;
        harmony = new Harmony(Id);
        sortKey = config.Bind("Sorting", "SortBy", SortKey.Type,
            "Keep identical items together; order item groups by name, total amount, quality or game item type.");
        descending = config.Bind("Sorting", "Descending", false, "Reverse the selected item order.");
        groupOrder = config.Bind("Sorting", "GroupOrder", GroupOrder.MaterialsFirst,
            "Put materials or gear categories first.");
        // This flag makes the import run once; it stays false when the import throws, so the
        // import is tried again on the next launch.
        var imported = config.Bind("Migration", "CleanLootPreferencesImported", false,
            "Whether existing standalone CleanLoot sorting preferences were imported.");
        if (!imported.Value)
        {
            try
            {
                var legacy = Path.Combine(Paths.ConfigPath, "valheim.cleanloot.cfg");
                if (File.Exists(legacy))
                {
                    // Writing is turned off so that binding the old keys does not save defaults
                    // into the legacy file.
                    var old = new ConfigFile(legacy, false) { SaveOnConfigSet = false };
                    sortKey.Value = old.Bind("Sorting", "SortBy", SortKey.Type, "").Value;
                    descending.Value = old.Bind("Sorting", "Descending", false, "").Value;
                    groupOrder.Value = old.Bind("Sorting", "GroupOrder", GroupOrder.MaterialsFirst, "").Value;
                }

                imported.Value =
                    true; // records the successful attempt, including the deliberate absence of old files.
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Could not import old sorting preferences; current settings retained: {e.Message}");
            }
        }

        // SortSettings holds the live order; SaveOrder writes it back into these config entries.
        SortSettings.Key = sortKey.Value;
        SortSettings.Descending = descending.Value;
        SortSettings.Groups = groupOrder.Value;
        try
        {
            // If Verify or patching throws, Ready stays false and Update does nothing.
            Native.Verify();
            harmony.PatchAll(typeof(LootController).Assembly);
            Ready = true;
            Logger.LogInfo(
                "Inventory sorting loaded: native controls, 80 m builder-only chest grouping, marked-loot transfers and HUD fitting.");
        }
        catch (Exception e)
        {
            // Removes any patches applied so far, then rethrows so the caller sees that loading
            // failed.
            harmony.UnpatchSelf();
            Logger.LogError($"Inventory sorting disabled: {e}");
            throw;
        }
    }

    void Update()
    {
        if (!Ready)
            return;
        try
        {
            var p = Player.m_localPlayer;
            // Any change of player, including to null, drops marks and stops work before anything
            // else runs.
            if (session != p)
            {
                Cancel();
                Marks.Clear();
                Marking = false;
                session = p;
            }

            // A hidden GUI, or a dead or teleporting player, also suspends the UI so no stale
            // overlay stays on screen.
            if (!Visible || !p || p.IsDead() || p.IsTeleporting())
            {
                Cancel();
                Marks.Clear();
                Marking = false;
                Ui.Suspend();
                return;
            }

            // Marks are pruned and the UI refreshed before the focus checks, so the display stays
            // current even while the player types in chat or a text box.
            Prune();
            Ui.Ensure(InventoryGui.instance);
            Ui.Refresh();
            if (!Application.isFocused || TextInput.IsVisible() || Console.IsVisible() || Menu.IsVisible() ||
                Chat.instance && Chat.instance.HasFocus())
                return;
            // Picker, confirmation and options each take all input in that order; only one of them
            // gets its Tick in a frame.
            if (CategoryPicker.Visible)
            {
                CategoryPicker.Tick();
                return;
            }

            if (Ui.ConfirmationVisible)
            {
                Ui.TickConfirmation();
                return;
            }

            if (Ui.OptionsVisible)
            {
                Ui.TickOptions();
                return;
            }

            var k = Keyboard.current;
            // Read before the Busy test; when Busy this is the gamepad itself, so East or Start
            // cancels without the chord.
            var g = ReadSortingGamepad();
            if (Busy)
            {
                if (k?.escapeKey.wasPressedThisFrame == true ||
                    g is not null && (g.buttonEast.wasPressedThisFrame || g.startButton.wasPressedThisFrame))
                    Cancel();
                return;
            }

            // F4 options, F5 picker, F6 sort key or, with Shift, groups, F7 reverse, F8 mark or,
            // with Shift, clear, F9 send, F10 sort or, with Shift, sort all, F11 exclusion. These
            // are separate ifs, but each action checks Busy, so after one starts a job the rest
            // return early.
            if (k is not null)
            {
                if (k.f4Key.wasPressedThisFrame) Ui.ToggleOptions();
                if (k.f5Key.wasPressedThisFrame) CategoryPicker.Open();
                if (k.f6Key.wasPressedThisFrame)
                {
                    if (k.leftShiftKey.isPressed || k.rightShiftKey.isPressed) CycleGroups();
                    else CycleSortKey();
                }

                if (k.f7Key.wasPressedThisFrame)
                    ReverseSort();
                if (k.f8Key.wasPressedThisFrame)
                {
                    if (k.leftShiftKey.isPressed || k.rightShiftKey.isPressed) Clear();
                    else ToggleMarking();
                }

                if (k.f9Key.wasPressedThisFrame)
                    Send();
                if (k.f10Key.wasPressedThisFrame)
                    Sort(k.leftShiftKey.isPressed || k.rightShiftKey.isPressed);
                if (k.f11Key.wasPressedThisFrame)
                    ToggleExclusion();
            }
        }
        catch (Exception e)
        {
            // Any exception stops the job and marking mode instead of leaving Busy set.
            Cancel();
            Marking = false;
            Warn("UI/access error; operation stopped", e);
        }
    }

    /// <summary>
    /// Example: mark 20 arrows, then the stack drops to 12, and the mark becomes 12. A stack no
    /// longer in the inventory or no longer selectable is removed. Keys are copied to an array so
    /// entries can change during the loop.
    /// </summary>
    internal static void Prune()
    {
        var p = Player.m_localPlayer;
        if (!p)
        {
            Marks.Clear();
            return;
        }

        foreach (var item in Marks.Keys.ToArray())
            if (!p.GetInventory().GetAllItems().Contains(item) || !InventoryRules.Selectable(item))
                Marks.Remove(item);
            else
                Marks[item] = Math.Min(Marks[item], item.m_stack);
    }

    /// <summary>
    /// Marking can start only with no chest open, because Send targets nearby chests, not the open
    /// one.
    /// </summary>
    internal static void ToggleMarking()
    {
        if (!Visible || Busy || Native.OpenChest || !Native.CanStart)
            return;
        Marking = !Marking;
        Status = Marking ? "Equipped and quest items cannot be sent." : "Marks kept. Choose Send marked when ready.";
        if (Marking)
            Native.FocusPlayer();
    }

    void OnGUI() => CategoryPicker.Draw();

    void LateUpdate()
    {
        InventoryHints.Tick();
        if (!Visible)
            Ui.RestoreLayout();
    }

    /// <summary>
    /// A first click marks the whole stack; a second click on the same stack unmarks it.
    /// </summary>
    internal static void Toggle(ItemDrop.ItemData item)
    {
        if (!Marking || Busy || item is null)
            return;
        if (!InventoryRules.Selectable(item))
        {
            Status = "Equipped and quest items cannot be sent.";
            return;
        }

        if (!Marks.Remove(item))
            Marks[item] = item.m_stack;
        Status = Marks.Count + " stack(s) selected.";
    }

    /// <summary>
    /// While a job runs, this cancels it and leaves the marks in place.
    /// </summary>
    internal static void Clear()
    {
        if (Busy)
        {
            Instance.Cancel();
            return;
        }

        Marks.Clear();
        Status = "Selection cleared.";
    }

    static bool CanChangeOrder => Visible && !Busy && Native.CanStart;

    /// <summary>
    /// These handlers pass a fixed option index to Ui.EditOption only when no job runs and Native
    /// allows a start.
    /// </summary>
    internal static void CycleSortKey()
    {
        if (CanChangeOrder) Ui.EditOption(0);
    }

    internal static void ReverseSort()
    {
        if (CanChangeOrder) Ui.EditOption(1);
    }

    internal static void CycleGroups()
    {
        if (CanChangeOrder) Ui.EditOption(2);
    }

    /// <summary>
    /// Needs Instance; persists whatever is currently in SortSettings.
    /// </summary>
    internal static void SaveOrder()
    {
        Instance.sortKey.Value = SortSettings.Key;
        Instance.descending.Value = SortSettings.Descending;
        Instance.groupOrder.Value = SortSettings.Groups;
    }

    internal static void ToggleExclusion()
    {
        if (CanChangeOrder && !CraftBridge.TransactionActive)
            Ui.EditOption(5);
    }

    /// <summary>
    /// Only a chest built by this character can be sorted. Sorting all chests first opens a
    /// confirmation, whose result arrives in SortConfirmed.
    /// </summary>
    internal static void Sort(bool all)
    {
        if (!Visible || Busy || !Native.CanStart)
            return;
        var chest = Native.OpenChest;
        var p = Player.m_localPlayer;
        if (!ChestAccess.Own(chest, p))
        {
            Status = "Open a chest built by this character to sort.";
            return;
        }

        if (all)
        {
            Ui.ConfirmSortAll();
        }
        else
        {
            Instance.Begin([chest], false);
        }
    }

    /// <summary>
    /// Every condition is checked again because the dialog may stay open while the chest, player or
    /// job state changes. Confirmed chests are filtered with Eligible before the job starts.
    /// </summary>
    internal static void SortConfirmed(List<Container> confirmedChests)
    {
        if (!Visible || Busy || !Native.CanStart)
            return;
        var chest = Native.OpenChest;
        var p = Player.m_localPlayer;
        if (!ChestAccess.Own(chest, p))
            return;
        if (confirmedChests is null)
            return;
        var chests = confirmedChests.Where(c => ChestAccess.Eligible(c, p, true, false)).ToList();
        Instance.Begin(chests, false, true);
    }

    /// <summary>
    /// Prune runs first so marks on stacks that were used or moved do not count toward starting a
    /// send.
    /// </summary>
    internal static void Send()
    {
        if (!Visible || Busy || Native.OpenChest || !Native.CanStart)
            return;
        Prune();
        if (Marks.Count == 0)
        {
            Status = "Mark the stacks you want to send first.";
            return;
        }

        Instance.Begin(ChestAccess.Nearby(Player.m_localPlayer), true);
    }

    /// <summary>
    /// Guards run in order: earlier fault, active craft transaction, no chests; only then are Busy
    /// set and Marking cleared.
    /// </summary>
    void Begin(List<Container> chests, bool send, bool reorganize = false)
    {
        if (faulted)
        {
            Status = "Inventory sorting stopped after a save/recovery error. Check the log before continuing.";
            return;
        }

        if (CraftBridge.TransactionActive)
        {
            Status = "Wait for the current crafting transaction.";
            return;
        }

        if (chests.Count == 0)
        {
            Status = "No available chests built by you within 80 m.";
            return;
        }

        cancelled = false;
        Busy = true;
        Marking = false;
        // The iterator is stored in run before it starts, so Cancel can dispose it.
        job = StartCoroutine(run = Run(chests, send, reorganize, Player.m_localPlayer));
    }

    /// <summary>
    /// The shared try/finally makes every exit, including yield break or disposal, clear Busy and
    /// job.
    /// </summary>
    IEnumerator Run(List<Container> chests, bool send, bool reorganize, Player p)
    {
        List<Container> usable = [];
        var skipped = 0;
        var sentTotal = 0;
        var changedTotal = 0;
        try
        {
            // The ownership snapshot can predate long-lived work, including an unrelated open chest. Re-check after
            // the grace finishes, then again at each transaction snapshot: no stale permission may write or transfer.
            var selected = chests.Where(c => (!(send || reorganize) || !ChestAccess.Excluded(c)) &&
                                             (!send || Marks.Keys.Any(item =>
                                                 ChestAssignment.GetSelection(c).Accepts(Categories.Resolve(item))))).ToList();
            // Owned chests come first, since true sorts ahead of false in descending order.
            if (send)
                selected = selected.OrderByDescending(c => ChestAccess.View(c).IsOwner()).ToList();
            skipped = chests.Count - selected.Count;
            var started = Time.unscaledTime;
            // Example: 20 chests give ceil(20/8)=3, so the deadline is 8 s and retries start after
            // min(6, 3)=3 s. 100 chests give 13, so the deadline is capped at 15 s and retries
            // start after 13 s.
            var deadline = started + Math.Min(15f, 5f + (float)Math.Ceiling(selected.Count / 8f));
            var retryNotBefore = Math.Min(deadline - 2f, started + (float)Math.Ceiling(selected.Count / 8f));
            Status = "Checking chest access…";
            // using disposes the batch on every exit path, including cancellation through Dispose.
            using (var batch = new PreparationBatch<Container>(selected, deadline,
                       (c, done) => ChestAccess.Prepare(c, p, started, retryNotBefore, deadline, done),
                       (_, error) => Warn("Chest access skipped", error)))
            {
                var nextStatus = started + 0.35f;
                while (true)
                {
                    // Checked every frame: cancel, a closed GUI, a changed player, death or a
                    // teleport end the wait with no commit.
                    if (cancelled || !Visible || p != Player.m_localPlayer || !p || p.IsDead() || p.IsTeleporting() ||
                        !InventoryGui.IsVisible())
                        yield break;
                    var pending = batch.Step(Time.unscaledTime);

                    // Commit ready chests immediately without closing the timed preparation pass for later requests.
                    if (send)
                    {
                        // Chests are sent to as soon as they are ready. Example: marked counts sum
                        // to 30 before and 18 after, so 12 items count as sent.
                        var ready = batch.TakeReady();
                        var commitFailed = false;
                        if (ready.Count > 0)
                        {
                            var before = Marks.Values.Sum();
                            try
                            {
                                changedTotal += Commit(ready, true, false, p, skipped);
                                sentTotal += before - Marks.Values.Sum();
                            }
                            catch (Exception e)
                            {
                                Status = "Stopped: " + e.Message;
                                Warn("Operation failed", e);
                                commitFailed = true;
                            }
                        }

                        if (commitFailed)
                            yield break;
                        // Once every mark is sent, the wait ends even if chests are still pending.
                        if (Marks.Count == 0)
                            break;
                    }

                    if (!pending)
                        break;
                    // The first progress text appears after 0.35 s, then at most every 0.2 s.
                    if (Time.unscaledTime >= nextStatus)
                    {
                        nextStatus = Time.unscaledTime + .2f;
                        Status = "Waiting for chest access: " + batch.Ready.Count() + " ready • " + batch.Pending + " pending";
                    }

                    yield return null;
                }

                usable.AddRange(batch.Ready);
                var unavailable = batch.Unavailable.ToList();
                skipped += unavailable.Count;
                var elapsedAccess = Time.unscaledTime - started;
                // Logs only slow passes (1 s or more) or unavailable chests, and names no more
                // than three of them.
                if (elapsedAccess >= 1f || unavailable.Count > 0)
                    Logger.LogInfo($"[chest.prepare] seconds={elapsedAccess.ToString("F1", CultureInfo.InvariantCulture)} candidates={selected.Count} ready={usable.Count} unavailable={unavailable.Count}" + (unavailable.Count == 0
                                       ? ""
                                       : "; " + string.Join("; ", unavailable.Take(3).Select(Plugin.AccessDiagnostic))));
            }

            // Conditions are checked again after the batch is disposed, because time has passed
            // since the last frame check.
            if (cancelled || !Visible || p != Player.m_localPlayer || !p || p.IsDead() || p.IsTeleporting() ||
                !InventoryGui.IsVisible())
                yield break;
            // Sends were committed inside the loop, so only the summary is left.
            if (send)
            {
                Status = $"Sent {sentTotal} items to {changedTotal} chest(s).\n" +
                         (Marks.Count == 0
                             ? "All marked items stored."
                             : $"{Marks.Count} stack(s) left: full, unavailable or no matching chest.");
                yield break;
            }

            // This status shows for one frame before the synchronous Commit runs.
            Status = send ? "Moving marked items…" : reorganize ? "Grouping items by chest category…" : "Sorting chest…";
            yield return null;
            try
            {
                Commit(usable, send, reorganize, p, skipped);
            }
            catch (Exception e)
            {
                Status = "Stopped: " + e.Message;
                Warn("Operation failed", e);
            }
        }
        finally
        {
            Busy = false;
            job = null;
            // Also set by Cancel; both paths give the same 0.2 s window.
            BlockUntil = Time.unscaledTime + .2f; // a consumed click cannot also close the HUD
        }
    }

    /// <summary>
    /// Returns the number of chosen chests whose inventories changed. It throws when the operation
    /// cannot go ahead or access changes, and it restores the snapshot when no save has happened
    /// yet.
    /// </summary>
    int Commit(List<Container> candidates, bool send, bool reorganize, Player p, int skipped)
    {
        // Thrown here, before the snapshot is taken, nothing has changed yet.
        if (!Visible || !p || p != Player.m_localPlayer || p.IsDead() || p.IsTeleporting() || CraftBridge.TransactionActive)
            throw new InvalidOperationException("Another resource operation is active");
        // Re-check immediately before inventory references are captured. Prepared access cannot override a player,
        // crafting transaction or operation that started while the chest was being inspected.
        var chests = candidates.Where(c => ChestAccess.Eligible(c, p, send | reorganize, false) &&
                                           ChestAccess.View(c).IsOwner() && CraftBridge.Ready(c)).ToList();
        // Candidates that fail the recheck add to the skipped count shown in the status.
        skipped += candidates.Count - chests.Count;
        if (chests.Count == 0)
        {
            Status = "No chests ready. Busy, inaccessible or unowned chests were skipped.";
            return 0;
        }
        // Every chosen chest except the open one is loaded before its inventory is read.
        foreach (var c in chests.Where(c => c != Native.OpenChest))
            Native.Load.Invoke(c);

        // When sending, the player inventory is placed first so the snapshot can restore it too.
        var inventories = chests.Select(c => c.GetInventory()).ToList();
        if (send)
            inventories.Insert(0, p.GetInventory());
        // The snapshot supports Validate, Changed and Restore below.
        var batch = new InventoryBatch(inventories);
        // Each chest's previous InUse value, restored in finally.
        var wasUsed = chests.ToDictionary(c => c, c => (bool)Native.InUse.GetValue(c));
        // A copy of Marks, so the transfer works from a fixed plan.
        var plan = Marks.ToArray();
        var moved = new Dictionary<ItemDrop.ItemData, int>();
        var wroteAny = false;
        var accessVerified = false;
        List<Inventory> modified = [];
        try
        {
            // Marks every chest as in use before the last veto, so no other use can start while it
            // is checked.
            foreach (var c in chests)
                Native.InUse.SetValue(c, true);
            foreach (var c in chests) // Last veto, after InUse is latched and before mutation/saving.
                if (!ChestAccess.Eligible(c, p, send | reorganize, true) || !ChestAccess.View(c).IsOwner())
                    throw new InvalidOperationException("Chest access changed");
            // From here on, a failure may have changed inventories, so the catch is allowed to
            // restore.
            accessVerified = true;
            if (send)
            {
                // Nearest chests come first, so marked items fill the closest matching chests
                // before farther ones.
                var destinations = chests.OrderBy(c => (c.transform.position - p.transform.position).sqrMagnitude)
                    .Select(c => c.GetInventory()).ToList();
                moved = InventoryRules.TransferMarked(p.GetInventory(), destinations, plan,
                    chests.ToDictionary(c => c.GetInventory(), ChestAssignment.GetSelection));
            }
            else if (reorganize)
                ChestOrganizer.Reorganize([.. chests.Select(c => c.GetInventory())],
                    chests.ToDictionary(c => c.GetInventory(), ChestAssignment.GetSelection));
            else
                foreach (var c in chests)
                    InventoryRules.Sort(c.GetInventory());
            batch.Validate();
            // Only changed inventories are saved and, after a save, notified.
            modified = inventories.Where(batch.Changed).ToList();
            // A mutation crosses into ZDO/RPC code. Re-check immediately before saving that first server-visible
            // result; never decrement or save after ownership changed unless rollback can restore the old snapshot.
            foreach (var chest in chests)
                if (!ChestAccess.Eligible(chest, p, send | reorganize, true) || !ChestAccess.View(chest).IsOwner())
                    throw new InvalidOperationException("Chest access changed before saving");
            // Only chests are saved here; the player inventory is in the snapshot but is not saved
            // by this loop.
            foreach (var chest in chests)
                if (modified.Contains(chest.GetInventory()))
                    Native.Save.Invoke(chest);
            // Set once the saves finish; after this point the catch no longer restores, since
            // saved state is on the server side.
            wroteAny = true;
            // Marks are reduced only after the saves, by the amounts actually moved; stacks left
            // at zero or below are removed.
            foreach (var m in moved)
                if (Marks.ContainsKey(m.Key))
                {
                    Marks[m.Key] -= m.Value;
                    if (Marks[m.Key] <= 0) Marks.Remove(m.Key);
                }
            Prune();
            Status = send
                ? $"Sent {moved.Values.Sum()} items to {chests.Count(c => modified.Contains(c.GetInventory()))} chest(s).\n" +
                  (Marks.Count == 0
                      ? "All marked items stored."
                      : $"{Marks.Count} stack(s) left: full or no matching chest.") + (skipped > 0 ? $" {skipped} skipped." : "")
                : $"{(reorganize ? "Grouped" : "Sorted")} {inventories.Sum(i => i.GetAllItems().Count)} stacks in {chests.Count} chest(s).\n{skipped} busy/unavailable skipped.";
            return chests.Count(c => modified.Contains(c.GetInventory()));
        }
        catch
        {
            // Restores only when access had been checked and nothing was saved. If ownership
            // changed in the meantime, it writes nothing and sets faulted instead.
            if (!wroteAny && accessVerified)
            {
                if (chests.All(c => c && ChestAccess.View(c) is var view && view &&
                                        view.IsValid() && view.IsOwner()))
                {
                        // The snapshot is restored, then every chest is saved so the saved state
                        // matches it.
                        batch.Restore();
                        try
                        {
                            foreach (var chest in chests)
                                Native.Save.Invoke(chest);
                        }
                        catch (Exception recovery)
                        {
                            faulted = true;
                            Logger.LogError(
                                $"Recovery save failed; reload/inspect inventories before further actions: {recovery}");
                        }
                }
                else
                {
                    faulted = true;
                    Logger.LogError("Ownership changed during a synchronous failure; no stale snapshot written. Inspect inventories before further actions.");
                }
            }

            // Rethrown so Run shows the message as the status.
            throw;
        }
        finally
        {
            // Each InUse value goes back to what it was, skipping chests that were destroyed.
            foreach (var c in chests)
                if (c)
                    Native.InUse.SetValue(c, wasUsed[c]);
            // After saves only changed inventories are notified; otherwise every inventory is,
            // since a restore may have changed any of them.
            foreach (var inv in wroteAny ? modified : inventories)
                try
                {
                    Native.Changed.Invoke(inv, false, false);
                }
                catch (Exception e)
                {
                    Warn("Inventory notification failed after settlement", e);
                }
        }
    }

    /// <summary>
    /// Safe to call when idle: dialogs are closed and cancelled is set either way, but the status
    /// and grace window change only if a job was running.
    /// </summary>
    internal void Cancel()
    {
        cancelled = true;
        Ui.CloseConfirmation();
        Ui.CloseOptions();
        CategoryPicker.Close();
        if (job is not null)
        {
            StopCoroutine(job);
            job = null;
        }

        if (Busy)
        {
            Busy = false;
            BlockUntil = Time.unscaledTime + .2f;
            Status = "Cancelled. No remaining work will run.";
        }

        // A stopped coroutine skips its using and finally blocks; disposing it runs them.
        (run as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Does nothing when no instance exists, for example after Shutdown.
    /// </summary>
    internal static void Warn(string message, Exception e)
    {
        if (Instance)
            Instance.Logger.LogWarning($"{message}: {e}");
    }

    void OnDestroy()
    {
        Shutdown();
    }

    /// <summary>
    /// Runs on destroy: it stops work, clears marks and marking, disposes the UI and removes the
    /// patches, and clears Instance only if this component still holds it.
    /// </summary>
    internal void Shutdown()
    {
        Cancel();
        Ready = false;
        Marking = false;
        Marks.Clear();
        Ui.Dispose();
        if (harmony is not null)
            harmony.UnpatchSelf();
        if (Instance == this)
            Instance = null;
    }
}
