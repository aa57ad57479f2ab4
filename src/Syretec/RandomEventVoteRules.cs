using System;
using System.Collections.Generic;
using System.Linq;

namespace Syretec
{
    // Ω(single-answer-effects) the effect that weights the round itself:
    // bonus votes for the targeted player's answer or for answers that
    // hold the word.
    public sealed class RandomEventVoteRules
    {
        private readonly RandomEventEffects effects;

        public RandomEventVoteRules(RandomEventEffects effects)
        {
            this.effects = effects;
        }

        public void ApplyBonuses(
            IReadOnlyList<Answer> answers,
            IReadOnlyDictionary<string, string[]> pairedSubmitters)
        {
            // Bonuses apply only in a standard round.
            if (answers == null || !effects.IsStandardRound)
            {
                return;
            }

            var bonuses = effects.ActiveEffects.Where(effect =>
                effect.Type == RandomEventEffectType.VoteBonus).ToList();
            if (bonuses.Count == 0)
            {
                return;
            }

            foreach (var answer in answers.Where(answer => answer != null))
            {
                var bonus = bonuses
                    .Where(bonus => SinglesOut(bonus, answer, pairedSubmitters))
                    .Sum(bonus => bonus.Votes ?? 0);
                if (bonus != 0)
                {
                    // A negative bonus never drives votes below zero.
                    answer.Votes = Math.Max(0, answer.Votes + bonus);
                }
            }
        }

        private bool SinglesOut(
            RandomEventEffect bonus,
            Answer answer,
            IReadOnlyDictionary<string, string[]> pairedSubmitters)
        {
            switch (bonus.Target)
            {
                case RandomEventVoteTarget.ActiveTarget:
                    // A paired session's answer is any one of its members —
                    // the bonus follows the session, not the connection
                    // that submitted.
                    return effects.Roll.TargetPlayerId is { } targetId
                        && PartyLeaderManager.MembersOf(pairedSubmitters, answer.PlayerId)
                            .Contains(targetId);
                case RandomEventVoteTarget.WordInAnswer:
                    return effects.Roll.Lexicon.Matches(AnswerMergeHelper.SubmittedText(answer));
                default:
                    return false;
            }
        }
    }
}
