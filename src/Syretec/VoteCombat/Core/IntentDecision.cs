namespace Syretec.VoteCombat.Core
{
    /// <summary>
    /// The verdict on a negotiation intent: whether it is allowed, and the reason either way.
    /// </summary>
    public sealed class IntentDecision
    {
        /// <summary>
        /// Nothing here ties Allowed to Reason, so a caller can build a pair that disagrees; the
        /// factories below keep the two consistent.
        /// </summary>
        public IntentDecision(bool allowed, IntentDecisionReason reason)
        {
            Allowed = allowed;
            Reason = reason;
        }

        public bool Allowed { get; }
        public IntentDecisionReason Reason { get; }

        public static IntentDecision Reject(IntentDecisionReason reason) => new IntentDecision(false, reason);

        public static readonly IntentDecision Allow = new IntentDecision(true, IntentDecisionReason.Allowed);
        /// <summary>
        /// Not allowed, yet kept apart from a rejection by its NoOp reason.
        /// </summary>
        public static readonly IntentDecision Ignore = new IntentDecision(false, IntentDecisionReason.NoOp);
    }
}
