/*
 * Loads action definitions from actions.json in streaming assets into static caches on first use
 * by any public accessor. EnsureLoaded deserializes the file, fills missing fields, builds an
 * id-to-definition map and a list of universal ids, then overwrites labels and descriptions from
 * Localization and subscribes to locale changes so they are rewritten again. Reload unsubscribes,
 * clears the caches and loads again, while Cleanup only unsubscribes. A missing file or a failed
 * load still marks the catalog initialized with empty data, so it is not re-read until Reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Syretec
{
    // --------------------
    // Action catalog
    // --------------------
    public static class ActionCatalog
    {
        /// <summary>
        /// Root shape of actions.json: a type string plus the items array, with unknown JSON
        /// members ignored by the serializer settings.
        /// </summary>
        [System.Serializable]
        private class ActionsJson { public string type; public List<ActionDefinition> items; }

        private static Dictionary<string, ActionDefinition> idToDefinition;
        private static List<string> universalActionIds; // action ids that should be offered to every unit
        /// <summary>
        /// Set on every exit path of EnsureLoaded, including failures, so later calls return the
        /// cached result without touching the disk.
        /// </summary>
        private static bool initialized;

        private static void EnsureLoaded()
        {
            if (initialized) return;

            try
            {
                string path = Path.Combine(Application.streamingAssetsPath, "Crossplatform/actions/actions.json");
                if (!File.Exists(path))
                {
                    Debug.LogError("[ActionCatalog] actions.json not found at: " + path);
                    idToDefinition = new Dictionary<string, ActionDefinition>();
                    initialized = true;
                    return;
                }

                string json = File.ReadAllText(path);
                // StringEnumConverter lets enum fields in the JSON be written as names instead of
                // numbers.
                var settings = new JsonSerializerSettings
                {
                    Converters = { new StringEnumConverter() },
                    MissingMemberHandling = MissingMemberHandling.Ignore,
                    NullValueHandling = NullValueHandling.Include
                };

                var root = JsonConvert.DeserializeObject<ActionsJson>(json, settings);
                var list = root != null && root.items != null ? root.items : new List<ActionDefinition>();

                // Defaults
                for (int i = 0; i < list.Count; i++)
                {
                    var a = list[i];
                    // Entries with no id are skipped here and left out of both caches below.
                    if (a == null || string.IsNullOrEmpty(a.id)) continue;
                    if (string.IsNullOrEmpty(a.label)) a.label = a.id;
                    if (string.IsNullOrEmpty(a.description)) a.description = "";
                    if (a.steps == null) a.steps = new List<ActionStep>();
                }

                // Duplicate ids keep the last entry, so if "dash" appears twice the second
                // definition wins.
                idToDefinition = list
                    .Where(a => a != null && !string.IsNullOrEmpty(a.id))
                    .GroupBy(a => a.id)
                    .ToDictionary(g => g.Key, g => g.Last());

                // Built from every entry, so an id counts as universal if any of its duplicates
                // sets the flag, and Distinct keeps one copy.
                universalActionIds = list
                    .Where(a => a != null && !string.IsNullOrEmpty(a.id) && a.universal)
                    .Select(a => a.id)
                    .Distinct()
                    .ToList();

                initialized = true;
                Debug.Log($"[ActionCatalog] Loaded {idToDefinition.Count} actions from {path}");
                // Labels from the JSON or the id fallback above are replaced by localized text
                // straight away, before any locale change.
                ApplyLocalizedLabels();
                Localization.OnLocaleChanged += ApplyLocalizedLabels;
            }
            catch (Exception e)
            {
                Debug.LogError("[ActionCatalog] Failed to load actions.json: " + e);
                idToDefinition = new Dictionary<string, ActionDefinition>();
                universalActionIds = new List<string>();
                initialized = true;
            }
        }

        private static void ApplyLocalizedLabels()
        {
            if (idToDefinition == null) return;
            foreach (var kv in idToDefinition)
            {
                // Writes into the shared definition objects, so anyone already holding one of them
                // sees the new text.
                kv.Value.label = Localization.TActionName(kv.Key);
                kv.Value.description = Localization.TActionDescription(kv.Key);
            }
        }

        /// <summary>
        /// Releases the locale-change subscription.
        /// </summary>
        public static void Cleanup()
        {
            Localization.OnLocaleChanged -= ApplyLocalizedLabels;
        }

        /// <summary>
        /// Drops all cached data and re-reads actions.json from disk.
        /// </summary>
        public static void Reload()
        {
            // Unsubscribing first means EnsureLoaded's resubscribe leaves exactly one handler,
            // however many reloads run.
            Localization.OnLocaleChanged -= ApplyLocalizedLabels;
            initialized = false;
            idToDefinition = null;
            universalActionIds = null;
            EnsureLoaded();
        }

        public static string GetLocalizedLabel(string id) => Localization.TActionName(id);

        public static string GetLocalizedDescription(string id) => Localization.TActionDescription(id);

        public static ActionDefinition Get(string id)
        {
            EnsureLoaded();
            // An unknown id gives null; id must not be null, because a Dictionary lookup rejects a
            // null key.
            return idToDefinition != null && idToDefinition.TryGetValue(id, out var def) ? def : null;
        }

        /// <summary>
        /// How many action picks this action occupies in a unit's two-slot loadout. Reads
        /// ActionDefinition.PickCost (defaults to 1). Pass a null/empty id for empty slots.
        /// </summary>
        public static int GetPickCost(string id)
        {
            var def = string.IsNullOrEmpty(id) ? null : Get(id);
            // A missing definition costs one pick, the same as an empty slot.
            return def == null ? 1 : def.PickCost;
        }

        /// <summary>
        /// Read-only mapping of id -> ActionDefinition.
        /// </summary>
        public static IReadOnlyDictionary<string, ActionDefinition> All
        {
            get { EnsureLoaded(); return idToDefinition; }
        }

        public static IReadOnlyList<string> UniversalActionIds
        {
            // The cast lets ?? pick an empty array when the list was never built, as when the file
            // is missing.
            get { EnsureLoaded(); return (IReadOnlyList<string>)universalActionIds ?? Array.Empty<string>(); }
        }
    }
}
