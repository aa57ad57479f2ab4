/*
 * Reasons for rejecting a ballot or deciding an intent, and the string names of intent kinds.
 */
namespace Syretec.VoteCombat.Core
{
    /// <summary>
    /// StaleTurn is 0 and there is no None member, so an unset BallotRejectReason reads as
    /// StaleTurn.
    /// </summary>
    public enum BallotRejectReason
    {
        StaleTurn,
        VotingClosed,
        NotAVoter,
        NoVotesThisTurn,
        GhostCannotVoteAttack,
        UnknownCard,
        NotTheTarget,
        InvalidCount,
        CapacityFull,
        SingleVoterTaken,
        VotesAllowedExceeded,
        LockedIn,
    }

    /// <summary>
    /// Allowed is 0, so an unset IntentDecisionReason field reads as Allowed.
    /// </summary>
    public enum IntentDecisionReason
    {
        Allowed,
        NoOp,
        NotDuringPhase,
        GhostCannotUseItems,
        ItemKindRejected,
        NotAConsumable,
        PurchasesFrozen,
        EquipmentFrozen,
        LevelUpFrozen,
        UnknownVoter,
        ReviveNeedsGhost,
    }

    /// <summary>
    /// These are const strings, copied into callers at compile time; changing a value needs every
    /// caller rebuilt.
    /// </summary>
    public static class VoteCombatIntentKinds
    {
        public const string ItemUse = "itemUse";
        public const string Purchase = "purchase";
        public const string Sell = "sell";
        public const string Steal = "steal";
        public const string Take = "take";
        public const string Drop = "drop";
        public const string Place = "place";
        public const string Give = "give";
        public const string Equipment = "equipment";
        public const string LevelUp = "levelUp";
        public const string Chat = "chat";
        public const string Music = "music";
    }
}
