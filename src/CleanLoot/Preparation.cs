/*
 * Provides three helpers: preparing items over time, fitting a side panel beside the inventory,
 * and choosing a sort order. PreparationBatch advances one coroutine per item, requeueing those
 * still running, until each one finishes or the deadline disposes the rest as unavailable. Callers
 * call Step repeatedly and collect finished items with TakeReady. SidePanelLayout scales a box and
 * places it to the right of the inventory within an available area. SortingDraft edits a separate
 * set of sort choices, while SortSettings holds the static choice that Compare and CategoryRank
 * read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CleanLoot {
 internal sealed class PreparationBatch<T>: IDisposable {
  /// <summary>
  /// The coroutine sets Success through its callback. Finished marks an ended or disposed entry,
  /// and Delivered stops TakeReady from returning the same item twice.
  /// </summary>
  sealed class Entry {internal T Item;internal IEnumerator Iterator;internal bool Success;internal bool Finished;internal bool Delivered;}
  readonly Entry[] entries;
  readonly Queue<Entry> pending;
  readonly Func<T,Action<bool>,IEnumerator> prepare;
  readonly Action<T,Exception> failed;
  readonly float deadline;
  internal int Pending=>pending.Count;
  internal IEnumerable<T> Ready=>entries.Where(e=>e.Finished&&e.Success).Select(e=>e.Item);
  internal IEnumerable<T> Unavailable=>entries.Where(e=>e.Finished&&!e.Success).Select(e=>e.Item);
  /// <summary>
  /// The items are enumerated once, and every entry starts queued.
  /// </summary>
  internal PreparationBatch(IEnumerable<T> items,float deadline,Func<T,Action<bool>,IEnumerator> prepare,Action<T,Exception> failed){entries=items.Select(item=>new Entry{Item=item}).ToArray();pending=new Queue<Entry>(entries);this.deadline=deadline;this.prepare=prepare;this.failed=failed;}
  internal List<T> TakeReady(){var ready=new List<T>();foreach(var entry in entries)if(entry.Finished&&entry.Success&&!entry.Delivered){entry.Delivered=true;ready.Add(entry.Item);}return ready;}
  /// <summary>
  /// Returns true while any entry is still pending. For example, with 20 items that each finish on
  /// their first MoveNext, the first Step handles 16 and returns true, and the second handles 4 and
  /// returns false.
  /// </summary>
  internal bool Step(float now){
   if(now>=deadline){Dispose();return false;}
   // The count is fixed before the loop, so entries requeued during this pass wait until the next
   // Step.
   int count=Math.Min(16,pending.Count);
   for(int i=0;i<count;i++){
    var entry=pending.Dequeue();bool waiting=false;
    // Success starts false, so a coroutine that ends without calling the callback counts as
    // unavailable. An exception also finishes the entry, after failed is reported.
    try{if(entry.Iterator==null)entry.Iterator=prepare(entry.Item,ok=>entry.Success=ok);waiting=entry.Iterator.MoveNext();}
    catch(Exception error){entry.Success=false;failed(entry.Item,error);}
    if(waiting)pending.Enqueue(entry);else {entry.Finished=true;Close(entry);}
   }
   return pending.Count>0;
  }
  /// <summary>
  /// Disposing the iterator runs the finally blocks of iterator methods. A throw there turns a
  /// success into a failure.
  /// </summary>
  void Close(Entry entry){try{(entry.Iterator as IDisposable)?.Dispose();}catch(Exception error){entry.Success=false;failed(entry.Item,error);}entry.Iterator=null;}
  /// <summary>
  /// Only still-pending entries are failed, and results that already finished keep their state.
  /// </summary>
  public void Dispose(){while(pending.Count>0){var entry=pending.Dequeue();entry.Success=false;entry.Finished=true;Close(entry);}}
 }

 /// <summary>Screen rectangle for side-panel placement.</summary>
 internal struct ScreenBox {
  internal float X,Y,Width,Height;
  internal float Right=>X+Width;
  internal float Top=>Y+Height;
  internal ScreenBox(float x,float y,float width,float height){X=x;Y=y;Width=width;Height=height;}
  /// <summary>
  /// Builds the smallest box covering both inputs. For example, (0,0,10,10) and (5,5,10,10) give
  /// (0,0,15,15).
  /// </summary>
  internal static ScreenBox Union(ScreenBox a,ScreenBox b){float x=Math.Min(a.X,b.X),y=Math.Min(a.Y,b.Y);return new ScreenBox(x,y,Math.Max(a.Right,b.Right)-x,Math.Max(a.Top,b.Top)-y);}
 }
 internal static class SidePanelLayout {
  /// <summary>
  /// Uses the same x position and scaled size as Fit, but rests the box on the bottom edge of the
  /// available area.
  /// </summary>
  internal static ScreenBox FitBottom(ScreenBox inventory,ScreenBox available,float width,float height,float gap){var fit=Fit(inventory,available,width,height,gap);fit.Y=available.Y;return fit;}
  internal static ScreenBox Fit(ScreenBox inventory,ScreenBox available,float width,float height,float gap){
   // Takes the position right of the inventory plus the gap, but never left of the available area.
   // With no space left, the scale becomes 0 and the box has zero size.
   float x=Math.Max(available.X,inventory.Right+gap),space=Math.Max(0,available.Right-x);
   // Shrinks without stretching and keeps the aspect ratio. For example, inventory right 500, gap
   // 10 and available 0 to 800 give x 510 and space 290; a 400×300 panel with 600 of height gets
   // scale 0.725, which gives 290×217.5.
   float scale=Math.Min(1,Math.Min(space/width,available.Height/height));
   width*=scale;height*=scale;
   // Aligns the top to the lower of the inventory top and the available top, but keeps the bottom
   // at or above available.Y.
   float above=Math.Max(available.Y+height,Math.Min(available.Top,inventory.Top));
   return new ScreenBox(x,above-height,width,height);
  }
 }

 internal sealed class SortingDraft {
  internal SortKey Key;internal bool Descending;internal GroupOrder Groups;internal bool Excluded;internal CategorySelection Selection;
  internal SortingDraft(SortKey key,bool descending,GroupOrder groups,bool excluded,CategorySelection selection){Key=key;Descending=descending;Groups=groups;Excluded=excluded;Selection=selection;}
  internal void Change(int index){
   // Index 0 cycles the key's numeric value modulo 4 and resets Descending to true only for Amount
   // or Quality. Indices 3 and 4 change nothing here.
   if(index==0){Key=(SortKey)(((int)Key+1)%4);Descending=Key==SortKey.Amount||Key==SortKey.Quality;}
   if(index==1)Descending=!Descending;
   // Any value other than MaterialsFirst becomes MaterialsFirst.
   if(index==2)Groups=Groups!=GroupOrder.MaterialsFirst?GroupOrder.MaterialsFirst:GroupOrder.GearFirst;
   if(index==5)Excluded=!Excluded;
  }
  internal string CategoryLabel=>Selection.ShortLabel;
  internal string Direction=>Key==SortKey.Type?(Descending?"Reverse type order":"Type order"):Key==SortKey.Name?(Descending?"Z to A":"A to Z"):Descending?"High to low":"Low to high";
 }

 internal static class SortSettings {
  internal static SortKey Key=SortKey.Type;
  internal static bool Descending;
  internal static GroupOrder Groups=GroupOrder.MaterialsFirst;
  internal static int CategoryRank(Category category){
   // With MaterialsFirst, the enum value is the rank. Otherwise the five gear categories take
   // ranks 0 to 4, and every other category is shifted by 5 to follow them, so a value of 2
   // becomes 7.
   if(Groups==GroupOrder.MaterialsFirst)return (int)category;
   switch(category){
    case Category.Weapons:return 0;
    case Category.Armor:return 1;
    case Category.Tools:return 2;
    case Category.Ammo:return 3;
    case Category.Utility:return 4;
    default:return 5+(int)category;
   }
  }
  internal static int Compare(ItemDrop.ItemData a,ItemDrop.ItemData b){
   // Any key that is not Type, Amount or Quality falls back to a culture-aware, case-insensitive
   // name comparison, and Descending negates the result.
   int result=Key==SortKey.Type?((int)a.m_shared.m_itemType).CompareTo((int)b.m_shared.m_itemType):
    Key==SortKey.Amount?a.m_stack.CompareTo(b.m_stack):
    Key==SortKey.Quality?a.m_quality.CompareTo(b.m_quality):
    StringComparer.CurrentCultureIgnoreCase.Compare(InventoryRules.Name(a),InventoryRules.Name(b));
   return Descending?-result:result;
  }
  internal static string Direction=>Key==SortKey.Type?(Descending?"Reverse type order":"Type order"):Key==SortKey.Name?(Descending?"Z to A":"A to Z"):Descending?"High to low":"Low to high";
  internal static string GroupLabel=>Groups==GroupOrder.MaterialsFirst?"Materials first":"Gear first";
 }
}
