using System.Collections.Generic;
using System.Threading.Tasks;

namespace Syretec
{
    /// <summary>
    /// In-memory <see cref="IPlayerStatsPersistence"/> that keeps per-player
    /// stat snapshots and status-effect maps in dictionaries and counts the
    /// write calls made.
    /// </summary>
    public class InMemoryPlayerStatsPersistence : IPlayerStatsPersistence
    {
        public class StatsSnapshot
        {
            public int Hp;
            public int MaxHp;
            public CharacterStats Base;
        }

        private readonly Dictionary<string, StatsSnapshot> stats = new Dictionary<string, StatsSnapshot>();
        private readonly Dictionary<string, Dictionary<StatusAilmentType, StatusEffect>> statuses = new Dictionary<string, Dictionary<StatusAilmentType, StatusEffect>>();

        /// <summary>
        /// The stored stat snapshot per player id; its <c>Base</c> is what
        /// <see cref="ReadBaseStats"/> returns.
        /// </summary>
        public IReadOnlyDictionary<string, StatsSnapshot> Stats => stats;

        /// <summary>
        /// The most recently persisted status-effect map per player id (the
        /// entry is removed after a <see cref="WriteStatuses"/> call with a
        /// null/empty map).
        /// </summary>
        public IReadOnlyDictionary<string, Dictionary<StatusAilmentType, StatusEffect>> Statuses => statuses;

        /// <summary>Number of <see cref="WriteStats"/> calls made.</summary>
        public int WriteStatsCallCount { get; private set; }

        /// <summary>Number of <see cref="WriteStatuses"/> calls made.</summary>
        public int WriteStatusesCallCount { get; private set; }

        /// <summary>
        /// Seeds <paramref name="playerId"/>'s base stats returned by the next
        /// <see cref="ReadBaseStats"/> call.
        /// </summary>
        public void SeedBaseStats(string playerId, CharacterStats baseStats)
        {
            if (!stats.TryGetValue(playerId, out var snapshot))
            {
                snapshot = new StatsSnapshot();
                stats[playerId] = snapshot;
            }

            snapshot.Base = baseStats;
        }

        /// <inheritdoc />
        public Task WriteStats(string playerId, CombatantModel model)
        {
            // Calls are counted before validation, so rejected calls still increase the count.
            WriteStatsCallCount++;
            if (string.IsNullOrEmpty(playerId) || model == null)
            {
                return Task.CompletedTask;
            }

            // The whole snapshot is replaced, which overwrites any Base set earlier with
            // SeedBaseStats.
            stats[playerId] = new StatsSnapshot
            {
                Hp = model.hp,
                MaxHp = model.maxHp,
                Base = model.GetBaseStatsForPersistence(),
            };
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task WriteStatuses(string playerId, IReadOnlyDictionary<StatusAilmentType, StatusEffect> statuses)
        {
            WriteStatusesCallCount++;
            if (string.IsNullOrEmpty(playerId))
            {
                return Task.CompletedTask;
            }

            if (statuses == null || statuses.Count == 0)
            {
                // An empty write deletes the entry rather than storing an empty map.
                this.statuses.Remove(playerId);
                return Task.CompletedTask;
            }

            var snapshot = new Dictionary<StatusAilmentType, StatusEffect>();
            foreach (var kvp in statuses)
            {
                // Values are cloned so later changes by the caller do not change what was stored;
                // null effects stay null.
                snapshot[kvp.Key] = kvp.Value?.Clone();
            }

            this.statuses[playerId] = snapshot;
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task<CharacterStats> ReadBaseStats(string playerId)
        {
            if (string.IsNullOrEmpty(playerId))
            {
                return Task.FromResult<CharacterStats>(null);
            }

            if (!stats.TryGetValue(playerId, out var snapshot))
            {
                return Task.FromResult<CharacterStats>(null);
            }

            // A snapshot created only by WriteStats returns Base from GetBaseStatsForPersistence;
            // a seeded one returns the seeded object itself.
            return Task.FromResult(snapshot.Base);
        }
    }
}
