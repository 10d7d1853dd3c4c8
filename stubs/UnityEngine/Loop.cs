// Stand-in for the Unity engine's player loop, clock, screen and log: StandInLoop (host plumbing that runs
// frames), Time, Screen, Cursor, Application and Debug. Written from the plugin's calls; not the real engine.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public readonly record struct StandInDrawn(string Kind, string Text, bool Enabled);

    public static class StandInLoop
    {
        public const float FrameSeconds = 1f / 30f;
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        internal static bool InFrame;

        public static IReadOnlyList<StandInDrawn> Drawn => GUI.drawn.ToArray();

        // Destroys every object without callbacks and puts input, GUI and cursor back to the start. The clock and
        // frame count run on, as they do for the whole process: the plugin's statics outlive a game in one process
        // and keep times (e.g. an input block until a moment) that a clock set back to 0 would make last on.
        public static void Reset()
        {
            foreach (var go in GameObject.all.ToArray()) go.DropSilently();
            GameObject.all.Clear(); behaviours.Clear(); destroyQueue.Clear(); InFrame = false;
            Time.deltaTime = Time.unscaledDeltaTime = 0;
            InputState.Clear();
            GUI.drawn.Clear(); GUI.clicks.Clear();
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        }

        public static void Frame()
        {
            if (InFrame) throw new InvalidOperationException("StandInLoop.Frame is already running");
            InFrame = true;
            try
            {
                Time.frameCount++;
                Time.deltaTime = Time.unscaledDeltaTime = FrameSeconds;
                Time.time += FrameSeconds; Time.unscaledTime += FrameSeconds;
                InputState.BeginFrame();
                behaviours.RemoveAll(b => b.destroyed);
                foreach (var b in Live()) if (!b.started) { b.started = true; b.Call("Start"); }
                foreach (var b in Live()) if (b.started) b.Call("Update");
                foreach (var b in behaviours.ToArray())
                    foreach (var r in b.routines.ToArray())
                        if (!r.done && !b.destroyed && !r.Step()) b.routines.Remove(r);
                foreach (var b in Live()) if (b.started) b.Call("LateUpdate");
                try { UI.ClipperRegistry.Cull(); } catch (Exception e) { Debug.LogException(e); }
                GUI.BeginFrame();
                foreach (var b in Live()) GUI.Run(b);
                GUI.clicks.Clear();
                for (int i = 0; i < destroyQueue.Count; i++) destroyQueue[i].DestroyNow();
                destroyQueue.Clear();
            }
            finally { InputState.EndFrame(); InFrame = false; }
        }
        static IEnumerable<MonoBehaviour> Live() => behaviours.ToArray().Where(b => !b.destroyed && b.isActiveAndEnabled);

        public static void Press(params Key[] keys) { foreach (var k in keys) InputState.Next.Add(InputState.Id(k)); }
        public static void PressPad(params string[] buttons)
        {
            foreach (var b in buttons)
            {
                var name = Gamepad.ButtonNames.FirstOrDefault(n => string.Equals(n, b, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException("Unknown pad button: " + b + " (use " + string.Join(", ", Gamepad.ButtonNames) + ")");
                InputState.Next.Add("pad:" + name);
                InputState.padConnected = true;
            }
        }
        public static void QueueClick(string text) => GUI.clicks.Add(text);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
        public static Rect safeArea => new Rect(0, 0, width, height);
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public enum LogType { Exception }

    public static class Application
    {
        public static bool isFocused => true;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        // The loader listens here; without a listener the message goes to standard output.
        public static event LogCallback logMessageReceived;
        internal static void Log(string message, string stack, LogType type)
        {
            var handler = logMessageReceived;
            if (handler != null) handler(message, stack, type); else System.Console.WriteLine(message);
        }
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Application.Log(e.GetType().FullName + ": " + e.Message, e.StackTrace ?? "", LogType.Exception);
    }
}
