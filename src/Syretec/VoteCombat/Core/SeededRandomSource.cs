/*
 * Wraps one System.Random created at construction and keeps the seed readable, so a run can be
 * repeated.
 */
namespace Syretec.VoteCombat.Core
{
    /// <summary>A repeatable random source: the same seed gives the same draws.</summary>
    public sealed class SeededRandomSource : IRandomSource
    {
        private readonly System.Random random;

        public SeededRandomSource(int seed)
        {
            Seed = seed;
            random = new System.Random(seed);
        }

        public int Seed { get; }

        public int Next(int maxExclusive)
        {
            // A bound of 1 or less returns 0 without drawing, so a negative bound cannot throw and
            // the sequence does not advance.
            if (maxExclusive <= 1)
            {
                return 0;
            }

            return random.Next(maxExclusive);
        }
    }
}
