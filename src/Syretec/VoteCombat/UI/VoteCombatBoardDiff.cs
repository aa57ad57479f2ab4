using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// What changed between two board states — the trigger vocabulary of the live battlefield.
    ///
    /// The board is a function of pure state. Reconciling to it blind animates nothing the player
    /// can read as cause: a card simply exists one frame sooner. The diff supplies the cause — a
    /// turn just began so its cards are dealt, a card's activation condition just turned on or off,
    /// a vote circle was just filled.
    ///
    /// <para>A turn change is told by the board's own <see cref="VoteCombatBoardViewModel.Turn"/> —
    /// every card slot is rebuilt fresh at a turn boundary, so a card is only compared against the
    /// previous frame within the same turn. <see cref="ActivationMet"/> and
    /// <see cref="ActivationLost"/> are only reported while voting or in lockdown.</para>
    /// </summary>
    public sealed class VoteCombatBoardDiff
    {
        /// <summary>No change.</summary>
        public static readonly VoteCombatBoardDiff None = new VoteCombatBoardDiff(
            Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(),
            new Dictionary<string, IReadOnlyList<int>>());

        VoteCombatBoardDiff(IReadOnlyList<string> dealt, IReadOnlyList<string> activationMet,
            IReadOnlyList<string> activationLost, IReadOnlyDictionary<string, IReadOnlyList<int>> newlyFilled)
        {
            Dealt = dealt; ActivationMet = activationMet; ActivationLost = activationLost; NewlyFilledCircles = newlyFilled;
        }

        /// <summary>Cards standing this frame because the turn began, in seat
        /// order — a whole turn's opening hands fan together.</summary>
        public IReadOnlyList<string> Dealt { get; }

        /// <summary>Cards whose activation condition became true this frame.</summary>
        public IReadOnlyList<string> ActivationMet { get; }

        /// <summary>Cards whose activation condition became false within the turn.</summary>
        public IReadOnlyList<string> ActivationLost { get; }

        /// <summary>Circles that became filled this frame, keyed by CardId with the indices filled.</summary>
        public IReadOnlyDictionary<string, IReadOnlyList<int>> NewlyFilledCircles { get; }

        /// <summary>A turn is beginning — the whole battlefield stands together.</summary>
        public bool IsNewDeal => Dealt.Count > 0;

        /// <summary>Diff <paramref name="next"/> against <paramref name="previous"/>.</summary>
        public static VoteCombatBoardDiff Compute(VoteCombatBoardViewModel previous, VoteCombatBoardViewModel next)
        {
            if (next == null) return None;

            var fresh = new List<VoteCardViewModel>();
            var raised = new List<string>();
            var lowered = new List<string>();
            var circles = new Dictionary<string, IReadOnlyList<int>>(StringComparer.Ordinal);

            // Turn 0 never counts as the same turn, so before any turn has begun nothing is
            // matched against the previous frame and no diff is reported.
            var sameTurn = previous != null && previous.Turn == next.Turn && next.Turn > 0;
            var conditionsLive = next.Phase == VoteCombatPhase.Voting
                                 || next.Phase == VoteCombatPhase.Lockdown;

            foreach (var card in AllCards(next))
            {
                var was = sameTurn ? previous.CardOf(card.CardId) : null;

                // A different turn produces fresh slots, so a card is only matched against the
                // previous frame within the same turn; anything unmatched was just dealt.
                if (next.Turn > 0 && (was == null || !string.Equals(was.DefId, card.DefId, StringComparison.Ordinal)))
                {
                    fresh.Add(card);
                    continue;
                }
                if (was == null) continue;

                // Automatic cards have no condition to watch, and outside voting or lockdown no
                // activation change is reported at all.
                if (conditionsLive && !card.IsAuto)
                {
                    // A player card's activation is its Met flag and an enemy card's is its
                    // Blocked flag, so an enemy card being blocked is what raises it.
                    var wasMet = card.Side == CombatSide.Player ? was.Met : was.Blocked;
                    var isMet = card.Side == CombatSide.Player ? card.Met : card.Blocked;
                    if (isMet && !wasMet) raised.Add(card.CardId);
                    else if (wasMet && !isMet) lowered.Add(card.CardId);
                }

                List<int> gained = null;
                foreach (var circle in card.Circles)
                {
                    if (!circle.IsFilled) continue;
                    var before = circle.Index < was.Circles.Count ? was.Circles[circle.Index] : null;
                    // A circle counts as newly filled when it was missing, empty, or held a
                    // different voter before. A recast vote by someone else therefore fires again.
                    if (before == null || !before.IsFilled || !string.Equals(before.VoterId, circle.VoterId, StringComparison.Ordinal))
                        (gained ??= new List<int>()).Add(circle.Index);
                }
                // Only cards that gained at least one circle get an entry, so an empty board diff
                // carries an empty dictionary.
                if (gained != null) circles[card.CardId] = gained;
            }

            // Seat order, not collection order: the dealt cards of a new turn fan together.
            fresh.Sort((a, b) =>
            {
                // Slot number first, with an ordinal CardId tie-break, so the order is the same
                // whatever order the two collections are enumerated in.
                var bySlot = a.SlotNumber.CompareTo(b.SlotNumber);
                return bySlot != 0 ? bySlot : string.CompareOrdinal(a.CardId, b.CardId);
            });
            var dealt = new List<string>(fresh.Count);
            foreach (var card in fresh) dealt.Add(card.CardId);
            return new VoteCombatBoardDiff(dealt, raised, lowered, circles);
        }

        /// <summary>
        /// Player cards come before enemy cards, and this is the order ActivationMet and
        /// ActivationLost are reported in.
        /// </summary>
        static IEnumerable<VoteCardViewModel> AllCards(VoteCombatBoardViewModel board)
        {
            foreach (var card in board.PlayerCards) yield return card;
            foreach (var card in board.EnemyCards) yield return card;
        }
    }
}
