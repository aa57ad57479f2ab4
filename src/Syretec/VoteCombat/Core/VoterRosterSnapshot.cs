using System.Collections.Generic;

namespace Syretec.VoteCombat.Core {
    /// <summary>
    /// The start-of-turn voter queue: every admitted participant, whether or not they
    /// have voted yet, in admission order, with the two bases the turn's requirements
    /// are measured against.
    /// </summary>
    public sealed class VoterRosterSnapshot {
        public VoterRosterSnapshot(IReadOnlyList<VoterSeat> seats, int activationBase, int blockBase) {
            // A null seat list becomes an empty array, so Seats is never null.
            Seats = seats ?? System.Array.Empty<VoterSeat>();
            ActivationBase = activationBase; // living voters
            // The block base passed in is the sum of living and ghost voters with votes, so it is
            // never below the activation base.
            BlockBase = blockBase;          // living + ghost voters
        }

        /// <summary>
        /// Voters in admission order.
        /// </summary>
        public IReadOnlyList<VoterSeat> Seats { get; }

        /// <summary>
        /// The turn's base for activation requirements: living voters with votes only.
        /// </summary>
        public int ActivationBase { get; }

        /// <summary>
        /// The turn's base for block requirements: living voters plus ghosts with votes.
        /// </summary>
        public int BlockBase { get; }
    }
}
