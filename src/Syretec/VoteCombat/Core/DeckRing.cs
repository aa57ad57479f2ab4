using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    /// <summary>
    /// A two-pile ring shared by player draws and enemy generator rolls. The
    /// remaining pile is the head; spent cards wait at the tail until a draw
    /// finds no usable fresh card (Design Doc §3.3.1).
    /// </summary>
    internal sealed class DeckRing
    {
        private readonly List<VoteCardDefinition> remaining = new List<VoteCardDefinition>();
        private readonly List<VoteCardDefinition> spent = new List<VoteCardDefinition>();

        /// <summary>
        /// Null cards are dropped; the same seed and card order always give the same starting pile.
        /// </summary>
        public DeckRing(IEnumerable<VoteCardDefinition> cards, int seed)
        {
            var ordered = new List<VoteCardDefinition>();
            if (cards != null)
                foreach (var card in cards)
                    if (card != null) ordered.Add(card);

            new SeededRandomSource(seed).Shuffle(ordered);
            remaining.AddRange(ordered);
        }

        public int SpentCount => spent.Count;
        public IReadOnlyList<VoteCardDefinition> Remaining => remaining;

        public bool Contains(string cardId)
        {
            // A card removed with RemoveForever is in neither pile, so this returns false for it.
            return IndexOf(remaining, cardId) >= 0 || IndexOf(spent, cardId) >= 0;
        }

        /// <summary>Move a known card from remaining to spent, if it is there.</summary>
        public void Take(string cardId)
        {
            int index = IndexOf(remaining, cardId);
            if (index < 0) return;
            spent.Add(remaining[index]);
            remaining.RemoveAt(index);
        }

        /// <summary>Distinguished removal, for benefits (e.g. Design Doc §5.5 ptero_b):
        /// "no longer in the deck", not "spent" -- dealing it later can never reshuffle
        /// it back in. Forgotten everywhere, so the head/tail mechanics can't find it.</summary>
        public void RemoveForever(string cardId) {
            int index = IndexOf(remaining, cardId);
            if (index >= 0) remaining.RemoveAt(index);
            int spentIndex = IndexOf(spent, cardId);
            if (spentIndex >= 0) spent.RemoveAt(spentIndex);
        }

        /// <summary>Keep a batch of <paramref name="needed"/> cards available from
        /// the head before the caller opens a new command/generator batch.</summary>
        public void EnsureAtLeast(int needed, int reshuffleSeed, ICollection<string> previousHandIds)
        {
            // Does nothing when the head already holds enough, or when nothing is spent, since a
            // reshuffle then has no cards to add.
            if (remaining.Count >= needed || spent.Count == 0) return;
            Reshuffle(reshuffleSeed, previousHandIds, null);
        }

        /// <summary>
        /// Scan from the head for the first card accepted by
        /// <paramref name="accept"/>. Ineligible/current-hand cards in that scan
        /// are moved behind it, so a restricted draw preserves their priority
        /// without blocking later usable cards. If the remaining pile has no
        /// usable card while a spent card is usable and neither belongs to
        /// <paramref name="inHandIds"/>, only the spent pile reshuffles.
        /// </summary>
        public VoteCardDefinition TryDraw(
            Func<VoteCardDefinition, bool> accept,
            int reshuffleSeed,
            ICollection<string> inHandIds,
            ICollection<string> previousHandIds,
            Func<VoteCardDefinition, bool> available = null)
        {
            // Without an availability test, every card the draw skips stays near the head.
            var usable = available ?? accept;
            var drawn = DrawFromRemaining(accept, usable);
            if (drawn == null && spent.Count > 0) {
                bool usableSpent = false;
                foreach (var card in spent)
                    if (!Contains(inHandIds, card.Id) && accept(card)) {
                        usableSpent = true;
                        break;
                    }
                if (usableSpent) {
                    // Current-hand spent cards stay in the spent pile and last hand's cards go to
                    // the bottom, so a reshuffle cannot re-deal them right away.
                    Reshuffle(reshuffleSeed, previousHandIds, inHandIds);
                    drawn = DrawFromRemaining(accept, usable);
                }
            }
            if (drawn == null) return null;
            // Drawn cards go to the spent pile at once, so they count toward the next reshuffle.
            spent.Add(drawn);
            return drawn;
        }

        private VoteCardDefinition DrawFromRemaining(
            Func<VoteCardDefinition, bool> accept,
            Func<VoteCardDefinition, bool> available) {
            int hit = -1;
            for (int i = 0; i < remaining.Count; i++)
                if (accept(remaining[i])) {
                    hit = i;
                    break;
                }
            if (hit < 0) return null;

            var drawn = remaining[hit];
            // Example: with head [A,B,C] and C accepted, A and B are skipped; an unavailable A
            // goes to the tail, an available B goes back to the head.
            var skipped = remaining.GetRange(0, hit);
            remaining.RemoveRange(0, hit + 1);
            var demoted = new List<VoteCardDefinition>();
            for (int i = skipped.Count - 1; i >= 0; i--)
                if (!available(skipped[i])) {
                    // Inserting at 0 while walking backwards keeps the demoted cards in their
                    // original order.
                    demoted.Insert(0, skipped[i]);
                    skipped.RemoveAt(i);
                }
            remaining.InsertRange(0, skipped);
            remaining.AddRange(demoted);
            return drawn;
        }

        private void Reshuffle(int seed, ICollection<string> bottomIds, ICollection<string> keepSpentIds) {
            var shuffled = new List<VoteCardDefinition>();
            var reserved = new List<VoteCardDefinition>();
            var keptSpent = new List<VoteCardDefinition>();
            // Cards already in the head but held back go to the bottom too, not into the shuffle.
            foreach (var card in remaining)
                if (Contains(bottomIds, card.Id)) reserved.Add(card);
                else shuffled.Add(card);
            foreach (var card in spent)
                if (Contains(keepSpentIds, card.Id)) keptSpent.Add(card);
                else if (Contains(bottomIds, card.Id)) reserved.Add(card);
                else shuffled.Add(card);
            new SeededRandomSource(seed).Shuffle(shuffled);
            remaining.Clear();
            remaining.AddRange(shuffled);
            // Held-back cards are added after the shuffled ones, unshuffled, so they come out
            // last.
            remaining.AddRange(reserved);
            spent.Clear();
            spent.AddRange(keptSpent);
        }

        private static int IndexOf(List<VoteCardDefinition> list, string cardId)
        {
            for (int i = 0; i < list.Count; i++)
                if (string.Equals(list[i].Id, cardId, StringComparison.Ordinal))
                    return i;
            return -1;
        }

        /// <summary>
        /// A null set means no ids, so with a null argument nothing is held back or kept.
        /// </summary>
        private static bool Contains(ICollection<string> ids, string id) {
            if (ids == null) return false;
            foreach (string candidate in ids) if (string.Equals(candidate, id, StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
