// Stand-in for the BepInEx loader's Chainloader (BepInEx.Bootstrap): finds the plugin DLLs, adds each
// [BepInPlugin] class as a component of a new GameObject and keeps their PluginInfo.
// Written from the plugin's calls; not the real loader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Sets the folders under the game root (creating the config folder) and forgets loaded plugins.
        public static void Initialize(string gameRoot)
        {
            Paths.GameRootPath = Path.GetFullPath(gameRoot);
            Paths.ConfigPath = Path.Combine(Paths.GameRootPath, "BepInEx", "config");
            Paths.PluginPath = Path.Combine(Paths.GameRootPath, "BepInEx", "plugins");
            Directory.CreateDirectory(Paths.ConfigPath);
            PluginInfos.Clear();
            Logger.ListenToUnity();
        }

        public static void Start()
        {
            Logger.ListenToUnity();
            var found = new List<(Type type, BepInPlugin meta)>();
            var files = Directory.Exists(Paths.PluginPath) ? Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories) : new string[0];
            foreach (var file in files.OrderBy(f => f, StringComparer.Ordinal))
            {
                Type[] types;
                try { types = Load(file).GetTypes(); }
                catch (Exception e) { log.LogError("Could not load " + Path.GetFileName(file) + ": " + e.Message); continue; }
                foreach (var t in types)
                    if (typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() is BepInPlugin meta)
                        found.Add((t, meta));
            }
            foreach (var (type, meta) in found)
            {
                if (PluginInfos.ContainsKey(meta.GUID)) { log.LogWarning("Skipping [" + meta.Name + "]: a plugin with GUID " + meta.GUID + " is already loaded"); continue; }
                var clash = type.GetCustomAttributes<BepInIncompatibility>().FirstOrDefault(i => found.Any(f => f.meta.GUID == i.IncompatibilityGUID));
                if (clash != null) { log.LogError("Could not load [" + meta.Name + "] because it is incompatible with: " + clash.IncompatibilityGUID); continue; }
                log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                try
                {
                    var plugin = (BaseUnityPlugin)new GameObject(meta.Name).AddComponent(type);
                    PluginInfos[meta.GUID] = plugin.Info;
                }
                catch (Exception e) { log.LogError("Error loading [" + meta.Name + "]: " + e); }
            }
        }

        // An assembly of the same name that is loaded, or that the program references, is used as it is.
        static Assembly Load(string file)
        {
            var name = AssemblyName.GetAssemblyName(file);
            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
            if (loaded != null) return loaded;
            try { return Assembly.Load(new AssemblyName(name.Name)); }
            catch (FileNotFoundException) { return Assembly.LoadFrom(file); }
        }
    }
}
