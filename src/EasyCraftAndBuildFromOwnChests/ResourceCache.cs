/*
 * Keeps a per-chest summary of item counts and, across the chests that currently pass the access
 * checks, a running total for each item key. Game events and Poll's round-robin scan mark chests
 * dirty. Flush then drains that queue under a per-frame count and time budget, and each Refresh
 * rebuilds one chest's summary. Subtract removes a chest's share before its counts are replaced,
 * so the totals stay equal to the sum of the Counts of Ready chests. Each time the panel is marked
 * dirty, Revision goes up, so UI code can detect changes by comparing one number.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace EasyCraftAndBuildFromOwnChests
{
 /// <summary>
 /// Each stack is counted under its name with its own quality and also with quality -1, meaning any
 /// quality. World marks entries from items whose world level is at least the current one.
 /// </summary>
 internal struct ResourceKey:IEquatable<ResourceKey>
 {
  internal string Name;internal int Quality;internal bool World;
  internal ResourceKey(string name,int quality,bool world){Name=name;Quality=quality;World=world;}
  public bool Equals(ResourceKey other){return Name==other.Name&&Quality==other.Quality&&World==other.World;}
  public override bool Equals(object obj){return obj is ResourceKey other&&Equals(other);}
  /// <summary>
  /// Example: for a name hash h, quality 2 and World true, the result is ((h*397)^2)*31+1.
  /// </summary>
  public override int GetHashCode(){return((Name==null?0:Name.GetHashCode())*397^Quality)*31+(World?1:0);}
 }
 internal sealed class Chest
 {
  /// <summary>
  /// Dirty means the chest is queued for a new summary, and Ready means its Counts are added into
  /// the totals. Broken holds off reloads until RetryLoadAt. Pending marks a remote chest whose
  /// item bytes have not arrived. Bytes keeps the last item array seen, so a new array reference
  /// triggers a reload.
  /// </summary>
  internal Container Container;internal ZNetView View;internal Piece Piece;internal Inventory Inventory;internal bool Dirty=true,Ready,Broken,Pending;internal float RetryLoadAt,NextScan,NextSummary;internal byte[] Bytes;internal readonly LinkedListNode<Chest> RefreshNode;
  /// <summary>
  /// The Next dictionaries are scratch buffers filled during Refresh and then swapped with the live
  /// ones, so a rescan allocates no new dictionaries.
  /// </summary>
  internal Dictionary<ResourceKey,int> Counts=new Dictionary<ResourceKey,int>(),NextCounts=new Dictionary<ResourceKey,int>();
  internal Dictionary<ResourceKey,ItemDrop.ItemData> First=new Dictionary<ResourceKey,ItemDrop.ItemData>(),NextFirst=new Dictionary<ResourceKey,ItemDrop.ItemData>();
  internal readonly HashSet<ResourceKey> Cheated=new HashSet<ResourceKey>();
  /// <summary>
  /// RefreshNode is created once and reused, so the chest can join or leave the dirty queue without
  /// allocating.
  /// </summary>
  internal Chest(Container c){RefreshNode=new LinkedListNode<Chest>(this);Container=c;View=StorageIdentity.View(c);Piece=StorageIdentity.Piece(c);Inventory=c.GetInventory();}
 }
 internal sealed class ResourceCache
 {
  internal const int MaxPollChestsPerFrame=16,MaxAutomaticRefreshesPerFrame=32;
  internal const double MaxAutomaticRefreshMillisecondsPerFrame=1.0;
  internal readonly List<Chest> Chests=new List<Chest>();
  internal readonly Dictionary<Container,Chest> ByContainer=new Dictionary<Container,Chest>();
  internal readonly Dictionary<Inventory,Chest> ByInventory=new Dictionary<Inventory,Chest>();
  /// <summary>
  /// Each Bucket holds the summed count for a key and the set of chests supplying it. First and
  /// AnyCheated use that set to find source items.
  /// </summary>
  private readonly Dictionary<ResourceKey,Bucket> totals=new Dictionary<ResourceKey,Bucket>();
  private readonly LinkedList<Chest> dirty=new LinkedList<Chest>();
  /// <summary>
  /// player and world remember the identity seen by the last Poll, so a change invalidates
  /// everything. flushing blocks a nested Flush.
  /// </summary>
  private int cursor,pruneCursor;private long player;private int world=int.MinValue;private bool flushing;private int budgetFrame=int.MinValue;private readonly Func<double> milliseconds;private double refreshSpent;private int refreshCount;
  /// <summary>
  /// Reports zero when no Flush has run in the current frame, because the budget counters are only
  /// reset by the next Flush.
  /// </summary>
  internal double RefreshSpentMs{get{return budgetFrame==Time.frameCount?refreshSpent:0d;}}
  internal bool HasPendingRefresh{get{return dirty.Count>0;}}
  private float nextPoll,nextPrune,watchUntil;internal int Revision{get;private set;}
  /// <summary>
  /// Setting the flag to true bumps Revision, which BuildWindowRefresh compares before repainting.
  /// </summary>
  private bool panelDirty;internal bool PanelDirty{get{return panelDirty;}set{panelDirty=value;if(value)Revision++;}}
  private readonly HashSet<Chest> forceSummaries=new HashSet<Chest>();
  internal ResourceCache(Func<double> clock=null){milliseconds=clock??delegate(){return Stopwatch.GetTimestamp()*1000d/Stopwatch.Frequency;};}
  /// <summary>
  /// Keeps polling active for 0.6 s after the call, even when no crafting UI is open.
  /// </summary>
  internal void Watch(){watchUntil=Time.unscaledTime+0.6f;Poll(false);}
  internal void Add(Container c)
  {
   // Chests that lack an inventory, a network view or a piece are never tracked.
   if(!c||ByContainer.ContainsKey(c))return;var chest=new Chest(c);if(chest.Inventory==null||!chest.View||!chest.Piece)return;
   Chests.Add(chest);ByContainer[c]=chest;ByInventory[chest.Inventory]=chest;Dirty(chest);
  }
  /// <summary>
  /// The List check keeps a chest from being queued twice, however often Dirty is called.
  /// </summary>
  internal void Dirty(Chest c){c.Dirty=true;if(c.RefreshNode.List==null)dirty.AddLast(c.RefreshNode);}
  private void Unqueue(Chest c){if(c.RefreshNode.List==dirty)dirty.Remove(c.RefreshNode);}
  internal void Changed(Inventory inventory){Chest chest;if(ByInventory.TryGetValue(inventory,out chest))Dirty(chest);}
  internal void Loaded(Container container){Chest chest;if(ByContainer.TryGetValue(container,out chest)){forceSummaries.Add(chest);Dirty(chest);}}
  private void Subtract(Chest c)
  {
   // A chest that is not Ready has nothing in the totals, so subtracting it again would remove its
   // counts twice.
   if(!c.Ready)return;
   // A bucket with no sources left is dropped, so totals holds only keys that some Ready chest
   // supplies.
   foreach(var kv in c.Counts){Bucket bucket;if(totals.TryGetValue(kv.Key,out bucket)){bucket.Count-=kv.Value;bucket.Sources.Remove(c);if(bucket.Sources.Count==0)totals.Remove(kv.Key);}}
   c.Ready=false;PanelDirty=true;
  }
  internal void Clear()
  {
   foreach(var c in Chests){c.Ready=false;c.Pending=false;c.Counts.Clear();c.First.Clear();c.Dirty=true;}
   totals.Clear();dirty.Clear();forceSummaries.Clear();nextPoll=0;PanelDirty=true;
  }
  internal void Dispose()
  {
   Clear();Chests.Clear();ByContainer.Clear();ByInventory.Clear();
  }
  internal void Prune()
  {
   // Runs at most every 0.5 s and checks up to 16 chests per run, dropping entries whose Container
   // has been destroyed.
   if(Time.unscaledTime<nextPrune)return;nextPrune=Time.unscaledTime+0.5f;
   int max=Math.Min(MaxPollChestsPerFrame,Chests.Count);
   for(int n=0;n<max&&Chests.Count>0;n++)
   {
    if(pruneCursor>=Chests.Count)pruneCursor=0;var c=Chests[pruneCursor];
    // The cursor advances only past live chests, because RemoveAt shifts the next chest into the
    // same index.
    if(c.Container){pruneCursor++;continue;}
    Subtract(c);Unqueue(c);forceSummaries.Remove(c);ByContainer.Remove(c.Container);ByInventory.Remove(c.Inventory);Plugin.ForgetRequest(c.Container);Chests.RemoveAt(pruneCursor);
   }
  }
  internal void InvalidateAll(){Clear();foreach(var chest in Chests)Dirty(chest);}
  internal bool Usable(Chest c,bool reserved=false){return AccessFailure(c,reserved)==null;}
  /// <summary>
  /// Returns the first failed condition as a short reason, or null when the chest may be used. With
  /// reserved=true, the active transaction must hold the chest and be allowed to spend from it.
  /// With reserved=false, chests reserved by that transaction are rejected.
  /// </summary>
  internal string AccessFailure(Chest c,bool reserved=false)
  {
   var p=Player.m_localPlayer;
   if(!Plugin.Running)return "mod disabled";if(!p)return "local player unavailable";
   if(c==null||!c.Container||!c.Container.gameObject.activeInHierarchy)return "chest unloaded";
   if(c.Broken)return "chest load retry pending";if(!c.View||!c.View.IsValid()||!c.Piece)return "chest network identity unavailable";
   if(!SharingService.CanUse(c)||(reserved&&!SharingService.CanSpend(c)))return "builder or shared access denied";
   // Squared distances are compared, so 200 m becomes 40000.
   if((c.Container.transform.position-p.transform.position).sqrMagnitude>200f*200f)return "chest outside 200 m range";
   if(c.Container.GetComponent<TombStone>())return "tombstone excluded";
   if(c.Container.m_wagon&&c.Container.m_wagon.InUse())return "cart in use";
   if(!(bool)Plugin.Access.Invoke(c.Container,new object[]{p.GetPlayerID()}))return "native chest privacy denied";
   if(c.Container.m_checkGuardStone&&!PrivateArea.CheckAccess(c.Container.transform.position,0f,false,false))return "ward access denied";
   // Checks both the local in-use flag and the networked value, so a chest opened on another
   // client also counts as busy.
   if(c.Container.IsInUse()||c.View.GetZDO().GetInt(ZDOVars.s_inUse,0)!=0)return "chest open or busy";
   bool ownReservation=Plugin.Current!=null&&Plugin.Current.Reserves(c);
   if(reserved&&!ownReservation)return "transaction reservation missing";
   if(!reserved&&ownReservation)return "chest reserved by active transaction";
   return null;
  }
  internal void Poll(bool all)
  {
   long id=Player.m_localPlayer?Player.m_localPlayer.GetPlayerID():0L;
   // A change of local player or world level wipes the builder names, all summaries, the demand
   // and the manual intent, because access and the world-level keys depend on both.
   if(id!=player||world!=Game.m_worldLevel){ChestBuilder.Clear();player=id;world=Game.m_worldLevel;InvalidateAll();ResourceDemand.Clear();Plugin.ClearManualIntent();}
   if(!Plugin.Running||id==0L){if(totals.Count!=0)Clear();return;}
   // Without all, polling runs only while the mod, the ore picker, a recent Watch or outstanding
   // demand needs fresh data.
   bool active=Plugin.Active||OrePicker.Visible||Time.unscaledTime<watchUntil||ResourceDemand.Pending;
   if(!all&&!active)return;
   // Between 0.1 s poll ticks, queued refreshes are still drained.
   if(!all&&Time.unscaledTime<nextPoll){Flush(MaxPollChestsPerFrame);return;}
   nextPoll=Time.unscaledTime+0.1f;
   int max=all?Chests.Count:Math.Min(MaxPollChestsPerFrame,Chests.Count);
   for(int n=0;n<max&&Chests.Count>0;n++)
   {
    if(cursor>=Chests.Count)cursor=0;var c=Chests[cursor];
    if(!c.Container){Subtract(c);Unqueue(c);forceSummaries.Remove(c);ByContainer.Remove(c.Container);ByInventory.Remove(c.Inventory);Plugin.ForgetRequest(c.Container);Chests.RemoveAt(cursor);continue;}
    // Without all, a chest is queued again only once its NextScan time has passed.
    cursor++;if(all||Time.unscaledTime>=c.NextScan)Dirty(c);
   }
   Flush(all?int.MaxValue:MaxPollChestsPerFrame);
  }
  internal void Flush(int limit=MaxPollChestsPerFrame,bool budgeted=true)
  {
   // Nothing is refreshed while Plugin.Current is set, so no summary changes during an active
   // transaction.
   if(flushing||Plugin.Current!=null||!Plugin.Running||dirty.Count==0)return;
   if(budgetFrame!=Time.frameCount){budgetFrame=Time.frameCount;refreshSpent=0;refreshCount=0;}
   // The budget is 32 refreshes and 1 ms per frame. The time limit only applies once one refresh
   // has run, so the first refresh of a frame always runs. Example: if that refresh takes 3 ms,
   // every later Flush in the same frame returns here. Flush(limit,false) skips both checks.
   if(budgeted&&(refreshCount>=MaxAutomaticRefreshesPerFrame||(refreshCount>0&&refreshSpent>=MaxAutomaticRefreshMillisecondsPerFrame)))return;
   flushing=true;
   try
   {
    int done=0;
    while(dirty.Count>0&&done<limit)
    {
     if(budgeted&&refreshCount>=MaxAutomaticRefreshesPerFrame)break;
     if(budgeted&&refreshCount>0&&refreshSpent>=MaxAutomaticRefreshMillisecondsPerFrame)break;
     var c=dirty.First.Value;dirty.RemoveFirst();var before=milliseconds();refreshCount++;done++;c.Dirty=false;
     try{Refresh(c);}
     catch(Exception ex)
     {
      // A failed refresh drops the chest's contribution and marks it Broken. The chest is not
      // requeued here: it waits for Poll to dirty it again after RetryLoadAt.
      Subtract(c);c.Broken=true;c.RetryLoadAt=Time.unscaledTime+5;
      Plugin.Warn("Chest load/access failed; retrying in five seconds",ex);
     }
     finally{refreshSpent+=Math.Max(0d,milliseconds()-before);}
    }
   }
   finally{flushing=false;}
  }
  internal void Refresh(Chest c)
  {
   // A chest is rescanned every 0.2 s while the crafting UI or the ore picker is showing, and
   // every 0.5 s otherwise.
   c.NextScan=Time.unscaledTime+(Plugin.Active||OrePicker.Visible?0.2f:0.5f);
   if(c.Broken)
   {
    // Inside the retry window this returns with nothing counted, because the failure already
    // subtracted the chest.
    if(Time.unscaledTime<c.RetryLoadAt)return;
    c.Broken=false;
   }
   ChestBuilder.Remember(c.Container);
   bool usableNow=Usable(c);c.Pending=false;
   if(!usableNow){Subtract(c);return;}
   var bytes=c.View.GetZDO().GetByteArray(ZDOVars.s_items,null);
   // A client that does not own the chest and has no item bytes yet marks it Pending, and the
   // chest contributes nothing.
   if(!c.View.IsOwner()&&bytes==null){c.Pending=true;Subtract(c);return;}
   // The check is by reference: any new array from the ZDO counts as changed contents, so Load
   // rebuilds the Inventory.
   bool inventoryChanged=!ReferenceEquals(bytes,c.Bytes);
   if(inventoryChanged){Plugin.Load.Invoke(c.Container,null);c.Bytes=bytes;}
   // An unchanged, Ready chest is summarised again only every 2 s while active, or every 5 s
   // otherwise. An entry in forceSummaries overrides this wait.
   if(c.Ready&&!c.Dirty&&!inventoryChanged&&!forceSummaries.Contains(c)&&Time.unscaledTime<c.NextSummary)return;
   forceSummaries.Remove(c);c.NextSummary=Time.unscaledTime+(Plugin.Active?2f:5f);
   c.NextCounts.Clear();c.NextFirst.Clear();c.Cheated.Clear();
   foreach(var it in c.Inventory.GetAllItems())
   {
    // One null or empty stack aborts the whole refresh, and Flush then marks the chest Broken.
    if(it==null||it.m_shared==null||it.m_stack<=0)throw new InvalidOperationException("Invalid chest item");
    AddItem(c,it,it.m_quality,false);AddItem(c,it,-1,false);
    // Each stack lands under up to four keys. Example: a quality 2 stack of 10 at a high enough
    // world level adds 10 to (name,2,false), (name,-1,false), (name,2,true) and (name,-1,true).
    if(it.m_worldLevel>=Game.m_worldLevel){AddItem(c,it,it.m_quality,true);AddItem(c,it,-1,true);}
   }
   bool sameSummary=c.Ready&&c.Counts.Count==c.NextCounts.Count;
   // If the new counts match the old ones key for key, the totals are left untouched.
   if(sameSummary){foreach(var kv in c.Counts){int value;if(!c.NextCounts.TryGetValue(kv.Key,out value)||kv.Value!=value){sameSummary=false;break;}}}
   if(!sameSummary)Subtract(c);
   // The swap happens either way, so First and Counts always refer to the latest scan.
   var tmp=c.Counts;c.Counts=c.NextCounts;c.NextCounts=tmp;var f=c.First;c.First=c.NextFirst;c.NextFirst=f;
   if(sameSummary)return;
   foreach(var kv in c.Counts)
   {
    // checked makes an overflowing total throw instead of wrapping.
    Bucket bucket;if(!totals.TryGetValue(kv.Key,out bucket)){bucket=new Bucket();totals.Add(kv.Key,bucket);}bucket.Count=checked(bucket.Count+kv.Value);bucket.Sources.Add(c);
   }
   c.Ready=true;PanelDirty=true;
  }
  internal void InventoryDirty(Inventory inventory)
  {
   // A tracked chest gets a forced summary. The player's own inventory only marks the panel dirty,
   // because its items are not in the totals.
   Chest c;if(ByInventory.TryGetValue(inventory,out c)){forceSummaries.Add(c);Dirty(c);return;}
   if(Player.m_localPlayer&&ReferenceEquals(inventory,Player.m_localPlayer.GetInventory()))PanelDirty=true;
  }
  private static void AddItem(Chest c,ItemDrop.ItemData it,int quality,bool world)
  {
   var key=new ResourceKey(it.m_shared.m_name,quality,world);int old;c.NextCounts.TryGetValue(key,out old);c.NextCounts[key]=checked(old+it.m_stack);
   // First keeps the earliest stack seen for each key.
   if(!c.NextFirst.ContainsKey(key))c.NextFirst[key]=it;if(it.m_cheated)c.Cheated.Add(key);
  }
  internal int Count(string name,int quality,bool worldLevel)
  {
   Bucket b;return totals.TryGetValue(new ResourceKey(name,quality,worldLevel),out b)?b.Count:0;
  }
  internal ItemDrop.ItemData First(string name,int quality)
  {
   // Only world-level keys are searched. The returned item comes from whichever source chest the
   // set yields first.
   var key=new ResourceKey(name,quality,true);Bucket bucket;
   if(totals.TryGetValue(key,out bucket))foreach(var c in bucket.Sources){ItemDrop.ItemData item;if(c.First.TryGetValue(key,out item))return item;}
   return null;
  }
  internal bool AnyCheated(Piece.Requirement[] resources,int quality,bool worldLevel)
  {
   // Returns true when any chest supplying a required resource under that key holds a cheated
   // stack of it.
   foreach(var r in resources)if(r.m_resItem){var key=new ResourceKey(r.m_resItem.m_itemData.m_shared.m_name,quality,worldLevel);Bucket bucket;if(totals.TryGetValue(key,out bucket))foreach(var c in bucket.Sources)if(c.Cheated.Contains(key))return true;}
   return false;
  }
  private sealed class Bucket{internal int Count;internal readonly HashSet<Chest> Sources=new HashSet<Chest>();}
 }
}
