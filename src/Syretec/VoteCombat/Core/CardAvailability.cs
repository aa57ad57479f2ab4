/*
 * Immutable set of conditions under which a card may be offered. Each parameter defaults to the
 * value that imposes nothing, so Always is simply an instance with all defaults. The type only
 * stores these thresholds and does not test them against combat state.
 */
namespace Syretec.VoteCombat.Core
{
    public sealed class CardAvailability
    {
        public CardAvailability(
            bool needsDeadAlly = false,
            bool needsLootPile = false,
            int minLootGold = 0,
            int minAliveVoters = 0,
            int minAliveOpponents = 0,
            int? sideHpBelowPercent = null,
            int minTurn = 0)
        {
            NeedsDeadAlly = needsDeadAlly;
            NeedsLootPile = needsLootPile;
            MinLootGold = minLootGold;
            MinAliveVoters = minAliveVoters;
            MinAliveOpponents = minAliveOpponents;
            SideHpBelowPercent = sideHpBelowPercent;
            MinTurn = minTurn;
        }

        public bool NeedsDeadAlly { get; }

        
        public bool NeedsLootPile { get; }

        
        public int MinLootGold { get; }

        public int MinAliveVoters { get; }
        public int MinAliveOpponents { get; }

        
        /// <summary>
        /// A null value means there is no HP condition at all, as opposed to a threshold of 0.
        /// </summary>
        public int? SideHpBelowPercent { get; }

        public int MinTurn { get; }

        
        /// <summary>
        /// A single shared instance that carries every default.
        /// </summary>
        public static readonly CardAvailability Always = new CardAvailability();
    }
}
