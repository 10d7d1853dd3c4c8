/*
 * Plans a new layout for a set of chest inventories, then rewrites them. Items are gathered,
 * consolidated and grouped by category in rank order. They go first to chests with specific
 * selections, then the rest go to chests whose selection is Any. There, each category group gets
 * its own empty chests from Choose; if any group cannot, those chests are refilled sequentially.
 * Plans live in Chest.Items and reach the inventories only at the end.
 */
using System.Collections.Generic;
using System.Linq;

namespace CleanLoot;

internal static class ChestOrganizer
{
sealed class Chest{
 internal Inventory Inventory;internal int Index;internal int Capacity;internal CategorySelection Assignment;
 /// <summary>
 /// Free counts slots against the planned Items, not against the inventory's current contents.
 /// </summary>
 internal int Free=>Capacity-Items.Count;internal readonly List<ItemDrop.ItemData> Items=new();
}
/// <summary>
/// Following Previous from a table entry lists the chests that make up that entry's total.
/// </summary>
sealed class Choice{internal Choice Previous;internal Chest Chest;internal int Count;}
/// <summary>
/// Subset sum over free slots: the table maps each reachable total to the path using the fewest
/// chests. Only totals below needed are extended. Then the smallest total reaching needed wins,
/// with fewer chests breaking ties. Example: needed 5 and free 4, 3, 2 give totals 4, 3, 7, 2, 6,
/// 5, so the 3 and 2 chests are chosen.
/// </summary>
static List<Chest> Choose(List<Chest> candidates,int needed){
 if(candidates.Sum(c=>(long)c.Free)<needed)return null;
 var table=new Dictionary<int,Choice>{[0]=new()};
 foreach(var chest in candidates)
  if(chest.Free!=0)
   foreach(var old in table.Where(p=>p.Key<needed).ToArray()){
    int size=checked(old.Key+chest.Free),count=old.Value.Count+1;
    if(!table.TryGetValue(size,out var choice)||count<choice.Count)table[size]=new Choice{Previous=old.Value,Chest=chest,Count=count};
   }
 var minimum=table.Where(p=>p.Key>=needed).OrderBy(p=>p.Key).ThenBy(p=>p.Value.Count).First();
 var selected=new List<Chest>();
 for(Choice node=minimum.Value;node.Chest!=null;node=node.Previous)selected.Add(node.Chest);
 selected.Sort((a,b)=>a.Index.CompareTo(b.Index));
 return selected;
}
/// <summary>
/// Puts the item in the first matching chest. If that chest is full, it tries to move one of its
/// other-category items to another matching chest, recursively, to free a slot. visited allows each
/// chest once per chain, so the recursion ends.
/// </summary>
static bool PlaceAssigned(ItemDrop.ItemData item,List<Chest> targets,HashSet<Chest> visited){
 var category=Categories.Resolve(item);
 foreach(var chest in targets)
  if(chest.Assignment.Contains(category)&&visited.Add(chest)){
   if(chest.Free>0){chest.Items.Add(item);return true;}
   for(int i=0;i<chest.Items.Count;i++){
    var displaced=chest.Items[i];
    if(Categories.Resolve(displaced)==category)continue;
    if(PlaceAssigned(displaced,targets,visited)){chest.Items[i]=item;return true;}
   }
  }
 return false;
}
internal static void Reorganize(IList<Inventory> inventories,IDictionary<Inventory,CategorySelection> assignments=null)
{
 var items=new HashSet<ItemDrop.ItemData>();var seen=new HashSet<Inventory>();var all=new List<ItemDrop.ItemData>();var chests=new List<Chest>();
 foreach(var inv in inventories){
  if(!seen.Add(inv))throw new System.InvalidOperationException("Duplicate chest inventory");
  InventoryRules.Validate(inv);
  foreach(var item in inv.GetAllItems()){if(!items.Add(item))throw new System.InvalidOperationException("An item is shared between chests");all.Add(item);}
  var assignment=default(CategorySelection);assignments?.TryGetValue(inv,out assignment);
  chests.Add(new Chest{Inventory=inv,Index=chests.Count,Capacity=checked(inv.GetWidth()*inv.GetHeight()),Assignment=assignment});
 }
 InventoryRules.Consolidate(all);
 var groups=InventoryRules.OrderGrouped(all).GroupBy(Categories.Resolve).OrderBy(g=>SortSettings.CategoryRank(g.Key)).Select(g=>g.ToArray()).ToArray();
 // Chests with fewer categories come first, so narrow chests fill before broad ones.
 var assigned=chests.Where(c=>!c.Assignment.Any).OrderBy(c=>c.Assignment.Count).ThenBy(c=>c.Index).ToList();
 var fallback=new List<ItemDrop.ItemData>();
 foreach(var group in groups)
  foreach(var item in group)
   if(!PlaceAssigned(item,assigned,new()))fallback.Add(item);
 // GroupBy keeps keys in first-seen order, so the rank order survives regrouping.
 groups=fallback.GroupBy(Categories.Resolve).Select(g=>g.ToArray()).ToArray();
 var targets=chests.Where(c=>c.Assignment.Any).ToList();
 // Throws before any inventory list is rewritten.
 if(groups.Sum(g=>(long)g.Length)>targets.Sum(c=>(long)c.Free))throw new System.InvalidOperationException("Not enough matching chest space. Free matching slots or set a chest to Any items; contents unchanged.");
 bool exact=true;
 foreach(var group in groups)
 {
  // Only empty chests are offered, so no two groups share a chest.
  var target=Choose(targets.Where(c=>c.Items.Count==0).ToList(),group.Length);
  if(target==null){exact=false;break;}
  int index=0;foreach(var t in target)while(index<group.Length&&t.Free>0)t.Items.Add(group[index++]);
  if(index!=group.Length)throw new System.InvalidOperationException("Incomplete chest grouping");
 }
 if(!exact)
 {
  // Sequential packing: available is the total slack left once every item is placed.
  foreach(var c in targets)c.Items.Clear();
  long available=targets.Sum(c=>(long)c.Capacity)-groups.Sum(g=>(long)g.Length);
  if(available<0)throw new System.InvalidOperationException("Not enough chest slots; grouping cancelled");
  int chestIndex=0;
  foreach(var group in groups){
   // Before a new group, a partly filled chest is skipped if its leftover fits in the slack, so
   // the group starts a fresh chest. Example: two chests of 10 and groups of 6 and 5 leave slack
   // 9; the leftover 4 is skipped and the 5 start chest two.
   if(chestIndex+1<targets.Count&&targets[chestIndex].Items.Count>0&&targets[chestIndex].Free>0&&targets[chestIndex].Free<=available){
    available-=targets[chestIndex].Free;chestIndex++;
   }
   foreach(var item in group){
    while(chestIndex<targets.Count&&targets[chestIndex].Free==0)chestIndex++;
    if(chestIndex==targets.Count)throw new System.InvalidOperationException("Incomplete overflow grouping");
    targets[chestIndex].Items.Add(item);
   }
  }
 }
 foreach(var target in chests)
 {
  var inv=target.Inventory;var inventoryItems=inv.GetAllItems();
  inventoryItems.Clear();inventoryItems.AddRange(target.Items);
  // Positions are row-major: with width 5, index 7 goes to (2, 1).
  for(int i=0;i<inventoryItems.Count;i++)inventoryItems[i].m_gridPos=new Vector2i(i%inv.GetWidth(),i/inv.GetWidth());
  InventoryRules.Sort(inv);
 }
}
}
