/*
 * Keeps client-side chest sharing. Each chest's share record is JSON stored in its ZDO under
 * DataKey, and parsed records are cached by chest id while the JSON and creator stay the same.
 * SharingRoster merges a chest's stored names with remembered people into one entry per key.
 * SharingService keeps a per-world file of seen players. Its Tick handles world changes and
 * retries a pending save. Every 2 s it also records online names and refreshes the name lists of
 * up to 8 own chests. Query and Change serve the sharing UI, and each answer reaches
 * SharingUi.Receive through Reply.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace EasyCraftAndBuildFromOwnChests {
    internal static class SharingRoster {
        /// <summary>
        /// Keys are the invariant decimal form of a player id. Entries whose key differs from Key
        /// of their id are dropped, so "007" is rejected while "7" is kept.
        /// </summary>
        internal static string Key(long id) {
            return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static string Fallback(string key) {
            return "Player " + key + " (name not yet known)";
        }

        /// <summary>
        /// The chest's stored players come first, then the known people. A later entry for the same
        /// key replaces the earlier one only when it carries a real name, neither empty nor the
        /// fallback text. Members still without an entry get the fallback name, and the result is
        /// sorted by name, ignoring case.
        /// </summary>
        internal static SharePerson[] ForChest(IEnumerable<SharePerson> known, ShareChest chest) {
            Dictionary<string,SharePerson> people = new Dictionary<string,SharePerson>();
            foreach (SharePerson p in (chest==null ? new SharePerson[0] : chest.players ?? new SharePerson[0]).Concat(known ?? new SharePerson[0])) {
                if (p==null || p.character==0 || p.key!=Key(p.character)) continue;
                string name = ChestBuilder.Clean(p.name);
                if (!people.TryGetValue(p.key,out SharePerson old) || (!string.IsNullOrEmpty(name) && name!=Fallback(p.key)))
                    people[p.key] = new SharePerson { key=p.key, character=p.character, name=name??Fallback(p.key) };
            }
            if (chest!=null)
                foreach (string key in chest.members ?? new string[0])
                    if (key!=null && !people.ContainsKey(key) && long.TryParse(key,out long id) && id!=0 && Key(id)==key)
                        people[key] = new SharePerson { key=key, character=id, name=Fallback(key) };
            return people.Values.OrderBy(p => p.name, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Works like ForChest but keeps only people among the chest's members; chest and its
        /// members must be non-null here.
        /// </summary>
        internal static SharePerson[] Snapshot(IEnumerable<SharePerson> known, ShareChest chest) {
            return ForChest(known,chest).Where(p => chest.members.Contains(p.key)).ToArray();
        }

        /// <summary>
        /// Keeps the member order and shows the fallback name for any member without an entry.
        /// </summary>
        internal static string Names(IEnumerable<SharePerson> known, ShareChest chest) {
            if (chest==null || chest.members==null || chest.members.Length==0) return "Private (only you)";
            var people = ForChest(known,chest).ToDictionary(p => p.key);
            return string.Join(", ",chest.members.Select(key => people.ContainsKey(key) ? people[key].name : Fallback(key)).ToArray());
        }
    }

    sealed class ShareMessage { public string operation; public string chest; public string error; public ShareChest record; public SharePerson[] people; }

    static class SharingService {
        internal const string DataKey = "easycraft_sharing_client_v1";
        static ShareDatabase roster = new ShareDatabase();
        /// <summary>
        /// Maps chest id to the last JSON and creator read and the parse result, which is null for
        /// rejected data. A bad record is therefore neither parsed nor warned about again until it
        /// changes.
        /// </summary>
        static readonly Dictionary<string,Tuple<string,long,ShareChest>> records = new Dictionary<string,Tuple<string,long,ShareChest>>();
        static long world;
        static float nextScan;
        static int nameCursor;
        static bool rosterDirty;
        /// <summary>
        /// Holds a Change that is waiting for ZDO ownership and access; FinishSave retries it on
        /// each Tick until deadline.
        /// </summary>
        static Chest pending;
        static int pendingRevision;
        static string[] pendingMembers;
        static float deadline;
        internal static string Status = "Client-side sharing";
        internal static bool Available { get { return Player.m_localPlayer && ZNet.instance; } }

        /// <summary>
        /// Builds the ZDO uid as "UserID:ID", which is also the cache and record id; returns null
        /// without a valid view.
        /// </summary>
        internal static string ChestId(Container c) {
            var view = c ? StorageIdentity.View(c) : null;
            if (!view || !view.IsValid()) return null;
            return view.GetZDO().m_uid.UserID + ":" + view.GetZDO().m_uid.ID;
        }
        /// <summary>
        /// JSON longer than SharingRecord.MaximumLength is not parsed, and Bind must accept the
        /// record for this id and creator. A rejected non-empty record on a built chest logs a
        /// warning and stays in the ZDO untouched. Accepted records add their names to the roster.
        /// Past 4096 entries the whole cache is dropped.
        /// </summary>
        static ShareChest Read(Container c) {
            var view = c ? StorageIdentity.View(c) : null; var piece = c ? StorageIdentity.Piece(c) : null;
            if (!view || !view.IsValid() || !piece) return null;
            string id = ChestId(c), json = view.GetZDO().GetString(DataKey, "");
            long creator = piece.GetCreator();
            Tuple<string,long,ShareChest> parsed;
            if (records.TryGetValue(id, out parsed) && parsed.Item1==json && parsed.Item2==creator) return parsed.Item3;
            ShareChest result = null; string reason = "record too large";
            try { if (json.Length>0 && json.Length<=SharingRecord.MaximumLength) { result = JsonUtility.FromJson<ShareChest>(json); if (!SharingRecord.Bind(result,id,creator,out reason)) result=null; } }
            catch { result = null; reason = "malformed sharing JSON"; }
            if (result!=null) MergeRecord(result);
            else if (json.Length>0 && creator!=0) Plugin.Warn("[sharing.read] chest=" + id + " rejected: " + reason + "; saved data unchanged.", null);
            if (records.Count>4096) records.Clear();
            records[id]=Tuple.Create(json,creator,result);
            return result;
        }
        /// <summary>
        /// The chest's creator may always use it; anyone else needs SharingPolicy to accept their
        /// key for the record as read.
        /// </summary>
        internal static bool CanUse(Chest c) {
            var me = Player.m_localPlayer;
            if (!me || !c.Piece || me.GetPlayerID() == 0) return false;
            return c.Piece.GetCreator()==me.GetPlayerID() || SharingPolicy.CanUse(Read(c.Container), SharingRoster.Key(me.GetPlayerID()));
        }
        internal static bool CanSpend(Chest c) { return CanUse(c); }
        internal static bool IsSharedWithMe(Container c) {
            return Player.m_localPlayer && SharingPolicy.CanUse(Read(c), SharingRoster.Key(Player.m_localPlayer.GetPlayerID()));
        }
        internal static string Summary(Container c) {
            ShareChest record = Read(c); return record==null ? null : (record.members.Length==0 ? "Crafting access: private" : "Shared with: " + Names(record));
        }
        /// <summary>
        /// SaveRoster must run first: it needs the current world for its path and does nothing once
        /// world is 0.
        /// </summary>
        internal static void Clear() {
            SaveRoster(); SharingNames.Reset();
            SharingUi.Close(); SharingBatch.Clear(); pending=null; world=0; roster=new ShareDatabase(); records.Clear(); nextScan=0; rosterDirty=false;
        }
        static string RosterPath { get { return Path.Combine(Paths.ConfigPath,"EasyCraftPlayers",SharingRoster.Key(world)+".json"); } }
        /// <summary>
        /// Returns true only when the roster gained a person or a name changed. Id 0 is ignored,
        /// and no new person is added past 1024.
        /// </summary>
        static bool Remember(long id,string name) {
            if (id==0) return false;
            SharingNames.Observe(SharingRoster.Key(id),name);
            name=SharingNames.Resolve(SharingRoster.Key(id),name);
            var existing=roster.people.FirstOrDefault(x=>x.character==id);
            if (existing!=null) { if (existing.name==name) return false; existing.name=name; rosterDirty=true; return true; }
            if (roster.people.Count>=1024) return false;
            roster.people.Add(new SharePerson{ key=SharingRoster.Key(id), character=id, name=name }); rosterDirty=true; return true;
        }
        /// <summary>
        /// Leaving the game clears everything once. A new world UID reloads its roster and merges
        /// in the names SharingNames knows.
        /// </summary>
        internal static void Tick() {
            if (!ZNet.instance || !Player.m_localPlayer) { if (world!=0) Clear(); return; }
            long id=ZNet.instance.GetWorldUID(); if (id==0) return;
            if (world!=id) { Clear(); world=id; LoadRoster(); MergeRecord(null); }
            if (pending!=null) FinishSave();
            SharingBatch.Tick();
            if (Time.unscaledTime<nextScan) return;
            nextScan=Time.unscaledTime+2;
            bool changed=Remember(Player.m_localPlayer.GetPlayerID(),Player.m_localPlayer.GetPlayerName());
            // Player ids come from each listed player's character ZDO, so a player whose ZDO is
            // not loaded here waits for a later scan.
            foreach (ZNet.PlayerInfo p in ZNet.instance.GetPlayerList()) {
                ZDO z=ZDOMan.instance==null ? null : ZDOMan.instance.GetZDO(p.m_characterID);
                if (z!=null) changed|=Remember(z.GetLong(ZDOVars.s_playerID,0),p.m_name);
            }
            if (changed) rosterDirty=true;
            RefreshChestNames(); SaveRoster(); SharingNames.Save();
        }
        internal static string Names(ShareChest record) { return SharingRoster.Names(roster.people,record); }
        /// <summary>
        /// Rebuilds the roster from itself, SharingNames and the record, with names resolved
        /// through SharingNames. It replaces the roster and marks it dirty only when the count or
        /// any key and name pair differs.
        /// </summary>
        static void MergeRecord(ShareChest record) {
            var people=SharingRoster.ForChest(roster.people.Concat(SharingNames.People()),record); foreach (SharePerson p in people) p.name=SharingNames.Resolve(p.key,p.name);
            if (people.Length != roster.people.Count || people.Any(p => !roster.people.Any(old => old.key==p.key && old.name==p.name))) { roster.people=people.ToList(); rosterDirty=true; }
        }
        /// <summary>
        /// Walks the cache round-robin, at most 8 chests per call. It rewrites only usable chests
        /// this player built whose ZDO is owned here, keeping id, owner, creator, revision and
        /// members and replacing only players. Nothing is written when the JSON would exceed the
        /// size limit.
        /// </summary>
        static void RefreshChestNames() {
            for (int i=0, budget=Math.Min(8,Plugin.Cache.Chests.Count); i<budget; i++) {
                if (nameCursor>=Plugin.Cache.Chests.Count) nameCursor=0;
                Chest c=Plugin.Cache.Chests[nameCursor++];
                if (!c.Container || !c.View || !c.View.IsValid() || !c.View.IsOwner() || !c.Piece ||
                    c.Piece.GetCreator()!=Player.m_localPlayer.GetPlayerID() || !Plugin.Cache.Usable(c, false)) continue;
                ShareChest record=Read(c.Container); if (record==null) continue;
                MergeRecord(record); SharePerson[] names=SharingRoster.Snapshot(roster.people,record);
                if (record.players != null && names.Length == record.players.Length && names.All(p => record.players.Any(old => old != null && old.key==p.key && old.name==p.name))) continue;
                var next=new ShareChest{ id=record.id, owner=record.owner, creator=record.creator, revision=record.revision, members=record.members, players=names };
                var json=JsonUtility.ToJson(next); if (json.Length<=SharingRecord.MaximumLength) c.View.GetZDO().Set(DataKey,json);
            }
        }
        /// <summary>
        /// Tries the main file, then its .bak; the first readable one wins. Reading from the .bak
        /// marks the roster dirty, so the main file is written again.
        /// </summary>
        static void LoadRoster() {
            foreach (string path in new[]{RosterPath,RosterPath+".bak"}) if (File.Exists(path)) {
                try { var loaded=JsonUtility.FromJson<ShareDatabase>(File.ReadAllText(path)); if (loaded==null || loaded.people==null) throw new InvalidDataException("Invalid remembered-player list."); roster.people=SharingRoster.ForChest(loaded.people,null).ToList(); rosterDirty=path.EndsWith(".bak",StringComparison.Ordinal); }
                catch (Exception e) { Plugin.Warn("Could not read remembered players from " + path, e); continue; }
                return;
            }
        }
        /// <summary>
        /// Writes a .tmp file flushed to disk, then swaps it in and keeps the previous file as
        /// .bak. On failure rosterDirty stays set, so the next SaveRoster tries again.
        /// </summary>
        static void SaveRoster() {
            if (!rosterDirty || world==0) return;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(RosterPath)); string tmp=RosterPath+".tmp";
                using (var stream=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None)) using (var writer=new StreamWriter(stream)) { writer.Write(JsonUtility.ToJson(roster,true)); writer.Flush(); stream.Flush(true); }
                if (File.Exists(RosterPath)) File.Replace(tmp,RosterPath,RosterPath+".bak"); else File.Move(tmp,RosterPath);
                rosterDirty=false;
            } catch (Exception e) { Plugin.Warn("Could not save remembered players; chest sharing still keeps its recipient names", e); }
        }

        internal static void RequestUse() { }
        internal static Chest Find(string id) { return Plugin.Cache.Chests.FirstOrDefault(c => c.Container && ChestId(c.Container)==id); }
        /// <summary>
        /// 36 is 6 m squared: the player must stand within 6 m of a usable chest they built.
        /// </summary>
        internal static void Validate(Chest c) { if (c==null || !Plugin.Cache.Usable(c, false) || c.Piece.GetCreator()!=Player.m_localPlayer.GetPlayerID() || (c.Container.transform.position - Player.m_localPlayer.transform.position).sqrMagnitude>36f) throw new InvalidOperationException("Stand beside your own accessible, unused chest to manage sharing."); }
        internal static ShareChest Current(Chest c) {
            // Unreadable stored data throws instead of returning a fresh record that a save would
            // write over it. A chest with no data gets a new record for its creator.
            ShareChest record=Read(c.Container); if (record==null && !string.IsNullOrEmpty(c.View.GetZDO().GetString(DataKey,""))) throw new InvalidOperationException("Chest sharing data is invalid; it has not been overwritten.");
            if (record==null) record=new ShareChest{ id=ChestId(c.Container), creator=c.Piece.GetCreator(), owner=SharingRoster.Key(c.Piece.GetCreator()) };
            return record;
        }
        /// <summary>
        /// Tick runs first, so the world, roster and names are current before the record is
        /// answered.
        /// </summary>
        internal static void Query(string id) { try { Tick(); Chest c=Find(id); Validate(c); Reply("query",id,Current(c),null); } catch(Exception e) { Reply("query",id,null,e.Message); } }
        /// <summary>
        /// Members are copied. The save gets 7 s to gain ownership and access; it is tried at once
        /// and then on each Tick.
        /// </summary>
        internal static void Change(string id,int revision,string[] members) {
            try { Chest c=Find(id); Validate(c); pending=c; pendingRevision=revision; pendingMembers=members==null ? null : members.ToArray(); deadline=Time.unscaledTime+7; FinishSave(); }
            catch(Exception e) { pending=null; Reply("edit",id,null,e.Message); }
        }
        /// <summary>
        /// Closing the sharing UI drops the save without a reply. While the ZDO is not owned, it
        /// asks Plugin.Prepare and waits; it also waits for AccessReady. Every other outcome clears
        /// pending and sends exactly one reply.
        /// </summary>
        static void FinishSave() {
            Chest c=pending; string id=c==null ? null : ChestId(c.Container);
            try {
                if (!SharingUi.Visible) { pending=null; return; }
                Validate(c);
                if (Time.unscaledTime>deadline) throw new InvalidOperationException("Chest access is still syncing. Try Save again.");
                if (!c.View.IsOwner()) { Plugin.Prepare(c); return; }
                if (!Plugin.AccessReady(c)) return;
                var next=Write(c,pendingRevision,pendingMembers); pending=null; Reply("edit",id,next,null);
            } catch(Exception e) { pending=null; Reply("edit",id,null,e.Message); }
        }
        /// <summary>
        /// SharingPolicy.Edit applies the revision and members on a one-chest database. The size
        /// check runs before the ZDO is set, so an oversized list leaves the old record in place.
        /// After writing, the chest and the panel are marked dirty in the cache.
        /// </summary>
        internal static ShareChest Write(Chest c,int revision,string[] members) {
            if (!Plugin.Cache.Usable(c, false) || c.Piece.GetCreator()!=Player.m_localPlayer.GetPlayerID() || !c.View.IsOwner() || !Plugin.AccessReady(c)) throw new InvalidOperationException("Chest is unavailable.");
            ShareChest record=Current(c); MergeRecord(record);
            var database=new ShareDatabase{ people=roster.people, chests=new List<ShareChest>{record} };
            var me=roster.people.FirstOrDefault(p=>p.character==Player.m_localPlayer.GetPlayerID());
            var saved=SharingPolicy.Edit(database,ChestId(c.Container),c.Piece.GetCreator(),me,revision,members);
            saved.players=SharingRoster.Snapshot(roster.people,saved);
            string json=JsonUtility.ToJson(saved); if (json.Length>SharingRecord.MaximumLength) throw new InvalidOperationException("Sharing list is too large to save; existing access is unchanged.");
            c.View.GetZDO().Set(DataKey,json); SaveRoster(); Plugin.Cache.Dirty(c); Plugin.Cache.PanelDirty=true;
            return saved;
        }
        /// <summary>
        /// Each reply merges the record's names, saves, and carries the whole roster sorted by
        /// name, ignoring case.
        /// </summary>
        static void Reply(string operation,string id,ShareChest record,string error) {
            if (record!=null) MergeRecord(record);
            SaveRoster(); SharingNames.Save();
            SharingUi.Receive(new ShareMessage{ operation=operation, chest=id, record=record, error=error, people=roster.people.OrderBy(p=>p.name,StringComparer.OrdinalIgnoreCase).ToArray() });
        }
    }
}
