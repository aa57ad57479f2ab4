namespace Syretec.VoteCombat.Core
{
    /// <summary>A string hash that is the same on every run and platform (FNV-1a).</summary>
    public static class StableHash
    {
        /// <summary>
        /// The result is cast unchecked from uint, so hashes above int.MaxValue come out negative.
        /// </summary>
        public static int Of(string text) => unchecked((int)GridDeterministicSelection.Fnv1a(text, 2166136261u));

        /// <summary>The seed for one encounter of a room.</summary>
        public static int CombatSeed(string roomCode, int encounterIndex) =>
            Of((roomCode ?? string.Empty) + ":" + encounterIndex.ToString());
    }
}
