/*
 * Lazily loads combatant definitions from a JSON file in StreamingAssets into a static dictionary
 * keyed by entry id. It answers lookups for stats, per-level action lists, looks, voices and
 * selection-screen filtering. Public accessors reach EnsureLoaded directly or through
 * GetBaseStats, and it reads the file only once. A missing file or parse failure leaves an empty
 * dictionary but still marks the catalog loaded, so lookups return null or empty results until
 * Reload. GetBase and GetBaseByCombatantId build CombatantModel instances, either seeded from an
 * entry or from a fixed ten-hp fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Loads base combatant data from CombatantCatalog.json in StreamingAssets.
    /// Stats come from the JSON "items" array only; there is no hardcoded character list.
    /// </summary>
    public static class CombatantCatalog
    {
        /// <summary>
        /// Keyed by each entry's id string. When ids repeat in the JSON, the later row wins.
        /// </summary>
        private static Dictionary<string, CombatantCatalogEntry> idToStats;
        /// <summary>
        /// Set to true even after a failed load, so failures are not retried until Reload clears
        /// it.
        /// </summary>
        private static bool initialized;
        /// <summary>
        /// Counts every load attempt, including failed ones, test loads and reloads.
        /// </summary>
        private static int loads;

        /// <summary>Number of times the catalog file was read/parsed.</summary>
        public static int Loads
        {
            // Reading this triggers a load if none has happened yet, so the first read returns at
            // least 1.
            get
            {
                EnsureLoaded();
                return loads;
            }
        }

        private static void EnsureLoaded()
        {
            if (initialized)
                return;
            // Counted before the read, so a missing file or an exception still increments it.
            loads++;

            try
            {
                // Path.Combine appends the forward-slash relative path under the platform's
                // StreamingAssets folder.
                string path = Path.Combine(Application.streamingAssetsPath, "Crossplatform/combatants/CombatantCatalog.json");
                if (!File.Exists(path))
                {
                    Debug.LogError($"[CombatantCatalog] CombatantCatalog.json not found at: {path}");
                    idToStats = new Dictionary<string, CombatantCatalogEntry>();
                    initialized = true;
                    return;
                }

                string json = File.ReadAllText(path);
                idToStats = Parse(json);
                Debug.Log($"[CombatantCatalog] Loaded {idToStats.Count} combatant definitions.");
                initialized = true;
            }
            catch (Exception e)
            {
                // Any exception, from I/O or JSON parsing, produces the same empty but initialized
                // catalog as a missing file.
                Debug.LogError($"[CombatantCatalog] Failed to load CombatantCatalog.json: {e}");
                idToStats = new Dictionary<string, CombatantCatalogEntry>();
                initialized = true;
            }
        }

        [Serializable]
        private class CombatantsJson
        {
            public string type;
            public List<CombatantCatalogEntry> items;
        }

        private static Dictionary<string, CombatantCatalogEntry> Parse(string json)
        {
            // StringEnumConverter lets enum fields such as characterId be written as names.
            // Unknown JSON members are ignored rather than failing the parse.
            var settings = new JsonSerializerSettings
            {
                Converters = { new StringEnumConverter() },
                MissingMemberHandling = MissingMemberHandling.Ignore,
                NullValueHandling = NullValueHandling.Include,
            };
            var data = JsonConvert.DeserializeObject<CombatantsJson>(json, settings);
            // A null document or a missing items array yields an empty catalog.
            var items = data?.items ?? new List<CombatantCatalogEntry>();
            var result = new Dictionary<string, CombatantCatalogEntry>();

            foreach (var entry in items)
            {
                // Rows without an id are dropped.
                if (string.IsNullOrEmpty(entry.id))
                    continue;
                // Only the row whose id is "None" may keep CharacterId.None. Any other row left at
                // None becomes Ghost, so a row "Foo" with characterId None is stored as Ghost.
                if (entry.id == "None")
                    entry.characterId = CharacterId.None;
                else if (entry.characterId == CharacterId.None)
                    entry.characterId = CharacterId.Ghost;
                result[entry.id] = entry;
            }

            return result;
        }

        /// <summary>
        /// Loads catalog entries from a JSON string and marks the catalog as initialized.
        /// Intended for EditMode tests only — resets idToStats without reading from disk.
        /// </summary>
        internal static void LoadForTest(string json)
        {
            // Also bumps the load counter, so tests see it the same way as a disk load.
            loads++;
            idToStats = Parse(json);
            initialized = true;
        }

        /// <summary>
        /// A null id, or one not in the catalog, returns null and logs a warning unless suppressed.
        /// </summary>
        public static CombatantCatalogEntry GetBaseStats(string id, bool suppressMissingWarning = false)
        {
            EnsureLoaded();
            if (id != null && idToStats.TryGetValue(id, out var stats))
                return stats;
            if (!suppressMissingWarning)
                Debug.LogWarning($"[CombatantCatalog] No stats found for character: {id}");
            return null;
        }

        /// <summary>
        /// The enum name is used as the entry id, so this finds a row only when its id matches the
        /// enum name exactly.
        /// </summary>
        public static CombatantCatalogEntry GetBaseStats(CharacterId characterId)
        {
            return GetBaseStats(characterId.ToString());
        }

        public static IReadOnlyList<CombatantCatalogEntry> GetAll()
        {
            EnsureLoaded();
            // Returns a new list in the dictionary's enumeration order.
            return idToStats.Values.ToList();
        }

        /// <summary>
        /// Characters shown in selection screens: excludes record labels, <see cref="CharacterId.None"/>, and hidden catalog rows.
        /// </summary>
        public static IReadOnlyList<CombatantCatalogEntry> GetSelectableCharacters()
        {
            EnsureLoaded();
            return idToStats.Values
                .Where(c => !IsUtilityRow(c) && !CharacterIdSets.Hidden.Contains(c.characterId))
                .ToList();
        }

        /// <summary>
        /// Matches utility rows by comparing the entry id with utility enum names, not by
        /// characterId.
        /// </summary>
        private static bool IsUtilityRow(CombatantCatalogEntry entry)
        {
            return CharacterIdSets.Utility.Any(utility => utility.ToString() == entry.id);
        }

        /// <summary>
        /// Same filtering as character select for the main list (roster, sorting, etc.).
        /// </summary>
        public static string[] GetSelectableCombatantIds()
        {
            return GetSelectableCharacters().Select(c => c.id).ToArray();
        }

        public static CharacterId GetCharacterIdForCombatant(string combatantId)
        {
            // Applies the same None/Ghost normalization as Parse. Empty or unknown ids map to
            // Ghost, and unknown ones also log a missing-stats warning.
            if (string.IsNullOrEmpty(combatantId))
                return CharacterId.Ghost;
            var entry = GetBaseStats(combatantId);
            if (entry == null) return CharacterId.Ghost;
            if (entry.id == "None") return CharacterId.None;
            if (entry.characterId == CharacterId.None) return CharacterId.Ghost;
            return entry.characterId;
        }

        public static bool RequiresUnlock(CharacterId characterId)
        {
            // The warning is suppressed, and a missing row counts as not requiring unlock.
            return GetBaseStats(characterId.ToString(), suppressMissingWarning: true)?.requiresUnlock ?? false;
        }

        public static AuthoredCharacterLook GetAuthoredLookForCombatant(string combatantId)
        {
            if (string.IsNullOrEmpty(combatantId))
                return null;
            var entry = GetBaseStats(combatantId, suppressMissingWarning: true);
            var look = entry?.authoredLook;
            // An authored look that reports IsEmpty is returned as null, the same as having none.
            return look != null && !look.IsEmpty ? look : null;
        }

        public static InworldVoiceSettings GetVoice(CharacterId rig)
        {
            return GetBaseStats(rig.ToString(), suppressMissingWarning: true)?.voice;
        }

        public static bool HasSkillProficiency(CharacterId characterId, Skill skill)
        {
            return GetBaseStats(characterId)?.HasSkillProficiency(skill) ?? false;
        }

        public static List<string> GetProficiencyPool(CharacterId characterId)
        {
            var entry = GetBaseStats(characterId);
            if (entry?.skillProficiencies == null)
                return new List<string>();
            // The list is copied, so callers can change it without altering the catalog entry.
            return new List<string>(entry.skillProficiencies);
        }

        public static List<string> GetStartingDeck(CharacterId characterId)
        {
            return GetBaseStats(characterId)?.GetStartingDeck() ?? new List<string>();
        }

        public static List<string> GetActionsAtLevel(CharacterId characterId, int level)
        {
            return GetBaseStats(characterId)?.GetActionsAtLevel(level) ?? new List<string>();
        }

        public static List<string> GetActionsUpToLevel(CharacterId characterId, int level)
        {
            return GetBaseStats(characterId)?.GetActionsUpToLevel(level) ?? new List<string>();
        }

        public static int GetMaxLevel(CharacterId characterId)
        {
            return GetBaseStats(characterId)?.GetMaxLevel() ?? 0;
        }

        /// <summary>
        /// Returns all actions through the specified level, including starting deck and all leveled actions.
        /// </summary>
        public static List<string> GetActionsThroughLevel(CharacterId characterId, int maxLevel)
        {
            // Concatenates every level from 0 through maxLevel inclusive and keeps duplicates. For
            // example, maxLevel 2 combines levels 0, 1 and 2, and a negative maxLevel gives an
            // empty list.
            var entry = GetBaseStats(characterId);
            if (entry == null)
                return new List<string>();

            var allActions = new List<string>();
            for (int level = 0; level <= maxLevel; level++)
            {
                var actionsAtLevel = entry.GetActionsAtLevel(level);
                allActions.AddRange(actionsAtLevel);
            }
            return allActions;
        }

        /// <summary>
        /// Returns all actions up to the character's max authored level.
        /// </summary>
        public static List<string> GetAllActions(CharacterId characterId)
        {
            var entry = GetBaseStats(characterId);
            if (entry == null)
                return new List<string>();
            return GetActionsThroughLevel(characterId, entry.GetMaxLevel());
        }

        /// <summary>
        /// Builds the union of actions for every row that shares <paramref name="visual"/>
        /// (<see cref="CombatantCatalogEntry.characterId"/>), as seen at each row's max authored level.
        /// </summary>
        public static List<string> GetAllActionsForVisual(CharacterId visual)
        {
            // Duplicate action ids across rows and levels are kept only at their first appearance,
            // compared ordinally, and empty ids are dropped. The order follows dictionary
            // enumeration, then level.
            EnsureLoaded();
            var ordered = new List<string>();
            if (visual == CharacterId.None)
                return ordered;

            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var row in idToStats.Values)
            {
                if (row == null || row.characterId != visual)
                    continue;
                int maxLvl = row.GetMaxLevel();
                for (int lvl = 0; lvl <= maxLvl; lvl++)
                {
                    foreach (var aid in row.GetActionsAtLevel(lvl))
                    {
                        if (string.IsNullOrEmpty(aid) || !seen.Add(aid))
                            continue;
                        ordered.Add(aid);
                    }
                }
            }

            return ordered;
        }

        public static CombatantModel GetBase(CharacterId characterId)
        {
            return GetBase(characterId, Team.Players);
        }

        public static CombatantModel GetBase(CharacterId characterId, Team team)
        {
            // A missing row falls through to the hardcoded fallback. That fallback skips
            // SeedFromDefinition, so it has no baseStats and a fixed five-card deck.
            var def = GetBaseStats(characterId);
            if (def != null)
            {
                return SeedFromDefinition(new CombatantModel
                {
                    Character = characterId,
                    Name = def.id,
                    Id = def.id,
                    team = team,
                    availableActions = def.GetStartingDeck(),
                }, def);
            }
            var fallback = new CombatantModel
            {
                Character = characterId,
                Name = characterId.ToString(),
                Id = characterId.ToString(),
                maxHp = 10,
                hp = 10,
                baseSpeed = 1,
                team = team,
                availableActions = new List<string> { "Strike", "Strike", "Defend", "Defend", "Stab" }
            };
            return fallback;
        }

        private static CombatantModel SeedFromDefinition(CombatantModel model, CombatantCatalogEntry def)
        {
            // RecomputeEffective must run before hp is set, so the combatant starts at the
            // recomputed max hp. Proficiencies start empty rather than copied from the entry.
            model.baseStats = def.ToCharacterStats();
            model.skillProficiencies = new List<string>();
            model.RecomputeEffective();
            model.hp = model.maxHp;
            return model;
        }

        /// <summary>
        /// Resets the catalog to force a reload from JSON. Useful for editor-time editing.
        /// </summary>
        public static void Reload()
        {
            // Clearing both fields forces EnsureLoaded to read the file again, which also
            // increments the load counter.
            initialized = false;
            idToStats = null;
            EnsureLoaded();
        }

        /// <summary>
        /// Gets base combatant by combatant id. Use this when the squad/roster contains controllable combatants.
        /// Falls back to default template if combatant is not found.
        /// </summary>
        public static CombatantModel GetBaseByCombatantId(string combatantId, Team team)
        {
            var def = GetBaseStats(combatantId);
            // Character comes from the normalized mapping, so a missing or empty combatant id
            // still produces a Ghost-character model.
            var characterId = GetCharacterIdForCombatant(combatantId);
            if (def != null)
            {
                return SeedFromDefinition(new CombatantModel
                {
                    Character = characterId,
                    Name = def.id,
                    Id = def.id,
                    CatalogId = combatantId,
                    team = team,
                    availableActions = def.GetStartingDeck(),
                }, def);
            }
            // A null combatant id becomes "Unknown" for Name and Id, while CatalogId keeps the
            // original null.
            var fallback = new CombatantModel
            {
                Character = characterId,
                Name = combatantId ?? "Unknown",
                Id = combatantId ?? "Unknown",
                CatalogId = combatantId,
                maxHp = 10,
                hp = 10,
                baseSpeed = 1,
                team = team,
                availableActions = new List<string> { "Strike", "Strike", "Defend", "Defend", "Stab" }
            };
            return fallback;
        }

        /// <summary>
        /// Gets actions for a combatant (by combatant id), accumulating all actions from starting deck up to the specified level.
        /// </summary>
        public static List<string> GetActionsThroughLevel(string combatantId, int maxLevel)
        {
            // Same level concatenation as the CharacterId overload, but looked up by combatant id
            // string.
            var entry = GetBaseStats(combatantId);
            if (entry == null)
                return new List<string>();

            var allActions = new List<string>();
            for (int lvl = 0; lvl <= maxLevel; lvl++)
            {
                var actionsAtLevel = entry.GetActionsAtLevel(lvl);
                allActions.AddRange(actionsAtLevel);
            }
            return allActions;
        }
    }
}
