/*
 * Immutable display record pairing a card id with an execution state and an optional number. One
 * factory builds it from an execution entry before the card resolves, and the other builds it from
 * the card's outcome afterwards.
 */
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.UI
{
    public sealed class CardExecutionView
    {
        public CardExecutionView(string cardId, CardExecutionState state, int? number)
        {
            CardId = cardId;
            State = state;
            Number = number;
        }

        public string CardId { get; }
        public CardExecutionState State { get; }

        /// <summary>Null for a dropped card.</summary>
        public int? Number { get; }

        /// <summary>
        /// A null entry gives null. An active entry shows as Pending and keeps its number, while an
        /// inactive one becomes Dropped with a null number, which is the state IsDropped tests.
        /// </summary>
        public static CardExecutionView ForEntry(ExecutionEntry entry)
        {
            if (entry == null) return null;
            return entry.Active
                ? new CardExecutionView(entry.Card.CardId, CardExecutionState.Pending, entry.Number)
                : new CardExecutionView(entry.Card.CardId, CardExecutionState.Dropped, null);
        }

        public bool IsDropped => State == CardExecutionState.Dropped;

        /// <summary>
        /// Executed maps to Done and Fizzled maps to Fizzled. Any other outcome falls through to
        /// Skipped, and the number passes through unchanged, null included.
        /// </summary>
        public static CardExecutionView ForOutcome(string cardId, int? number, CardOutcome outcome)
        {
            switch (outcome)
            {
                case CardOutcome.Executed: return new CardExecutionView(cardId, CardExecutionState.Done, number);
                case CardOutcome.Fizzled:  return new CardExecutionView(cardId, CardExecutionState.Fizzled, number);
                default:                   return new CardExecutionView(cardId, CardExecutionState.Skipped, number);
            }
        }
    }
}
