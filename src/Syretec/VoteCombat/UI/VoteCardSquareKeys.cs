namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// Token keys for the parts a square pictogram assembles.
    /// </summary>
    public static class VoteCardSquareKeys
    {
        /// <summary>
        /// Every key below begins with this prefix.
        /// </summary>
        public const string Prefix = "voteCombat.square.";
        public const string Damage = "voteCombat.square.damage";
        public const string Kill = "voteCombat.square.kill";
        public const string Flee = "voteCombat.square.flee";
        public const string All = "voteCombat.square.all";

        /// <summary>
        /// The known parts, listed in order. The prefix itself is not a key.
        /// </summary>
        public static readonly string[] Keys =
        {
            Damage, Kill, Flee, All,
        };
    }
}
