/*
 * Keeps a lasting map from player key (a nonzero numeric ID string) to a real display name. The
 * file holds one "key<TAB>base64 of UTF-8 name" line per player under the BepInEx config path. It
 * loads lazily on first use, and every change sets dirty. Save rewrites the file through a
 * temporary file, keeping the previous one as .bak. Reset saves and then forgets everything, so
 * the next call reloads from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;

namespace EasyCraftAndBuildFromOwnChests
{
    internal static class SharingNames
    {
        private static readonly Dictionary<string, string> names =
            new Dictionary<string, string>();
        private static bool loaded, dirty;
        private static string PathName { get {
            return Path.Combine(Paths.ConfigPath, "EasyCraftPlayers", "known-names-v1.txt"); } }

        /// <summary>
        /// Blank names, the key's fallback name and the two placeholder labels (any letter case)
        /// are never stored.
        /// </summary>
        internal static bool Real(string key, string name)
        {
            return !string.IsNullOrWhiteSpace(name) &&
                name != SharingRoster.Fallback(key) &&
                !string.Equals(name, "Unnamed player", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(name, "Unknown player", StringComparison.OrdinalIgnoreCase);
        }

        private static void Load()
        {
            if (loaded) return;
            loaded = true;
            // The main file is tried first and the .bak only if reading the main file throws.
            // Entries already read from a failed file stay in the map.
            foreach (string path in new[] { PathName, PathName + ".bak" })
            {
                if (!File.Exists(path)) continue;
                try
                {
                    foreach (string line in File.ReadAllLines(path))
                    {
                        string[] p = line.Split('\t');
                        long v;
                        // Lines that do not have exactly two fields, or that have a non-numeric or
                        // zero key, are skipped.
                        if (p.Length != 2 || !long.TryParse(p[0], out v) || v == 0) continue;
                        string n = ChestBuilder.Clean(Encoding.UTF8.GetString(
                            Convert.FromBase64String(p[1])));
                        if (Real(p[0], n)) names[p[0]] = n;
                    }
                }
                catch (Exception e) { Plugin.Warn("Could not read durable player names", e); continue; }
                break;
            }
        }

        /// <summary>
        /// A stored name wins over the candidate. A real candidate for an unknown key is stored.
        /// The fallback name is returned only when the cleaned candidate is null.
        /// </summary>
        internal static string Resolve(string key, string candidate)
        {
            Load();
            candidate = ChestBuilder.Clean(candidate);
            string existing;
            if (names.TryGetValue(key, out existing))
                return existing;
            if (Real(key, candidate))
            {
                names[key] = candidate;
                dirty = true;
            }
            return candidate ?? SharingRoster.Fallback(key);
        }

        internal static SharePerson[] People()
        {
            Load();
            List<SharePerson> result = new List<SharePerson>();
            foreach (KeyValuePair<string, string> pair in names)
            {
                long character;
                if (long.TryParse(pair.Key, out character) && character != 0)
                    result.Add(new SharePerson { key = pair.Key,
                        character = character, name = pair.Value });
            }
            return result.ToArray();
        }

        /// <summary>
        /// Unlike Resolve, a new real name here overwrites the stored one.
        /// </summary>
        internal static void Observe(string key, string name)
        {
            Load();
            name = ChestBuilder.Clean(name);
            if (!Real(key, name)) return;
            string current;
            if (!names.TryGetValue(key, out current) || current != name)
            {
                names[key] = name;
                dirty = true;
            }
        }

        /// <summary>
        /// Does nothing unless something changed. The data is flushed to disk before the swap; on
        /// failure it warns and leaves dirty set, so a later Save tries again.
        /// </summary>
        internal static void Save()
        {
            if (!dirty) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PathName));
                string temporary = PathName + ".tmp";
                using (FileStream stream = new FileStream(temporary, FileMode.Create,
                    FileAccess.Write, FileShare.None))
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    foreach (KeyValuePair<string, string> pair in names)
                        writer.WriteLine(pair.Key + "\t" +
                            Convert.ToBase64String(Encoding.UTF8.GetBytes(pair.Value)));
                    writer.Flush();
                    stream.Flush(true);
                }
                if (File.Exists(PathName))
                    File.Replace(temporary, PathName, PathName + ".bak");
                else
                    File.Move(temporary, PathName);
                dirty = false;
            }
            catch (Exception e) { Plugin.Warn("Could not save durable player names", e); }
        }

        internal static void Reset()
        {
            Save();
            names.Clear();
            loaded = false;
        }
    }
}
