// Stand-in for Unity's JsonUtility: (de)serialises public fields, handing on to System.Text.Json.
// Written from the plugin's calls; not the real engine.
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions compact = new JsonSerializerOptions { IncludeFields = true };
        static readonly JsonSerializerOptions pretty = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? pretty : compact);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, compact);
    }
}
