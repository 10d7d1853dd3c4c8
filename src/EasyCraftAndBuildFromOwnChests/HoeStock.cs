/*
 * Adds a line to the build HUD's piece description listing, for each distinct resource the
 * selected piece needs, its localized name and the amount Plugin.BuildCount reports as available.
 * Nothing is added when no rows qualify.
 */
using System.Collections.Generic;
namespace EasyCraftAndBuildFromOwnChests
{
 internal static class HoeStock
 {
  internal static void Show(object hudObject,Piece piece)
  {
   var hud=hudObject as Hud;
   if(!Plugin.Running||!hud||!piece||!Player.m_localPlayer||!hud.m_pieceDescription)return;
   var inv=Player.m_localPlayer.GetInventory();var seen=new HashSet<string>();var rows=new List<string>();
   foreach(var r in piece.m_resources)
   {
    var item=r.m_resItem;
    // Entries without an item or with a zero amount are skipped, and the set keeps a resource
    // listed twice to a single row.
    if(!item||r.GetAmount(0)<=0||!seen.Add(item.m_itemData.m_shared.m_name))continue;
    int n=Plugin.BuildCount(inv,item.m_itemData.m_shared.m_name,-1,true);
    string label=Localization.instance.Localize(item.m_itemData.m_shared.m_name);
    rows.Add(label+": "+n);
   }
   if(rows.Count>0)hud.m_pieceDescription.text+="\n<color=#FFD479><b>Available — "+string.Join("  •  ",rows.ToArray())+"</b></color>";
  }
 }
}
