namespace Syretec
{
    /// <summary>
    /// The deciding rules for group answers — kept pure so they can be checked without a booth,
    /// a room, or the rest of the game running.
    /// </summary>
    public static class GroupAnswerRoundPolicy
    {
        /// <summary>
        /// Below this many counted players there is nobody to merge answers with, so the round simply
        /// never opens.
        /// </summary>
        public const int MinPlayers = 2;

        /// <summary>
        /// Whether this narration resolves into a group-answer round: the setting is on, the hero
        /// has a name an answer attaches to, players are not drawing, no guided setup is active, the
        /// pack is not a grid-flow pack, at least <see cref="MinPlayers"/> players count, and this
        /// is the final turn (<see cref="IsFinalTurn"/>).
        /// </summary>
        public static bool ShouldRun(
            bool enabled,
            bool heroNameSet,
            bool playersDraw,
            bool guidedSetupActive,
            bool gridFlowPack,
            int countedPlayers,
            int turnsTaken,
            int turnLimit) =>
            enabled
            && heroNameSet
            && !playersDraw
            && !guidedSetupActive
            && !gridFlowPack
            && countedPlayers >= MinPlayers
            && IsFinalTurn(turnsTaken, turnLimit);

        /// <summary>
        /// Whether the pending narration is the last one: <paramref name="turnsTaken"/> is the
        /// number of narrations already delivered, so the final turn is reached once
        /// <paramref name="turnLimit"/> − 1 have been delivered. A non-positive limit never ends.
        /// </summary>
        public static bool IsFinalTurn(int turnsTaken, int turnLimit) =>
            turnLimit > 0 && turnsTaken + 1 >= turnLimit;

        /// <summary>
        /// The per-writer character budget: 40 for up to three players, 30 for four or five,
        /// 25 for six, and 20 beyond that.
        /// </summary>
        public static int SegmentLengthFor(int playerCount)
        {
            // For example, 5 counted players give 30 characters each, so the joined answer is at
            // most 150 characters plus spaces. Zero or negative counts fall into the 40 band.
            if (playerCount <= 3) return 40;
            if (playerCount <= 5) return 30;
            if (playerCount == 6) return 25;
            return 20;
        }
    }
}
