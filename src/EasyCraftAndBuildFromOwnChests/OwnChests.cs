/*
 * Keeps a per-chest summary of item stacks in nearby containers and a running total per resource
 * key, which answers the availability questions asked during building and crafting. Containers are
 * registered with Add and queued as dirty by Changed, Loaded, InventoryDirty or by Poll once their
 * scan time passes. Flush takes a bounded batch from that queue, and Refresh re-reads each chest
 * and moves only the difference into the totals. Each published change sets PanelDirty, which
 * bumps Revision; BuildWindowRefresh compares Revision to decide when to redraw. ChestBuilder adds
 * a builder line to chest hover text, and HoeStock appends stock counts to the piece description.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace EasyCraftAndBuildFromOwnChests {
    /// <summary>
    /// Redraws the requirement display of build window buttons only after the cache Revision has
    /// moved, and at most once per 0.1 s of unscaled time.
    /// </summary>
    internal static class BuildWindowRefresh {
        /// <summary>
        /// Private BuildUi fields are read by reflection on each Tick, so the current button list
        /// and special button are used rather than a stored copy.
        /// </summary>
        static readonly FieldInfo Buttons = AccessTools.Field(typeof(BuildUi), "m_pieceButtons");
        static readonly FieldInfo Special = AccessTools.Field(typeof(BuildUi), "m_specialPieceButton");
        /// <summary>
        /// A revision of -1 does not match the counter's starting value of 0, so resetting it
        /// forces the next Tick to redraw.
        /// </summary>
        static object lastWindow; static int revision = -1; static float nextRefresh;
        /// <summary>
        /// Clears both throttles so a freshly opened window redraws at once, provided the mod is
        /// running and the player is in place mode.
        /// </summary>
        internal static void Opened(object window) { revision = -1; nextRefresh = 0; Tick(window); }
        internal static void Tick(object __instance) {
            if (!Plugin.Running || !Player.m_localPlayer || !Player.m_localPlayer.InPlaceMode()) return;
            // A different window instance has never had its buttons updated, so switching windows
            // forces a redraw.
            if (lastWindow != __instance) { lastWindow = __instance; revision = -1; }
            // With revision 7 already drawn and Cache.Revision still 7, nothing is done; a redraw
            // also waits until nextRefresh has passed.
            if (revision == Plugin.Cache.Revision || Time.unscaledTime < nextRefresh) return;
            System.Collections.IEnumerable buttons = Buttons.GetValue(__instance) as System.Collections.IEnumerable;
            // The Unity bool checks skip buttons that were destroyed or have no piece assigned.
            if (buttons != null) foreach (BuildUiPieceButton button in buttons) if (button && button.Piece) button.UpdateRequirements();
            BuildUiPieceButton special = Special.GetValue(__instance) as BuildUiPieceButton;
            if (special && special.Piece) special.UpdateRequirements();
            // Records the revision and starts the throttle only after a redraw, so skipped ticks
            // do not delay the next one.
            revision = Plugin.Cache.Revision;
            nextRefresh = Time.unscaledTime + 0.10f;
        }
    }
    /// <summary>
    /// Key of one count bucket: item name, a quality where -1 stands for any quality, and World,
    /// which marks counts limited to stacks whose world level reaches the game's world level. The
    /// hash mixes the same three fields Equals compares, and a null name hashes as 0.
    /// </summary>
    internal struct ResourceKey : IEquatable<ResourceKey> { internal string Name; internal int Quality; internal bool World; internal ResourceKey(string name, int quality, bool world) { Name=name; Quality=quality; World=world; } public bool Equals(ResourceKey other) { return Name==other.Name&&Quality==other.Quality&&World==other.World; } public override bool Equals(object obj) { return obj is ResourceKey && Equals((ResourceKey)obj); } public override int GetHashCode() { return ((Name==null?0:Name.GetHashCode())*397 ^ Quality)*31 + (World?1:0); } }
    /// <summary>
    /// Snapshot of one container. Counts and First hold the summary currently published, while
    /// NextCounts and NextFirst are scratch buffers that Refresh fills and then swaps in.
    /// </summary>
    internal sealed class Chest {
        internal Container Container; internal ZNetView View; internal Piece Piece; internal Inventory Inventory;
        internal Dictionary<ResourceKey,int> Counts=new Dictionary<ResourceKey,int>(), NextCounts=new Dictionary<ResourceKey,int>();
        internal Dictionary<ResourceKey,ItemDrop.ItemData> First=new Dictionary<ResourceKey,ItemDrop.ItemData>(), NextFirst=new Dictionary<ResourceKey,ItemDrop.ItemData>();
        /// <summary>
        /// Keys holding at least one stack flagged m_cheated. The set is cleared and rebuilt on
        /// each summary rather than double-buffered.
        /// </summary>
        internal readonly HashSet<ResourceKey> Cheated=new HashSet<ResourceKey>();
        /// <summary>
        /// Ready means Counts is currently included in the cache totals. Broken blocks rereads
        /// until RetryLoadAt. Pending marks a remote chest with no item data yet. Bytes is the item
        /// array last loaded.
        /// </summary>
        internal bool Ready,Dirty=true,Broken,Pending; internal float RetryLoadAt,NextScan,NextSummary; internal byte[] Bytes;
        /// <summary>
        /// The identity lookups may yield null; Add discards any chest lacking an inventory, view
        /// or piece.
        /// </summary>
        internal Chest(Container c){Container=c;View=StorageIdentity.View(c);Piece=StorageIdentity.Piece(c);Inventory=c.GetInventory();}
    }
    internal sealed class ResourceCache {
        /// <summary>
        /// Sum for one key plus the chests contributing to it; the bucket is dropped once no
        /// sources remain.
        /// </summary>
        private sealed class Bucket{internal int Count;internal readonly HashSet<Chest> Sources=new HashSet<Chest>();}
        internal readonly List<Chest> Chests=new List<Chest>();
        internal readonly Dictionary<Container,Chest> ByContainer=new Dictionary<Container,Chest>();
        internal readonly Dictionary<Inventory,Chest> ByInventory=new Dictionary<Inventory,Chest>();
        /// <summary>
        /// Sum of Counts over every chest whose Ready flag is set.
        /// </summary>
        private readonly Dictionary<ResourceKey,Bucket> totals=new Dictionary<ResourceKey,Bucket>();
        /// <summary>
        /// Flush queue; being a set, repeated Dirty calls for one chest queue it only once.
        /// </summary>
        private readonly HashSet<Chest> dirty=new HashSet<Chest>();
        /// <summary>
        /// Reused buffer, because entries cannot be removed from the dirty set while it is being
        /// enumerated.
        /// </summary>
        private readonly List<Chest> work=new List<Chest>();
        /// <summary>
        /// cursor and pruneCursor walk Chests round-robin across calls. player and world hold the
        /// last identity seen; world starts at int.MinValue so the first Poll invalidates
        /// everything. flushing stops Flush from re-entering itself.
        /// </summary>
        private int cursor, pruneCursor; private long player; private int world=int.MinValue; private bool flushing;
        private float nextPoll, nextPrune,watchUntil;private readonly HashSet<Chest> forceSummaries=new HashSet<Chest>();
        private bool panelDirty;
        /// <summary>
        /// Keeps polling enabled for 0.6 s even when nothing else is active; the immediate Poll is
        /// still subject to the 0.1 s throttle.
        /// </summary>
        internal void Watch(){watchUntil=Time.unscaledTime+0.6f;Poll(false);}
        internal int Revision {get; private set;}
        /// <summary>
        /// Only setting true bumps Revision; setting false changes nothing that BuildWindowRefresh
        /// watches.
        /// </summary>
        internal bool PanelDirty{get{return panelDirty;}set{panelDirty=value;if(value)Revision++;}}

        /// <summary>
        /// Duplicate containers are ignored. A container rejected for missing parts is not
        /// remembered, so a later Add can try it again.
        /// </summary>
        internal void Add(Container c) {
            if (!c || ByContainer.ContainsKey(c)) return;
            Chest chest=new Chest(c);
            if (chest.Inventory==null || !chest.View || !chest.Piece) return;
            Chests.Add(chest); ByContainer[c]=chest; ByInventory[chest.Inventory]=chest; Dirty(chest);
        }
        internal void Dirty(Chest c) { c.Dirty=true; dirty.Add(c); }
        internal void Changed(Inventory inventory) { Chest c; if (ByInventory.TryGetValue(inventory,out c)) Dirty(c); }
        /// <summary>
        /// Forces a full resummary on the next Refresh even if the item bytes and summary timer
        /// would otherwise skip it.
        /// </summary>
        internal void Loaded(Container container){Chest c;if(ByContainer.TryGetValue(container,out c)){forceSummaries.Add(c);Dirty(c);}}
        /// <summary>
        /// The Ready guard keeps a chest from being subtracted twice; a bucket is removed once its
        /// last source leaves.
        /// </summary>
        private void Subtract(Chest c) {
            if (!c.Ready) return;
            foreach (KeyValuePair<ResourceKey,int> pair in c.Counts) {
                Bucket bucket;
                if (totals.TryGetValue(pair.Key,out bucket)) { bucket.Count-=pair.Value; bucket.Sources.Remove(c); if (bucket.Sources.Count==0) totals.Remove(pair.Key); }
            }
            c.Ready=false; PanelDirty=true;
        }
        /// <summary>
        /// Drops every total but keeps the chests registered. Because Ready is false afterwards,
        /// later Subtract calls do nothing, and nextPoll 0 lets the next Poll run at once.
        /// </summary>
        internal void Clear() {
            foreach (Chest c in Chests) { c.Ready=false; c.Pending=false; c.Counts.Clear(); c.First.Clear(); c.Dirty=true; }
            totals.Clear(); dirty.Clear(); forceSummaries.Clear(); nextPoll=0; PanelDirty=true;
        }
        internal void Dispose(){Clear();Chests.Clear();ByContainer.Clear();ByInventory.Clear();work.Clear();}
        /// <summary>
        /// Runs at most every 0.5 s. Each iteration inspects one chest at pruneCursor and removes
        /// it only if its Unity object is gone; after a removal the cursor stays put because the
        /// next chest shifts into that slot.
        /// </summary>
        internal void Prune() {
            if (Time.unscaledTime<nextPrune) return; nextPrune=Time.unscaledTime+0.5f;
            int maxRemovals=Math.Min(16,Chests.Count);
            for (int i=0;i<maxRemovals&&Chests.Count>0;i++) {
                if (pruneCursor>=Chests.Count) pruneCursor=0;
                Chest c=Chests[pruneCursor];
                if (c.Container) { pruneCursor++; continue; }
                Subtract(c); dirty.Remove(c); forceSummaries.Remove(c);
                ByContainer.Remove(c.Container); ByInventory.Remove(c.Inventory); Plugin.ForgetRequest(c.Container);
                Chests.RemoveAt(pruneCursor);
            }
        }
        /// <summary>
        /// Clear empties the dirty queue, so each chest is queued again here for a full rebuild.
        /// </summary>
        internal void InvalidateAll() { Clear(); foreach (Chest c in Chests) Dirty(c); }
        internal bool Usable(Chest c, bool reserved=false){return AccessFailure(c,reserved)==null;}
        /// <summary>
        /// Returns the first failing condition as text, or null when the chest may be used. Cheap
        /// local checks come first. With reserved false the chest must not be held by the active
        /// transaction; with reserved true it must be held by it and also pass CanSpend.
        /// </summary>
        internal string AccessFailure(Chest c, bool reserved=false)
        {
            Player player = Player.m_localPlayer;
            if (!Plugin.Running) return "mod disabled";
            if (!player) return "local player unavailable";
            if (c == null || !c.Container || !c.Container.gameObject.activeInHierarchy) return "chest unloaded";
            if (c.Broken) return "chest load retry pending";
            if (!c.View || !c.View.IsValid() || !c.Piece) return "chest network identity unavailable";
            if (!SharingService.CanUse(c) || reserved && !SharingService.CanSpend(c)) return "builder or shared access denied";
            // Compares squared distance against 40000 to test a 200 m radius without a square
            // root.
            if ((c.Container.transform.position - player.transform.position).sqrMagnitude>200f*200f) return "chest outside 200 m range";
            if (c.Container.GetComponent<TombStone>()) return "tombstone excluded";
            if (c.Container.m_wagon&&c.Container.m_wagon.InUse()) return "cart in use";
            // Calls the reflected access method with the local player ID and casts its result to
            // bool.
            if (!(bool)Plugin.Access.Invoke(c.Container,new object[]{player.GetPlayerID()})) return "native chest privacy denied";
            if (c.Container.m_checkGuardStone&&!PrivateArea.CheckAccess(c.Container.transform.position,0f,false,false)) return "ward access denied";
            // A chest counts as busy if it is open locally or its network data carries a nonzero
            // in-use flag.
            if (c.Container.IsInUse()||c.View.GetZDO().GetInt(ZDOVars.s_inUse,0)!=0) return "chest open or busy";
            bool reservedHere=Plugin.Current!=null&&Plugin.Current.Reserves(c);
            if (reserved&&!reservedHere) return "transaction reservation missing";
            if (!reserved&&reservedHere) return "chest reserved by active transaction";
            return null;
        }
        /// <summary>
        /// A change of player or world level wipes builder names, demand, manual intent and all
        /// totals before any scanning. With all set, every chest is visited and every dirty chest
        /// is flushed.
        /// </summary>
        internal void Poll(bool all)
        {
            long id = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
            if (id != player || world != Game.m_worldLevel)
            {
                ChestBuilder.Clear(); player = id; world = Game.m_worldLevel; InvalidateAll();
                ResourceDemand.Clear(); Plugin.ClearManualIntent();
            }
            // Without a running mod or a player, the totals are emptied once and then left empty.
            if (!Plugin.Running || id == 0)
            {
                if (totals.Count != 0) Clear();
                return;
            }
            // Unless all is set, returns when nothing needs stock data (no active mode, no visible
            // picker, no watch window, no pending demand) or when less than 0.1 s has passed since
            // the last poll.
            if (!all && (!Plugin.Active && !OrePicker.Visible && !(Time.unscaledTime<watchUntil) && !ResourceDemand.Pending || Time.unscaledTime < nextPoll)) return;
            nextPoll = Time.unscaledTime + 0.10f;
            // At most 16 chests per poll; the cursor carries over between polls, so 40 chests are
            // all visited within three polls.
            int work = all ? Chests.Count : Math.Min(16, Chests.Count);
            for (int i=0;i<work&&Chests.Count>0;i++)
            {
                if (cursor>=Chests.Count) cursor=0;
                Chest c=Chests[cursor];
                // A destroyed chest is removed here as in Prune, and the cursor does not advance
                // because the next chest takes its index.
                if (!c.Container) { Subtract(c); dirty.Remove(c); forceSummaries.Remove(c); ByContainer.Remove(c.Container); ByInventory.Remove(c.Inventory); Plugin.ForgetRequest(c.Container); Chests.RemoveAt(cursor); continue; }
                cursor++;
                // Only queues the chest; Refresh decides whether it actually needs a new summary.
                if (all || Time.unscaledTime>=c.NextScan) Dirty(c);
            }
            Flush(all ? int.MaxValue : 16);
        }
        internal void Flush(int limit = 16)
        {
            // Does nothing while Plugin.Current is set or while a flush is already in progress.
            if (flushing || Plugin.Current != null || !Plugin.Running || dirty.Count == 0) return;
            flushing = true;
            try
            {
                work.Clear();
                // Copies up to limit chests first so they can be removed from the dirty set
                // without breaking its enumeration.
                foreach (Chest c in dirty)
                {
                    work.Add(c);
                    if (work.Count >= limit) break;
                }
                foreach (Chest c in work)
                {
                    dirty.Remove(c);
                    // Cleared before Refresh, so Refresh sees Dirty as true only if the chest was
                    // queued again in the meantime.
                    c.Dirty = false;
                    try { Refresh(c); }
                    catch (Exception error)
                    {
                        // The failing chest leaves the totals and is not queued again here. Poll
                        // queues it once NextScan passes, and Refresh skips it until the five
                        // seconds have elapsed.
                        Subtract(c); c.Broken=true; c.RetryLoadAt=Time.unscaledTime+5f;
                        Plugin.Warn("Chest load/access failed; retrying in five seconds", error);
                    }
                }
            }
            finally
            {
                work.Clear();
                flushing = false;
            }
        }
        internal void Refresh(Chest c)
        {
            // The next poll-driven rescan comes 0.2 s later when building or the picker is active,
            // otherwise 0.5 s later; this is set before anything below can return or throw.
            c.NextScan=Time.unscaledTime+(Plugin.Active||OrePicker.Visible?0.20f:0.50f);
            if (c.Broken)
            {
                if (Time.unscaledTime<c.RetryLoadAt) return;
                c.Broken=false;
            }
            ChestBuilder.Remember(c.Container);
            bool usable=Usable(c);
            c.Pending=false;
            if (!usable) { Subtract(c); return; }
            byte[] bytes=c.View.GetZDO().GetByteArray(ZDOVars.s_items,null);
            // A chest this client does not own and has no item data for yet is marked Pending and
            // kept out of the totals.
            if (!c.View.IsOwner() && bytes == null) { c.Pending=true; Subtract(c); return; }
            // The arrays are compared by reference, so only a new array object from the network
            // data triggers the reflected Load.
            bool loaded=bytes!=c.Bytes;
            if (loaded) { Plugin.Load.Invoke(c.Container,null); c.Bytes=bytes; }
            // The summary is kept when it is already published, the chest was not queued again, no
            // new data was loaded, no forced summary is pending and NextSummary has not been
            // reached.
            if (c.Ready&&!c.Dirty&&!loaded&&!forceSummaries.Contains(c)&&Time.unscaledTime<c.NextSummary) return;
            forceSummaries.Remove(c);
            // When no event forces it, a full resummary happens at most every 2 s while building
            // and every 5 s otherwise.
            c.NextSummary=Time.unscaledTime+(Plugin.Active?2f:5f);
            c.NextCounts.Clear(); c.NextFirst.Clear(); c.Cheated.Clear();
            // Each stack adds to as many as four keys. For example, 20 items of quality 2 and
            // world level 3 in a level-2 world add 20 to (name,2,false), (name,-1,false),
            // (name,2,true) and (name,-1,true).
            foreach (ItemDrop.ItemData item in c.Inventory.GetAllItems()) {
                // A malformed item throws, and Flush turns that into the Broken retry path.
                if (item==null||item.m_shared==null||item.m_stack<=0) throw new InvalidOperationException("Invalid chest item");
                AddItem(c,item,item.m_quality,false);
                AddItem(c,item,-1,false); // any-quality recipe resources ignore worldLevel
                if (item.m_worldLevel>=Game.m_worldLevel) { AddItem(c,item,item.m_quality,true); AddItem(c,item,-1,true); }
            }
            // Unchanged means the same set of keys with equal amounts. In that case the totals are
            // left alone, but the swap still runs so First points at the latest item objects.
            bool unchanged = c.Ready && c.Counts.Count == c.NextCounts.Count;
            if (unchanged)
                foreach (KeyValuePair<ResourceKey,int> pair in c.Counts)
                    if (!c.NextCounts.TryGetValue(pair.Key,out int amount)||pair.Value!=amount){unchanged=false;break;}
            // Removes the old contribution before adding the new one; Subtract does nothing if the
            // chest was not Ready.
            if (!unchanged) Subtract(c);
            // After the swap, the previous dictionaries become the scratch buffers that the next
            // summary clears and refills.
            Dictionary<ResourceKey,int> oldCounts=c.Counts; c.Counts=c.NextCounts; c.NextCounts=oldCounts;
            Dictionary<ResourceKey,ItemDrop.ItemData> oldFirst=c.First; c.First=c.NextFirst; c.NextFirst=oldFirst;
            if (unchanged) return;
            foreach (KeyValuePair<ResourceKey,int> pair in c.Counts) {
                Bucket bucket;
                if (!totals.TryGetValue(pair.Key,out bucket)) { bucket=new Bucket(); totals.Add(pair.Key,bucket); }
                // checked arithmetic throws OverflowException instead of wrapping to a negative
                // total.
                bucket.Count=checked(bucket.Count+pair.Value);
                bucket.Sources.Add(c);
            }
            c.Ready=true; PanelDirty=true;
        }
        /// <summary>
        /// A chest inventory gets a forced resummary. The local player's own inventory only bumps
        /// Revision, because it is not part of the totals.
        /// </summary>
        internal void InventoryDirty(Inventory inventory)
        {
            Chest c;
            if (ByInventory.TryGetValue(inventory,out c)) { forceSummaries.Add(c);Dirty(c); return; }
            if (Player.m_localPlayer && inventory==Player.m_localPlayer.GetInventory()) PanelDirty=true;
        }
        /// <summary>
        /// The first stack seen for each key is kept as its representative item.
        /// </summary>
        private static void AddItem(Chest c, ItemDrop.ItemData item, int quality, bool world)
        {
            ResourceKey key = new ResourceKey(item.m_shared.m_name, quality, world);
            int amount;
            c.NextCounts.TryGetValue(key, out amount); c.NextCounts[key] = checked(amount + item.m_stack);
            if (!c.NextFirst.ContainsKey(key)) c.NextFirst[key] = item;
            if (item.m_cheated) c.Cheated.Add(key);
        }
        internal int Count(string name, int quality, bool worldLevel)
        {
            Bucket bucket;
            return totals.TryGetValue(new ResourceKey(name,quality,worldLevel),out bucket)?bucket.Count:0;
        }
        /// <summary>
        /// Looks only at world-level keys and returns a stack from whichever contributing chest the
        /// set yields first.
        /// </summary>
        internal ItemDrop.ItemData First(string name, int quality)
        {
            ResourceKey key = new ResourceKey(name, quality, true);
            Bucket bucket;
            if (totals.TryGetValue(key,out bucket))
                foreach (Chest c in bucket.Sources) { ItemDrop.ItemData item; if (c.First.TryGetValue(key,out item)) return item; }
            return null;
        }
        /// <summary>
        /// Requirements without an item are skipped. The same quality and world flag are applied to
        /// every requirement.
        /// </summary>
        internal bool AnyCheated(Piece.Requirement[] resources, int quality, bool worldLevel)
        {
            foreach (Piece.Requirement requirement in resources)
                if (requirement.m_resItem)
                {
                    ResourceKey key = new ResourceKey(requirement.m_resItem.m_itemData.m_shared.m_name, quality, worldLevel);
                    Bucket bucket;
                    if (totals.TryGetValue(key,out bucket))
                        foreach (Chest c in bucket.Sources) if (c.Cheated.Contains(key)) return true;
                }
            return false;
        }
    }
    /// <summary>
    /// Resolves a display name for a piece's creator, caches it, stores it on the chest's network
    /// data when this client owns it, and builds the hover line naming the builder.
    /// </summary>
    internal static class ChestBuilder {
        internal const string NameKey="easycraft_builder_name_v1", IdKey="easycraft_builder_id_v1";
        /// <summary>
        /// Name cache keyed by creator ID; it is emptied whole when a new ID would push it past
        /// 4096 entries.
        /// </summary>
        private static readonly Dictionary<long,string> names=new Dictionary<long,string>();
        private static Container lastChest; private static long lastCreator; private static string lastLine; private static float nextLookup;
        private static bool warned;
        internal static void Clear(){names.Clear();lastChest=null;lastLine=null;nextLookup=0;warned=false;}
        /// <summary>
        /// Angle brackets are swapped for look-alike characters so a name cannot open or close
        /// rich-text tags in the hover line. Line breaks and tabs become spaces. For example, "
        /// &lt;b&gt;Bob\n" becomes "‹b›Bob". The result is capped at 80 characters, and blank input
        /// gives null.
        /// </summary>
        internal static string Clean(string name)
        {
            if(string.IsNullOrWhiteSpace(name))return null;
            name=name.Replace('<','‹').Replace('>','›').Replace('\r',' ').Replace('\n',' ').Replace('\t',' ').Trim();
            return name.Length<=80?name:name.Substring(0,80);
        }
        /// <summary>
        /// Tries sources in order: a loaded player with that ID, the name stored on the chest if
        /// its stored ID matches, the cache, then the world's player history at the creator index.
        /// A creator ID of 0 gives null.
        /// </summary>
        internal static string Resolve(Piece piece, ZNetView view)
        {
            long id=piece.GetCreator(); if(id==0)return null;
            string resolved=null;
            Player local=Player.m_localPlayer;
            if(!local||local.GetPlayerID()!=id)local=Player.GetPlayer(id);
            if(local)resolved=Clean(local.GetPlayerName());
            ZDO zdo=view&&view.IsValid()?view.GetZDO():null;
            if(resolved==null&&zdo!=null&&zdo.GetLong(IdKey,0L)==id)resolved=Clean(zdo.GetString(NameKey,""));
            if(resolved==null)names.TryGetValue(id,out resolved);
            if(resolved==null&&zdo!=null)
            {
                int account=zdo.GetInt(ZDOVars.s_creatorIndex,-1);
                List<ZNet.CrossNetworkUserInfo> history=ZNet.instance&&ZNet.instance.GetWorld()!=null?ZNet.instance.GetWorld().m_playerHistory:null;
                if(account>=0&&history!=null&&account<history.Count)
                {
                    string account_name=Clean(history[account].m_displayName);
                    // Truncating to 68 characters leaves room for the 10-character suffix, so the
                    // result stays within Clean's 80-character cap.
                    if(account_name!=null)resolved=(account_name.Length>68?account_name.Substring(0,68):account_name)+" (account)";
                }
            }
            if(resolved==null)return null;
            if(names.Count>=4096&&!names.ContainsKey(id))names.Clear();
            names[id]=resolved;
            // Only the owner writes, and only when the stored ID or name differs, which avoids
            // rewriting unchanged values.
            if(zdo!=null&&view.IsOwner()&&(zdo.GetLong(IdKey,0L)!=id||zdo.GetString(NameKey,"")!=resolved))
            {
                zdo.Set(NameKey,resolved);
                zdo.Set(IdKey,id);
            }
            return resolved;
        }
        /// <summary>
        /// Resolves and stores a name only for chests built by the local player and skips
        /// tombstones; errors go to Report instead of propagating.
        /// </summary>
        internal static void Remember(Container chest)
        {
            try
            {
                if(!chest || chest.GetComponent<TombStone>())return;
                Piece piece=StorageIdentity.Piece(chest);
                if(piece&&Player.m_localPlayer&&piece.GetCreator()==Player.m_localPlayer.GetPlayerID())Resolve(piece,StorageIdentity.View(chest));
            }
            catch(Exception error){Report(error);}
        }
        internal static void Created(Piece piece)
        {
            if(!piece)return;
            Container chest=piece.GetComponent<Container>();
            if(chest)Remember(chest);
            // Dropping lastChest makes the next hover rebuild its line.
            lastChest=null;
        }
        internal static string Hover(Container chest, string original)
        {
            if(!Plugin.Running||!chest||chest.GetComponent<TombStone>())return original;
            try
            {
                Piece piece=StorageIdentity.Piece(chest);
                long id=piece?piece.GetCreator():0;
                // The line is rebuilt when the chest or its creator changes, or once a second;
                // otherwise the cached line is reused.
                if(!ReferenceEquals(lastChest,chest)||lastCreator!=id||Time.unscaledTime>=nextLookup)
                {
                    lastChest=chest;lastCreator=id;nextLookup=Time.unscaledTime+1f;
                    string builder=id==0?"World / no recorded builder":(Resolve(piece,StorageIdentity.View(chest))??"Unknown player");
                    bool you=id!=0&&Player.m_localPlayer&&id==Player.m_localPlayer.GetPlayerID();
                    lastLine="Built by: <color=#FFD479>"+builder+"</color>"+(you?" (you)":"");
                }
                return original+"\n"+lastLine;
            }
            catch(Exception error){Report(error);return original;}
        }
        private static void Report(Exception e)
        {
            // Warns only once until Clear resets the flag.
            if(warned)return;warned=true;
            Plugin.Warn("Chest builder label unavailable; normal chest behaviour preserved",e);
        }
    }
    /// <summary>
    /// Appends a line to the hovered piece's description listing how many of each distinct resource
    /// is available.
    /// </summary>
    internal static class HoeStock {
        internal static void Show(object hudObject, Piece piece) {
            Hud hud = hudObject as Hud;
            if (!Plugin.Running || !hud || !piece || !Player.m_localPlayer || !hud.m_pieceDescription) return;
            ResourceDemand.SelectPiece(piece);
            HashSet<string> done = new HashSet<string>();
            List<string> pieces = new List<string>();
            foreach (Piece.Requirement requirement in piece.m_resources) {
                ItemDrop item = requirement.m_resItem;
                // Skips requirements with no item, those needing none at quality 0, and resource
                // names already listed.
                if (!item || requirement.GetAmount(0)<=0 || !done.Add(item.m_itemData.m_shared.m_name)) continue;
                // Asks Plugin.BuildCount for any quality (-1) with the world-level flag on, based
                // on the player's inventory.
                int available = Plugin.BuildCount(Player.m_localPlayer.GetInventory(), item.m_itemData.m_shared.m_name, -1, true);
                string name = Localization.instance.Localize(item.m_itemData.m_shared.m_name);
                pieces.Add(name+": "+available);
            }
            if (pieces.Count > 0) hud.m_pieceDescription.text += "\n<color=#FFD479><b>Available — "+string.Join("  •  ", pieces.ToArray())+"</b></color>";
        }
    }
}
