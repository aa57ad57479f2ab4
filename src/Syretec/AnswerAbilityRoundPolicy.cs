namespace Syretec
{
    /// <summary>
    /// When the answer hand's round window is open, as pure inputs so every caller asks the
    /// same questions in the same order.
    /// </summary>
    public static class AnswerAbilityRoundPolicy
    {
        /// <summary>
        /// Open iff a hero name is set and none of these holds: players draw, a grid round is
        /// active, guided setup is active, the pack is a grid-flow pack, or the run is a
        /// player-GM run.
        /// </summary>
        public static bool IsOpen(bool heroNameSet, bool playersDraw, bool gridRoundActive, bool guidedSetupActive,
                                  bool gridFlowPack, bool playerGmRun) =>
            heroNameSet && !playersDraw &&
            !gridRoundActive && !guidedSetupActive && !gridFlowPack && !playerGmRun;
    }
}
