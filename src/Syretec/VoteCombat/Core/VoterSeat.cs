namespace Syretec.VoteCombat.Core {
    /// <summary>
    /// One participant's seat for this turn: who they are, which role they vote
    /// in, and how many votes they get. Frozen at turn start — VotesAllowed is 1 plus
    /// item-granted extras, 0 when stunned for the round — so the spend-per-ballot gate
    /// holds without re-reading characters mid-turn. <see cref="Stunned"/> freezes
    /// "stunned this round" too.
    /// </summary>
    public sealed class VoterSeat {
        /// <summary>
        /// Values are stored as given; the policy passes 0 votes for a stunned voter, and this
        /// constructor enforces no rule between votesAllowed and stunned.
        /// </summary>
        public VoterSeat(string playerId, VoterRole role, int votesAllowed, string characterId, bool stunned = false) {
            PlayerId = playerId;
            Role = role;
            VotesAllowed = votesAllowed;
            CharacterId = characterId;
            Stunned = stunned;
        }

        public string PlayerId { get; }
        public VoterRole Role { get; }
        public int VotesAllowed { get; }

        /// <summary>
        /// The character this seat's vote contributes to a card's ally context.
        /// </summary>
        public string CharacterId { get; }

        /// <summary>
        /// Stunned for this round: they have no votes, and their lock-in must not stall
        /// others (<see cref="VoterEligibilityPolicy"/>).
        /// </summary>
        public bool Stunned { get; }

        /// <summary>Same role and budget, under another player's identity.</summary>
        public VoterSeat WithPlayerId(string playerId) => new VoterSeat(playerId, Role, VotesAllowed, CharacterId, Stunned);

        /// <summary>
        /// Same identity and budget, under another role.
        /// </summary>
        public VoterSeat WithRole(VoterRole role) => new VoterSeat(PlayerId, role, VotesAllowed, CharacterId, Stunned);
    }
}
