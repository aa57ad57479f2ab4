using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Session-scoped store of player-authored items, mirrored into ItemCatalog and runtime
    /// localization text.
    /// </summary>
    public static class CustomItemRegistry
    {
        // Localization key for the display name used when an authored name is missing or blank.
        public const string FallbackNameKey = "lions-labyrinth.customItem.conjuredFallback";

        // Every custom item also becomes a normal ItemCatalog entry, so regular item lookups
        // find it.
        private static readonly Dictionary<string, CustomItemDefinition> defs =
            new Dictionary<string, CustomItemDefinition>();

        public static IReadOnlyDictionary<string, CustomItemDefinition> All => defs;

        public static bool Register(CustomItemDefinition def)
        {
            // The definition id and its item id must match, since the catalog keys by item.id and
            // this registry by def.id.
            if (def?.item == null || string.IsNullOrEmpty(def.id) || def.id != def.item.id)
            {
                Debug.LogWarning("[CustomItemRegistry] Rejected malformed definition");
                return false;
            }
            // Normalized before storing and before localization, so saves and payloads carry the
            // trimmed or fallback name.
            def.name = DisplayName(def.name);
            // Registering an existing id replaces the earlier definition here and in the catalog.
            defs[def.id] = def;
            // Register authored item into the live ItemCatalog so normal lookups work.
            ItemCatalog.RegisterRuntime(def.item);
            // Item names/descriptions can be translated.
            Localization.RegisterRuntimeItemText(def.id, def.name, def.description);
            Debug.Log($"[CustomItemRegistry] Registered custom item '{def.id}' (\"{def.name}\")");
            return true;
        }

        // A missing or blank authored name falls back to the localized placeholder name.
        public static string DisplayName(string authoredName)
        {
            if (!string.IsNullOrWhiteSpace(authoredName)) return authoredName.Trim();
            return global::Syretec.Localization.T(FallbackNameKey);
        }

        // Payload keyed by item id, one flat wire dictionary per definition.
        public static Dictionary<string, object> ToWirePayload()
        {
            var payload = new Dictionary<string, object>();
            foreach (var kv in defs)
                payload[kv.Key] = kv.Value.ToWireDict();
            return payload;
        }

        /// <summary>
        /// A new list of the same definition objects, in dictionary enumeration order.
        /// </summary>
        public static List<CustomItemDefinition> SnapshotForSave()
        {
            var list = new List<CustomItemDefinition>(defs.Count);
            foreach (var kv in defs) list.Add(kv.Value);
            return list;
        }

        public static void RestoreFromSave(List<CustomItemDefinition> saved)
        {
            if (saved == null) return;
            // Each entry goes through Register, so malformed saved definitions are skipped with a
            // warning instead of aborting the restore.
            foreach (var def in saved) Register(def);
        }

        public static void ResetSession()
        {
            // Unregister items from ItemCatalog at session exit so next session starts clean.
            foreach (var id in defs.Keys)
            {
                // A custom item that replaced a bundled catalog entry of the same id removes that
                // entry too, until the catalog reloads.
                ItemCatalog.UnregisterRuntime(id);
                // Localization text is keyed to the item id and dies with it.
                Localization.ClearRuntimeItemText(id);
            }
            // Cleared after the loop, since removing keys while enumerating defs.Keys would throw.
            defs.Clear();
        }

    }
}
