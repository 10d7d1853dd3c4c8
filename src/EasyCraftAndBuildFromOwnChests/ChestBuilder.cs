/*
 * Finds a display name for the player who built a chest and appends it to the chest's hover text.
 * Resolve tries four sources in order: a live player object, the name stored on the chest's ZDO,
 * an in-memory id-to-name map, and the world's player history at the creator index. A found name
 * is cached, and it is written back to the ZDO when this client owns the chest. Hover reuses its
 * last line for the same chest and creator for one second. The first error is logged once, and the
 * unchanged hover text is returned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EasyCraftAndBuildFromOwnChests
{
 internal static class ChestBuilder
 {
  private static readonly Dictionary<long,string> names=new Dictionary<long,string>();
  internal const string NameKey="easycraft_builder_name_v1",IdKey="easycraft_builder_id_v1";
  private static Container lastChest;private static long lastCreator;private static string lastLine;private static float nextLookup;private static bool warned;
  internal static void Clear()
  {
   names.Clear();lastChest=null;lastLine=null;nextLookup=0;warned=false;
  }
  internal static string Clean(string name)
  {
   if(string.IsNullOrWhiteSpace(name))return null;
   // TextMeshPro rich text should not be able to hide or alter the item hover.
   name=name.Replace('<','‹').Replace('>','›').Replace('\r',' ').Replace('\n',' ').Replace('\t',' ').Trim();
   // Names are capped at 80 characters.
   return name.Length<=80?name:name.Substring(0,80);
  }
  internal static string Resolve(Piece piece,ZNetView view)
  {
   long id=piece.GetCreator();if(id==0)return null;
   string name=null;
   Player local=Player.m_localPlayer;
   if(!local||local.GetPlayerID()!=id)local=Player.GetPlayer(id);
   if(local)name=Clean(local.GetPlayerName());
   ZDO zdo=view&&view.IsValid()?view.GetZDO():null;
   // The stored name is used only when the stored id matches the current creator.
   if(name==null&&zdo!=null&&zdo.GetLong(IdKey,0)==id)name=Clean(zdo.GetString(NameKey));
   if(name==null)names.TryGetValue(id,out name);
   if(name==null&&zdo!=null)
   {
    int index=zdo.GetInt(ZDOVars.s_creatorIndex,-1);
    var history=ZNet.instance!=null&&ZNet.instance.GetWorld()!=null?ZNet.instance.GetWorld().m_playerHistory:null;
    if(index>=0&&history!=null&&index<history.Count)
    {
     string historyName=Clean(history[index].m_displayName);
     // Trimmed to 68 characters, so the result with the " (account)" suffix stays under 80.
     if(historyName!=null)name=(historyName.Length>68?historyName.Substring(0,68):historyName)+" (account)";
    }
   }
   if(name==null)return null;
   // Once the map holds 4096 ids, it is emptied before a new id is added, which bounds its size.
   if(names.Count>=4096&&!names.ContainsKey(id))names.Clear();
   names[id]=name;
   // Only the owner writes, and only when the id or name differs from what is stored.
   if(zdo!=null&&view.IsOwner()&&(zdo.GetLong(IdKey,0)!=id||zdo.GetString(NameKey,"")!=name)){zdo.Set(NameKey,name);zdo.Set(IdKey,id);}
   return name;
  }
  internal static void Remember(Container chest)
  {
   try
   {
    if(!chest||chest.GetComponent<TombStone>())return;
    var piece=StorageIdentity.Piece(chest);
    // Only chests built by the local player get a name recorded on them.
    if(piece&&Player.m_localPlayer&&piece.GetCreator()==Player.m_localPlayer.GetPlayerID())Resolve(piece,StorageIdentity.View(chest));
   }
   catch(Exception ex){Report(ex);}
  }
  internal static void Created(Piece piece)
  {
   // Clearing lastChest forces the next hover to build its line again.
   if(!piece)return;var c=piece.GetComponent<Container>();if(c)Remember(c);lastChest=null;
  }
  internal static string Hover(Container chest,string original)
  {
   if(!Plugin.Running||!chest||chest.GetComponent<TombStone>())return original;
   try
   {
    var piece=StorageIdentity.Piece(chest);long id=piece?piece.GetCreator():0;
    if(!ReferenceEquals(lastChest,chest)||lastCreator!=id||Time.unscaledTime>=nextLookup)
    {
     lastChest=chest;lastCreator=id;nextLookup=Time.unscaledTime+1f;
     string name=piece&&id!=0?Resolve(piece,StorageIdentity.View(chest)):null;
     // An id of 0 means no recorded builder. A non-zero id with no resolvable name shows "Unknown
     // player".
     string display=id==0?"World / no recorded builder":name??"Unknown player";
     bool mine=id!=0&&Player.m_localPlayer&&id==Player.m_localPlayer.GetPlayerID();
     lastLine="Built by: <color=#FFD479>"+display+"</color>"+(mine?" (you)":"");
    }
    return original+"\n"+lastLine;
   }
   catch(Exception ex){Report(ex);return original;}
  }
  private static void Report(Exception e)
  {
   // Only the first failure is logged, until Clear resets warned.
   if(warned)return;warned=true;
   Plugin.Warn("Chest builder label unavailable; normal chest behaviour preserved",e);
  }
 }
}
