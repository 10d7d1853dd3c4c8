// Stand-in for the BepInEx loader's logging (BepInEx.Logging): log sources print "[Level:Source] message"
// to one writer, and Unity's own log is passed on under the source "Unity Log".
// Written from the plugin's calls; not the real loader.
using System;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Error = 2, Warning = 4, Message = 8, Info = 16 }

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
                var level = type == UnityEngine.LogType.Warning ? LogLevel.Warning : type == UnityEngine.LogType.Log ? LogLevel.Info : LogLevel.Error;
                Write(level, "Unity Log", type == UnityEngine.LogType.Exception && !string.IsNullOrEmpty(stack) ? message + "\n" + stack : message);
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
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
