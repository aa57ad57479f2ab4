/*
 * Holds one parsed catalog and answers lookups over it. The constructor swaps each null list for
 * an empty array, then indexes cards by exact, case-sensitive id. A card with a null or empty id
 * stays in All but Get cannot find it, and a repeated id throws ArgumentException. Get and ForPool
 * only read the lists and the index. Empty is the fallback VoteCardCatalog hands out when its file
 * is missing or fails to parse.
 */
using System;
using System.Collections.Generic;

using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Data
{
    /// <summary>
    /// The parsed catalog: cards indexed by id, plus matchups, enemy families,
    /// the balance table and the tiers.
    /// </summary>
    public sealed class VoteCardCatalogData
    {
        public VoteCardCatalogData(
            IReadOnlyList<VoteCardDefinition> cards,
            IReadOnlyList<MatchupDefinition> matchups,
            IReadOnlyList<EnemyFamilyDefinition> enemyFamilies,
            IReadOnlyList<BalanceRow> balanceTable,
            IReadOnlyList<TierDefinition> tiers)
        {
            All = cards ?? Array.Empty<VoteCardDefinition>();
            Matchups = matchups ?? Array.Empty<MatchupDefinition>();
            EnemyFamilies = enemyFamilies ?? Array.Empty<EnemyFamilyDefinition>();
            BalanceTable = balanceTable ?? Array.Empty<BalanceRow>();
            Tiers = tiers ?? Array.Empty<TierDefinition>();
            // Ordinal, so ids that differ only in case are separate cards.
            byId = new Dictionary<string, VoteCardDefinition>(StringComparer.Ordinal);
            foreach (var card in All)
            {
                if (card == null || string.IsNullOrEmpty(card.Id)) continue;
                // Checked first because the indexer would otherwise let the later card silently
                // replace the earlier one.
                if (byId.ContainsKey(card.Id))
                    throw new ArgumentException($"Duplicate vote card id '{card.Id}'.", nameof(cards));
                byId[card.Id] = card;
            }
        }

        private readonly Dictionary<string, VoteCardDefinition> byId;

        public IReadOnlyList<VoteCardDefinition> All { get; }

        public IReadOnlyList<MatchupDefinition> Matchups { get; }
        public IReadOnlyList<EnemyFamilyDefinition> EnemyFamilies { get; }
        public IReadOnlyList<BalanceRow> BalanceTable { get; }
        public IReadOnlyList<TierDefinition> Tiers { get; }

        /// <summary>Card by id, or null if unknown.</summary>
        public VoteCardDefinition Get(string id) =>
            !string.IsNullOrEmpty(id) && byId.TryGetValue(id, out var card) ? card : null;

        /// <summary>
        /// Cards tagged into the named pool, in catalog order.
        /// </summary>
        public IReadOnlyList<VoteCardDefinition> ForPool(string poolTag)
        {
            var result = new List<VoteCardDefinition>();
            // A null or empty tag matches nothing and returns an empty list.
            if (string.IsNullOrEmpty(poolTag)) return result;
            foreach (var card in All)
            {
                foreach (var pool in card.Pools)
                    if (string.Equals(pool, poolTag, StringComparison.Ordinal))
                    {
                        result.Add(card);
                        // Stop at the first match, so a card that lists the pool twice is added
                        // only once.
                        break;
                    }
            }
            return result;
        }

        /// <summary>
        /// Built through the normal constructor, so Get returns null for every id.
        /// </summary>
        public static readonly VoteCardCatalogData Empty = new VoteCardCatalogData(
            Array.Empty<VoteCardDefinition>(), Array.Empty<MatchupDefinition>(),
            Array.Empty<EnemyFamilyDefinition>(), Array.Empty<BalanceRow>(), Array.Empty<TierDefinition>());
    }
}
