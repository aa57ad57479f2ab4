/*
 * One card's place in an execution plan: the dealt card, its active flag, its sequence number and
 * its vote tally, which can be null.
 */
namespace Syretec.VoteCombat.Core {
    public sealed class ExecutionEntry {
        public ExecutionEntry(DealtCard card, int number, bool active, CardTally tally) {
            Card = card;
            Number = number;
            Active = active;
            Tally = tally;
        }
        public DealtCard Card { get; }

        /// <summary>Execution sequence among ACTIVE cards; 0 when removed.</summary>
        public int Number { get; }
        public bool Active { get; }
        public CardTally Tally { get; }
    }
}
