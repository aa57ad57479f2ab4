/*
 * Converts per-player facts into voter candidates in input order, skipping null entries and
 * entries without a player id. A player counts as having a character unless the id is empty or
 * equals the name of CharacterId.None. The three callbacks are optional: a missing one means zero
 * extra votes or false.
 */
using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Host
{
    public static class VoteCombatSeatBuilder
    {
        /// <summary>
        /// Cached enum name used for an ordinal comparison, so "none" in other casing counts as a
        /// real character id.
        /// </summary>
        private static readonly string NoCharacter = CharacterId.None.ToString();

        public sealed class HumanFacts
        {
            public HumanFacts(string playerId, string characterId, int hp)
            {
                PlayerId = playerId;
                CharacterId = characterId;
                Hp = hp;
            }

            public string PlayerId { get; }
            public string CharacterId { get; }
            public int Hp { get; }
        }

        public static List<VoterCandidate> Build(IEnumerable<HumanFacts> humans, Func<string, int> extraVotesFromItems, Func<string, bool> isAwaitingCustomization, Func<string, bool> isPendingJoiner)
        {
            List<VoterCandidate> candidates = new List<VoterCandidate>();
            if (humans == null)
            {
                return candidates;
            }
            foreach (HumanFacts human in humans)
            {
                if (human == null || string.IsNullOrEmpty(human.PlayerId))
                {
                    continue;
                }
                // Extra votes are clamped so a negative item count becomes 0. The character id is
                // passed only when HasCharacter accepts it, otherwise null. The seventh argument
                // is always false for candidates built here.
                candidates.Add(new VoterCandidate(
                    human.PlayerId,
                    HasCharacter(human.CharacterId),
                    isAwaitingCustomization != null && isAwaitingCustomization(human.PlayerId),
                    human.Hp,
                    extraVotesFromItems != null ? Math.Max(0, extraVotesFromItems(human.PlayerId)) : 0,
                    HasCharacter(human.CharacterId) ? human.CharacterId : null,
                    false,
                    isPendingJoiner != null && isPendingJoiner(human.PlayerId)));
            }
            return candidates;
        }

        public static bool HasCharacter(string characterId)
        {
            return !string.IsNullOrEmpty(characterId) && !string.Equals(characterId, NoCharacter, StringComparison.Ordinal);
        }

        /// <summary>
        /// Maps None to null and every other value to its enum name, the string form that
        /// HasCharacter and Build expect.
        /// </summary>
        public static string CharacterIdOrNull(CharacterId character)
        {
            return character == CharacterId.None ? null : character.ToString();
        }
    }
}
