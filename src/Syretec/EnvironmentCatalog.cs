/*
 * Loads a JSON list of environment entries from streaming assets on first use of Entries or
 * TryGet. It keeps them as an ordered list plus a case-insensitive id index. A missing or
 * unreadable file is logged and leaves an empty catalog. That empty result stays cached until
 * Reload clears the state and loads again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace Syretec
{
    [Serializable]
    public class EnvironmentCatalogEntry
    {
        public string Id;
        public string DisplayName;
        public string Description;
    }

    public static class EnvironmentCatalog
    {
        private const string CatalogSubPath = "Crossplatform/environments/environmentCatalog.json";
        private static List<EnvironmentCatalogEntry> entries;
        private static Dictionary<string, EnvironmentCatalogEntry> byId;
        private static bool initialized;

        private static void EnsureLoaded()
        {
            // Once set, the file is not read again until Reload, even after a failed load.
            if (initialized) return;

            try
            {
                var path = Path.Combine(Application.streamingAssetsPath, CatalogSubPath);
                var loaded = new List<EnvironmentCatalogEntry>();
                if (File.Exists(path))
                {
                    var file = JsonConvert.DeserializeObject<CatalogFile>(File.ReadAllText(path));
                    if (file?.Environments != null)
                    {
                        foreach (var entry in file.Environments)
                        {
                            // Entries that are null or have a blank Id are skipped, so every
                            // indexed entry has a usable key.
                            if (entry != null && !string.IsNullOrWhiteSpace(entry.Id))
                                loaded.Add(entry);
                        }
                    }
                }
                else
                {
                    Debug.LogError($"[EnvironmentCatalog] Catalog not found at: {path}");
                }

                entries = loaded;
                byId = new Dictionary<string, EnvironmentCatalogEntry>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in loaded)
                    byId[entry.Id] = entry;
                initialized = true;
            }
            catch (Exception e)
            {
                Debug.LogError($"[EnvironmentCatalog] Failed to load catalog: {e}");
                entries = new List<EnvironmentCatalogEntry>();
                byId = new Dictionary<string, EnvironmentCatalogEntry>(StringComparer.OrdinalIgnoreCase);
                // Marked loaded even on failure, so a broken file is reported once rather than on
                // every lookup.
                initialized = true;
            }
        }

        public static IReadOnlyList<EnvironmentCatalogEntry> Entries
        {
            // Returns the same cached list each call until Reload replaces it.
            get { EnsureLoaded(); return entries; }
        }

        public static bool TryGet(string environmentId, out EnvironmentCatalogEntry entry)
        {
            entry = null;
            // Blank ids fail without triggering a load, and other ids are trimmed before the
            // case-insensitive lookup.
            if (string.IsNullOrWhiteSpace(environmentId)) return false;
            EnsureLoaded();
            return byId.TryGetValue(environmentId.Trim(), out entry);
        }

        public static void Reload()
        {
            // Clears all three fields so EnsureLoaded rebuilds everything from the file at once.
            initialized = false;
            entries = null;
            byId = null;
            EnsureLoaded();
        }

        [Serializable]
        private class CatalogFile
        {
            /// <summary>
            /// Filled from the file's top-level Environments array.
            /// </summary>
            public List<EnvironmentCatalogEntry> Environments;
        }
    }
}
