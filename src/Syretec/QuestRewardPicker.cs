namespace Syretec
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>The unlock reward for a completed quest, gambled fresh from the catalog
    /// off the node's own seed: a class skin for most of them, a die for some, an account
    /// colour for the rest. Jackpots stay out of it – a quest is not worth a pot – so this
    /// draws from exactly what it is given; filtering out what a player already owns is
    /// the caller's business, once it knows who completed.</summary>
    public static class QuestRewardPicker
    {
        /// <summary>The odds, highest weight first – modified by which kinds are on offer. A
        /// quest is a day's work and should feel like one: mostly a skin, now and then a
        /// die, rarely an account colour.</summary>
        public static readonly IReadOnlyList<(UnlockableKind kind, double weight)> KindWeights = new[]
        {
            (UnlockableKind.Skin, 0.60),
            (UnlockableKind.Dice, 0.25),
            (UnlockableKind.Account, 0.15),
        };

        /// <summary>The offerable candidates, jackpots excluded, in a canonical id order so
        /// the draw cannot depend on where the catalog happened to sort anything.</summary>
        public static List<Item> Candidates(IEnumerable<Item> catalog)
        {
            // A null catalog is treated as empty, so Pick then returns null rather than throwing.
            return (catalog ?? Enumerable.Empty<Item>())
                .Where(item => UnlockableItems.IsOfferable(item) && !UnlockableItems.IsJackpot(item))
                .OrderBy(item => item.id, System.StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>The quest's reward, or null when the catalog offers nothing a quest may
        /// grant. Deterministic in <paramref name="seed"/>.</summary>
        public static Item Pick(IEnumerable<Item> catalog, int seed)
        {
            var candidates = Candidates(catalog);
            var byKind = candidates.ToLookup(UnlockableItems.KindOf);
            var weights = KindWeights
                .Where(entry => byKind[entry.kind].Any())
                .ToList();
            if (weights.Count == 0) return null;

            var random = new System.Random(seed);
            var pick = random.NextDouble() * weights.Sum(entry => entry.weight);
            // Defaults to the last kind so floating-point rounding that leaves pick at or past the
            // final weight still lands on a kind. With Skin and Dice only, the total is 0.85; a
            // roll of 0.70 skips Skin (0.60) and lands on Dice.
            var kind = weights[weights.Count - 1].kind;
            foreach (var (candidate, weight) in weights)
            {
                // A kind with no candidates was dropped above, so its weight never counts and the
                // others scale up to fill the range.
                if (pick < weight) { kind = candidate; break; }
                pick -= weight;
            }

            var pool = byKind[kind].ToList();
            // The same Random drives both the kind and the item, so one seed fixes the whole pick.
            return pool[random.Next(pool.Count)];
        }
    }
}
