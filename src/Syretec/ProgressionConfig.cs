using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Single source of truth for the player progression table, loaded from
    /// StreamingAssets/Crossplatform/progression/progression.json.
    ///
    /// Numbers in the data sheet:
    ///   - baseStatPoints / baseAbilityPicks define the level-1 budget. The player
    ///     gets +statPointsPerLevel / +abilityPicksPerLevel for every level above 1.
    ///   - skillCheckXp is the freebie when a skill check succeeds.
    ///   - defaultEnemyXpValue is the default per-enemy payout.
    ///   - companionStatSchedule lists companion bumps in the order they fire as
    ///     levels are gained.
    /// </summary>
    public static class ProgressionConfig
    {
        private static ProgressionJson data;
        private static bool initialized;

        /// <summary>
        /// Loads once per process; every failure path still sets initialized with a default
        /// ProgressionJson, so later getters never retry or see null data until Reload.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (initialized) return;

            try
            {
                string jsonPath = Path.Combine(
                    Application.streamingAssetsPath,
                    "Crossplatform/progression/progression.json");
                if (!File.Exists(jsonPath))
                {
                    Debug.LogError($"[ProgressionConfig] progression.json not found at: {jsonPath}");
                    // A missing file falls back to the field defaults below (maxLevel 6, 5 stat
                    // points, 3 picks) but with null xpThresholds, so LevelForXp then always
                    // returns 1.
                    data = new ProgressionJson();
                    initialized = true;
                    return;
                }

                string jsonText = File.ReadAllText(jsonPath);
                var settings = new JsonSerializerSettings
                {
                    MissingMemberHandling = MissingMemberHandling.Ignore,
                };
                // Unknown keys in the file are ignored and absent keys keep their field
                // initializers; a literal "null" document deserializes to null and is replaced by
                // defaults.
                data = JsonConvert.DeserializeObject<ProgressionJson>(jsonText, settings) ?? new ProgressionJson();
                initialized = true;

                Debug.Log($"[ProgressionConfig] Loaded progression config ({data.xpThresholds?.Count ?? 0} thresholds, maxLevel {data.maxLevel})");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[ProgressionConfig] Failed to load progression.json: {ex}");
                data = new ProgressionJson();
                initialized = true;
            }
        }

        /// <summary>
        /// Clears the flag first, because EnsureLoaded returns early while initialized is true.
        /// </summary>
        public static void Reload()
        {
            initialized = false;
            data = null;
            EnsureLoaded();
        }

        /// <summary>
        /// Test-only: replace the loaded progression data. Null lists are
        /// replaced with empty ones. The static `initialized` flag stays true
        /// once seeded, so tests should pass explicit values for every
        /// parameter they care about.
        /// </summary>
        public static void SetForTesting(
            List<int> xpThresholds,
            int maxLevel = 6,
            int statPointsPerLevel = 2,
            int abilityPicksPerLevel = 1,
            int defaultEnemyXpValue = 25,
            int skillCheckXp = 15,
            List<CompanionStatBump> companionStatSchedule = null,
            int baseStatPoints = 5,
            int baseAbilityPicks = 3)
        {
            data = new ProgressionJson
            {
                xpThresholds = xpThresholds ?? new List<int>(),
                maxLevel = maxLevel,
                baseStatPoints = baseStatPoints,
                baseAbilityPicks = baseAbilityPicks,
                statPointsPerLevel = statPointsPerLevel,
                abilityPicksPerLevel = abilityPicksPerLevel,
                defaultEnemyXpValue = defaultEnemyXpValue,
                skillCheckXp = skillCheckXp,
                companionStatSchedule = companionStatSchedule ?? new List<CompanionStatBump>(),
            };
            initialized = true;
        }

        public static int MaxLevel
        {
            // Clamped so a zero or negative maxLevel in the data still yields at least level 1.
            get { EnsureLoaded(); return Math.Max(1, data.maxLevel); }
        }

        public static int StatPointsPerLevel
        {
            get { EnsureLoaded(); return data.statPointsPerLevel; }
        }

        public static int AbilityPicksPerLevel
        {
            get { EnsureLoaded(); return data.abilityPicksPerLevel; }
        }

        /// <summary>
        /// Total stat-point budget at a given level.
        /// Level 1 = baseStatPoints (default 5). Each level above 1 adds
        /// statPointsPerLevel. With the default config: 5, 7, 9, 11, 13, 15.
        /// </summary>
        public static int StatBudgetForLevel(int level)
        {
            EnsureLoaded();
            // Levels below 1 count as level 1, so the budget never drops under the base. Example
            // with defaults: level 4 gives 5 + 2 * 3 = 11.
            return data.baseStatPoints + data.statPointsPerLevel * Math.Max(0, level - 1);
        }

        /// <summary>
        /// Total ability-pick budget at a given level. Mirrors StatBudgetForLevel
        /// with baseAbilityPicks + abilityPicksPerLevel per level above 1.
        /// </summary>
        public static int PickBudgetForLevel(int level)
        {
            EnsureLoaded();
            // Example with defaults: level 4 gives 3 + 1 * 3 = 6 picks; level 0 or below gives 3.
            return data.baseAbilityPicks + data.abilityPicksPerLevel * Math.Max(0, level - 1);
        }

        public static int DefaultEnemyXpValue
        {
            get { EnsureLoaded(); return data.defaultEnemyXpValue; }
        }

        public static int SkillCheckXp
        {
            get { EnsureLoaded(); return data.skillCheckXp; }
        }

        public static IReadOnlyList<CompanionStatBump> CompanionStatSchedule
        {
            // Never returns null, so callers can enumerate without a check.
            get { EnsureLoaded(); return data.companionStatSchedule ?? (IReadOnlyList<CompanionStatBump>)Array.Empty<CompanionStatBump>(); }
        }

        /// <summary>
        /// Level reached at a given total XP value. xpThresholds[i] is the cumulative
        /// XP needed to EXIT level (i+1) — so xpThresholds[0]=40 means "you reach
        /// level 2 once you've banked 40 total XP". Walks the thresholds in order
        /// until it finds one the player's total hasn't crossed; the level is then
        /// (that threshold's index + 2). Capped at MaxLevel.
        /// </summary>
        public static int LevelForXp(long totalXp)
        {
            EnsureLoaded();
            int level = 1;
            if (data.xpThresholds != null)
            {
                // Assumes thresholds ascend; the loop stops at the first one not reached, so a
                // later smaller value is never seen. Example: thresholds [40, 100], totalXp 100
                // gives level 3, totalXp 99 gives level 2.
                for (int i = 0; i < data.xpThresholds.Count; i++)
                {
                    if (totalXp < data.xpThresholds[i]) break;
                    level = i + 2;
                }
            }
            // The cap applies even when more thresholds are listed than MaxLevel allows.
            return Math.Min(level, MaxLevel);
        }

        /// <summary>
        /// Total XP needed to reach the next level, or -1 if already at MaxLevel
        /// (or no thresholds are configured). Caller subtracts the current
        /// total XP to get the remaining delta.
        /// </summary>
        public static long XpForNextLevel(int currentLevel)
        {
            EnsureLoaded();
            if (currentLevel >= MaxLevel) return -1;
            var thresholds = data.xpThresholds;
            // Level n reads xpThresholds[n - 1]; levels at or below 0 return -1.
            int idx = currentLevel - 1;
            if (thresholds == null || idx < 0 || idx >= thresholds.Count) return -1;
            return thresholds[idx];
        }

        /// <summary>
        /// One companion stat bump in the level-up schedule.
        /// </summary>
        [Serializable]
        public class CompanionStatBump
        {
            public string stat;
            public int amount;
        }

        [Serializable]
        private class ProgressionJson
        {
            /// <summary>
            /// Read from the file but not used by any getter here.
            /// </summary>
            public string type;
            public int maxLevel = 6;
            public int baseStatPoints = 5;
            public int baseAbilityPicks = 3;
            public int statPointsPerLevel = 2;
            public int abilityPicksPerLevel = 1;
            public List<int> xpThresholds;
            public int defaultEnemyXpValue = 25;
            public int skillCheckXp = 15;
            public List<CompanionStatBump> companionStatSchedule;
        }
    }
}
