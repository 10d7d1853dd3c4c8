/*
 * Keeps a durable map from player ID key to display name. It is loaded lazily from a tab-separated
 * file of base64 UTF-8 names under the BepInEx config folder, with a .bak file as fallback, and
 * written back only when changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EasyCraftAndBuildFromOwnChests
{
    internal static class SharingNames
    {
        static bool loaded, dirty;
        static string PathName { get { return Path.Combine(BepInEx.Paths.ConfigPath, "EasyCraftPlayers", "known-names-v1.txt"); } }
        /// <summary>
        /// Rejects blank names, the roster's fallback for this key, and the two placeholder names
        /// in any letter case.
        /// </summary>
        internal static bool Real(string key, string name) { return !string.IsNullOrWhiteSpace(name) && name != SharingRoster.Fallback(key) && !string.Equals(name, "Unnamed player", StringComparison.OrdinalIgnoreCase) && !string.Equals(name, "Unknown player", StringComparison.OrdinalIgnoreCase); }
        static void Load()
        {
            // Runs once until Reset. The main file is read first, and the .bak only when the main
            // file is missing or unreadable.
            if (loaded) return; loaded = true;
            foreach (string path in new[] { PathName, PathName + ".bak" })
            {
                if (!File.Exists(path)) continue;
                try
                {
                    foreach (string line in File.ReadAllLines(path))
                    {
                        string[] parts = line.Split('\t'); long id;
                        // Skips lines without exactly two fields or with an ID that is zero or not
                        // a number.
                        if (parts.Length != 2 || !long.TryParse(parts[0], out id) || id == 0) continue;
                        string name = ChestBuilder.Clean(Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])));
                        if (Real(parts[0], name)) names[parts[0]] = name;
                    }
                }
                catch (Exception error) { Plugin.Warn("Could not read durable player names", error); continue; }
                break;
            }
        }
        internal static string Resolve(string key, string candidate)
        {
            Load(); candidate = ChestBuilder.Clean(candidate); string stored;
            // A stored name always wins over the candidate; the candidate is stored only if it
            // passes Real.
            if (names.TryGetValue(key, out stored)) return stored;
            if (Real(key, candidate)) { names[key] = candidate; dirty = true; }
            return candidate ?? SharingRoster.Fallback(key);
        }
        internal static SharePerson[] People()
        {
            Load(); List<SharePerson> items = new List<SharePerson>();
            // Lists only entries whose key is a nonzero number.
            foreach (var pair in names) { long id; if (long.TryParse(pair.Key, out id) && id != 0) items.Add(new SharePerson { key = pair.Key, character = id, name = pair.Value }); }
            return items.ToArray();
        }
        internal static void Observe(string key, string name)
        {
            Load(); name = ChestBuilder.Clean(name); if (!Real(key, name)) return;
            // Unlike Resolve, a newly observed real name replaces a different stored one.
            string current; if (!names.TryGetValue(key, out current) || current != name) { names[key] = name; dirty = true; }
        }
        /// <summary>
        /// Writes a temp file and flushes it to disk. Then File.Replace swaps it in and keeps the
        /// old file as .bak; on the first save, File.Move is used instead. Dirty is cleared only
        /// after success, so a failed save is tried again next time.
        /// </summary>
        internal static void Save()
        {
            if (!dirty) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PathName));
                string temp = PathName + ".tmp";
                using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                using (StreamWriter writer = new StreamWriter(output))
                {
                    foreach (var pair in names) writer.WriteLine(pair.Key + "\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(pair.Value)));
                    writer.Flush(); output.Flush(true);
                }
                if (File.Exists(PathName)) File.Replace(temp, PathName, PathName + ".bak"); else File.Move(temp, PathName);
                dirty = false;
            }
            catch (Exception error) { Plugin.Warn("Could not save durable player names", error); }
        }
        /// <summary>
        /// Saves any pending changes before forgetting the names, so the next call reloads from
        /// disk.
        /// </summary>
        internal static void Reset() { Save(); names.Clear(); loaded = false; }
        static readonly Dictionary<string, string> names = new Dictionary<string, string>();
    }
}
