using System.Collections.Generic;

namespace Syretec
{
    // Ω(single-answer-effects) the effects on a won round: a forced dice
    // roll for the winner, and a quest lost when the winner says the word.
    public sealed class RandomEventTurnRules : IRandomEventRunParticipant
    {
        private readonly RandomEventEffects effects;
        private Answer forcedWinner;
        private int forcedRoll;
        private Answer losingWinner;
        private bool questLost;

        public RandomEventTurnRules(RandomEventEffects effects)
        {
            this.effects = effects;
        }

        public int? ForcedRollFor(Answer winner)
        {
            // Only the exact answer object from the completed round gets the forced roll.
            return winner == null || winner != forcedWinner ? null : forcedRoll;
        }

        public string WithForcedRollNote(Answer winner, string abilityNote)
        {
            if (!ForcedRollFor(winner).HasValue)
            {
                return abilityNote;
            }

            var rule = AIPromptConfig.FormatAnswerAbilityDirective(
                effects.Roll.Title,
                "The player's whole action succeeds exactly as written, however silly or wild.");
            return string.IsNullOrEmpty(abilityNote) ? rule : abilityNote + "\n" + rule;
        }

        public bool TryLoseQuest(
            Answer winner,
            IAIInteractor interactor)
        {
            // Only the winner whose text held the word in the last completed round loses the
            // quest.
            if (winner == null || winner != losingWinner)
            {
                return false;
            }

            questLost = true;
            interactor.SetCurrentMessage(
                new NarrativeMessage(Localization.T("randomEvent.pantsLoss")));
            return true;
        }

        public QuestState ResolveQuestState(QuestState state)
        {
            // Once lost, the quest stays Failed until Reset, whatever state is passed in.
            return questLost ? QuestState.Failed : state;
        }

        public bool QuestLost => questLost;

        public SkillGameSpecialEffect DiceEffectFor(Answer winner, SkillGameSpecialEffect cached)
        {
            // Only a forced roll equal to the D20's face count shows the lucky-dice effect.
            return ForcedRollFor(winner) == VoteCombat.Core.DiceFaces.Of(DiceType.D20)
                ? SkillGameSpecialEffect.LuckyDice
                : cached;
        }

        public void Activate(RandomEventRoll roll)
        {
            // Turn effects use committed roll state from completed rounds.
        }

        public void CompleteStandardRound(Answer winner)
        {
            var active = new List<RandomEventEffect>(effects.ActiveEffects);
            var forceRoll = active.Find(effect => effect.Type == RandomEventEffectType.ForceRoll);
            // Recomputed every completed round, so a force from an earlier round is cleared when
            // no ForceRoll is active.
            forcedWinner = forceRoll == null ? null : winner;
            forcedRoll = forceRoll?.Value ?? 0;
            if (forcedWinner != null)
            {
                // Written onto the winning answer itself.
                forcedWinner.DiceRoll = forcedRoll;
            }
            losingWinner = winner != null && active.Exists(effect =>
                effect.Type == RandomEventEffectType.LoseIfWinnerHasWord)
                    && effects.Roll.Lexicon.Matches(AnswerMergeHelper.SubmittedText(winner))
                ? winner
                : null;
        }

        public void Rekey(string oldPlayerId, string newPlayerId)
        {
            // Turn forcing is identity-independent.
        }

        public void Reset()
        {
            forcedWinner = null;
            forcedRoll = 0;
            losingWinner = null;
            questLost = false;
        }
    }
}
