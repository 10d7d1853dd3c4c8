// Stand-in for the BepInEx loader's logging (BepInEx.Logging): log sources print "[Level:Source] message"
// to one writer, and Unity's own log is passed on under the source "Unity Log".
// Written from the plugin's calls; not the real loader.
using System;
using System.IO;

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info }

    public static class Logger
    {
        static bool listening;
        // Where every log line goes; the host may point it elsewhere (plumbing).
        public static TextWriter Output { get; set; } = Console.Out;

        internal static void Write(LogLevel level, string source, object data)
        {
            var writer = Output;
            if (writer == null) return;
            lock (writer) { writer.WriteLine("[" + level + ":" + source + "] " + data); writer.Flush(); }
        }

        internal static void ListenToUnity()
        {
            if (listening) return;
            listening = true;
            UnityEngine.Application.logMessageReceived += (message, stack, type) =>
            {
                Write(LogLevel.Error, "Unity Log", string.IsNullOrEmpty(stack) ? message : message + "\n" + stack);
            };
        }
    }

    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        void Log(LogLevel level, object data) => Logger.Write(level, source, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
