/*
 * Converts a DungeonLayout to JSON and back, and saves or loads it as a file. Sections carry only
 * their RoomId strings on the wire, since RoomDef is not serialized. After parsing,
 * ResolveRoomDefs matches those ids against a room catalog supplied by the caller to restore the
 * def objects. Both directions use camel-case names, write enums as strings and omit nulls, so
 * saved text and parser agree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Serializes and deserializes DungeonLayout to/from JSON.
    /// DungeonRoomDef references stored as RoomId strings, resolved via catalog on load.
    /// </summary>
    public static class DungeonLayoutSerializer
    {
        /// <summary>
        /// Used only by FromJson, where the indentation setting has no effect.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = FirebaseDictSerializer.CamelCasePropertiesResolver,
            Converters = { new StringEnumConverter() },
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore
        };

        public static string ToJson(DungeonLayout layout, bool pretty = true)
        {
            // Built on each call instead of reusing Settings, so the pretty flag can choose
            // indented or single-line output while the naming and enum rules stay the same.
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                ContractResolver = FirebaseDictSerializer.CamelCasePropertiesResolver,
                Converters = { new StringEnumConverter() },
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = pretty ? Formatting.Indented : Formatting.None
            };
            return JsonConvert.SerializeObject(layout, settings);
        }

        public static DungeonLayout FromJson(string json, List<DungeonRoomDef> roomCatalog)
        {
            DungeonLayout layout = JsonConvert.DeserializeObject<DungeonLayout>(json, Settings);
            // Text such as "null" deserializes to null, which is returned before any room
            // resolution.
            if (layout == null) return null;

            ResolveRoomDefs(layout, roomCatalog);
            return layout;
        }

        public static void SaveToFile(DungeonLayout layout, string path)
        {
            string dir = Path.GetDirectoryName(path);
            // A bare file name yields an empty directory, so nothing is created.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            string json = ToJson(layout);
            // Replaces any existing file at path.
            File.WriteAllText(path, json);
            Debug.Log($"[DungeonLayoutSerializer] Saved layout to {path}");
        }

        public static DungeonLayout LoadFromFile(string path, List<DungeonRoomDef> roomCatalog)
        {
            if (!File.Exists(path))
            {
                Debug.LogError($"[DungeonLayoutSerializer] File not found: {path}");
                return null;
            }

            string json = File.ReadAllText(path);
            DungeonLayout layout = FromJson(json, roomCatalog);
            Debug.Log($"[DungeonLayoutSerializer] Loaded layout from {path} ({layout.Sections.Count} sections)");
            return layout;
        }

        private static void ResolveRoomDefs(DungeonLayout layout, List<DungeonRoomDef> roomCatalog)
        {
            Dictionary<string, DungeonRoomDef> catalogLookup = new Dictionary<string, DungeonRoomDef>();
            // The catalog must not be null. If two defs share a RoomId, the later one wins.
            foreach (DungeonRoomDef def in roomCatalog)
            {
                catalogLookup[def.RoomId] = def;
            }

            foreach (DungeonSection section in layout.Sections.Values)
            {
                // Sections with no room id keep the Type they were loaded with.
                if (string.IsNullOrEmpty(section.RoomId)) continue;

                if (catalogLookup.TryGetValue(section.RoomId, out DungeonRoomDef def))
                {
                    section.RoomDef = def;
                    // A resolved id forces the section to Room, whatever type was saved.
                    section.Type = SectionType.Room;
                }
                else
                {
                    // RoomDef stays null but the id is kept, so RoomId still reports it and a
                    // later save writes it back.
                    Debug.LogWarning($"[DungeonLayoutSerializer] Room '{section.RoomId}' in section '{section.Id}' not found in catalog");
                }
            }
        }
    }
}
