/*
 * Decides when a matchup beat happens and which MatchupDefinition plays it. Turns are 1-based:
 * IsMatchupTurn marks every third turn from 3, IsGuaranteedMatchupTurn singles out turn 3, and
 * RollMatchupChance does the percent roll. Pick shuffles a copy of the catalog with rng and
 * returns the first definition that passes IsEligible. It checks first against usedIds, then
 * against usedThisCombatIds, and returns null if nothing fits. All id comparisons are ordinal.
 */
using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    public static class MatchupSelector
    {
        public const int FirstMatchupTurn = 3;
        public const int MatchupTurnPeriod = 3;

        /// <summary>Which 1-based turns are matchup beats (turns 3, 6, 9…).</summary>
        public static bool IsMatchupTurn(int turnIndex) =>
            turnIndex >= MatchupTurnPeriod && (turnIndex - MatchupTurnPeriod) % MatchupTurnPeriod == 0;

        /// <summary>The first matchup beat, which is guaranteed.</summary>
        public static bool IsGuaranteedMatchupTurn(int turnIndex) => turnIndex == FirstMatchupTurn;

        /// <summary>
        /// One percent roll per matchup beat: always false at 0 or less and always true at 100 or
        /// more, without consuming rng state in either case.
        /// </summary>
        public static bool RollMatchupChance(int matchupChancePercent, IRandomSource rng)
        {
            if (rng == null)
            {
                throw new ArgumentNullException(nameof(rng));
            }

            if (matchupChancePercent <= 0)
            {
                return false;
            }

            if (matchupChancePercent >= 100)
            {
                return true;
            }

            // Between the bounds, a single draw decides; at 40, a draw below 40 triggers the beat.
            return rng.Next(100) < matchupChancePercent;
        }

        public static MatchupDefinition Pick(
            int turnIndex,
            int aliveVoters,
            int lootGold,
            IReadOnlyCollection<string> usedIds,
            IReadOnlyList<MatchupDefinition> matchups,
            IRandomSource rng,
            IReadOnlyCollection<string> unavailableCardIds = null,
            IReadOnlyCollection<string> usedThisCombatIds = null)
        {
            // The null check on rng runs before the turn test, so a null rng throws even on turns
            // that are not matchup beats.
            if (rng == null)
            {
                throw new ArgumentNullException(nameof(rng));
            }

            // Turns that are not beats return null without drawing from rng.
            if (!IsMatchupTurn(turnIndex))
            {
                return null;
            }

            if (matchups == null || matchups.Count == 0)
            {
                return null;
            }

            // Working on a copy leaves the caller's list unshuffled. The shuffle draws from rng
            // even when nothing turns out to be eligible.
            var eligible = new List<MatchupDefinition>(matchups);
            rng.Shuffle(eligible);
            foreach (var matchup in eligible)
            {
                if (IsEligible(matchup, aliveVoters, lootGold, usedIds, unavailableCardIds))
                {
                    return matchup;
                }
            }

            // When the never-twice pool runs dry, reuse a matchup from this combat before giving up,
            // in the same shuffled order. A null pick means no matchup this beat.
            if (usedThisCombatIds != null)
            {
                foreach (var matchup in eligible)
                {
                    // The second pass checks against usedThisCombatIds in place of usedIds. The
                    // voter, gold and card requirements still apply.
                    if (IsEligible(matchup, aliveVoters, lootGold, usedThisCombatIds, unavailableCardIds))
                    {
                        return matchup;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A matchup fails on a null or empty id, too few alive voters, too little loot gold, an id
        /// already in usedIds, or any player or enemy card id in unavailableCardIds. A null or
        /// empty set skips its check. For example, MinVoters 3 with 2 alive voters fails.
        /// </summary>
        public static bool IsEligible(
            MatchupDefinition matchup,
            int aliveVoters,
            int lootGold,
            IReadOnlyCollection<string> usedIds,
            IReadOnlyCollection<string> unavailableCardIds = null)
        {
            if (matchup == null || string.IsNullOrEmpty(matchup.Id))
            {
                return false;
            }

            if (aliveVoters < matchup.MinVoters)
            {
                return false;
            }

            if (lootGold < matchup.MinLootGold)
            {
                return false;
            }

            if (usedIds != null && Contains(usedIds, matchup.Id))
            {
                return false;
            }

            if (unavailableCardIds != null && unavailableCardIds.Count > 0)
            {
                foreach (string cardId in matchup.PlayerCardIds)
                {
                    if (Contains(unavailableCardIds, cardId))
                    {
                        return false;
                    }
                }

                foreach (string cardId in matchup.EnemyCardIds)
                {
                    if (Contains(unavailableCardIds, cardId))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// A linear ordinal scan, so the collections need not be hash sets; each card check costs
        /// one pass over the set.
        /// </summary>
        private static bool Contains(IReadOnlyCollection<string> set, string value)
        {
            foreach (string entry in set)
            {
                if (string.Equals(entry, value, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
