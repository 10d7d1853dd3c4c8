/*
 * Stores and reads a chest's category selection in the container's network data under two keys: a
 * legacy single-category int and a bitmask. Write always sets both keys and clears ChestPreview.
 * Reads prefer the mask and fall back to the legacy value. The interactive setters act only on the
 * open chest, outside a loot run, and only for the data owner. SetBulk instead requires a loot run
 * in progress.
 */
using System;
using EasyCraftAndBuildFromOwnChests;

namespace CleanLoot;

internal static class ChestAssignment{
 const string Key="com.modmaking.easycraftfromownchests.storageCategory.v1";
 const string MultiKey="com.modmaking.easycraftfromownchests.storageCategories.v2";
 /// <summary>
 /// A missing mask (-1), or one with any bit above the low 17 set, is ignored and the legacy key
 /// decides instead; for example, 0x20000 falls back.
 /// </summary>
 internal static CategorySelection GetSelection(Container c){var z=ChestAccess.View(c);if(!z||!z.IsValid())return default;int m=z.GetZDO().GetInt(MultiKey,-1);return m>=0&&(m&~0x1ffff)==0?new CategorySelection(m):(CategorySelection)Get(c);}
 static void Write(Container c,CategorySelection selection){var z=ChestAccess.View(c).GetZDO();z.Set(Key,selection.LegacyValue);z.Set(MultiKey,selection.Mask);ChestPreview.Clear();}
 internal static bool SetSelections(Container c,Player player,CategorySelection selection,bool excluded){
  if(!Plugin.Running||LootController.Busy||CraftBridge.TransactionActive||c!=Native.OpenChest||!ChestAccess.Allowed(c,player,false))return false;
  var z=ChestAccess.View(c);if(!z||!z.IsValid()||!z.IsOwner())return false;
  Write(c,selection);z.GetZDO().Set("com.modmaking.easycraftfromownchests.sortingExcluded",excluded);return true;
 }
 /// <summary>
 /// 6400 is a squared distance, so chests up to 80 units from center count; comparing squares
 /// avoids a square root.
 /// </summary>
 internal static bool InScope(Container c,Player player,UnityEngine.Vector3 center)=>ChestAccess.Own(c,player)&&(c.transform.position-center).sqrMagnitude<=6400f;
 internal static bool SetBulk(Container c,Player player,CategorySelection selection,int expectedMask){
  if(!Plugin.Running||!LootController.Busy||CraftBridge.TransactionActive||!ChestAccess.Allowed(c,player,false))return false;
  // The mask check makes this a conditional write: if the selection changed after the caller read
  // expectedMask, nothing is written.
  var z=ChestAccess.View(c);if(!z||!z.IsValid()||!z.IsOwner()||GetSelection(c).Mask!=expectedMask)return false;
  Write(c,selection);return true;
 }
 /// <summary>
 /// Absent values, and values outside 0 to 16, give null.
 /// </summary>
 internal static Category? Get(Container c){var z=ChestAccess.View(c);if(!z||!z.IsValid())return null;int v=z.GetZDO().GetInt(Key,-1);return v is >=0 and <=16?(Category)v:null;}
 internal static string Label(Container c)=>GetSelection(c).Label;
 internal static bool SetOptions(Container c,Player player,Category? value,bool excluded){
  // Rejects integers cast to Category that name no member, before any permission check runs.
  if(value is{}v&&!Enum.IsDefined(typeof(Category),v))return false;
  if(!Plugin.Running||LootController.Busy||CraftBridge.TransactionActive||c!=Native.OpenChest||!ChestAccess.Allowed(c,player,false))return false;
  var z=ChestAccess.View(c);if(!z||!z.IsValid()||!z.IsOwner())return false;
  Write(c,(CategorySelection)value);z.GetZDO().Set("com.modmaking.easycraftfromownchests.sortingExcluded",excluded);ChestPreview.Clear();return true;
 }
 internal static bool Set(Container c,Player player,Category? value){
  if(value is{}v&&!Enum.IsDefined(typeof(Category),v))return false;
  if(!Plugin.Running||LootController.Busy||CraftBridge.TransactionActive||c!=Native.OpenChest||!ChestAccess.Allowed(c,player,false))return false;
  var z=ChestAccess.View(c);if(!z||!z.IsValid()||!z.IsOwner())return false;
  Write(c,(CategorySelection)value);ChestPreview.Clear();return true;
 }
}
