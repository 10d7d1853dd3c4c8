// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUISkin, Event, Matrix4x4, Texture2D).
// Labels and buttons are recorded per frame; a button returns true for a click the host queued.
// Written from the plugin's calls; not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold }
    public enum EventType { MouseDown, ScrollWheel, Repaint, Used }

    public sealed class Event
    {
        public static Event current { get; internal set; } = new Event();
        public EventType type { get; set; } = EventType.Repaint;
        public void Use() => type = EventType.Used;
    }

    public struct Matrix4x4
    {
        // Translation, rotation and scale, which is all the plugin composes.
        Vector3 translation, scale; Quaternion rotation;
        internal static Matrix4x4 identity => TRS(Vector3.zero, Quaternion.identity, Vector3.one);
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4 { translation = pos, rotation = q, scale = s };
        public override string ToString() => $"T{translation} R({rotation.x:F2}, {rotation.y:F2}, {rotation.z:F2}, {rotation.w:F2}) S{scale}";
    }

    public class Texture : Object { }
    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        public static Texture2D whiteTexture => white ??= new Texture2D { name = "white" };
    }

    public sealed class GUIStyleState { public Color textColor = Color.black; }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { normal = { textColor = Color.white } };
        public GUIStyle button { get; } = new GUIStyle { normal = { textColor = Color.white } };
    }

    public static class GUI
    {
        internal static readonly List<StandInDrawn> drawn = new List<StandInDrawn>();
        internal static readonly List<string> clicks = new List<string>();
        static int groups;
        public static GUISkin skin { get; } = new GUISkin();
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        internal static void BeginFrame()
        {
            drawn.Clear();
            enabled = true; color = Color.white; matrix = Matrix4x4.identity; groups = 0;
        }
        /// <summary>
        /// This stub calls OnGUI once per frame with a fresh Repaint event, while Unity calls it
        /// several times a frame: for layout, for repaint and for each input event.
        /// </summary>
        internal static void Run(MonoBehaviour b)
        {
            if (MonoBehaviour.Hook(b.GetType(), "OnGUI") == null) return;
            Event.current = new Event();
            b.Call("OnGUI");
        }

        public static void Label(Rect position, string text, GUIStyle style) => drawn.Add(new StandInDrawn("Label", text ?? "", enabled));
        /// <summary>
        /// Position and style are ignored, and a queued click matches by text alone, so the first
        /// button drawn with that text takes it, while Unity tests the mouse against the rect.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            text ??= "";
            drawn.Add(new StandInDrawn("Button", text, enabled));
            if (!enabled) return false;
            int i = clicks.IndexOf(text);
            if (i < 0) return false;
            clicks.RemoveAt(i);
            return true;
        }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void BeginGroup(Rect position) => groups++;
        public static void EndGroup() { if (--groups < 0) throw new InvalidOperationException("EndGroup without BeginGroup"); }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { groups++; return scrollPosition; }
        public static void EndScrollView() => EndGroup();
    }
}
