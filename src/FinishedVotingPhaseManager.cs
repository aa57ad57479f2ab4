using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syretec;
using UnityEngine;

public class FinishedVotingPhaseManager : BasePhaseManager
{
    private readonly RemoteDrawingPromptInteractor remoteDrawingPromptInteractor;
    private readonly QuestAnswerXp answerXp = new QuestAnswerXp();

    public FinishedVotingPhaseManager(GameManager gm, GameUIManager ui, RoomService roomService)
        : base(gm, ui, roomService, GameState.FinishedVoting)
    {
        this.remoteDrawingPromptInteractor = new RemoteDrawingPromptInteractor(gm, null);
    }

    public override void SetInitialUI()
    {
        base.SetInitialUI();

        if (uiManager == null)
        {
            return;
        }

        bool showInGameCode = !GameSettings.HideGameCode;
        uiManager.inGameCodeContainer.SetActive(showInGameCode);
        uiManager.PlayerGridUI.SetPlayerGridPosition(PlayerGridUIManager.PlayerGridPosition.FullyVisible, 0.3f);
        uiManager.HidePrompt();
        uiManager.timerText.gameObject.SetActive(false);
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(false);
        uiManager.PlayerGridUI.SetGridActive(true);
        uiManager.AnswerGridUI.SetGridActive(true);

        if (uiManager.turnCounterContainer != null)
        {
            uiManager.turnCounterContainer.gameObject.SetActive(false);
        }
        QuestBoard.Instance?.SetContainerActive(false);
    }

    public override IEnumerator EnterRoutine()
    {
        if (gameManager == null || uiManager == null)
        {
            Debug.LogError("[FinishedVotingPhaseManager]: GameManager or UIManager is null");
            yield break;
        }
        answerXp.BeginRound();

        // A pending drawing vote is recorded before tallying, because HandleDrawingVoteResult
        // clears the option list later in this routine.
        bool isDrawingVote = gameManager.pendingDrawingVoteOptions != null;
        // Dice item effects are applied and cached for the reveal phase before TallyVotesPhase, so
        // the tally and GetTopVotedAnswer run on the adjusted answers.
        gameManager.ItemsManager?.ApplyDiceRollItemEffectsToAnswers(gameManager.currentAnswers);
        (gameManager.GetPhaseManagerForState(GameState.RevealingTopAnswer) as RevealingTopAnswerPhaseManager)
            ?.CachePlayerDiceSpecialEffects(gameManager.currentAnswers);

        yield return gameManager.TallyVotesPhase();

        // Vote bonuses are applied after tallying and before the top answer is picked, so a bonus
        // can change the winner.
        gameManager.RandomEvents.Effects.Votes.ApplyBonuses(gameManager.currentAnswers, gameManager.pairedSubmitters);

        Answer topAnswer = gameManager.GetTopVotedAnswer();

        gameManager.RandomEvents.Effects.CompleteStandardRound(topAnswer);

        // Grid and ballot rounds record their own prompt; other rounds record the AI narrative.
        string roundPrompt = gameManager.GridAnswerRound.IsActive ? gameManager.GridAnswerRound.Prompt
            : gameManager.GuidedCustomQuest.IsPairedBallotActive ? gameManager.GuidedCustomQuest.ActiveBallotPrompt
            : gameManager.aiInteractor?.currentMessage?.narrative;
        gameManager.roundTranscriptArchiver?.AddRound(gameManager.turnsTaken, roundPrompt, topAnswer);

        // With no winner the selected id becomes null, so no id from an earlier round stays
        // selected.
        gameManager.selectedTopAnswerId = topAnswer != null ? topAnswer.Id : null;

        string[] writerIds = GroupMembersOf(topAnswer);
        // A paired answer is credited to the joined member names; any other answer keeps its own
        // player name.
        string creditedTo = writerIds != null ? GroupNameOf(writerIds) : topAnswer?.PlayerName;
        PlayerGmTurn.ShowWinner(gameManager, topAnswer, creditedTo);

        if (topAnswer != null && !gameManager.GridAnswerRound.IsChoiceRound)
        {
            // Choice rounds are left out of the transcript's top answers; a solo winner is
            // recorded with its own player id as the only writer.
            gameManager.roundTranscriptArchiver?.AddTopAnswer(topAnswer, creditedTo, writerIds ?? new[] { topAnswer.PlayerId });
        }

        if (TextSpeaker.Instance != null)
        {
            // Prepared narration audio is dropped except the winner's line, which may still be
            // played.
            TextSpeaker.Instance.FlushPreparedAudioExcept(AnswerNarrationPolicy.GetNarrationText(topAnswer));
        }

        if (!gameManager.GridAnswerRound.SkipWinnerReveal && !gameManager.GuidedCustomQuest.IsPairedBallotActive)
        {
            TextSpeaker.PrepareAnswerNarrationIfEligible(topAnswer);
        }

        if (topAnswer != null)
        {
            // Sorting is ascending by votes, so the least-voted answer fills slot 0 and the winner
            // is revealed last.
            List<Answer> sortedAnswers = gameManager.currentAnswers
                .OrderBy(a => a.Votes)
                .ToList();

            Debug.Log($"Sorted answers: {string.Join(", ", sortedAnswers.Select(a => $"{a.Content} (votes: {a.Votes})"))}");

            uiManager.AnswerGridUI.ClearAnswerSlots();

            // Reveal all answers by iterating through the slots
            for (int i = 0; i < uiManager.AnswerGridUI.GetAnswerSlotsCount(); i++)
            {
                if (i < sortedAnswers.Count)
                {
                    Answer answer = sortedAnswers[i];
                    yield return RevealAnswer(i, answer);
                }
                else
                {
                    uiManager.AnswerGridUI.HideAnswerSlot(i); // Hide unused slots
                }
            }

            // Level-ups are processed once, after every reveal has paid its experience.
            gameManager.Progression?.ProcessPendingLevelUps();
        }
        
        yield return new WaitForSeconds(1f);
        
        // Handle drawing prompts
        if (isDrawingVote)
        {
            yield return this.HandleDrawingVoteResult(topAnswer);
        }

        // Guided custom quest ballot: clear the old answers, then complete the ballot with the winner
        if (gameManager.GuidedCustomQuest.IsPairedBallotActive)
        {
            TextSpeaker.Instance?.FlushPreparedAudio();

            Task clearBallotTask = gameManager.ClearOldAnswersAndResetVotes();
            yield return new WaitUntil(() => clearBallotTask.IsCompleted);

            gameManager.GuidedCustomQuest.CompleteBallot(topAnswer);

            yield break;
        }

        // Grid answer round: hand the winner to the round, then play the usual winner reveal out.
        // A round that skips the reveal instead clears the answers and completes the round.
        if (gameManager.GridAnswerRound.IsActive)
        {
            gameManager.GridAnswerRound.NotifyWinnerPicked(topAnswer);

            // A skipped reveal also returns before RevealingTopAnswer; CompleteRound takes over
            // the flow.
            if (gameManager.GridAnswerRound.SkipWinnerReveal)
            {
                TextSpeaker.Instance?.FlushPreparedAudio();

                Task clearAnswersTask = gameManager.ClearOldAnswersAndResetVotes();
                yield return new WaitUntil(() => clearAnswersTask.IsCompleted);

                gameManager.GridAnswerRound.CompleteRound(topAnswer);

                yield break;
            }
        }
        else
        {
            // The guided quest processes the winning answer first.
            yield return gameManager.StartCoroutine(
                gameManager.GuidedCustomQuest.ProcessFinishedVotingCoroutine(topAnswer, isDrawingVote));

            // A loss can end the quest here, after the guided quest settles the round.
            if (!gameManager.GuidedCustomQuest.LastRoundHandledByGuidedQuest &&
                !gameManager.RandomEvents.Effects.Turns.TryLoseQuest(topAnswer, gameManager.aiInteractor) &&
                !TryAdvanceToNextQuestMessage() &&
                !PlayerGmTurn.TryTakeOverNarration(gameManager))
            {
                HandleStandardVoteResult(topAnswer);
            }
        }

        gameManager.SetGameState(GameState.RevealingTopAnswer);
    }
    
    /// <summary>
    /// Handles the standard vote result by sending to LLM and triggering combat check.
    /// </summary>
    private void HandleStandardVoteResult(Answer topAnswer)
    {
        // During guided setup of a made-up quest nothing is sent to the narrator and no combat
        // check runs.
        if (gameManager.currentQuest?.QuestId == "MakeYourOwn"
            && gameManager.GuidedCustomQuest.IsGuidedSetupActive)
        {
            return;
        }

        // The event is armed before the action is computed, so the action can force narration and
        // drop the combat check for this turn.
        bool randomEventArmed = this.TryArmRandomEvent(gameManager.heroNameSet);

        RandomEventTurnRules randomEventRules = gameManager.RandomEvents.Effects.Turns;

        StandardVoteAction action = DetermineStandardVoteAction(
            topAnswer, gameManager.heroNameSet, gameManager.turnsTaken, randomEventArmed,
            randomEventRules.ForcedRollFor(topAnswer).HasValue,
            Localization.T("lions-labyrinth.customItem.conjuredFallback"));

        if (action.EnableTools)
        {
            gameManager.allowTools = true;
        }

        if (action.SendToLLM)
        {
            List<AnswerAbility> fired = gameManager.AnswerAbilities?.Spend(topAnswer);
            string roundNote = randomEventRules.WithForcedRollNote(
                topAnswer, AIPromptConfig.FormatAnswerAbilityDirectives(fired));

            if (action.SuppressEnvironmentSkillCheck)
            {
                gameManager.QuestManager?.SuppressNextSkillCheck();
            }

            // The follow-up is scheduled only when the round is actually sent to the narrator.
            if (randomEventArmed)
            {
                gameManager.RandomEvents.ScheduleFollowUp(
                    gameManager.aiInteractor, gameManager.RandomEventStage);
            }

            gameManager.aiInteractor.SendMessageToLLM(action.MessageContent, AIRole.User,
                action.DiceRoll, roundNote, action.ForceNarrative,
                // An armed random event may defer this turn's environment skill check.
                randomEventArmed && gameManager.RandomEvents.Armed.Definition.DefersEnvironmentTurn);
        }

        if (action.TriggerCombatCheck)
        {
            gameManager.combatPhaseManager?.TriggerCombatCheckIfEnabled();
        }
    }

    /// <summary>
    /// Decides whether this turn arms a random event, and arms it when a roll can be made.
    /// </summary>
    private bool TryArmRandomEvent(bool sendsToNarrator)
    {
        RandomEventCoordinator coordinator = gameManager.RandomEvents;

        if (coordinator == null)
        {
            return false;
        }

        // The literal 6 is passed in the same position as turnsTaken and turnLimit, which
        // ShouldArm uses together with the other conditions.
        bool eligible = RandomEventCoordinator.ShouldArm(
            GameSettings.EnableRandomEvents,
            sendsToNarrator,
            gameManager.IsDlcPack,
            gameManager.GuidedCustomQuest.IsGuidedSetupActive,
            gameManager.turnsTaken,
            6,
            gameManager.turnLimit,
            coordinator.HasFiredThisGame);

        if (!eligible)
        {
            return false;
        }

        RandomEventRoll roll;

        // A failed roll leaves the coordinator unarmed, and the turn carries on as a normal one.
        if (!RandomEventCatalog.TryCreateRoll(
            GameSettings.ContentRating, 0, gameManager.players.Values, out roll))
        {
            Debug.LogWarning("[FinishedVotingPhaseManager] Random event board is empty or malformed; no event this turn.");
            return false;
        }

        coordinator.Arm(roll);
        Debug.Log($"[FinishedVotingPhaseManager] RANDOM EVENT! armed: #{roll.Number} {roll.Definition.Id} " +
            $"(sendsToAI: {roll.Definition.SendsToAI})");
        return true;
    }

    /// <summary>
    /// What the standard (non-special-flow) vote result does with the winning answer.
    /// </summary>
    public struct StandardVoteAction
    {
        public bool EnableTools;
        public bool SendToLLM;
        public string MessageContent;
        public int? DiceRoll;
        public bool TriggerCombatCheck;

        /// <summary>
        /// Set when an armed random event or a forced roll takes over the round's LLM send.
        /// </summary>
        public bool ForceNarrative;

        /// <summary>
        /// Set when the round's LLM send absorbs this turn's environment skill check (a forced roll).
        /// </summary>
        public bool SuppressEnvironmentSkillCheck;
    }

    /// <summary>
    /// Pure decision for the standard vote result.
    /// </summary>
    public static StandardVoteAction DetermineStandardVoteAction(Answer topAnswer, bool heroNameSet, int turnsTaken,
        bool randomEventPending = false, bool rollForced = false, string untitledItemName = null)
    {
        StandardVoteAction action = default;
        action.EnableTools = heroNameSet && turnsTaken > 8;

        if (topAnswer == null)
        {
            // With no winner the narrator still gets an empty message when the hero is named, but
            // no dice roll and no combat check.
            action.SendToLLM = heroNameSet;
            action.MessageContent = "";
            action.DiceRoll = null;
            action.TriggerCombatCheck = false;
        }
        else
        {
            action.SendToLLM = heroNameSet;
            action.MessageContent = AnswerItemText.IsDesignAnswer(topAnswer)
                ? AnswerItemText.Resolve(topAnswer, untitledItemName).AsText()
                : topAnswer.Content;
            // A roll is attached only when WinningAnswerRoll allows it; otherwise DiceRoll stays
            // null.
            action.DiceRoll = WinningAnswerRoll.Rolls(topAnswer, heroNameSet) ? (int?)topAnswer.DiceRoll : null;
            action.TriggerCombatCheck = heroNameSet;
        }

        if (randomEventPending)
        {
            // A random event forces the narration and skips the combat check.
            action.ForceNarrative = action.SendToLLM;
            action.TriggerCombatCheck = false;
        }

        // A forced roll needs a winner; with a null answer this block is skipped.
        if (rollForced && topAnswer != null)
        {
            // A forced roll is narrated and stands in for this turn's environment check.
            action.ForceNarrative = action.SendToLLM;
            action.SuppressEnvironmentSkillCheck = action.SendToLLM;
        }

        return action;
    }

    /// <summary>
    /// Handles the result of a drawing vote by caching the winning drawing against its quest option.
    /// </summary>
    private IEnumerator HandleDrawingVoteResult(Answer topAnswer)
    {
        List<QuestDrawingOption> drawingOptions = gameManager.pendingDrawingVoteOptions;
        // Options are cleared before caching, so a later round cannot reuse them even if caching
        // fails.
        gameManager.pendingDrawingVoteOptions = null;

        if (topAnswer != null && topAnswer.ContainsDrawing && !string.IsNullOrWhiteSpace(topAnswer.DrawingUrl))
        {
            this.CacheWinningDrawing(topAnswer, drawingOptions);
        }
        else
        {
            Debug.LogWarning("[FinishedVotingPhaseManager] Drawing vote had no valid winning drawing");
        }

        yield return new WaitForSeconds(1f);
    }

    /// <summary>
    /// Finds the quest option for the winning drawing and caches its sprite.
    /// 
    /// Option selection: the winner's player is located in the JoinTime-sorted player list and
    /// that index picks the option. If the winner's player is not in the list, the cache is skipped.
    /// </summary>
    /// <param name="winningAnswer">The winning tallied answer (carries the drawing URL).</param>
    /// <param name="drawingOptions">The drawing options offered for this vote.</param>
    private void CacheWinningDrawing(Answer winningAnswer, List<QuestDrawingOption> drawingOptions)
    {
        List<Player> sortedPlayers = gameManager.players.Values.OrderBy(p => p.JoinTime).ToList();

        CacheWinningDrawing(
            winningAnswer,
            drawingOptions,
            sortedPlayers,
            gameManager.DrawingCommunicator,
            gameManager.QuestDrawingCache);
    }

    /// <summary>
    /// Static, dependency-injected core of <see cref="CacheWinningDrawing(Answer, List{QuestDrawingOption})"/>.
    /// </summary>
    /// <param name="winningAnswer">The winning tallied answer (carries the player id and drawing URL).</param>
    /// <param name="drawingOptions">The drawing options offered for this vote.</param>
    /// <param name="sortedPlayers">Players in JoinTime order, matching option assignment order.</param>
    /// <param name="drawingCommunicator">Resolves a drawing URL to its sprite.</param>
    /// <param name="drawingCache">The quest drawing cache to write into.</param>
    public static void CacheWinningDrawing(
        Answer winningAnswer,
        List<QuestDrawingOption> drawingOptions,
        List<Player> sortedPlayers,
        IDrawingCommunicator drawingCommunicator,
        QuestDrawingCache drawingCache)
    {
        if (drawingOptions == null || drawingOptions.Count == 0)
        {
            return;
        }

        if (drawingCache == null || drawingCommunicator == null)
        {
            Debug.LogWarning("[FinishedVotingPhaseManager] Cannot cache drawing - cache or communicator is null");
            return;
        }

        // An option is picked by the winner's position in the join order. Example: with 3 options,
        // the player at index 4 uses option 2.
        int winnerSortIndex = sortedPlayers.FindIndex(p => p.Id == winningAnswer.PlayerId);
        if (winnerSortIndex < 0)
        {
            Debug.LogWarning($"[FinishedVotingPhaseManager] Winning player {winningAnswer.PlayerId} not found in player list");
            return;
        }

        // Clamp so the last option is reused rather than indexing out of range.
        int optionIndex = Math.Min(winnerSortIndex, drawingOptions.Count - 1);
        QuestDrawingOption selectedOption = drawingOptions[optionIndex];

        if (!drawingCommunicator.TryGetDrawingSprite(winningAnswer.DrawingUrl, out Sprite drawingSprite))
        {
            Debug.LogWarning($"[FinishedVotingPhaseManager] Failed to get sprite for winning drawing URL: {winningAnswer.DrawingUrl}");
            return;
        }

        // Enemy drawings with combatants are cached against their quest option.
        if (selectedOption.Type == DrawingOptionType.Enemy &&
            selectedOption.CombatantIds != null &&
            selectedOption.CombatantIds.Count > 0)
        {
            drawingCache.CacheDrawingFromQuestOption(selectedOption, drawingSprite);
            Debug.Log($"[FinishedVotingPhaseManager] Cached winning enemy drawing '{selectedOption.Id}' for combatants: {string.Join(", ", selectedOption.CombatantIds)}");
            return;
        }

        // Other drawings are cached under the option id.
        drawingCache.CacheDrawing(selectedOption.Id, drawingSprite, selectedOption.Type);
        Debug.Log($"[FinishedVotingPhaseManager] Cached winning drawing '{selectedOption.Id}' (type: {selectedOption.Type})");
    }

    /// <summary>Player ids fronting a paired answer, or null for an answer that isn't one.</summary>
    private string[] GroupMembersOf(Answer answer)
    {
        Dictionary<string, string[]> pairs = gameManager.pairedSubmitters;

        // Audience answers and rounds with no pairs are treated as solo answers.
        if (answer == null || AudienceAnswerIds.IsAudienceAnswer(answer) || pairs == null || pairs.Count == 0)
        {
            return null;
        }

        return PartyLeaderManager.MembersOf(pairs, answer.PlayerId);
    }

    /// <summary>The members' names, joined ("A and B").</summary>
    private string GroupNameOf(string[] memberIds)
    {
        var seated = gameManager.SeatedPlayers;
        // A member id that is not seated is shown as the raw id.
        return Localization.JoinList(memberIds.Select(id => seated.TryGetValue(id, out Player p) ? p.Name : id).ToList());
    }

    /// <summary>
    /// Reveals a single answer with animation and pays its writers.
    /// </summary>
    public IEnumerator RevealAnswer(int slotIndex, Answer answer)
    {

        if (answer == null)
        {
            yield break;
        }

        bool isAudienceAnswer = AudienceAnswerIds.IsAudienceAnswer(answer);

        string playerName = answer.PlayerName;

        string[] writerIds = GroupMembersOf(answer);

        if (writerIds != null)
        {
            // The grouped name overwrites PlayerName on the answer, which later readers such as
            // the transcript will see.
            answer.PlayerName = GroupNameOf(writerIds);
        }

        // An empty member array falls back to the answer's own player as the only writer.
        string[] writers = writerIds is { Length: > 0 } ? writerIds : new[] { answer.PlayerId };

        uiManager.AnswerGridUI.SetAnswerSlot(slotIndex, answer, true, true,
            answer.AudienceFavorite, true, true, false, false, CreditedAuthors(writers, playerName));
        
        // Play votes tally animation (pass final vote count)
        if (slotIndex >= 0 && slotIndex < uiManager.AnswerGridUI.GetAnswerSlotsCount() && 
            uiManager.AnswerGridUI.AnswerSlots[slotIndex] != null)
        {
            uiManager.AnswerGridUI.AnswerSlots[slotIndex].PlayVotesTallyAnimation(answer.Votes);
        }
        
        // Each writer receives the full reward, so a pair earns it twice; audience answers pay no
        // one but are still revealed.
        int reward = AnswerPayout.PaidPoints(answer, gameManager.players.Count);
        string[] recipients = isAudienceAnswer ? new string[0] : writers;

        foreach (string writerId in recipients)
        {
            gameManager.AddPointsToPlayer(writerId, reward);
        }

        answerXp.PayReveal(gameManager.Progression, recipients, reward, gameManager.IsGridRunActive);

        yield return new WaitForSeconds(1.5f);
    }
}
