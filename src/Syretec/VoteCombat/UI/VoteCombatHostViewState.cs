/*
 * Holds an immutable snapshot of everything the host view draws. The constructor copies each list
 * into a new array and each map into a new ordinal dictionary, so later edits to the caller's
 * collections don't show through. Null inputs become empty collections or default objects, and
 * negative counts are clamped to zero. It then builds id indexes over cards, tallies and
 * combatants, which the lookup methods read; those return null or a fallback for null or unknown
 * ids. Voting-order numbers are computed on first use and cached, which is sound only because
 * nothing else changes after construction.
 */
using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    ///     Everything <see cref="VoteCombatHostView" /> shows, as plain data.
    /// </summary>
    public sealed class VoteCombatHostViewState
    {
        /// <summary>
        /// Every null input here falls through the constructor's defaults: empty lists and maps,
        /// Countdown None, an empty loot pile, turn 0, Intro phase and no executing card.
        /// </summary>
        public static readonly VoteCombatHostViewState Empty = new VoteCombatHostViewState(0,
            VoteCombatPhase.Intro, null, null, null, null, null, null, 0, 0, null,
            null, null, null, null, null, null);

        /// <summary>
        /// The ordinal id indexes are filled once in the constructor from the copied lists; they
        /// are never changed afterwards.
        /// </summary>
        private readonly Dictionary<string, DealtCard> cardsById;
        private readonly Dictionary<string, CardTally> talliesById;
        private readonly Dictionary<string, CombatantSnapshot> combatantsById;
        /// <summary>
        /// Voting numbers are built lazily by ExecutionNumberOf and then reused, since Cards and
        /// Tallies never change.
        /// </summary>
        private Dictionary<string, int> votingNumbers;

        /// <param name="cards">The dealt cards, in display order.</param>
        /// <param name="minVotesByCard">CardId -> minimum votes.</param>
        /// <param name="capacityByCard">CardId -> max entrants.</param>
        /// <param name="executingCardId">Who is executing right now; null when none.</param>
        /// <param name="execution">Execution orders by CardId.</param>
        /// <param name="ghostColors">PlayerId -> ghost color.</param>
        /// <param name="displayNames">CombatantId -> room display name; missing ids fall back to the id.</param>
        public VoteCombatHostViewState(int turn, VoteCombatPhase phase,
            IReadOnlyList<DealtCard> cards, IReadOnlyList<CardTally> tallies, IReadOnlyList<VoterSeat> seats,
            IReadOnlyList<CombatantSnapshot> combatants, VoteCombatCountdownState countdown,
            LootPileSnapshot lootPile, int votedCount, int voterTotal, string executingCardId,
            IReadOnlyDictionary<string, CardExecutionView> execution, IReadOnlyDictionary<string, int> minVotesByCard,
            IReadOnlyDictionary<string, int> capacityByCard, IReadOnlyDictionary<string, string> ghostColors,
            IReadOnlyDictionary<string, string> displayNames, IReadOnlyDictionary<string, string> portraitKeys,
            int damageBonus = 0)
        {
            Turn = turn;
            Phase = phase;
            // Copying means the state keeps the order and contents of the list as they were when
            // it was built.
            Cards = CopyList(cards);
            Tallies = CopyList(tallies);
            Seats = CopyList(seats);
            Combatants = CopyList(combatants);
            // Countdown and LootPile are never null, so readers need no null checks.
            Countdown = countdown ?? VoteCombatCountdownState.None;
            LootPile = lootPile ?? new LootPileSnapshot(0, null);
            // A negative count reads as 0, so a caller passing -3 gets 0 rather than a negative
            // progress figure.
            VotedCount = Math.Max(0, votedCount);
            VoterTotal = Math.Max(0, voterTotal);
            ExecutingCardId = executingCardId;
            // CopyMap also swaps whatever comparer the source used for an ordinal one, so lookups
            // here are always case-sensitive.
            Execution = CopyMap(execution);
            MinVotesByCard = CopyMap(minVotesByCard);
            CapacityByCard = CopyMap(capacityByCard);
            GhostColors = CopyMap(ghostColors);
            DisplayNames = CopyMap(displayNames);
            PortraitKeys = CopyMap(portraitKeys);
            DamageBonus = Math.Max(0, damageBonus);
            // Entries with a null object or null id are skipped. If two entries share an id, the
            // later one in list order replaces the earlier.
            cardsById = new Dictionary<string, DealtCard>(StringComparer.Ordinal);
            foreach (var card in Cards)
                if (card != null && card.CardId != null)
                    cardsById[card.CardId] = card;
            talliesById = new Dictionary<string, CardTally>(StringComparer.Ordinal);
            foreach (var tally in Tallies)
                if (tally != null && tally.CardId != null)
                    talliesById[tally.CardId] = tally;
            combatantsById = new Dictionary<string, CombatantSnapshot>(StringComparer.Ordinal);
            foreach (var combatant in Combatants)
                if (combatant != null && combatant.Id != null)
                    combatantsById[combatant.Id] = combatant;
        }

        public int Turn { get; }
        public VoteCombatPhase Phase { get; }
        public IReadOnlyList<DealtCard> Cards { get; }
        public IReadOnlyList<CardTally> Tallies { get; }
        public IReadOnlyList<VoterSeat> Seats { get; }
        public IReadOnlyList<CombatantSnapshot> Combatants { get; }
        public VoteCombatCountdownState Countdown { get; }
        public LootPileSnapshot LootPile { get; }
        public int VotedCount { get; }
        public int VoterTotal { get; }
        public string ExecutingCardId { get; }
        public IReadOnlyDictionary<string, CardExecutionView> Execution { get; }
        public IReadOnlyDictionary<string, int> MinVotesByCard { get; }
        public IReadOnlyDictionary<string, int> CapacityByCard { get; }
        public IReadOnlyDictionary<string, string> GhostColors { get; }
        public IReadOnlyDictionary<string, string> DisplayNames { get; }
        public IReadOnlyDictionary<string, string> PortraitKeys { get; }
        public int DamageBonus { get; }

        public DealtCard CardOf(string cardId)
        {
            // The null check comes first because Dictionary.TryGetValue throws on a null key.
            return cardId != null && cardsById.TryGetValue(cardId, out var card) ? card : null;
        }

        public CardTally TallyOf(string cardId)
        {
            return cardId != null && talliesById.TryGetValue(cardId, out var tally) ? tally : null;
        }

        public CombatantSnapshot CombatantOf(string combatantId)
        {
            return combatantId != null && combatantsById.TryGetValue(combatantId, out var c) ? c : null;
        }

        public CardExecutionView ExecutionOf(string cardId)
        {
            // This reads the copied Execution map directly rather than an index of its own.
            return cardId != null && Execution.TryGetValue(cardId, out var view) ? view : null;
        }

        /// <summary>
        ///     The card's execution-order number.
        ///     While executing or in the outcome it comes from the execution orders; otherwise from the voting order.
        ///     Null = no number (unknown id).
        /// </summary>
        public int? ExecutionNumberOf(string cardId)
        {
            // An id missing from Cards gets no number, even if Execution or the tallies mention
            // it.
            if (cardId == null || !cardsById.ContainsKey(cardId))
                return null;
            // In these phases with non-empty execution orders, the result comes only from
            // Execution and is null for a card without an entry; it does not fall back to voting
            // numbers. An empty Execution map drops through to the voting order.
            if ((Phase == VoteCombatPhase.Executing || Phase == VoteCombatPhase.Outcome) && Execution.Count > 0)
                return ExecutionOf(cardId)?.Number;
            if (votingNumbers == null)
                votingNumbers = ExecutionOrderBuilder.VotingNumbers(Cards, TallyOf);
            return votingNumbers.TryGetValue(cardId, out var number) ? number : (int?)null;
        }

        /// <summary>Display name for a combatant or tally id; unknown ids read as their own id.</summary>
        public string DisplayNameOf(string combatantId)
        {
            // For example, "p1" with no entry reads as "p1", and null reads as null.
            return combatantId != null && DisplayNames.TryGetValue(combatantId, out var name)
                ? name
                : combatantId;
        }

        /// <summary>Portrait key for an id; unknown ids read as <see cref="VoteCombatPortraitKey.Empty" />.</summary>
        public string PortraitKeyOf(string combatantId)
        {
            // Null and unknown ids both give the "empty" key, never null.
            return combatantId != null && PortraitKeys.TryGetValue(combatantId, out var key)
                ? key
                : VoteCombatPortraitKey.Empty;
        }

        /// <summary>
        ///     The player's ghost color, or null when they are not a ghost.
        /// </summary>
        public string GhostColorOf(string playerId)
        {
            return playerId != null && GhostColors.TryGetValue(playerId, out var hex) ? hex : null;
        }

        private static IReadOnlyList<T> CopyList<T>(IReadOnlyList<T> source)
        {
            // Null and empty sources share the single cached empty array instead of allocating
            // one.
            if (source == null || source.Count == 0)
                return Array.Empty<T>();
            var copy = new T[source.Count];
            for (var i = 0; i < copy.Length; i++)
                copy[i] = source[i];
            return copy;
        }

        private static IReadOnlyDictionary<string, TValue> CopyMap<TValue>(
            IReadOnlyDictionary<string, TValue> source)
        {
            // A new dictionary is returned even for a null source, so the map properties are never
            // null. Pairs with a null key are dropped.
            var copy = new Dictionary<string, TValue>(StringComparer.Ordinal);
            if (source == null)
                return copy;
            foreach (var pair in source)
                if (pair.Key != null)
                    copy[pair.Key] = pair.Value;
            return copy;
        }
    }
}
