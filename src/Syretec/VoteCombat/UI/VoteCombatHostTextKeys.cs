/*
 * Holds the combat vote host's language keys as compile-time string constants, each built from one
 * shared prefix plus a name. It also holds an array that gathers all of them.
 */
namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// The language keys for the combat vote host's text: the turn prompts, the end-of-battle and
    /// flee titles and subtitles, and the result reasons.
    /// </summary>
    public static class VoteCombatHostTextKeys
    {
        /// <summary>
        /// Every key is this prefix joined to its name, so VoteToAttack is
        /// "voteCombat.host.voteToAttack", and changing the prefix renames every key at once.
        /// </summary>
        public const string Prefix = "voteCombat.host.";
        public const string VoteToAttack = Prefix + "voteToAttack";
        public const string VoteToBlock = Prefix + "voteToBlock";
        public const string CombatBegins = Prefix + "combatBegins";
        public const string NewTurn = Prefix + "newTurn";
        public const string VictoryTitle = Prefix + "victoryTitle";
        public const string VictorySubtitle = Prefix + "victorySubtitle";
        public const string DefeatTitle = Prefix + "defeatTitle";
        public const string DefeatSubtitle = Prefix + "defeatSubtitle";
        public const string FledTitle = Prefix + "fledTitle";
        public const string FledSubtitle = Prefix + "fledSubtitle";
        public const string EnemiesFledTitle = Prefix + "enemiesFledTitle";
        public const string EnemiesFledSubtitle = Prefix + "enemiesFledSubtitle";
        public const string Blocked = Prefix + "blocked";
        public const string Fizzled = Prefix + "fizzled";
        public const string Skipped = Prefix + "skipped";
        public const string GhostLegend = Prefix + "ghostLegend";
        public const string AutoCard = Prefix + "autoCard";

        /// <summary>
        /// Lists each of the 17 keys once, in declaration order, and leaves out the prefix itself;
        /// a key added above appears here only if it is also added to this list.
        /// </summary>
        public static readonly string[] All =
        {
            VoteToAttack, VoteToBlock, CombatBegins, NewTurn, VictoryTitle, VictorySubtitle, DefeatTitle,
            DefeatSubtitle, FledTitle, FledSubtitle, EnemiesFledTitle, EnemiesFledSubtitle, Blocked,
            Fizzled, Skipped, GhostLegend, AutoCard,
        };
    }
}
