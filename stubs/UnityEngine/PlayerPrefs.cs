// Stand-in for the Unity engine: PlayerPrefs, kept in a JSON file under Application.persistentDataPath.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public partial class PlayerPrefsException : Exception
    {
        public PlayerPrefsException(string error) : base(error) { }
    }

    public partial class PlayerPrefs
    {
        private static readonly object s_Lock = new object();
        private static Dictionary<string, object> s_Values;

        /// <summary>
        /// Unity keeps these values in platform storage (the registry on Windows, a plist on
        /// macOS). This stub keeps them in one JSON file and writes it only on Save.
        /// </summary>
        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Dictionary<string, object> Values
        {
            get
            {
                if (s_Values != null) return s_Values;
                s_Values = new Dictionary<string, object>();
                try
                {
                    string p = FilePath;
                    if (File.Exists(p))
                    {
                        JObject o = JObject.Parse(File.ReadAllText(p));
                        foreach (var kv in o)
                        {
                            switch (kv.Value.Type)
                            {
                                case JTokenType.Integer: s_Values[kv.Key] = (int)(long)kv.Value; break;
                                case JTokenType.Float: s_Values[kv.Key] = (float)(double)kv.Value; break;
                                default: s_Values[kv.Key] = (string)kv.Value; break;
                            }
                        }
                    }
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not read saved values: " + e.Message); }
                return s_Values;
            }
        }

        public static void SetInt(string key, int value) { lock (s_Lock) Values[key] = value; }
        public static void SetFloat(string key, float value) { lock (s_Lock) Values[key] = value; }
        public static void SetString(string key, string value) { lock (s_Lock) Values[key] = value ?? ""; }

        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) { lock (s_Lock) return Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue; }
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) { lock (s_Lock) return Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue; }
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) { lock (s_Lock) return Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue; }

        public static bool HasKey(string key) { lock (s_Lock) return Values.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (s_Lock) Values.Remove(key); }
        public static void DeleteAll() { lock (s_Lock) Values.Clear(); }

        public static void Save()
        {
            lock (s_Lock)
            {
                if (s_Values == null) return;
                try
                {
                    var o = new JObject();
                    foreach (var kv in Values)
                        o[kv.Key] = kv.Value is int i ? new JValue(i) : kv.Value is float f ? new JValue((double)f) : new JValue((string)kv.Value);
                    string p = FilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(p));
                    File.WriteAllText(p, o.ToString(Formatting.Indented));
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not save: " + e.Message); }
            }
        }

        internal static void ResetCache() { lock (s_Lock) s_Values = null; }
    }
}
