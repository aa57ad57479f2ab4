using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    /// <summary>
    /// One round dealt — the cards, the matchup the round invoked (if any),
    /// and the card ids it marks used under the two once-per-window rules.
    /// </summary>
    public sealed class DealResult
    {
        /// <summary>
        /// Null lists become empty arrays. A null matchup id is kept, since it means no matchup
        /// this round.
        /// </summary>
        public DealResult(IReadOnlyList<DealtCard> cards, string matchupId,
            IReadOnlyList<string> oncePerQuestDealt,
            IReadOnlyList<string> oncePerCombatDealt)
        {
            Cards = cards ?? Array.Empty<DealtCard>();
            MatchupId = matchupId;
            OncePerQuestDealt = oncePerQuestDealt ?? Array.Empty<string>();
            OncePerCombatDealt = oncePerCombatDealt ?? Array.Empty<string>();
        }

        public IReadOnlyList<DealtCard> Cards { get; }

        /// <summary>The invoked matchup, or <c>null</c> when the round dealt none.</summary>
        public string MatchupId { get; }

        /// <summary>Once-per-quest cards dealt this round.</summary>
        public IReadOnlyList<string> OncePerQuestDealt { get; }

        /// <summary>Once-per-combat cards dealt this round.</summary>
        public IReadOnlyList<string> OncePerCombatDealt { get; }

        /// <summary>
        /// These are lazy filters over Cards in dealt order. Each enumeration rescans the list.
        /// </summary>
        public IEnumerable<DealtCard> PlayerCards
        {
            get { foreach (DealtCard card in Cards) if (card.Side == CombatSide.Player) yield return card; }
        }

        public IEnumerable<DealtCard> EnemyCards
        {
            // Cards of any side other than Player or Enemy appear in neither view.
            get { foreach (DealtCard card in Cards) if (card.Side == CombatSide.Enemy) yield return card; }
        }
    }
}
