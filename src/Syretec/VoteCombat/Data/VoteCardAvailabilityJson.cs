using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Data
{
    /// <summary>The AVAILABILITY half of a vote card's rule.</summary>
    public sealed class VoteCardAvailabilityJson
    {
        public bool needsDeadAlly;
        public bool needsLootPile;
        public int minLootGold;
        public int minAliveVoters;
        public int minAliveOpponents;
        /// <summary>Nullable because the gate is conditional: a null key means "no HP condition", a present key sets it.</summary>
        public int? sideHpBelowPercent;
        /// <summary>One-based battle turn on which the card is legal; 0 means any turn.</summary>
        public int minTurn;
    }
}
