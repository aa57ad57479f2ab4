using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    /// <summary>
    /// A scripted matchup beat: its requirements and the exact source cards it puts on the table.
    /// </summary>
    public sealed class MatchupDefinition
    {
        /// <summary>
        /// Needs at least minVoters living voters and minLootGold in loot. fillRest is stored as
        /// given. Null card lists become empty.
        /// </summary>
        public MatchupDefinition(string id, int minVoters, int minLootGold, IReadOnlyList<string> playerCardIds, IReadOnlyList<string> enemyCardIds, bool fillRest)
        {
            Id = id;
            MinVoters = minVoters;
            MinLootGold = minLootGold;
            PlayerCardIds = playerCardIds ?? Array.Empty<string>();
            EnemyCardIds = enemyCardIds ?? Array.Empty<string>();
            FillRest = fillRest;
        }

        public string Id { get; }
        public int MinVoters { get; }
        public int MinLootGold { get; }
        public IReadOnlyList<string> PlayerCardIds { get; }
        public IReadOnlyList<string> EnemyCardIds { get; }
        public bool FillRest { get; }
    }
}
