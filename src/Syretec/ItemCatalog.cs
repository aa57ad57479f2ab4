using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Lazily loaded item lookup by id, shared by bundled and runtime-registered items.
    /// </summary>
    public static class ItemCatalog
    {
        private static Dictionary<string, Item> catalog = null;
        private static bool loaded = false;

        public static void EnsureLoaded()
        {
            if (loaded) return;
            // Set before loading so a failure or missing directory is not retried on every lookup;
            // the catalog stays empty instead.
            loaded = true;
            catalog = new Dictionary<string, Item>(StringComparer.Ordinal);

            // Every JSON file in the bundled items directory is read; a file that fails to parse
            // is skipped with an error and the rest still load.
            var itemsDir = Path.Combine(Application.streamingAssetsPath, "Crossplatform", "items");
            if (!Directory.Exists(itemsDir))
            {
                Debug.LogError($"[ItemCatalog] items directory not found at {itemsDir}");
                return;
            }

            // Files are read in directory order; a duplicate id in a later file overwrites the
            // earlier one.
            foreach (var file in Directory.GetFiles(itemsDir, "*.json"))
            {
                try
                {
                    foreach (var item in ParseItems(File.ReadAllText(file)))
                        if (!string.IsNullOrEmpty(item?.id)) catalog[item.id] = item;
                }
                catch (Exception e)
                {
                    Debug.LogError($"[ItemCatalog] Failed to parse {Path.GetFileName(file)}: {e.Message}");
                }
            }
            Debug.Log($"[ItemCatalog] Loaded {catalog.Count} items");
        }

        // Returns null when the id is unknown - callers may treat that as graceful so
        // a bad id in one piece of save data or a spawn config never crashes the game.
        public static Item Get(string id)
        {
            EnsureLoaded();
            // Get triggers loading, so the first call performs file IO.
            return string.IsNullOrEmpty(id) ? null : (catalog.TryGetValue(id, out var item) ? item : null);
        }

        // Runtime registration: custom items land beside the bundled catalog. A later
        // RegisterRuntime with an existing id replaces it.
        public static void RegisterRuntime(Item item)
        {
            // Loads first so a later EnsureLoaded does not wipe runtime items.
            if (string.IsNullOrEmpty(item?.id)) return;
            EnsureLoaded();
            catalog[item.id] = item;
        }

        public static void UnregisterRuntime(string id)
        {
            // Does not force a load; before loading there is nothing to remove.
            if (string.IsNullOrEmpty(id) || catalog == null) return;
            catalog.Remove(id);
        }

        // Enumeration of every catalog item.
        public static IReadOnlyDictionary<string, Item> All
        {
            get { EnsureLoaded(); return catalog; }
        }

        /// <summary>
        /// Resolves an <see cref="ItemEntry"/> to its <see cref="Item"/> catalog record. Returns
        /// the embedded <see cref="ItemEntry.item"/> when present; otherwise falls back to a
        /// catalog lookup by <see cref="ItemEntry.itemKey"/>.
        /// </summary>
        public static Item ResolveItem(ItemEntry entry)
        {
            if (entry == null) return null;
            // An embedded item takes precedence even when itemKey names a different catalog item.
            return entry.item ?? Get(entry.itemKey);
        }

        // Public so the unit test can validate the JSON parses without touching the catalog
        // singleton. EnsureLoaded() routes through this function on Application.streamingAssetsPath.
        public static List<Item> ParseItems(string json)
        {
            // Empty input yields an empty list, not null.
            if (string.IsNullOrEmpty(json)) return new List<Item>();
            var settings = new JsonSerializerSettings
            {
                Converters = { new StringEnumConverter() },
                MissingMemberHandling = MissingMemberHandling.Ignore,
            };
            // Expects an object with an items array; a top-level array throws and the file is
            // skipped by the caller.
            var wrapper = JsonConvert.DeserializeObject<ItemDataWrapper>(json, settings);
            return wrapper?.items ?? new List<Item>();
        }

        [Serializable]
        private class ItemDataWrapper
        {
            public string type;
            public List<Item> items;
        }

        // Seed the catalog directly so it can be exercised in EditMode tests without touching
        // Application.streamingAssetsPath. Marks the catalog loaded so the next EnsureLoaded()
        // call becomes a no-op. The production game-start path is EnsureLoaded() reading the
        // JSON files; this is the equivalent escape hatch for tests only.
        public static void LoadForTest(IEnumerable<Item> items)
        {
            // Replaces any loaded or runtime items entirely.
            catalog = new Dictionary<string, Item>(StringComparer.Ordinal);
            if (items != null)
            {
                foreach (var it in items)
                    if (!string.IsNullOrEmpty(it?.id)) catalog[it.id] = it;
            }
            loaded = true;
        }
    }
}
