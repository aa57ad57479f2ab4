/*
 * Immutable snapshot of card tallies plus per-card minimum-vote and capacity maps, keyed ordinally
 * by card id. Null inputs become empty collections, so none of the three properties is ever null.
 */
using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Host
{
    public sealed class VoteCombatFrozenTable
    {
        public VoteCombatFrozenTable(
            IReadOnlyList<CardTally> tallies,
            IReadOnlyDictionary<string, int> minVotesByCard,
            IReadOnlyDictionary<string, int> capacityByCard)
        {
            Tallies = tallies ?? Array.Empty<CardTally>();
            MinVotesByCard = minVotesByCard ?? new Dictionary<string, int>(StringComparer.Ordinal);
            CapacityByCard = capacityByCard ?? new Dictionary<string, int>(StringComparer.Ordinal);
        }

        public IReadOnlyList<CardTally> Tallies { get; }
        public IReadOnlyDictionary<string, int> MinVotesByCard { get; }
        public IReadOnlyDictionary<string, int> CapacityByCard { get; }
    }
}
