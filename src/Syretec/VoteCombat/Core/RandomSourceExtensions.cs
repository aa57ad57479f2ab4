/*
 * Adds an in-place shuffle to any random source, so a seeded source makes the shuffle repeatable.
 */
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    public static class RandomSourceExtensions
    {
        /// <summary>Shuffles <paramref name="list"/> in place (Fisher–Yates).</summary>
        public static void Shuffle<T>(this IRandomSource rng, IList<T> list)
        {
            for (var i = list.Count - 1; i > 0; i--)
            {
                // j may equal i, in which case the element stays where it is.
                var j = rng.Next(i + 1);
                var picked = list[j];
                var current = list[i];
                list[i] = picked;
                list[j] = current;
            }
        }
    }
}
