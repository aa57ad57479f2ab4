using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Syretec;
using Syretec.ReadingPrompt;
using UnityEngine;

public class ReadingPromptPhaseManager : BasePhaseManager
{
    private bool hasSeenFiveTurnsLeftNarrator = false;

    private bool hasSeenPartyLeaderRoundNarrator = false;

    private readonly Syretec.RandomEventPublisher randomEventPublisher;

    public ReadingPromptPhaseManager(GameManager gm, GameUIManager ui, RoomService roomService) : base(gm, ui, roomService, GameState.ReadingPrompt)
    {
        randomEventPublisher = new Syretec.RandomEventPublisher(
            roomService, gm != null ? new System.Action<string>(gm.UpdateFirebasePrompt) : null);
        SceneTransitioner = new QuestSceneTransitioner(
            gm != null ? gm.QuestManager : null,
            () => gameManager.aiInteractor,
            ui,
            () => gameManager.narratorManager?.Hide(),
            () => gameManager.QuestDrawingCache,
            PrefetchTTSForIntroChain);
    }

    /// <summary>The scene-transition wiring for this phase, shared by every narration path.</summary>
    public QuestSceneTransitioner SceneTransitioner { get; }

    public override void SetInitialUI()
    {
        base.SetInitialUI();
        if (uiManager == null) return;

        bool showInGameCode = !GameSettings.HideGameCode;
        uiManager.ShowPrompt();
        uiManager.ClearPromptText();
        uiManager.PlayerGridUI.SetGridActive(true);
        uiManager.PlayerGridUI.SetPlayerGridPosition(
            PlayerGridUIManager.PlayerGridPosition.OffScreenBelow, 0.3f, 0f, false);
        uiManager.inGameCodeContainer.SetActive(showInGameCode);

        // Hide the countdown timer and the turn counter while the prompt is read
        uiManager.timerText.gameObject.SetActive(false);
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(false);
        if (uiManager.turnCounterContainer != null)
            uiManager.turnCounterContainer.gameObject.SetActive(false);

        // The quest board is off by default in this phase.
        QuestBoard.Instance?.SetContainerActive(false);
    }

    public override IEnumerator EnterRoutine()
    {
        // A random event round that still owes its cleanup clears the publisher once,
        // when the party comes back to reading.
        if (gameManager?.RandomEvents?.TryConsumeRoundCleanup() == true)
            randomEventPublisher.Clear();

        return ReadPromptRoutine();
    }

    private IEnumerator ReadPromptRoutine(bool continuing = false)
    {
        if (gameManager == null || uiManager == null)
        {
            Debug.LogError("[ReadingPromptPhaseManager] GameManager or UIManager is null");
            yield break;
        }

        Debug.Log("Reading prompt phase");

        // Clean up any leftover drawings from non-voting phases (e.g., Room Items)
        // so they don't get picked up as quest drawing options
        if (HasLeftoverDrawingAnswers())
        {
            Debug.Log("[ReadingPromptPhaseManager] Clearing leftover drawing answers from non-voting phase");
            gameManager.currentAnswers.Clear();
            gameManager.ClearAnswersFromFirebase();
            gameManager.ClearQuestDrawingOptionsFromFirebase();
        }

        // Show turn counter during gameplay (only if more than 10 turns)
        uiManager.SetTurnCount(gameManager.turnsTaken, gameManager.turnLimit);

        if (!hasSeenFiveTurnsLeftNarrator && gameManager.turnLimit > 10 &&
            gameManager.turnLimit - gameManager.turnsTaken == 5)
        {
            hasSeenFiveTurnsLeftNarrator = true;
            yield return new WaitForSeconds(0.25f);
            yield return gameManager.narratorManager.SpeakDialogue(NarratorDialogue.FiveTurnsLeft);
            yield return new WaitForSeconds(3f);
        }

        // Each prompt starts without paired submitters
        gameManager.pairedSubmitters = new Dictionary<string, string[]>();

        // Each new prompt is its own submit round, so the group answer starts empty.
        gameManager.GroupAnswer.Reset();

        // A player-GM line still owed from the previous message is awaited before reading forward.
        if (Syretec.PlayerGmTurn.OwesLine(gameManager))
            yield return Syretec.PlayerGmTurn.AwaitOwedEntry(gameManager, finalTurn: false);

        if (gameManager.currentState != GameState.ReadingPrompt)
            yield break;

        SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Slide_Quick_1.ToSoundEffectKey());

        // Wait for AI response with escalating feedback so slow connections don't look like a freeze
        float loadingElapsed = 0f;
        float maxWaitTime = 30f;

        // Loops once per frame until a message exists or 30 seconds of unscaled time pass.
        // Unscaled time keeps the wait running while Time.timeScale is 0.
        while (loadingElapsed < maxWaitTime && (gameManager.aiInteractor == null || gameManager.aiInteractor.currentMessage == null))
        {
            // Escalating feedback based on how long we've been waiting;
            // after 28s a fallback message ends the wait
            if (loadingElapsed > 28f)
            {
                // After 28 seconds a fallback message is set, so the loop exits on the next check
                // with that message instead of running to the 30-second cap. With no aiInteractor
                // the call does nothing and the loop waits out the cap.
                var fallback = new NarrativeMessage(Localization.T("prompt.pauseFallback", ("heroName", gameManager.HeroName)));
                gameManager.aiInteractor?.SetCurrentMessage(fallback);
            }
            else if (loadingElapsed > 20f)
            {
                uiManager.SetPromptTextAndLayout(
                    Localization.T("prompt.connectionIssue"), false);
            }
            else if (loadingElapsed > 10f)
            {
                uiManager.SetPromptTextAndLayout(
                    Localization.T("common.stillLoading"), false);
            }
            else if (loadingElapsed > 2f)
            {
                uiManager.SetPromptTextAndLayout(
                    Localization.T("common.loading"), false);
            }

            // With a 0.5 s frame the thresholds land near frames 5, 21, 41 and 57. Each message
            // shows only once its threshold is passed, never before.
            loadingElapsed += Time.unscaledDeltaTime;
            yield return null;
        }

        AIChatMessage message = gameManager.aiInteractor?.currentMessage;

        // Drawing messages are skipped when drawing is disabled.
        if (Syretec.QuestDrawingRoundPolicy.SkipsMessage(message, GameSettings.EnableDrawing) &&
            TryAdvanceToNextQuestMessage())
        {
            Debug.Log($"[ReadingPromptPhaseManager] Drawing is disabled; skipped drawing message '{message.Id}'");
            // Re-entering reads the advanced message from the start, including the loading wait
            // and the per-prompt resets above.
            yield return ReadPromptRoutine();
            yield break;
        }
        string narration = message?.narrative ?? "";

        // Recruiting and marking as met run before the environment transition, so the scene setup
        // sees the updated party and met set.
        TryRecruitCompanionsForMessage(message);
        MarkMet(message);

        // Send narration to Firebase for viewer screens
        if (!string.IsNullOrEmpty(narration))
        {
            gameManager.UpdateFirebasePrompt(narration);
        }

        // An environment named by the message, or the quest's pending starting environment,
        // is transitioned to before the narration is read.
        if (!string.IsNullOrEmpty(message?.Environment))
        {
            Debug.Log($"[ReadingPromptPhaseManager] Transitioning to environment: {message.Environment}");
            var quest = gameManager.QuestManager;
            var envTransition = quest == null
                ? new EnvironmentTransitionSpec { EnvironmentId = message.Environment }
                : quest.ResolveEnvironmentTransitionSpec(message.Environment);

            // Apply state and load animation, but don't start idle yet — it plays during the comic box fade
            yield return SceneTransitioner.RunEnvironmentTransition(envTransition,
                showPromptAfterTransition: false, hideNarrator: false,
                applyEnvironmentDrawings: message.SetEnvironmentDrawings);
        }
        else if (gameManager.QuestManager != null &&
            gameManager.QuestManager.TryConsumePendingInitialEnvironmentTransition(
                out var envTransition))
        {
            Debug.Log($"[ReadingPromptPhaseManager] Revealing quest starting environment: {envTransition.EnvironmentId}");
            yield return SceneTransitioner.RunEnvironmentTransition(envTransition,
                showPromptAfterTransition: false, hideNarrator: false);
        }
        else if (message?.SetEnvironmentDrawings == true)
        {
            // No environment transition this prompt, but the AI still listed characters: show
            // them without re-running room setup.
            SceneTransitioner.ApplyEnvironmentDrawings();
        }

        List<DialogueLine> lines = message?.DialogueLines;

        // A scene move planned for this turn may split the read: the lines before the
        // arrival are revealed first, the move runs, then the remaining lines.
        int arrivalSplit = lines?.Count ?? 0;
        TurnResolver.TurnResult arrival = default;

        yield return PlanTurnMove(message, (split, turn) =>
        {
            arrivalSplit = split;
            arrival = turn;
        });

        // A split of 0 means the move already ran inside PlanTurnMove. A split equal to the line
        // count means it runs after the read. Only a split strictly inside the range splits the
        // read into two halves.
        bool arrivalSplits = gameManager.heroNameSet && lines != null &&
                             arrivalSplit > 0 && arrivalSplit < lines.Count;
        // Assigned only after the re-entry checks below, so every early exit leaves the game state
        // unchanged.
        GameState nextState;

        // The quest's outcome is surfaced as soon as the party arrives at the ending.
        if (EnvironmentTurnEnding() is QuestState endingOutcome)
            gameManager.QuestEnding.Begin(gameManager.aiInteractor, endingOutcome, message);
        // Example: with 5 lines and a split of 2, lines 0 and 1 are shown, the move runs, then
        // lines 2 to 4 are shown.
        AIChatMessage displayed = arrivalSplits
            ? new NarrativeMessage(lines.GetRange(0, arrivalSplit))
            : message;
        // The cast rides with the lines.
        SceneTransitioner.ShowCastOf(displayed);

        if (gameManager.heroNameSet)
        {
            // A follow-on prompt (continuing) with no fresh environment keeps the prior look
            // rather than settling to idle.
            bool holdSettled = continuing &&
                               string.IsNullOrEmpty(message?.Environment);
            yield return gameManager.RevealAllDialogueLines(displayed?.DialogueLines,
                PromptHeightPolicy.Story, holdSettled);

            if (arrivalSplits)
            {
                // The move runs between the two halves of the read, then the remaining lines.
                yield return RunTurnMove(arrival, arrivalNarrated: true, hideNarrator: true, null);

                // GetRange(index, count): the count is the total minus the split, so the second
                // half ends at the last line.
                var after = new NarrativeMessage(lines.GetRange(arrivalSplit, lines.Count - arrivalSplit));
                SceneTransitioner.ShowCastOf(after);
                yield return gameManager.RevealAllDialogueLines(
                    after.DialogueLines, PromptHeightPolicy.Story, false);
            }

            if (gameManager.RandomEvents is { RevealPending: true } randomEvents)
            {
                // A follow-up with its own environment turn applies the current turn first.
                if (randomEvents.FollowUpHasItsOwnEnvironmentTurn)
                    yield return ApplyTurnBeforeTheEvent(message);

                var stage = gameManager.RandomEventStage;
                var effects = new RandomEventSequenceRunner(gameManager, uiManager, stage);
                yield return randomEvents.Reveal(
                    message,
                    gameManager.aiInteractor,
                    effects,
                    stage,
                    randomEventPublisher.Publish,
                    () => Time.unscaledDeltaTime,
                    () => gameManager.IsErrorMenuShowing() || Mathf.Approximately(Time.timeScale, 0f));

                // The event's follow-up message, if any, replaces the read message.
                if (randomEvents.Outcome?.Message is { } followUp) message = followUp;
                // Narration and met state are refreshed because the message may have been
                // replaced. The Firebase prompt is not re-sent from here.
                narration = message?.narrative ?? "";
                MarkMet(message);
            }
        }
        else
        {
            uiManager.ShowPrompt();
            uiManager.SetPromptTextAndLayout(narration, false);
        }

        // If AI says allowResponses == false, it's expositional/utility text, so play next message automatically
        if (message?.AllowResponses == false && gameManager.heroNameSet)
        {
            // When no next message exists, the expository message falls through and still picks a
            // next state.
            if (TryAdvanceToNextQuestMessage())
            {
                yield return ReadPromptRoutine(continuing: true);
                yield break;
            }
        }

        // A message queued behind the one just read is read before any answer round.
        if (QuestSceneTransitionPlanner.ShouldReenterForQueuedMessage(gameManager.aiInteractor?.currentMessage, message))
        {
            yield return ReadPromptRoutine();
            yield break;
        }

        // Determine next state based on what the AI response contains
        (GameState readNext, EnvironmentTransitionSpec spec) = DetermineNextState(message);
        nextState = readNext;
        EnvironmentTransitionSpec transitionSpec = spec;

        // A pending scene move applies once the prose is read; a queued message is read after it.
        if (!string.IsNullOrEmpty(transitionSpec.EnvironmentId))
        {
            // Checked again after DetermineNextState, which may have set a new current message.
            bool introQueued = QuestSceneTransitionPlanner.ShouldReenterForQueuedMessage(
                gameManager.aiInteractor?.currentMessage, message);
            // The idle animation starts only when no queued intro follows. Otherwise the
            // re-entered read leads the transition.
            yield return RunMoveAfterRead(transitionSpec, introQueued);
            if (introQueued)
            {
                yield return ReadPromptRoutine();
                yield break;
            }
        }

        // A SkillCheckMessage or ChoiceMessage bound for answers would skip pairing and land in
        // the clearing branch.
        if (nextState == GameState.SubmittingAnswers && message is NarrativeMessage)
        {
            if (GroupAnswerOpening.AppliesTo(gameManager))
            {
                // Group answer: every hero submits.
                yield return GroupAnswerOpening.Open(gameManager, roomService);
            }
            else
            {
                // Let TrySetupPartyLeaderRoundSubmitter decide if this round needs
                // pairs (party leader) or every hero submitting, and push the result so
                // phones don't keep the previous round's pairs.
                yield return TrySetupPartyLeaderRoundSubmitter();
            }
        }
        else
        {
            // Pushed even when empty so phones drop the previous round's pairs.
            gameManager.pairedSubmitters.Clear();
            gameManager.PushPairedSubmittersToFirebase();
        }

        if (nextState == GameState.GameOver)
        {
            // The ending is read before the state changes to GameOver.
            yield return ReadQuestEnding(SceneTransitioner, message);
        }

        // Reached only after every re-entry branch above has been passed, so nested reads set the
        // state just once.
        gameManager.SetGameState(nextState);
    }

    private IEnumerator TrySetupPartyLeaderRoundSubmitter()
    {
        // The party-leader round is never used while guided custom setup is active.
        if (gameManager.PartyLeaderManager != null &&
            (!gameManager.GuidedCustomQuest.IsGuidedSetupActive &&
            gameManager.PartyLeaderManager.ShouldEnablePartyLeaderRound(gameManager.players.Count, gameManager.turnsTaken, gameManager.turnLimit)))
        {
            //team answer round, so find the next player to be submitter and people to pair with
            if (!hasSeenPartyLeaderRoundNarrator)
            {
                hasSeenPartyLeaderRoundNarrator = true; // don't show it again
                // Both branches speak the same lines, so the seen flag changes nothing that is
                // said.
                yield return gameManager.narratorManager.SpeakDialogues(
                    new[] { NarratorDialogue.WorkTogether1, NarratorDialogue.WorkTogetherOnly1 });
            }
            else
            {
                yield return gameManager.narratorManager.SpeakDialogues(
                new[] { NarratorDialogue.WorkTogether1, NarratorDialogue.WorkTogetherOnly1 });
            }

            var pairedSubmitters = gameManager.PartyLeaderManager.BuildPartyLeaderSubmitterGroup(gameManager.players);
            gameManager.pairedSubmitters = pairedSubmitters;
            gameManager.PushPairedSubmittersToFirebase();
            Debug.Log($"[ReadingPromptPhaseManager] Pushed party leader submitter group to Firebase");
        }
        else
        {
            //clear submitter groups
            gameManager.pairedSubmitters.Clear();
            gameManager.PushPairedSubmittersToFirebase();
        }
    }

    /// <summary>
    /// Checks if there are leftover drawing answers (actual drawings only, not empty placeholders).
    /// </summary>
    private bool HasLeftoverDrawingAnswers()
    {
        if (gameManager.currentAnswers == null || gameManager.currentAnswers.Count == 0)
            return false;

        // Null entries and answers without drawings do not count as leftovers.
        return gameManager.currentAnswers.Any(a => a != null && a.ContainsDrawing);
    }

    private (GameState nextState, EnvironmentTransitionSpec environmentSpec) DetermineNextState(AIChatMessage message)
    {
        // A quest that is no longer being played goes to game over.
        if (gameManager.questState != QuestState.Questing)
        {
            Debug.Log($"[ReadingPromptPhaseManager] Quest state is {gameManager.questState}, ending quest");
            return (GameState.GameOver, default);
        }

        if (!gameManager.heroNameSet)
        {
            // Before the hero name is set, drawing rounds, skill checks and environment turns are
            // all skipped.
            return (GameState.SubmittingAnswers, default); // Player name round comes first
        }
        if (Syretec.QuestDrawingRoundPolicy.RunsDrawingRound(message, GameSettings.EnableDrawing))
        {
            Debug.Log("[ReadingPromptPhaseManager] Message has PlayersDraw=true - enabling drawing mode");
            gameManager.playersDraw = true;

            // Track whether this is item design or bust design
            gameManager.itemDesignRound = message.ItemDesign;

            // Store drawing options for voting by sending to Firebase (takes priority over questDrawingOptions)
            if (message.DrawingOptions != null && message.DrawingOptions.Count > 0)
            {
                gameManager.PublishQuestDrawingOptionsToFirebase(message.DrawingOptions);
            }

            return (GameState.SubmittingAnswers, default);
        }
        else
        {
            EnvironmentTransitionSpec envTransition = default;
            QuestManager questManager = gameManager.QuestManager;
            bool turnAnalyzed = TryGetEnvironmentTurn(out TurnResolver.TurnResult envTurn);

            // The resolved environment turn is applied to the stage before any branch below.
            if (turnAnalyzed)
            {
                // The stage is updated before the ending check, so a final turn still shows its
                // cast, deaths and emotions.
                ApplyTurnToStage(envTurn);

                // The quest ended: decided after the stage work above and before every move branch below
                if (DeclaredEnding(envTurn, questManager, gameManager.RandomEvents?.ShouldSuppressQuestEnd == true) is QuestState ending)
                {
                    gameManager.questState = ending;
                    return (GameState.GameOver, default);
                }

                // A pending scene move is prepared and applied after the read.
                if (MovePending(envTurn))
                    envTransition = SceneTransitioner.PrepareTurnTransition(envTurn, false);

                // SKILL CHECK
                if (envTurn.PendingSkillCheck != null && !questManager.TryConsumeSkillCheckSuppression())
                {
                    // The original dialogue lines are kept and the current message is swapped for
                    // a skill-check message for the next phase.
                    var checkedMessage = new SkillCheckMessage(message.DialogueLines, envTurn.PendingSkillCheck);
                    gameManager.aiInteractor.SetCurrentMessage(checkedMessage);
                    return (GameState.SkillCheck, envTransition);
                }
            }


            if (message is SkillCheckMessage)
            {
                Debug.Log("[ReadingPromptPhaseManager] Scripted skill check message - transitioning to SkillCheck");
                return (GameState.SkillCheck, envTransition);
            }
            else if (message is ChoiceMessage cm && cm.choices != null && cm.choices.Count > 0)
            {
                Debug.Log("[ReadingPromptPhaseManager] AI presented choices - transitioning to ChoiceVoting");
                return (GameState.ChoiceVoting, envTransition);
            }
            else if (!string.IsNullOrEmpty(message?.RoomId))
            {
                Debug.Log($"[ReadingPromptPhaseManager] Message has RoomId='{message.RoomId}' - loading grid room");
                gameManager.gridExplorationPhaseManager.LoadRoom(message.RoomId);
                return (GameState.GridExploration, envTransition);
            }
            else if (sessionPort.GridRoomActive)
            {
                // The party is still in a grid room, so exploration continues.
                return (GameState.GridExploration, envTransition);
            }
            else
            {
                return (GameState.SubmittingAnswers, envTransition); // Normal answer voting
            }
        }
    }

    /// <summary>
    /// Whether the quest should end now; a quest manager may suppress the end once.
    /// </summary>
    public static bool ShouldEndQuestNow(bool shouldEndQuest, QuestManager questManager)
    {
        if (!shouldEndQuest) return false;
        // A null manager never suppresses. Otherwise one suppression is consumed per ending
        // request.
        return questManager == null || !questManager.TryConsumeEndQuestSuppression();
    }

    /// <summary>
    /// The declared outcome when the turn ends the quest, or null for every other turn.
    /// </summary>
    public static QuestState? DeclaredEnding(TurnResolver.TurnResult turn, QuestManager questManager, bool randomEventTurn)
    {
        // Suppression is checked before the random-event guard. An ending request on a
        // random-event turn can still use up a pending suppression.
        if (!ShouldEndQuestNow(turn.ShouldEndQuest, questManager))
            return null;

        // A random event turn never ends the quest.
        if (randomEventTurn)
        {
            Debug.Log("[ReadingPromptPhaseManager] Environment AI asked to end the quest on the RANDOM EVENT! turn; ignored.");
            return null;
        }

        // QuestSuccess decides only between Completed and Failed, and only once an ending is
        // confirmed.
        return turn.QuestSuccess ? QuestState.Success : QuestState.Failed;
    }

    private void TryRecruitCompanionsForMessage(AIChatMessage message)
    {
        string messageId = message?.Id;
        if (string.IsNullOrEmpty(messageId)) return;

        QuestManager quest = gameManager.QuestManager;
        QuestData activeQuest = quest?.ActiveQuest;
        if (activeQuest == null) return;

        foreach (QuestCharacter character in QuestCastBuilder.EnumerateSceneCast(
            activeQuest, quest.CurrentScene))
        {
            // Only characters whose trigger id matches this exact message id are recruited. A full
            // party leaves the character as an NPC, and other results are not logged.
            if (character == null || character.AddToPartyOnMessageId != messageId) continue;

            CompanionRecruitResult result = gameManager.TryRecruitCompanion(character, out _);
            if (result == CompanionRecruitResult.Recruited)
            {
                Debug.Log($"[ReadingPromptPhaseManager] Recruited '{character.Id}' into the party on message '{messageId}'.");
            }
            else if (result == CompanionRecruitResult.PartyFull)
            {
                Debug.Log($"[ReadingPromptPhaseManager] Party full; '{character.Id}' stays an NPC.");
            }
        }
    }

    /// <summary>
    /// Plans the scene move an arriving prompt may carry. The split against the spoken lines
    /// is handed to <paramref name="plan"/>; a move that happens before the first line runs here.
    /// </summary>
    private IEnumerator PlanTurnMove(AIChatMessage narratorMessage, System.Action<int, TurnResolver.TurnResult> plan)
    {
        int lineCount = narratorMessage?.DialogueLines?.Count ?? 0;
        QuestManager quest = gameManager.QuestManager;
        // Only a RemoteAIInteractor carries structured responses, so no plan is made otherwise and
        // the callback is never called.
        if (quest == null || gameManager.aiInteractor is not RemoteAIInteractor remoteAI)
            yield break;

        // Waits up to 2 seconds for the environment turn. If it is not resolved by then, no move
        // is planned.
        yield return quest.AwaitEnvironmentTurn(2f);
        if (!TryGetEnvironmentTurn(out var arrival) || !MovePending(arrival)) yield break;

        // The dialogue decides when the scene changes.
        int arrivalSplit = QuestSceneTransitionPlanner.ArrivalSplit(
            arrival.ArrivalLine,
            narratorMessage?.DialogueLines,
            remoteAI.LastStructuredResponse?.dialogueLines,
            () => DialogueRequiresEarlyTransition(narratorMessage));

        // Called before the split is acted on, so the caller has the split even when the move runs
        // here.
        plan(arrivalSplit, arrival);

        // A split at or beyond the line count means the move runs after the read. A split inside
        // the lines is left to the caller.
        if (arrivalSplit >= lineCount)
        {
            Debug.Log($"[ReadingPromptPhaseManager] The party moves to " +
                $"{arrival.SceneTransitionId} once the narration is read");
            yield break;
        }

        if (arrivalSplit > 0)
        {
            Debug.Log($"[ReadingPromptPhaseManager] The party arrives in " +
                $"{arrival.SceneTransitionId} at line {arrivalSplit} of {lineCount}: the read splits there");
            yield break;
        }

        // A split of 0 means the move runs before any line is shown, with the message's visible
        // characters as a fallback cast.
        yield return RunTurnMove(arrival, arrivalNarrated: true, hideNarrator: false,
            narratorMessage?.VisibleCharacters);
    }

    private bool TryGetEnvironmentTurn(out TurnResolver.TurnResult turn)
    {
        turn = default;

        QuestManager quest = gameManager.QuestManager;
        if (quest != null && gameManager.aiInteractor is RemoteAIInteractor remoteAI)
            return quest.TryGetResolvedEnvironmentTurn(remoteAI.LastStructuredResponse, out turn);

        return false;
    }

    /// <summary>
    /// Does this turn move the party to a scene other than the current one?
    /// </summary>
    private bool MovePending(TurnResolver.TurnResult turn)
    {
        // A move is pending only when the target differs from the current scene and no random
        // event suppresses it. An empty target never moves.
        return !string.IsNullOrEmpty(turn.SceneTransitionId) &&
            turn.SceneTransitionId != gameManager.QuestManager?.SceneRuntimeState?.CurrentSceneId &&
            gameManager.RandomEvents?.ShouldSuppressSceneTransition != true;
    }

    /// <summary>
    /// Runs the scene move of a turn, setting up the scene's characters at the transition midpoint.
    /// </summary>
    private IEnumerator RunTurnMove(TurnResolver.TurnResult turn, bool arrivalNarrated, bool hideNarrator,
        IReadOnlyList<string> fallbackVisibleIds)
    {
        EnvironmentTransitionSpec envTransition = SceneTransitioner.PrepareTurnTransition(turn, arrivalNarrated);
        // An empty environment id means no transition could be prepared, so nothing runs.
        if (string.IsNullOrEmpty(envTransition.EnvironmentId)) yield break;

        yield return SceneTransitioner.RunEnvironmentTransition(envTransition,
            showPromptAfterTransition: false,
            hideNarrator: hideNarrator,
            applyEnvironmentDrawings: envTransition.ApplyEnvironmentDrawings,
            onBackgroundReady: () => SceneTransitioner.SetupCharactersForCurrentScene(fallbackVisibleIds));
    }

    private IEnumerator RunMoveAfterRead(EnvironmentTransitionSpec transitionSpec, bool introQueued)
    {
        // The cast the prompt arrived with, gathered before the transition runs.
        List<string> visibleIds = gameManager.aiInteractor?.currentMessage?.VisibleCharacters;
        yield return SceneTransitioner.RunEnvironmentTransition(transitionSpec,
            showPromptAfterTransition: !introQueued,
            hideNarrator: true,
            applyEnvironmentDrawings: transitionSpec.ApplyEnvironmentDrawings,
            onBackgroundReady: () => SceneTransitioner.SetupCharactersForCurrentScene(visibleIds));
    }

    /// <summary>
    /// Applies the evaluated turn to the stage: companion changes (once), the visible,
    /// killed and revived characters, and the characters' emotions.
    /// </summary>
    private void ApplyTurnToStage(TurnResolver.TurnResult turn)
    {
        QuestManager quest = gameManager.QuestManager;

        // Companion changes are committed only once.
        if (quest.TryMarkCompanionChangesApplied())
        {
            CompanionTurnApplicator.ApplyAICompanionChanges(
                gameManager, turn, nameof(ReadingPromptPhaseManager));
        }

        // Without an IEnvironmentManager, companion changes still apply but cast and emotion
        // updates are skipped.
        if (uiManager.EnvironmentManager is not IEnvironmentManager envManager) return;

        // The turn's cast is applied only when it belongs to the scene being shown.
        List<string> cast = QuestSceneTransitionPlanner.TurnCastApplies(
            turn.SceneId,
            quest.SceneRuntimeState?.CurrentSceneId) ? turn.VisibleCharacters : null;
        // A null cast is passed on when the turn belongs to a different scene, while deaths and
        // revivals still apply.
        if (cast != null || turn.KilledCharacters != null || turn.RevivedCharacters != null)
        {
            SceneTransitioner.RegisterRunCast();
            envManager.ApplyVisibleCharacters(cast, turn.KilledCharacters, turn.RevivedCharacters);
        }

        if (turn.CharacterEmotions == null) return;

        foreach (var emotion in turn.CharacterEmotions)
        {
            // Emotion names are matched case-insensitively, and names that do not parse are
            // skipped.
            if (!System.Enum.TryParse<CharacterEmotion>(emotion.emotion, ignoreCase: true, out var parsedEmotion))
                continue;

            envManager.SetCharacterEmotion(emotion.characterId, parsedEmotion);
        }
    }

    /// <summary>
    /// Applies the current environment turn, and runs its scene move, before a random event's
    /// follow-up is revealed.
    /// </summary>
    private IEnumerator ApplyTurnBeforeTheEvent(AIChatMessage readMessage)
    {
        if (!TryGetEnvironmentTurn(out var turn)) yield break;

        ApplyTurnToStage(turn);
        if (!MovePending(turn)) yield break;

        EnvironmentTransitionSpec envTransition = SceneTransitioner.PrepareTurnTransition(turn, false);
        if (string.IsNullOrEmpty(envTransition.EnvironmentId)) yield break;

        bool introQueued = QuestSceneTransitionPlanner.ShouldReenterForQueuedMessage(
            gameManager.aiInteractor?.currentMessage, readMessage);
        yield return RunMoveAfterRead(envTransition, introQueued);
    }

    /// <summary>
    /// Marks the message's speakers and visible characters as met.
    /// </summary>
    private void MarkMet(AIChatMessage message)
    {
        SceneRuntimeState sceneState = gameManager.QuestManager?.SceneRuntimeState;
        // Does nothing without scene state or a message, so a null read message is allowed.
        if (sceneState == null || message == null) return;

        sceneState.MarkMet(QuestSceneTransitionPlanner.Speakers(message.DialogueLines));
        sceneState.MarkMet(message.VisibleCharacters);
    }

    /// <summary>
    /// Returns true when the current dialogue has a speaker that ISN'T visible on screen,
    /// indicating the scene transition must happen before displaying the narration.
    /// </summary>
    private bool DialogueRequiresEarlyTransition(AIChatMessage narratorMessage)
    {
        var visibleSet = uiManager.EnvironmentManager?.GetVisibleCharacterIds();
        if (QuestSceneTransitionPlanner.RequiresEarlyTransition(
            narratorMessage?.DialogueLines, visibleSet, out string missingSpeaker))
        {
            Debug.Log($"[ReadingPromptPhaseManager] Speaker '{missingSpeaker}' is not currently on screen — early scene transition required");
            return true;
        }
        return false;
    }
}
