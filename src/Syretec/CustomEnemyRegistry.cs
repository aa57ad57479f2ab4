using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// A player-drawn creature added to the session.
    /// </summary>
    [System.Serializable]
    public class CustomEnemyDefinition
    {
        public string id;          // creature id
        public string name;        // the player's title for the creature
        public string drawingUrl;  // URL of the creature drawing
        public string playerId;    // submitter's player id
    }

    /// <summary>
    /// Session-scoped catalog of creatures that don't live in Resources.
    /// </summary>
    public static class CustomEnemyRegistry
    {
        /// <summary>
        /// Static and session-wide; it persists until ResetSession and is not thread-safe.
        /// </summary>
        private static readonly List<CustomEnemyDefinition> defs = new List<CustomEnemyDefinition>();

        public static IReadOnlyList<CustomEnemyDefinition> All => defs;
        public static int Count => defs.Count;

        public static bool TryGet(string id, out CustomEnemyDefinition def)
        {
            // A null or empty id always misses. Lookup is a linear scan.
            def = string.IsNullOrEmpty(id) ? null : defs.Find(d => d.id == id);
            return def != null;
        }

        /// <summary>Add or refresh (same id replaces — new name/drawing).</summary>
        public static bool Register(CustomEnemyDefinition def)
        {
            if (string.IsNullOrEmpty(def?.id) || string.IsNullOrEmpty(def.drawingUrl))
            {
                Debug.LogWarning("[CustomEnemyRegistry] Rejected malformed definition");
                return false;
            }
            // The replacement keeps its list position, so the All order stays stable across
            // refreshes.
            int existing = defs.FindIndex(d => d.id == def.id);
            if (existing >= 0) defs[existing] = def;
            else defs.Add(def);
            Debug.Log($"[CustomEnemyRegistry] Registered creature '{def.id}' (\"{def.name}\")");
            return true;
        }

        /// <summary>
        /// Saved-run snapshot of the session set. A copy, so later Register
        /// calls can't mutate the save.
        /// </summary>
        public static List<CustomEnemyDefinition> SnapshotForSave()
        {
            // A shallow copy: the list is new, but the definition objects are shared with the
            // registry.
            return new List<CustomEnemyDefinition>(defs);
        }

        /// <summary>Load a save's set (additive; same-id refreshes in place).</summary>
        public static void RestoreFromSave(List<CustomEnemyDefinition> saved)
        {
            if (saved == null) return;
            // Malformed entries are dropped one by one with a warning and do not abort the
            // restore.
            foreach (var def in saved) Register(def);
        }

        /// <summary>Session reset: clears every registered creature.</summary>
        public static void ResetSession()
        {
            defs.Clear();
        }
    }
}
