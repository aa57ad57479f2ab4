using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    public static class ExecutionOrderBuilder
    {
        /// <summary>
        /// Execution number for a card in its player/enemy combat row. A paired
        /// card carries its lower row and still counts as one card.
        /// </summary>
        public static int SlotNumber(CombatSide side, int row, int playerCount, int enemyCount)
        {
            // Where both sides hold the row, enemy rows get odd numbers and player rows even ones: enemy row 0 is 1,
            // player row 0 is 2, enemy row 1 is 3.
            if (side == CombatSide.Enemy) {
                if (row >= enemyCount)
                    return 2 * enemyCount + (row - enemyCount) + 1;
                return row + Math.Min(row, playerCount) + 1;
            }
            if (row >= playerCount)
                return 2 * playerCount + (row - playerCount) + 1;
            return row + Math.Min(row + 1, enemyCount) + 1;
        }

        public static ExecutionPlan Build(TurnState turn,
                                          IReadOnlyList<CardTally> tallies) {
            if (turn == null) return new ExecutionPlan(0, Array.Empty<ExecutionEntry>());

            var byId = new Dictionary<string, CardTally>(StringComparer.Ordinal);
            if (tallies != null)
                foreach (var tally in tallies) byId[tally.CardId] = tally;

            var ordered = Alternate(turn.Cards);
            var entries = new List<ExecutionEntry>(ordered.Count);
            int number = 0;
            foreach (var card in ordered) {
                byId.TryGetValue(card.CardId, out var tally);
                bool active = IsActive(card, tally);
                entries.Add(new ExecutionEntry(
                    card,
                    active ? ++number : 0,
                    active,
                    tally));
            }
            return new ExecutionPlan(turn.Turn, entries);
        }

        /// <summary>
        /// The execution numbers shown while votes still accumulate: cards the
        /// current tally would remove get no number, every other card is
        /// numbered in execution order.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, int> VotingNumbers(
            System.Collections.Generic.IEnumerable<DealtCard> cards,
            System.Func<string, CardTally> tallyOf) {
            var result = new System.Collections.Generic.Dictionary<string, int>(
                System.StringComparer.Ordinal);
            int number = 0;
            foreach (var card in Alternate(cards)) {
                var tally = tallyOf != null ? tallyOf(card.CardId) : null;
                if (!IsRemovedWhileVoting(card, tally))
                    result[card.CardId] = ++number;
            }
            return result;
        }

        public static bool IsRemovedWhileVoting(DealtCard card, CardTally tally) {
            if (card == null) return true;
            // During voting an Auto card keeps its number, just as it does at execution.
            if (card.IsAuto) return false;
            if (card.Side == CombatSide.Enemy)
                return tally != null && tally.Blocked;
            // A player card is shown as removed until its tally meets the threshold; an enemy card
            // only once it is blocked.
            return tally == null || !tally.Met;
        }

        public static bool IsActive(DealtCard card, CardTally tally) {
            if (card == null) return false;
            // The Design Doc §3.3.4 / §6.2.3: an Auto card (the no-effect blank)
            // resolves every turn -- it carries no vote threshold, so it is never
            // removed by missing votes nor by a player's blocking votes.
            if (card.IsAuto) return true;
            // A non-Auto card with no tally never fires, on either side.
            if (tally == null) return false;
            if (card.Side == CombatSide.Enemy) return !tally.Blocked;
            return tally.Met;
        }

        private static List<DealtCard> Alternate(
            IEnumerable<DealtCard> cards) {
            var player = new List<DealtCard>();
            var enemy = new List<DealtCard>();
            if (cards != null)
                foreach (var card in cards) {
                    // Cards with a null definition are left out of the order entirely, not
                    // numbered as removed.
                    if (card?.Def == null) continue;
                    if (card.Side == CombatSide.Enemy) enemy.Add(card);
                    else player.Add(card);
                }
            // Sorting by row only, so cards sharing a row are not given a fixed order.
            player.Sort((a, b) => a.Row.CompareTo(b.Row));
            enemy.Sort((a, b) => a.Row.CompareTo(b.Row));

            var ordered = new List<DealtCard>(player.Count + enemy.Count);
            int rows = Math.Max(player.Count, enemy.Count);
            for (int i = 0; i < rows; i++) {
                // In each row the enemy card comes before the player card, matching the odd and
                // even slot numbers.
                if (i < enemy.Count) ordered.Add(enemy[i]);
                if (i < player.Count) ordered.Add(player[i]);
            }
            return ordered;
        }
    }
}
