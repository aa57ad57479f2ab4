/*
 * Picks which alive voter acts for a card. The candidate order is the required-character voter,
 * then the primary voter, then the remaining alive voters in arrival order. Each id appears at
 * most once and only if it is in the alive list. A required-character voter who heads the list
 * wins even when stunned; otherwise the first non-stunned candidate wins, and the first candidate
 * is the fallback when all are stunned.
 */
using System.Collections.Generic;

namespace Syretec.VoteCombat.Host
{
    public static class VoteCombatRepresentative
    {
        public static string Pick(IReadOnlyList<string> aliveVotersInArrivalOrder, string requiredCharacterVoterId, string primaryVoterId, System.Func<string, bool> isStunned)
        {
            List<string> candidates = Candidates(aliveVotersInArrivalOrder, requiredCharacterVoterId, primaryVoterId);
            if (candidates.Count == 0)
            {
                return null;
            }
            // Example: alive [a, b, c], required b, primary c, with b stunned, gives candidates
            // [b, c, a] and still returns b.
            if (!string.IsNullOrEmpty(requiredCharacterVoterId) && candidates[0] == requiredCharacterVoterId)
            {
                return candidates[0];
            }
            foreach (string id in candidates)
            {
                // A null stun predicate treats everyone as able to act, so the first candidate is
                // returned.
                if (isStunned == null || !isStunned(id))
                {
                    return id;
                }
            }
            return candidates[0];
        }

        public static List<string> Candidates(IReadOnlyList<string> aliveVotersInArrivalOrder, string requiredCharacterVoterId, string primaryVoterId)
        {
            IReadOnlyList<string> alive = aliveVotersInArrivalOrder ?? System.Array.Empty<string>();
            List<string> candidates = new List<string>(alive.Count);
            AddIfAlive(candidates, requiredCharacterVoterId, alive);
            AddIfAlive(candidates, primaryVoterId, alive);
            foreach (string id in alive)
            {
                AddIfAlive(candidates, id, alive);
            }
            return candidates;
        }

        /// <summary>
        /// Ids already in the list are skipped, so an id passed as both required and primary, or
        /// repeated in arrival order, appears once. Ids not found by ordinal match in the alive
        /// list are never added.
        /// </summary>
        private static void AddIfAlive(List<string> into, string id, IReadOnlyList<string> alive)
        {
            if (string.IsNullOrEmpty(id) || into.Contains(id))
            {
                return;
            }
            foreach (string candidate in alive)
            {
                if (string.Equals(candidate, id, System.StringComparison.Ordinal))
                {
                    into.Add(id);
                    return;
                }
            }
        }
    }
}
