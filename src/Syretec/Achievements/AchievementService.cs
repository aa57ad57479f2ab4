using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.Achievements
{
    /// <summary>
    /// Engine-agnostic achievement/statistic coordinator. Gameplay code calls this rather than
    /// the platform directly, so the platform can be swapped without touching gameplay.
    ///
    /// Safe before Steamworks has initialized: unlock/stat calls made before a platform is
    /// attached are held and flushed the moment <see cref="AttachPlatform"/> runs, so early
    /// gameplay code or tests can call this unconditionally.
    /// </summary>
    public static class AchievementService
    {
        static IAchievementPlatform platform;
        static readonly HashSet<AchievementId> sessionUnlocked = new HashSet<AchievementId>();
        static readonly HashSet<AchievementId> pendingUnlocks = new HashSet<AchievementId>();
        static readonly Dictionary<AchievementStatId, int> pendingStatIncrements = new Dictionary<AchievementStatId, int>();

        public static bool HasPlatform => platform != null;

        public static void AttachPlatform(IAchievementPlatform newPlatform)
        {
            platform = newPlatform;
            if (platform == null) return;

            // The pending sets are copied and cleared before flushing, because the flush helpers
            // can add to other sets while they run.
            var flushUnlocks = new List<AchievementId>(pendingUnlocks);
            var flushStats = new List<KeyValuePair<AchievementStatId, int>>(pendingStatIncrements);
            pendingUnlocks.Clear();
            pendingStatIncrements.Clear();

            bool anyChanged = false;
            // Held unlocks are flushed before held stats, and all of it goes out in one Commit.
            foreach (var id in flushUnlocks) anyChanged |= UnlockWithoutCommit(id);
            // A held stat can unlock thresholds from the catalog, which also feeds anyChanged.
            foreach (var stat in flushStats) anyChanged |= IncrementStatWithoutCommit(stat.Key, stat.Value);
            if (anyChanged) platform.Commit();
        }

        /// <summary>Grants an achievement. No-ops if local session state or platform state already has it.</summary>
        public static void Unlock(AchievementId id)
        {
            if (platform == null)
            {
                // Held unlocks are a set, so duplicate early calls collapse into one.
                pendingUnlocks.Add(id);
                return;
            }
            if (UnlockWithoutCommit(id)) platform.Commit();
        }

        /// <summary>
        /// Increments a persisted lifetime stat and unlocks every registered achievement the new
        /// total now meets/exceeds (via <see cref="AchievementCatalog.StatUnlocks"/>).
        /// </summary>
        public static void IncrementStat(AchievementStatId stat, int amount = 1)
        {
            // Zero or negative amounts are ignored, so a stat can never go down through this path.
            if (amount <= 0) return;
            if (platform == null)
            {
                pendingStatIncrements.TryGetValue(stat, out int existing);
                // Held increments add up; for example, three calls with 1 flush as a single +3.
                pendingStatIncrements[stat] = existing + amount;
                return;
            }
            if (IncrementStatWithoutCommit(stat, amount)) platform.Commit();
        }

        /// <summary>
        /// Clears attached platform + session/pending cache. Test/domain-reload hook
        /// (see <see cref="AchievementBootstrap"/>'s static-field reset).
        /// </summary>
        public static void Reset()
        {
            platform = null;
            sessionUnlocked.Clear();
            pendingUnlocks.Clear();
            pendingStatIncrements.Clear();
        }

        /// <summary>Returns true when state actually changed and a <see cref="IAchievementPlatform.Commit"/> is warranted.</summary>
        static bool UnlockWithoutCommit(AchievementId id)
        {
            // The session cache saves a platform round trip for achievements already seen this
            // run.
            if (sessionUnlocked.Contains(id)) return false;
            if (platform.TryGetUnlocked(id, out bool alreadyUnlocked) && alreadyUnlocked)
            {
                // Found already unlocked on the platform: it is cached but no Commit is asked for.
                sessionUnlocked.Add(id);
                return false;
            }
            if (!platform.Unlock(id))
            {
                Debug.LogWarning($"[AchievementService] Platform rejected unlock of {id}.");
                return false;
            }
            sessionUnlocked.Add(id);
            Debug.Log($"[AchievementService] Unlocked {id}.");
            return true;
        }

        static bool IncrementStatWithoutCommit(AchievementStatId stat, int amount)
        {
            if (!platform.TryGetStat(stat, out int current))
            {
                Debug.LogWarning($"[AchievementService] Platform could not read stat {stat}; skipping increment.");
                return false;
            }
            // Int addition is unchecked, so a total near int.MaxValue would wrap.
            int updated = current + amount;
            if (!platform.SetStat(stat, updated))
            {
                Debug.LogWarning($"[AchievementService] Platform rejected stat write {stat}={updated}.");
                return false;
            }
            foreach (var (statId, threshold, achievementId) in AchievementCatalog.StatUnlocks)
            {
                // Every threshold the new total meets is tried; the session cache turns repeats
                // into no-ops.
                if (statId == stat && updated >= threshold) UnlockWithoutCommit(achievementId);
            }
            // Catalog unlocks are committed along with the stat write by the caller's single
            // Commit.
            return true;
        }
    }
}
