using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.UI;

namespace Syretec.VoteCombat.Host
{
    /// <summary>
    /// Pure projection from live <see cref="VoteCombatEngine"/> state to the read-only
    /// <see cref="VoteCombatHostViewState"/> the UI context renders. Kept out of the driver
    /// and the context so it is testable with no scene objects.
    ///
    /// Presentation-only: nothing here touches rules or mutates state.
    /// </summary>
    public static class VoteCombatViewStateBuilder
    {
        /// <summary>
        /// Build the whole-frame read model.
        /// </summary>
        /// <param name="executingCardId">The card currently executing, or null.</param>
        /// <param name="execution">Per-card execution projection keyed by card id.</param>
        /// <param name="ghostColors">Per-card ghost coloring key.</param>
        /// <param name="displayNames">Display names the driver resolved.</param>
        /// <param name="portraitKeys">UI portrait keys the driver resolved.</param>
        public static VoteCombatHostViewState Build(
            VoteCombatEngine engine,
            VoteCountdown countdown,
            string executingCardId,
            IReadOnlyDictionary<string, CardExecutionView> execution,
            IReadOnlyDictionary<string, string> ghostColors,
            IReadOnlyDictionary<string, string> displayNames,
            IReadOnlyDictionary<string, string> portraitKeys,
            VoteCombatFrozenTable frozen = null,
            int damageBonus = 0)
        {
            if (engine == null)
            {
                return VoteCombatHostViewState.Empty;
            }

            TurnState turn = engine.Turn;
            var voters = new List<VoterSeat>();
            var minVotes = new Dictionary<string, int>(StringComparer.Ordinal);
            var capacity = new Dictionary<string, int>(StringComparer.Ordinal);
            int votedCount = 0;
            int gateCount = 0;

            if (turn != null)
            {
                foreach (KeyValuePair<string, VoterSeat> pair in turn.Seats)
                {
                    voters.Add(pair.Value);
                    // Exempt voters are still shown in the seat list but do not count toward the
                    // vote gate.
                    if (VoterEligibilityPolicy.IsExemptFromGate(pair.Value, turn))
                    {
                        continue;
                    }

                    gateCount++;
                    if (turn.HasVotes(pair.Key))
                    {
                        votedCount++;
                    }
                }

                // Seats are sorted by ordinal player id, so their order is stable from frame to
                // frame whatever the dictionary order.
                voters.Sort((a, b) => string.CompareOrdinal(a.PlayerId, b.PlayerId));

                Thresholds(turn, minVotes, capacity);
            }

            // The frozen thresholds win over the live recomputation.
            if (frozen != null)
            {
                // Frozen values overwrite by key, so cards that are only live keep their
                // recomputed thresholds.
                foreach (KeyValuePair<string, int> pair in frozen.MinVotesByCard)
                {
                    minVotes[pair.Key] = pair.Value;
                }

                foreach (KeyValuePair<string, int> pair in frozen.CapacityByCard)
                {
                    capacity[pair.Key] = pair.Value;
                }
            }

            return new VoteCombatHostViewState(
                turn: engine.CurrentTurn,
                phase: engine.Phase,
                cards: turn?.Cards,
                tallies: frozen != null ? frozen.Tallies : engine.Tallies,
                seats: voters,
                combatants: engine.Combatants,
                countdown: VoteCombatCountdownState.From(countdown),
                lootPile: engine.Pile.ToSnapshot(),
                votedCount: votedCount,
                voterTotal: gateCount,
                executingCardId: executingCardId,
                execution: execution,
                minVotesByCard: minVotes,
                capacityByCard: capacity,
                ghostColors: ghostColors,
                displayNames: displayNames,
                portraitKeys: portraitKeys,
                damageBonus: damageBonus);
        }

        /// <summary>
        /// Capture the current tallies and per-card thresholds so later frames read the
        /// same numbers.
        /// </summary>
        public static VoteCombatFrozenTable Freeze(VoteCombatEngine engine)
        {
            // A missing engine or turn returns null, which Build takes as not frozen.
            TurnState turn = engine?.Turn;
            if (turn == null)
            {
                return null;
            }

            var minVotes = new Dictionary<string, int>(StringComparer.Ordinal);
            var capacity = new Dictionary<string, int>(StringComparer.Ordinal);
            Thresholds(turn, minVotes, capacity);
            return new VoteCombatFrozenTable(
                new List<CardTally>(engine.Tallies), minVotes, capacity);
        }

        // Each dealt card's minimum votes and capacity as the turn reports them.
        static void Thresholds(
            TurnState turn,
            Dictionary<string, int> minVotes,
            Dictionary<string, int> capacity)
        {
            foreach (DealtCard card in turn.Cards)
            {
                minVotes[card.CardId] = turn.EffectiveMinVotes(card);
                capacity[card.CardId] = turn.CapacityOf(card);
            }
        }

        /// <summary>
        /// Portrait key for a combatant: its drawing when it has one, else the ghost key
        /// for its color, else the character key.
        /// </summary>
        public static string PortraitKeyFor(string id, bool hasDrawing, bool isGhost, string characterId, string ghostColor)
        {
            // A drawing needs a non-empty id; otherwise the ghost and character keys are tried.
            if (hasDrawing && !string.IsNullOrEmpty(id))
            {
                return VoteCombatPortraitKey.Drawing(id);
            }
            if (isGhost)
            {
                return VoteCombatPortraitKey.Ghost(ghostColor);
            }
            return VoteCombatPortraitKey.Character(characterId);
        }
    }
}
