/*
 * Runs the phase that settles and shows the winning answer, rolls its die, then moves the game to
 * the next state. EnterRoutine picks a winner, through TiebreakerRoutine when several answers
 * share the top vote, and shows it. While the card is narrated and the celebration plays,
 * PollForPlayerRoll watches the dice communicator for the winner's throw, and LaunchRevealDice is
 * reached either from that poll or from a random local fallback throw. playerRollReceived,
 * diceLaunchedTime, figureShownAt and nudge are shared between the main routine and the poll, and
 * are reset for each reveal. After the dice, the routine waits for the narrative and then ends the
 * quest, hands over the hero name, or goes on to the next reading.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Syretec;
using UnityEngine;
using ReadingPrompt = Syretec.ReadingPrompt;

public class RevealingTopAnswerPhaseManager : BasePhaseManager
{
    /// <summary>
    /// Set the first time a tie is broken and never cleared in this class, so the tiebreaker
    /// narration plays at most once per manager instance, not once per round.
    /// </summary>
    private bool hasSeenTieBreakerNarrator;
    
    /// <summary>
    /// Item dice effects keyed by player id. CachePlayerDiceSpecialEffects fills it, and
    /// EnterRoutine empties it after the dice fade, so one fill lasts one reveal.
    /// </summary>
    private readonly Dictionary<string,SkillGameSpecialEffect> cachedPlayerDiceSpecialEffects = new Dictionary<string, SkillGameSpecialEffect>();

    // Dice roll communication.
    private bool playerRollReceived = false;
    /// <summary>
    /// Time.time of the last LaunchRevealDice call. EnterRoutine holds the phase until four seconds
    /// after it so the die can settle, and it is reset to 0 at the start of each reveal.
    /// </summary>
    private float diceLaunchedTime;
    /// <summary>
    /// Created only when the answer rolls and its writer is in the game. Both EnterRoutine's
    /// cleanup and Exit dispose it and set it to null, so whichever runs second finds nothing left
    /// to dispose.
    /// </summary>
    private IDiceRollCommunicator diceComm;

    private readonly QuestSceneTransitioner sceneTransitioner;

    /// <summary>
    /// The roll-your-die speech bubble. At most one exists, because NudgeTheRoller ends the
    /// previous one before making another.
    /// </summary>
    private Syretec.Dungeon.GridSpeechBubbles nudge;

    public RevealingTopAnswerPhaseManager(GameManager gm, GameUIManager ui, RoomService roomService, QuestSceneTransitioner sceneTransitioner) : base(gm, ui, roomService, GameState.RevealingTopAnswer)
    {
        this.sceneTransitioner = sceneTransitioner;
    }

    /// <summary>
    /// Tears down what a reveal may leave running: the dice link, the nudge bubble and prepared
    /// narration. Each step checks for null, so it works whether or not EnterRoutine reached those
    /// steps.
    /// </summary>
    public override void Exit()
    {
        base.Exit();
        diceComm?.Dispose();
        diceComm = null;
        EndNudge();
        // Drop any narration prepared for this reveal.
        TextSpeaker.Instance?.FlushPreparedAudio();
    }

    public override void SetInitialUI()
    {
        base.SetInitialUI();

        if (uiManager == null) return;
        bool showInGameCode = !GameSettings.HideGameCode;
        uiManager.PlayerGridUI.SetGridActive(true);
        uiManager.AnswerGridUI.SetGridActive(true);
        uiManager.inGameCodeContainer.SetActive(showInGameCode);
        uiManager.HidePrompt();
        uiManager.timerText.gameObject.SetActive(false);
        // The timer's parent container is hidden as well as the text itself.
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(false);

        // Grid rounds have no turn counter.
        bool gridAnswerRoundActive = gameManager != null && gameManager.GridAnswerRound.IsActive;
        if (uiManager.turnCounterContainer != null)
            uiManager.turnCounterContainer.gameObject.SetActive(!gridAnswerRoundActive);
        QuestBoard.Instance?.SetContainerActive(false);

        uiManager.objectLauncherCanvasViewHandler?.ShowAtPosition(ObjectLauncherCanvasViewManager.LauncherViewLayeringPosition.Above);
    }

    public override IEnumerator EnterRoutine()
    {
        // Returns before any state changes, so the turn count is left untouched when either
        // manager is missing.
        if (gameManager == null || uiManager == null)
        {
            Debug.LogError("[RevealingTopAnswerPhaseManager] GameManager or UIManager is null");
            yield break;
        }

        // Set turn count before AI generation so the AI has the correct turn number in the prompt.
        if (!gameManager.GridAnswerRound.IsActive)
        {
            // The counter shows turnsTaken before the increment below. Outside questing it reads
            // 0.
            if (gameManager.questState == QuestState.Questing)
                uiManager.SetTurnCount(gameManager.turnsTaken, gameManager.turnLimit);
            else
                uiManager.SetTurnCount(0, gameManager.turnLimit);
        }

        // Grid rounds end by checklist acceptance, so they do not consume a forced-turn budget.
        if (!gameManager.GuidedCustomQuest.ShouldSuppressTurnIncrementForReveal() && !gameManager.GridAnswerRound.IsActive)
            gameManager.turnsTaken++;

        // Stays null when there are no answers. The null path shows a no-answer card and skips the
        // dice entirely.
        Answer topAnswer = null;
        if (gameManager.currentAnswers != null && gameManager.currentAnswers.Count > 0)
        {
            Answer playerSelectedTopAnswer = null;
            // A winner already chosen by id. An id not found among currentAnswers leaves this
            // null.
            if (!string.IsNullOrEmpty(gameManager.selectedTopAnswerId))
                playerSelectedTopAnswer = gameManager.currentAnswers.FirstOrDefault(a => a.Id == gameManager.selectedTopAnswerId);

            // Build candidate list of top answers
            int maxVotes = gameManager.currentAnswers.Max(a => a.Votes);
            // Every answer holding the highest count. For example, votes of 3, 1 and 3 give
            // maxVotes 3 and two tied answers.
            List<Answer> tiedAnswers = gameManager.currentAnswers.Where(a => a.Votes == maxVotes).ToList();
            Debug.Log($"Answers {gameManager.currentAnswers} max votes {maxVotes} tied answers {tiedAnswers.Count}");

            // If multiple candidates, run a tiebreaker animation
            if (gameManager.players.Count > 1 && tiedAnswers.Count > 1)
            {
                // Sorted ascending by votes, and OrderBy is stable, so the tied answers sit at the
                // end in their ballot order. TiebreakerRoutine treats slot i as showing
                // sortedAnswers[i].
                List<Answer> sortedAnswers = gameManager.currentAnswers.OrderBy(a => a.Votes).ToList();
                Answer winnerLocal = null;
                string selectedWinnerId = playerSelectedTopAnswer != null ? playerSelectedTopAnswer.Id : null;
                // The winner comes back through the callback because a coroutine cannot return a
                // value. It stays null if the tiebreaker finds no candidate.
                yield return gameManager.StartCoroutine(TiebreakerRoutine(tiedAnswers, sortedAnswers, selectedWinnerId, w => winnerLocal = w));
                topAnswer = winnerLocal;
            }
            else
            {
                // With one player or no tie, a preselected answer wins even if it does not hold
                // the most votes.
                topAnswer = playerSelectedTopAnswer != null ? playerSelectedTopAnswer : gameManager.GetTopVotedAnswer();
            }
        }

        uiManager.AnswerGridUI.SetGridActive(false);

        // Ensure answer slots are cleared before the dice roll
        uiManager.AnswerGridUI.ClearAnswerSlots();
        uiManager.AnswerGridUI.ResetAnswerSlotColors();
        uiManager.ShowPrompt();

        // Left unassigned when there is no winner. The quest-ending branch assigns it again before
        // its only later read.
        bool showDiceRoll;
        // Holds the poll coroutine at first. The quest-ending branch reuses the same variable for
        // AskForEndingOnVerdict.
        Coroutine rollPollingCoroutine = null;

        if (topAnswer == null)
        {
            uiManager.SetTopVoteSlot(new Answer("", Localization.T("prompt.noAnswer")), false, false);
        }
        else
        {
            uiManager.ResetTopVoteSlot();

            // Decides whether this answer gets a die at all. When false, no communicator is made
            // and the dice block below is skipped.
            showDiceRoll = WinningAnswerRoll.Rolls(topAnswer, gameManager.heroNameSet);

            uiManager.SetTopVoteSlot(topAnswer, true, true, CreditedAuthors(PartyLeaderManager.MembersOf(gameManager.pairedSubmitters, topAnswer.PlayerId), topAnswer.PlayerName));

            PlayerSlot winnerSlot = uiManager.PlayerGridUI.GetSlotByPlayerId(topAnswer.PlayerId);

            // Passed to the poll as the card's landing time for nudge timing, and used below as
            // the base of the ten-second minimum roll window.
            float phaseStartTime = Time.time;

            // Start network polling coroutine early so the winning player has maximum time to roll
            rollPollingCoroutine = null;
            bool playerInGame = gameManager.players.ContainsKey(topAnswer.PlayerId);

            playerRollReceived = false;
            diceLaunchedTime = 0f;
            // Has no value until PlayWinnerCelebration shows this reveal's figure, so the nudge
            // timing cannot count from an earlier reveal's figure.
            figureShownAt = float.PositiveInfinity;

            // The poll starts before narration and celebration, so the winner can throw during
            // them. A throw that arrives early launches the die at once.
            if (showDiceRoll && playerInGame)
            {
                // Publish roller setup so the answering player's device knows it can roll.
                diceComm = roomService.GenerateDiceRollCommunicator();
                diceComm.PublishRollerSetup(DiceRollManager.UniformRollSpecs(
                    new[] { topAnswer.PlayerId }, DiceType.D20, 1), true, WinningAnswerRoll.RollerContext(gameManager.GridAnswerRound.IsActive));

                rollPollingCoroutine = gameManager.StartCoroutine(PollForPlayerRoll(topAnswer.PlayerId, topAnswer, winnerSlot, phaseStartTime));
            }

            if (topAnswer.ContainsDrawing)
            {
                // Give viewers a few seconds to admire the drawing before moving on.
                yield return new WaitForSeconds(3.3f);
            }
            else if (AnswerNarrationPolicy.IsEligible(topAnswer, TextSpeaker.ShouldNarrateAnswers))
            {
                // Voice can be cut off - the card's verdict lives in the dice, not the voice.
                yield return TextSpeaker.Instance.SpeakAnswerBounded(AnswerNarrationPolicy.GetNarrationText(topAnswer), "winner", false, null, true);
            }

            // Must finish before the roll wait starts. It loads the figure that NudgeTheRoller
            // speaks over.
            yield return gameManager.StartCoroutine(PlayWinnerCelebration(winnerSlot));

            float waitingForRollStartTime = Time.time;

            if (showDiceRoll)
            {
                // Wait for network roll if player is in game
                if (!playerRollReceived)
                {
                    // The winner gets at least ten seconds from the card's arrival and at least
                    // five after the celebration. If the celebration ends 3 s in, the deadline is
                    // start+10; if it ends 8 s in, it is 8+5 = start+13. The loop also ends as
                    // soon as the roller leaves, and ends at once when the roller was never in the
                    // game.
                    float rollDeadline = Mathf.Max(phaseStartTime + 10f, waitingForRollStartTime + 5f);
                    while (Time.time < rollDeadline && !playerRollReceived && gameManager.players.ContainsKey(topAnswer.PlayerId)) yield return null;
                    EndNudge();
                }

                // Stop network polling
                if (rollPollingCoroutine != null)
                {
                    // Stopped even after a roll has arrived. Once stopped, a late submission
                    // cannot launch a second die on top of the fallback.
                    gameManager.StopCoroutine(rollPollingCoroutine);
                }

                // Fallback local roll if needed
                if (!playerRollReceived)
                {
                    const float maxThrowSpeed = 50.0f;
                    const float minThrowSpeed = 8f; // Minimum speed (with gravity applied)
                    // A uniform fraction of 50, raised to at least 8. A draw of 0.1 gives 5, which
                    // becomes 8; a draw of 0.5 gives 25.
                    float randomSpeed = Mathf.Max(minThrowSpeed, Mathf.Lerp(0f, maxThrowSpeed, Random.Range(0f, 1f)));
                    float angle = Random.Range(-60f, 60f); // degrees left/right
                    // Turns the forward vector by up to 60 degrees either way, then scales it by
                    // the speed. The fallback always uses horizontal offset 0.
                    Vector3 unityThrowVelocity = Quaternion.Euler(0, angle, 0) * Vector3.forward * randomSpeed;
                    LaunchRevealDice(topAnswer, winnerSlot, unityThrowVelocity, 0f);
                }

                // A throw that landed early, during narration, needs no extra wait here. A
                // fallback throw waits the full four seconds.
                float targetDuration = diceLaunchedTime + 4f;
                if (Time.time < targetDuration)
                    yield return new WaitForSeconds(targetDuration - Time.time);
            }
        }

        ObjectLauncherManager.FadeOutAndClearAllDice(0.1f);

        // Emptied so that one reveal's item effects cannot carry into the next. The cache has to
        // be refilled before the next reveal.
        cachedPlayerDiceSpecialEffects.Clear();

        // Clean up dice roll communication
        if (diceComm != null)
        {
            // Roller data is cleared and awaited while the communicator is still alive, and it is
            // disposed only afterwards.
            var clearTask = diceComm.ClearRollerData();
            yield return new WaitUntil(() => clearTask.IsCompleted);
            diceComm.Dispose();
            diceComm = null;
        }

        // Clear old answers
        var clearAnswersTask = gameManager.ClearOldAnswersAndResetVotes();
        // Answers and votes are reset before any branch below, so the next ballot starts empty
        // whichever way this phase ends.
        yield return new WaitUntil(() => clearAnswersTask.IsCompleted);

        // A grid round is finished by the winning answer itself.
        if (gameManager.GridAnswerRound.IsActive)
        {
            // Grid rounds end here with the winning answer, which may be null. They never wait for
            // a narrative and never change quest state in this routine.
            gameManager.GridAnswerRound.CompleteRound(topAnswer);
            yield break;
        }

        // A leader gave a specific assignment; the cards go nowhere while they are writing it.
        if (PlayerGmTurn.OwesLine(gameManager))
            yield return PlayerGmTurn.AwaitOwedEntry(gameManager, gameManager.turnsTaken >= gameManager.turnLimit);
        // If the state has become Combat, that phase now owns the flow and this routine stops.
        if (gameManager.currentState == GameState.Combat) yield break;

        // Wait for the AI response to arrive.
        // Check narrative non-null rather than isGenerating to avoid race condition where generation starts after the closing event and hasn't set the flag yet.
        Debug.Log("Waiting for prompt");
        float waitingForPromptsStartTime = Time.time;
        float waitEnd = waitingForPromptsStartTime + 20f;

        // A player-narrated turn needs no narrative, so the wait is skipped when
        // PlayerGmTurn.Narrates is true. Otherwise it checks once per frame.
        while (string.IsNullOrEmpty(gameManager.aiInteractor.currentMessage?.narrative) && !PlayerGmTurn.Narrates(gameManager))
        {
            if (Time.time > waitEnd)
            {
                // AI hasn't produced a result within a reasonable window - show retry dialog instead of silently continuing.
                Debug.LogWarning("[RevealingTopAnswer] No narrative after timeout, showing retry dialog.");
                gameManager.ShowErrorMenu();
                // Resumes when the menu closes or a narrative arrives while it is open. Only an
                // arrived narrative breaks out; a plain dismissal starts a new twenty-second
                // window.
                yield return new WaitUntil(() => !gameManager.IsErrorMenuShowing() || !string.IsNullOrEmpty(gameManager.aiInteractor.currentMessage?.narrative));
                if (!string.IsNullOrEmpty(gameManager.aiInteractor.currentMessage?.narrative))
                    break;
                // Otherwise the menu was dismissed without a narrative — wait again.
                waitEnd = Time.time + 20f;
            }
            yield return new WaitForEndOfFrame();
        }

        AIChatMessage currentMessage = gameManager.aiInteractor.currentMessage;

        // Empty when no narrative arrived, as on a player-narrated turn. An empty prompt skips the
        // final dialogue reveal below.
        string prompt = currentMessage?.narrative ?? "";

        Debug.Log("Loaded prompt: " + prompt);

        if (gameManager.turnsTaken >= gameManager.turnLimit)
        {
            // At the turn limit, the quest succeeds only on a player-narrated turn and fails
            // otherwise. The random-event turn effects then get the last word on the state.
            gameManager.questState = PlayerGmTurn.Narrates(gameManager) ? QuestState.Success : QuestState.Failed;
            Debug.Log($"Turn limit reached, quest {gameManager.questState}");
        }
        gameManager.questState = gameManager.RandomEvents.Effects.Turns.ResolveQuestState(gameManager.questState);

        // Quest ended?
        if (gameManager.questState != QuestState.Questing)
        {
            Debug.Log($"Quest state is {gameManager.questState}, ending quest");
            // A lost quest skips the verdict; otherwise the ending is asked for in the background.
            showDiceRoll = !gameManager.RandomEvents.Effects.Turns.QuestLost;
            // Starts the ending request now so it runs while the final lines are read. Even a
            // quest that is not lost but has no prompt still starts it.
            rollPollingCoroutine = showDiceRoll ? gameManager.StartCoroutine(AskForEndingOnVerdict(currentMessage)) : null;

            if (!string.IsNullOrEmpty(prompt))
            {
                // Hide top vote slot so final narrative has full space.
                uiManager.SetTopVoteSlotActive(false);

                // Move grid off-screen for cinematic quest-ending moment.
                uiManager.PlayerGridUI.SetPlayerGridPosition(PlayerGridUIManager.PlayerGridPosition.OffScreenBelow, tweenDuration: 0.3f, delayBeforeBeginningTween: 0f);

                gameManager.roundTranscriptArchiver?.AddRoundMessage(RoundMessageSender.AI,
                    prompt, gameManager.turnsTaken);

                sceneTransitioner.ShowCastOf(currentMessage);
                // currentMessage is non-null here, because prompt is non-empty only when it
                // carries a narrative.
                yield return gameManager.RevealAllDialogueLines(currentMessage.DialogueLines, ReadingPrompt.PromptHeightPolicy.Story);
            }

            // The final line is the world's last cue: settle it before the scene it describes changes underneath.
            if (gameManager.questState == QuestState.TimedOut)
            {
                if (gameManager.QuestManager != null)
                    yield return gameManager.QuestManager.AwaitEnvironmentTurn();

                // Read only after AwaitEnvironmentTurn, so the environment's ending replaces
                // TimedOut when one exists.
                gameManager.questState = LastTurnsEnding();
                Debug.Log($"Last turn read, quest {gameManager.questState}");
            }

            // Stop the verdict wait, so it cannot read the dying scene's context afterwards.
            if (rollPollingCoroutine != null) gameManager.StopCoroutine(rollPollingCoroutine);

            // A lost quest skips ReadQuestEnding and goes straight to GameOver.
            if (showDiceRoll) yield return ReadQuestEnding(sceneTransitioner, currentMessage);

            Debug.Log("Setting game state to GameOver");
            gameManager.SetGameState(GameState.GameOver);
            yield break;
        }

        // Wait for hero name input if needed
        if (!gameManager.heroNameSet)
        {
            // Until a hero name is set, the winning answer goes to OnHeroNameSelected instead of
            // the combat check and the next reading.
            gameManager.OnHeroNameSelected(topAnswer);
        }
        else
        {
            // Resolve any pending combat before the next reading.
            yield return gameManager.combatPhaseManager.ResolvePendingCombatCheck();
            // Combat takes over the phase. Only without it does the reading state follow.
            if (gameManager.currentState == GameState.Combat) yield break;
            gameManager.SetGameState(GameState.ReadingPrompt);
        }
    }

    // A timed-out quest takes the ending of the environment's last turn, if it produced one.
    private QuestState LastTurnsEnding()
    {
        // Any state other than TimedOut passes through unchanged; for example, Success stays
        // Success.
        if (gameManager.questState != QuestState.TimedOut)
            return gameManager.questState;

        // A null from EnvironmentTurnEnding keeps the quest at TimedOut.
        return EnvironmentTurnEnding() ?? QuestState.TimedOut;
    }

    // Starts the quest ending once the environment's last turn has had its chance.
    private IEnumerator AskForEndingOnVerdict(AIChatMessage after)
    {
        // Only a timed-out quest waits on AwaitEnvironmentTurn(10f) first; other states reach
        // Begin at once. Begin runs only if EnterRoutine has not stopped this coroutine before the
        // wait ends.
        if (gameManager.questState == QuestState.TimedOut && gameManager.QuestManager != null)
            yield return gameManager.QuestManager.AwaitEnvironmentTurn(10f);

        // LastTurnsEnding is read after the wait, so a timed-out quest uses the environment's
        // ending when one exists.
        gameManager.QuestEnding.Begin(gameManager.aiInteractor, LastTurnsEnding(), after);
    }

    private IEnumerator TiebreakerRoutine(
        List<Answer> tiedAnswers,
        List<Answer> sortedAnswers,
        string selectedWinnerId,
        System.Action<Answer> onWinnerSelected)
    {
        // A null or empty tie list resolves to no winner instead of indexing an empty list.
        if (tiedAnswers == null || tiedAnswers.Count == 0)
        {
            onWinnerSelected?.Invoke(null);
            yield break;
        }

        if (gameManager.narratorManager != null && !hasSeenTieBreakerNarrator)
        {
            hasSeenTieBreakerNarrator = true;
            yield return gameManager.StartCoroutine(
                gameManager.narratorManager.SpeakDialogue(
                    NarratorDialogue.Tiebreaker, voiceOnly: true));
        }

        // Bounded by the slot count, so sortedAnswers[i] and AnswerSlots[i] stay in range
        // together.
        int answerCount = Mathf.Min(sortedAnswers.Count, uiManager.AnswerGridUI.GetAnswerSlotsCount());

        // Mark all active answer slots as dimmed
        for (int i = 0; i < answerCount; i++)
        {
            var slot = uiManager.AnswerGridUI.AnswerSlots[i];
            if (slot != null && slot.gameObject.activeSelf)
            {
                slot.SetDimmed(true);
            }
        }

        // Build ordered list of tied answer IDs based on current sorted order
        var tiedIdsSet = new HashSet<string>(tiedAnswers.Select(a => a.Id));
        // Tied ids in slot order, so the highlight walks the cards in the order the grid shows
        // them.
        var tiedOrderIds = sortedAnswers.Where(a => tiedIdsSet.Contains(a.Id)).Select(a => a.Id).ToList();
        // Empty only if no tied id appears in sortedAnswers.
        if (tiedOrderIds.Count == 0)
        {
            onWinnerSelected?.Invoke(null);
            yield break;
        }

        // Three passes at 0.2 s per tied card. For example, two tied answers flash six times over
        // 1.2 s before the 0.5 s hold on the winner.
        int cycles = 3;
        for (int cycle = 0; cycle < cycles; cycle++)
        {
            for (int t = 0; t < tiedOrderIds.Count; t++)
            {
                string focusId = tiedOrderIds[t];
                // Update dim states so only current tied candidate is not dimmed
                for (int i = 0; i < answerCount; i++)
                {
                    var slot = uiManager.AnswerGridUI.AnswerSlots[i];
                    if (slot != null && slot.gameObject.activeSelf)
                    {
                        // Only the focused card stays undimmed. The slot-to-answer match relies on
                        // slot i showing sortedAnswers[i].
                        slot.SetDimmed(sortedAnswers[i].Id != focusId);
                    }
                }

                // Play sound effect
                SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Pop_Squeak_1.ToSoundEffectKey(), 1f, 1f);

                yield return new WaitForSeconds(0.2f);
            }
        }

        Answer winner = null;
        // The preselected answer wins the tie only if it is itself tied; otherwise a random tied
        // answer wins.
        if (!string.IsNullOrEmpty(selectedWinnerId))
            winner = tiedAnswers.FirstOrDefault(a => a.Id == selectedWinnerId);

        if (winner == null)
            winner = tiedAnswers[Random.Range(0, tiedAnswers.Count)];

        // Final state: dim all except final winner
        for (int i = 0; i < answerCount; i++)
        {
            var slot = uiManager.AnswerGridUI.AnswerSlots[i];
            if (slot != null && slot.gameObject.activeSelf)
            {
                slot.SetDimmed(sortedAnswers[i].Id != winner.Id);
            }
        }

        yield return new WaitForSeconds(0.5f);
        onWinnerSelected?.Invoke(winner);
    }
    
    private IEnumerator PlayWinnerCelebration(PlayerSlot winningPlayerSlot)
    {
        // Without a slot or a figure, the celebration ends at once with no wait at all.
        if (winningPlayerSlot == null) yield break;
        if (winningPlayerSlot.characterRepresentationSlot == null) yield break;

        // The previous winner's figure is unloaded first, so the top slot holds a single figure.
        uiManager.topVoteSlot.characterRepresentationSlot.UnloadAndDestroyCurrentCharacter();

        uiManager.topVoteSlot.LoadCharacterRepresentationSlotViaCharacterId(winningPlayerSlot.currentDisplayedCharacter);

        if (uiManager.topVoteSlot.characterRepresentationSlot.HasValidLoadedCharacter())
        {
            // Marks when the figure appeared. PollForPlayerRoll uses this time to schedule the
            // nudge, which needs the figure to speak over.
            figureShownAt = Time.time;

            uiManager.topVoteSlot.characterRepresentationSlot.Spine()?.InitializeForNonCombatStage();
            uiManager.topVoteSlot.characterRepresentationSlot.Spine()?.SetFacingDirection(false);
            uiManager.topVoteSlot.characterRepresentationSlot.Spine()?.Outline.Set(Color.white);
            gameManager.players.TryGetValue(winningPlayerSlot.PlayerId, out var wearer);
            uiManager.topVoteSlot.characterRepresentationSlot.Spine()?.ApplyCosmetics(winningPlayerSlot.currentDisplayedCharacter, wearer != null ? wearer.Equipment : null);
            gameManager.RandomEventStage?.Cast.Decorate(uiManager.topVoteSlot.characterRepresentationSlot, StageCastPlacement.PartyGrid);

            yield return new WaitForSeconds(0.5f);

            AudioClip vocAudioClip = SoundEffectManager.Instance?.GetRandomCharacterVocalizationClip(winningPlayerSlot.currentDisplayedCharacter);
            if (vocAudioClip != null)
            {
                uiManager.topVoteSlot.characterRepresentationSlot.loadedCharacterRepresentation?.PlayAudioClipAndMakeCharacterTalkForItsDuration(vocAudioClip);
                yield return new WaitForSeconds(vocAudioClip.length);
            }
        }

        // Always runs when a figure slot exists. For example, a 0.8 s clip gives 0.5 + 0.8 + 1 =
        // 2.3 s in total, and a figure that failed to load gives just 1 s.
        yield return new WaitForSeconds(1f);
    }

    // Shows a speech bubble over the winner's figure asking them to roll. Returns false while there is no figure yet.
    private bool NudgeTheRoller(string rollerId)
    {
        var slot = uiManager.topVoteSlot;
        SpineUICharacterRepresentation figure = slot != null && slot.characterRepresentationSlot != null
            ? slot.characterRepresentationSlot.Spine() : null;
        // Returning false makes the poll try again next frame. Every later return is true, so once
        // a figure exists the nudge is not retried, even if no bubble was made.
        if (figure == null) return false;

        // A roller missing from players counts as done, and no bubble is shown.
        if (!gameManager.players.TryGetValue(rollerId, out var roller)) return true;

        EndNudge();
        nudge = FigureSpeechStage.Bubbles(uiManager.promptUIHandler, rollerId, figure, roller.Character, slot);
        if (nudge == null) return true;

        nudge.Say(rollerId, Localization.T("voting.rollYourDie", ("name", roller.Name)),
            seconds: 10f, richText: false, ReadingPrompt.BubbleStyle.OverHead);
        // The figure talks for 1.4 s while the bubble stays up for 10 s.
        figure.MakeCharacterTalkForDuration(1.4f);
        return true;
    }

    private void EndNudge()
    {
        if (nudge == null) return;
        // Destroys the bubble's GameObject. It is called on exit, after the roll wait and on
        // launch, so the request to roll never outlasts the throw.
        Object.Destroy(nudge.gameObject);
        nudge = null;
    }

    /// <summary>
    /// Infinity means no figure yet. It is reset at the start of each reveal and set in
    /// PlayWinnerCelebration.
    /// </summary>
    private float figureShownAt = float.PositiveInfinity;

    /// <summary>
    /// Checks once per frame until a throw arrives or the player leaves. EnterRoutine stops it
    /// after the roll wait, so a throw made after the deadline is never read.
    /// </summary>
    private IEnumerator PollForPlayerRoll(string playerId, Answer topAnswer, PlayerSlot winnerSlot, float cardLandedAt)
    {
        bool nudged = false;
        while (!playerRollReceived && gameManager.players.ContainsKey(playerId))
        {
            // nudged becomes true only once NudgeTheRoller finds a figure, so a missing figure
            // keeps this check running every frame.
            if (!nudged && Time.time >= WinningAnswerRoll.NudgeAt(cardLandedAt, figureShownAt)) nudged = NudgeTheRoller(playerId);

            // The submission gives a velocity and a normalised horizontal offset in the web app's
            // space. Both are converted to Unity values before launching.
            if (diceComm != null && diceComm.TryGetPlayerRollSubmission(playerId, out float velocityX, out float velocityY, out float velocityZ, out float xOffset))
            {
                // Set before launching, so EnterRoutine's wait ends and its fallback throw is
                // skipped.
                playerRollReceived = true;
                Vector3 webAppVelocity = new Vector3(velocityX, velocityY, velocityZ);

                Vector3 unityThrowVelocity = ObjectLauncherManager.ConvertWebAppVelocityToUnityVelocity(webAppVelocity);
                float unityXOffset = ObjectLauncherManager.ConvertWebAppNormalizedOffsetToUnityHorizontalSpawnOffset(xOffset);
                Debug.Log($"[RevealingTopAnswerPhaseManager] Player {playerId} submitted roll: velocity={webAppVelocity}, xOffsetNormalized={xOffset}");
                LaunchRevealDice(topAnswer, winnerSlot, unityThrowVelocity, unityXOffset);
                yield break;
            }
            yield return null;
        }
    }

    private void LaunchRevealDice(Answer topAnswer, PlayerSlot winnerSlot, Vector3 unityThrowVelocity, float unityXOffset = 0f)
    {
        // The nudge ends first, so the bubble is gone once the die is thrown.
        EndNudge();

        // The turn effects receive the roller's cached item effect, which is Normal when nothing
        // was cached, and return the effect actually used.
        SkillGameSpecialEffect effect = gameManager.RandomEvents.Effects.Turns.DiceEffectFor(
            topAnswer, GetCachedPlayerDiceSpecialEffect(topAnswer.PlayerId));

        // Resolve skins before launching so the skin travels with the deterministic launch payload.
        gameManager.players.TryGetValue(topAnswer.PlayerId, out var rollerPlayer);
        var (sharedSkinId, performanceSkinId, tintColorSlotId) = ObjectLauncherManager.ResolveDiceSkinsForPlayer(rollerPlayer, winnerSlot, DiceType.D20);

        // Count natural 20s rolled without a special effect.
        if (topAnswer.DiceRoll >= 20 && effect == SkillGameSpecialEffect.Normal)
            Syretec.Achievements.AchievementService.IncrementStat(Syretec.Achievements.AchievementStatId.Nat20Count);

        // Copied into a local before launch, so the landing callback plays the sting for the round
        // type as it was at launch.
        bool gridRound = gameManager.GridAnswerRound.IsActive;
        // A single D20 whose forced result is the answer's stored DiceRoll. The throw velocity and
        // offset are passed alongside it.
        var rollSpecs = new List<(DiceType dieType, int forcedResult)> { (DiceType.D20, topAnswer.DiceRoll) };
        ObjectLauncherManager.LaunchDiceDeterministic(rollSpecs, effect, requestedThrowVelocity: unityThrowVelocity, requestedDiceSkin: sharedSkinId,
            fallbackDiceSkin: performanceSkinId, playCriticalVFXAndSFXOnLanding: true,
            landOn: uiManager.TopVoteDieRest(), horizontalSpawnpointOffset: unityXOffset,
            onDiceLanded: (_, face) => WinningAnswerRoll.PlaySettleSting(face, gridRound), diceStyle: tintColorSlotId);
        // Stamped after launching. EnterRoutine adds four seconds to this for its settle wait.
        diceLaunchedTime = Time.time;
    }

    /// <summary>
    /// Rebuilds the whole cache on each call and skips answers without a player id. A player with
    /// several answers is looked up once per answer, and the last write is kept.
    /// </summary>
    public void CachePlayerDiceSpecialEffects(IEnumerable<Answer> answers)
    {
        cachedPlayerDiceSpecialEffects.Clear();
        if (answers == null) return;
        foreach (var answer in answers)
        {
            if (answer == null || string.IsNullOrEmpty(answer.PlayerId)) continue;
            SkillGameSpecialEffect specialEffect = DiceLauncher.GetDiceItemSpecialEffectForPlayer(gameManager.ItemsManager, answer.PlayerId);
            cachedPlayerDiceSpecialEffects[answer.PlayerId] = specialEffect;
        }
    }
    private SkillGameSpecialEffect GetCachedPlayerDiceSpecialEffect(string playerId)
    {
        // Null or empty ids and players missing from the cache fall back to Normal.
        return !string.IsNullOrEmpty(playerId)
               && cachedPlayerDiceSpecialEffects.TryGetValue(playerId, out SkillGameSpecialEffect specialEffect)
            ? specialEffect
            : SkillGameSpecialEffect.Normal;
    }
}
