using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using MelsaVik;
using Syretec;
using MelsaVik.FirebaseRest;

/// <summary>
/// Phase manager for the SubmittingAnswers state.
/// Handles player answer collection, timer countdown, and state transition to Voting.
/// </summary>
public class SubmittingAnswersPhaseManager : BasePhaseManager
{
    private IDrawingCommunicator drawingCommunicator;

    // Group-answer helper for the active group-collection round; null in regular gameplay.
    private GroupAnswerSubmitPhase groupAnswer;

    /// <summary>
    /// Initializes the SubmittingAnswersPhaseManager.
    /// </summary>
    public SubmittingAnswersPhaseManager(GameManager gm, GameUIManager ui, RoomService roomService, IDrawingCommunicator drawingCommunicator)
        : base(gm, ui, roomService, GameState.SubmittingAnswers)
    {
        SetDrawingCommunicator(drawingCommunicator);
    }

    public void SetDrawingCommunicator(IDrawingCommunicator drawingCommunicator)
    {
        this.drawingCommunicator = drawingCommunicator;
    }

    /// <summary>
    /// Sets up the initial UI state for answer submission phase.
    /// </summary>
    public override void SetInitialUI()
    {
        base.SetInitialUI();

        if (uiManager == null)
        {
            return;
        }

        // Values
        bool hideCode = GameSettings.HideGameCode;

        // Prompt - hide during the mid-round group collect card; otherwise show it
        if (gameManager != null && gameManager.GroupAnswer.IsCollecting)
            uiManager.HidePrompt();
        else
            uiManager.ShowPrompt();

        // Player Grid - show grid header and silhouettes during answer submission
        uiManager.PlayerGridUI.SetGridActive(true);
        uiManager.PlayerGridUI.SetPlayerGridPosition(
            PlayerGridUIManager.PlayerGridPosition.SilhouetteAndNameVisible,
            0.3f,
            0.25f);

        // InGameCode
        uiManager.inGameCodeContainer.SetActive(!hideCode);

        // Clock - hidden until the submission countdown starts
        uiManager.timerText.gameObject.SetActive(false);
        // The clock's parent container is hidden too, so nothing is shown for the clock until the
        // countdown turns both back on.
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(false);

        // QuestionCounter - hide when Grid Show run is active (it has its own row counter)
        bool gridRunActive = gameManager != null && gameManager.GridAnswerRound.IsActive;
        if (uiManager.turnCounterContainer != null)
            uiManager.turnCounterContainer.gameObject.SetActive(!gridRunActive);

        // QuestBoard - hide during answer submission
        uiManager.questBoard.SetContainerActive(false);

        uiManager.settingsMenu?.HideMenu(0f, 0f, false);
    }

    /// <summary>
    /// Main coroutine that executes when entering the SubmittingAnswers state.
    /// Handles player submissions, timer countdown, and state transition logic.
    /// </summary>
    public override IEnumerator EnterRoutine()
    {
        if (gameManager == null || uiManager == null)
        {
            Debug.LogError("[SubmittingAnswersPhaseManager] GameManager or UIManager is null");
            yield break;
        }

        Debug.Log("Submitting answers phase");

        // Clear existing answers and submission status from Firebase (in case of restart or external updates)
        gameManager.currentAnswers.Clear();
        gameManager.ClearAnswersFromFirebase();

        // Clear Firebase submissionsClosed to allow new round of submissions
        roomService.ApplyPatch(new Dictionary<string, object>
        {
            { "submissionsClosed", false }
        }, WriteDelivery.BestEffort);

        // Open the audience round, decided from the phase flags before they are reset below.
        gameManager.AudienceRound?.OpenRound(DecideAudienceMode(), AudiencePrompt());

        // Clear quest drawing options from previous turn (if grid answer round was active)
        if (gameManager.GridAnswerRound.IsActive)
        {
            gameManager.ClearQuestDrawingOptionsFromFirebase();
        }

        // Subscribe to late player joins so a player joining mid-submission is
        // added to a party leader's group and their answer is not discarded
        if (gameManager.PlayerRosterManager != null)
            gameManager.PlayerRosterManager.OnPlayerJoined += OnLateJoinDuringSubmitting;

        float timer = gameManager.AnswerTimeLimit;
        // Design rounds get at least 120 seconds, whatever the configured limit. A longer
        // configured limit is kept.
        if (gameManager.itemDesignRound || gameManager.enemyDesignRound)
            timer = Mathf.Max(timer, 120f);
        bool hasPlayedNarrator = false;
        // Seeding with the starting whole second means the first frame only ticks if it crosses a
        // whole-second boundary.
        int previousTimerInt = Mathf.CeilToInt(timer);

        // Show timer during answer submission
        uiManager.timerText.gameObject.SetActive(true);
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(true);

        gameManager.narratorManager?.Hide();

        // Group-answer round: show the collect card.
        bool groupRound = gameManager.GroupAnswer.IsCollecting;
        if (groupRound)
        {
            // The helper is created on the first group round and reused in later ones.
            if (groupAnswer == null) groupAnswer = new GroupAnswerSubmitPhase(gameManager, uiManager);
            groupAnswer.ShowCard();
        }

        // Main loop: count down and collect answers until timer expires or all players submit
        while (timer > 0f && !AllPlayersSubmitted())
        {
            timer -= Time.deltaTime;
            int timerInt = Mathf.CeilToInt(timer);
            uiManager.SetTimerText($"{timerInt}");

            // Play time-running-out narration at 10 seconds remaining
            if (timer <= 10f && !hasPlayedNarrator)
            {
                hasPlayedNarrator = true;
                gameManager.narratorManager?.Speak(NarratorDialogue.TimeRunningOut);
            }

            // Play percussion quick tick on last 5 seconds
            if (timer <= 5f && timer > 0f && timerInt < previousTimerInt)
            {
                if (SoundEffectManager.Instance != null)
                {
                    SoundEffectManager.Instance.PlaySound(SoundEffectCommon.UI_Percussion_Lyr_2.ToSoundEffectKey());
                }
            }

            previousTimerInt = timerInt;

            // Simulate CPU-controlled players' decisions for this frame
            gameManager.Cpus?.Answers.Deal();

            // Update answer status display (green checkmark for submitted answers)
            uiManager.PlayerGridUI.SetPlayerAnswerStatuses(gameManager.players.Values.ToList(), gameManager.currentAnswers);

            // Refresh the group collect card
            if (groupRound) groupAnswer.RefreshCard();

            yield return null;
        }

        uiManager.PlayerGridUI.SetPlayerAnswerStatuses(gameManager.players.Values.ToList(), gameManager.currentAnswers);

        // Notify Firebase that submissions are closed (all players submitted or timer expired)
        roomService.ApplyPatch(new Dictionary<string, object>
        {
            { "submissionsClosed", true }
        }, WriteDelivery.BestEffort);

        SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Slide_Quick_2.ToSoundEffectKey());

        // Clear answer indicators
        uiManager.PlayerGridUI.ResetPlayerAnswerStatuses();

        // Clear answer strikes (visual feedback for duplicate answers)
        uiManager.AnswerGridUI.ClearAnswerSlots();

        // Stop tracking late joiners — duplicate merging and voting can't absorb new entrants
        if (gameManager.PlayerRosterManager != null)
            gameManager.PlayerRosterManager.OnPlayerJoined -= OnLateJoinDuringSubmitting;

        // Group-answer round: hand off to the group answer flow, which continues into voting.
        if (groupRound)
        {
            yield return groupAnswer.CompleteIntoVote();
            yield break;
        }

        // Grid Show collect-only round: gather the answers and hand them to the grid round
        if (gameManager.GridAnswerRound.IsActive && gameManager.GridAnswerRound.CollectOnly)
        {
            int countedPlayers = gameManager.players.Count;
            float collectGrace = 3f;
            // This short wait lets answers that were sent just before the deadline arrive. It
            // stops after 3 seconds or once there are as many answers as players, whichever comes
            // first.
            while (collectGrace > 0f && countedPlayers > 0 && gameManager.currentAnswers.Count < countedPlayers)
            {
                collectGrace -= Time.deltaTime;
                yield return null;
            }

            if (gameManager.playersDraw && drawingCommunicator != null)
            {
                drawingCommunicator.ClearCacheExcept(gameManager.currentAnswers);
                // This prefetch is not awaited, unlike the other branches, so the grid round can
                // start before every drawing has loaded.
                AnswerDrawings.PrefetchDrawings(drawingCommunicator, gameManager.currentAnswers);
            }

            gameManager.playersDraw = false;
            gameManager.enemyDesignRound = false;

            // The answers are copied before clearing, because ClearOldAnswersAndResetVotes may
            // empty currentAnswers before the grid round reads them.
            List<Answer> collectedAnswers = new List<Answer>(gameManager.currentAnswers);
            Task clearCollectTask = gameManager.ClearOldAnswersAndResetVotes();
            yield return new WaitUntil(() => clearCollectTask.IsCompleted);
            gameManager.GridAnswerRound.CompleteCollectRound(collectedAnswers);
            yield break;
        }

        // Guided quest paired collect: keep the answers of assigned players and start the ballot sequence
        if (gameManager.GuidedCustomQuest.IsPairedCollectActive)
        {
            float collectGrace = 3f;
            while (collectGrace > 0f && !AllPairedAnswersIn())
            {
                collectGrace -= Time.deltaTime;
                yield return null;
            }

            if (drawingCommunicator != null)
            {
                drawingCommunicator.ClearCacheExcept(gameManager.currentAnswers);
                yield return drawingCommunicator.PreloadDrawings(gameManager.currentAnswers);
            }

            HashSet<string> assignedIds = new HashSet<string>();
            var pairedGroups = gameManager.GuidedCustomQuest.PairedGroupMemberIds;
            if (pairedGroups != null)
            {
                foreach (var pairedGroup in pairedGroups)
                {
                    foreach (string memberId in pairedGroup)
                        assignedIds.Add(memberId);
                }
            }

            // Only answers from players assigned to a pair reach the ballot. Answers from anyone
            // else are dropped here.
            List<Answer> collectedAnswers = gameManager.currentAnswers
                .Where(a => a != null && !string.IsNullOrEmpty(a.PlayerId) && assignedIds.Contains(a.PlayerId))
                .ToList();
            Task clearPairedTask = gameManager.ClearOldAnswersAndResetVotes();
            yield return new WaitUntil(() => clearPairedTask.IsCompleted);
            gameManager.GuidedCustomQuest.BeginBallotSequence(collectedAnswers);
            yield break;
        }

        // Get current message from AI interactor for narrative display
        // Skip drawing round processing if Grid Show has a round active — the drawing round is
        // just one round in the series, and pendingDrawingVoteOptions would trigger automatic voting.
        bool gridRoundActive = gameManager.GridAnswerRound.IsActive;
        AIChatMessage currentMessage = gameManager.aiInteractor?.currentMessage;
        // Snapshot before the flag-reset block below clears playersDraw
        bool wasDrawingPhase = gameManager.playersDraw;

        // Check if drawing is skipping vote
        bool isDrawingPhaseThatSkipsVoting = DrawingRoundSkipsVoting();

        // Drawing rounds skip voting, so give late answers a short grace period to arrive
        if (isDrawingPhaseThatSkipsVoting)
        {
            int countedPlayers = gameManager.players.Count;
            float collectGrace = 3f;
            while (collectGrace > 0f && countedPlayers > 0 && gameManager.currentAnswers.Count < countedPlayers)
            {
                collectGrace -= Time.deltaTime;
                yield return null;
            }
        }

        // Item application section
        gameManager.ItemsManager?.ApplyDiceRollItemEffectsToAnswers(gameManager.currentAnswers);

        // Duplicate merge section
        HandleMergingDuplicateAnswers();

        // Preload every drawing before proceeding
        if (drawingCommunicator != null)
        {
            // Images for answers removed by the merge are evicted before preloading, so the cache
            // only holds what voting will show.
            drawingCommunicator.ClearCacheExcept(gameManager.currentAnswers);
            // Wait for all drawings to be preloaded before proceeding
            yield return drawingCommunicator.PreloadDrawings(gameManager.currentAnswers);
        }
        // Quest drawings are cached only after the preload, because CacheQuestDrawings reads
        // sprites from the communicator's cache.
        if (isDrawingPhaseThatSkipsVoting)
        {
            if (currentMessage?.DrawingOptions != null)
            {
                CacheQuestDrawings(currentMessage.DrawingOptions);
            }
        }

        // Reset playersDraw flag after answers are cached
        if (gameManager.playersDraw)
            gameManager.playersDraw = false;

        // Reset itemDesignRound flag after answers are cached
        if (gameManager.itemDesignRound)
            gameManager.itemDesignRound = false;

        // Post-submit branching:
        //   1. guided quests — consume the round and drive their own phase chain
        //   2. drawing rounds that skip voting — advance or go on to the voting state
        //   3. generic vote / design rounds
        if (isDrawingPhaseThatSkipsVoting)
        {
            // The guided quest is checked first. If it accepts the round, the answers are cleared
            // before the prompt restarts.
            if (gameManager.GuidedCustomQuest.TryHandleSkipVoteDrawingPhase())
            {
                // Guided quest claims the round
                Task clearGuidedTask = gameManager.ClearOldAnswersAndResetVotes();
                yield return new WaitUntil(() => clearGuidedTask.IsCompleted);
                gameManager.SetGameState(GameState.ReadingPrompt);
            }
            else if (TryAdvanceToNextQuestMessage())
            {
                // The quest has a next message — restart from the prompt
                gameManager.SetGameState(GameState.ReadingPrompt);
            }
            else
            {
                // Mirror the answers to the audience with the current narrative
                gameManager.AudienceManager?.MirrorAnswersToAudience(
                    currentMessage?.narrative ?? "", gameManager.currentAnswers);
                gameManager.SetGameState(GameState.Voting);
            }
        }
        else
        {
            // Cache drawingOptions for voting phase if we were in a drawing phase
            if (wasDrawingPhase && !gridRoundActive && currentMessage?.DrawingOptions != null)
            {
                // Grid Show rounds are excluded because pendingDrawingVoteOptions would start
                // automatic drawing votes in the middle of the series.
                gameManager.pendingDrawingVoteOptions = currentMessage.DrawingOptions;
            }

            // Seat the audience with the allowed answers
            gameManager.AudienceRound?.SeatAllowedAnswers(gameManager.currentAnswers);

            gameManager.AudienceManager?.MirrorAnswersToAudience(
                AudiencePrompt(),
                gameManager.currentAnswers);

            gameManager.SetGameState(GameState.Voting);
        }
    }

    /// <summary>
    /// Cleans up events and hides the group card when exiting the state.
    /// </summary>
    public override void Exit()
    {
        // Unsubscribe from player join events
        if (gameManager.PlayerRosterManager != null)
            gameManager.PlayerRosterManager.OnPlayerJoined -= OnLateJoinDuringSubmitting;
        // Exit also unsubscribes, so an interrupted routine does not leave the late-join handler
        // attached. Removing a handler that was never added has no effect.
        groupAnswer?.HideCard();
    }

    /// <summary>
    /// True when the current round is a drawing round whose answers skip the voting phase.
    /// </summary>
    private bool DrawingRoundSkipsVoting()
    {
        // Grid Show rounds never skip voting. A missing current message also counts as not
        // skipping, since null is not equal to false.
        if (!gameManager.playersDraw || gameManager.GridAnswerRound.IsActive)
            return false;
        return gameManager.aiInteractor?.currentMessage?.VoteOnDrawings == false;
    }

    /// <summary>
    /// Decides how this round's audience participates, purely from the current round's
    /// phase configuration.
    /// </summary>
    private AudienceRoundMode DecideAudienceMode()
    {
        bool gridRoundActive = gameManager.GridAnswerRound.IsActive;
        return AudienceRoundPolicy.Decide(
            gridRoundActive && gameManager.GridAnswerRound.CollectOnly,
            gameManager.GuidedCustomQuest.IsPairedCollectActive,
            DrawingRoundSkipsVoting(),
            gameManager.GroupAnswer.IsCollecting,
            gameManager.playersDraw,
            gameManager.itemDesignRound || gameManager.enemyDesignRound,
            gameManager.IsHeroNamingRound,
            (gameManager.IsDlcPack || gameManager.IsGridRunActive) && !gridRoundActive,
            GameSettings.AudienceAnswersEnabled);
    }

    /// <summary>The round prompt the audience mirrors: grid prompt during Grid Show runs, else the narrative.</summary>
    private string AudiencePrompt()
    {
        return gameManager.GridAnswerRound.IsActive
            ? gameManager.GridAnswerRound.Prompt
            : (gameManager.aiInteractor?.currentMessage?.narrative ?? "");
    }

    /// <summary>
    /// Checks whether all counted players have submitted their answers.
    /// </summary>
    private bool AllPlayersSubmitted()
    {
        var playersDict = gameManager.players;
        List<Answer> answers = gameManager.currentAnswers;

        // With no players or no answer list the round is never complete, so the loop runs until
        // the timer expires instead of ending at once.
        if (playersDict == null || playersDict.Count == 0 || answers == null) return false;

        // Guided paired collect: answers are per-pair, so completion is every authored pair holding a
        // collected answer from a counted player.
        if (gameManager.GuidedCustomQuest.IsPairedCollectActive)
            return AllPairedAnswersIn();

        if (gameManager.pairedSubmitters != null && gameManager.pairedSubmitters.Count > 0)
        {
            // Check that every distinct party sent a submission
            foreach (string leaderId in gameManager.pairedSubmitters.Keys)
            {
                // A submission counts toward its party leader's id, so any single member of a
                // party can complete that party.
                if (!answers.Any(a => a != null && (gameManager.PartyLeaderManager?.FindLeaderId(gameManager.pairedSubmitters, a.PlayerId) ?? a.PlayerId) == leaderId))
                {
                    return false;
                }
            }
            // In paired mode, completion depends only on parties. Counted or uncounted individual
            // players are not checked on this path.
            return true;
        }

        // Only counted players gate round completion
        return PlayerRosterManager.AllCountedPlayersSatisfy(
            playersDict.Values, p => answers.Any(a => a != null && a.PlayerId == p.Id));
    }

    /// <summary>
    /// Paired-collect completion: every authored pair has a collected answer from a counted player.
    /// </summary>
    private bool AllPairedAnswersIn()
    {
        // Counted = players that count toward round completion.
        HashSet<string> countedPlayerIds = new HashSet<string>();
        foreach (Player p in gameManager.players.Values)
        {
            if (PlayerRosterManager.CountsTowardRoundCompletion(p))
                countedPlayerIds.Add(p.Id);
        }

        HashSet<string> submittedIds = new HashSet<string>();
        foreach (Answer answer in gameManager.currentAnswers)
        {
            if (!string.IsNullOrEmpty(answer?.PlayerId))
                submittedIds.Add(answer.PlayerId);
        }

        return GuidedPairedRoundLogic.AllAssignedAnswersIn(
            gameManager.GuidedCustomQuest.PairedGroupMemberIds, countedPlayerIds, submittedIds);
    }

    /// <summary>
    /// Caches player drawings from the current answers for use in subsequent questions.
    /// Matches drawings to original quest drawing options by player order.
    /// </summary>
    private void CacheQuestDrawings(List<QuestDrawingOption> drawingOptions)
    {
        if (drawingOptions == null || drawingOptions.Count == 0)
            return;

        if (gameManager.QuestDrawingCache == null || drawingCommunicator == null)
        {
            Debug.LogWarning("[SubmittingAnswersPhaseManager] Cannot cache drawings - cache or communicator is null");
            return;
        }

        // Get players in join order (same order used to assign drawing options)
        List<Player> orderedPlayers = gameManager.players.Values.OrderBy(p => p.JoinTime).ToList();

        int cachedCount = 0;
        foreach (Answer answer in gameManager.currentAnswers)
        {
            if (answer == null || !answer.ContainsDrawing || string.IsNullOrWhiteSpace(answer.DrawingUrl))
                continue;

            // Match drawing to options by player order
            int playerIndex = orderedPlayers.FindIndex(p => p.Id == answer.PlayerId);
            if (playerIndex < 0)
            {
                Debug.LogWarning($"[SubmittingAnswersPhaseManager] Player {answer.PlayerId} not found in player list");
                continue;
            }

            // If more players than options, use the last option
            int optionIndex = Math.Min(playerIndex, drawingOptions.Count - 1);
            QuestDrawingOption drawingOption = drawingOptions[optionIndex];

            // Get the sprite for this drawing answer
            if (drawingCommunicator.TryGetDrawingSprite(answer.DrawingUrl, out Sprite drawingSprite))
            {
                gameManager.QuestDrawingCache.CacheDrawingFromQuestOption(drawingOption, drawingSprite);
                cachedCount++;
                Debug.Log($"[SubmittingAnswersPhaseManager] Cached drawing '{drawingOption.Id}' (type: {drawingOption.Type}) from player {answer.PlayerId}");
            }
            else
            {
                Debug.LogWarning($"[SubmittingAnswersPhaseManager] Failed to get sprite for drawing URL: {answer.DrawingUrl}");
            }
        }

        Debug.Log($"[SubmittingAnswersPhaseManager] Cached {cachedCount} quest drawings");
    }

    /// <summary>
    /// Merges duplicate answers automatically before voting.
    /// If multiple players (or, in paired-submitter mode, multiple parties) submit answers with
    /// the same merge key, one leader answer is kept and all submitters are recorded for it.
    /// </summary>
    private void HandleMergingDuplicateAnswers()
    {
        try
        {
            if (gameManager.currentAnswers == null || gameManager.currentAnswers.Count == 0)
                return;

            // Paired mode: the answer standing for each party, whichever member wrote it.
            HashSet<Answer> partyAnswers = null;

            // Group answers by their merge key
            if (gameManager.pairedSubmitters != null && gameManager.pairedSubmitters.Count > 0)
            {
                // Paired mode: Merge across parties, choose a leader answer, and add all players as submitters

                // 1. Map player to their LATEST answer per party
                var partyToLatestAnswer = new Dictionary<string, Answer>();
                foreach (Answer answer in gameManager.currentAnswers)
                {
                    string leaderId = gameManager.PartyLeaderManager?.FindLeaderId(gameManager.pairedSubmitters, answer.PlayerId)
                                      ?? answer.PlayerId;

                    // Only the newest answer per party takes part in grouping. If two members of
                    // one party answer, the older answer is ignored here, so a party never merges
                    // with itself.
                    if (!partyToLatestAnswer.TryGetValue(leaderId, out var existing) || answer.Time > existing.Time)
                    {
                        partyToLatestAnswer[leaderId] = answer;
                    }
                }
                partyAnswers = new HashSet<Answer>(partyToLatestAnswer.Values);

                // 2. Group those latest answers by content
                var groups = partyToLatestAnswer.Values
                    .GroupBy(a => AnswerMergeHelper.MergeKey(a))
                    .ToList();

                var newPairedSubmitters = new Dictionary<string, string[]>(gameManager.pairedSubmitters);

                foreach (var group in groups)
                {
                    var uniquePartiesInGroup = group.Select(a => gameManager.PartyLeaderManager?.FindLeaderId(gameManager.pairedSubmitters, a.PlayerId) ?? a.PlayerId).Distinct().ToList();
                    // Parties are resolved against the pre-merge pairedSubmitters, not the copy
                    // being rewritten, so every answer in the group maps to the party it belonged
                    // to when the merge started.
                    if (uniquePartiesInGroup.Count >= 2)
                    {
                        Answer leaderAnswer = AnswerMergeHelper.SelectLeaderAnswer(group);
                        partyAnswers.ExceptWith(group.Where(a => a != leaderAnswer));
                        string leaderPartyId = gameManager.PartyLeaderManager?.FindLeaderId(gameManager.pairedSubmitters, leaderAnswer.PlayerId) ?? leaderAnswer.PlayerId;

                        var mergedSubmitters = new HashSet<string>();
                        foreach (var partyId in uniquePartiesInGroup)
                        {
                            if (newPairedSubmitters.TryGetValue(partyId, out var members) && members != null)
                            {
                                foreach (var m in members)
                                    mergedSubmitters.Add(m);
                            }
                            // The party key is added along with its members, so the leader of a
                            // party that lost the merge is still recorded as a submitter of the
                            // merged answer.
                            mergedSubmitters.Add(partyId); // Include the leader as well
                        }

                        // Remove old keys that aren't the new leader's key
                        foreach (var partyId in uniquePartiesInGroup)
                        {
                            if (partyId != leaderPartyId)
                            {
                                newPairedSubmitters.Remove(partyId);
                            }
                        }

                        // Assign new grouped submitters
                        newPairedSubmitters[leaderPartyId] = mergedSubmitters.ToArray();
                    }
                }

                gameManager.pairedSubmitters = newPairedSubmitters;
            }
            else
            {
                // Non-paired mode: Merge against all current answers regardless of player,
                // choose a leader answer, and add all unique players as submitters.
                var groups = gameManager.currentAnswers
                    .GroupBy(a => AnswerMergeHelper.MergeKey(a));

                // Non-paired mode rebuilds the party map from scratch each time, so groupings from
                // an earlier round never carry over.
                var newPairedSubmitters = new Dictionary<string, string[]>();

                foreach (var group in groups)
                {
                    var uniquePlayersInGroup = group.Select(a => a.PlayerId).Distinct().ToList();

                    // A merge needs at least two distinct submitters. One player sending the same
                    // text twice gives a single distinct id, so it is not treated as a duplicate.
                    if (uniquePlayersInGroup.Count >= 2)
                    {
                        Answer winner = AnswerMergeHelper.SelectLeaderAnswer(group);
                        // The dictionary is keyed by the leader answer's player and lists every
                        // distinct player in the group. For example, if A, B and C all answer
                        // "cat" and B's answer leads, the entry is B → [A, B, C].
                        newPairedSubmitters[winner.PlayerId] = uniquePlayersInGroup.ToArray();
                    }
                }

                gameManager.pairedSubmitters = newPairedSubmitters;
            }

            // Remove merged-in (non-leader) answers so only one entry per group stands
            // — the row SHOWS how many players submitted, it doesn't vote that many times.
            List<string> removedIds = null;
            if (gameManager.pairedSubmitters != null && gameManager.pairedSubmitters.Count > 0)
            {
                var toRemove = new List<Answer>();
                foreach (var answer in gameManager.currentAnswers)
                {
                    var mergedLeaderId = gameManager.PartyLeaderManager?.FindLeaderId(gameManager.pairedSubmitters, answer.PlayerId)
                                         ?? answer.PlayerId;
                    // An answer is removed when its player resolves to a different leader id; in
                    // paired mode, when it is not the answer standing for its party, which any
                    // member may have written. Voting sees one row per merged group.
                    bool stands = partyAnswers != null ? partyAnswers.Contains(answer) : answer.PlayerId == mergedLeaderId;
                    if (!string.IsNullOrEmpty(mergedLeaderId) && !stands)
                        toRemove.Add(answer);
                }
                if (toRemove.Count > 0)
                {
                    removedIds = toRemove.Select(a => a.Id).ToList();
                    var toRemoveIdSet = new HashSet<string>(removedIds);
                    gameManager.currentAnswers.RemoveAll(a => toRemoveIdSet.Contains(a.Id));
                }
            }
            // This always runs, even when nothing was removed. The other clients then receive the
            // party map, and a null list means no answers were deleted.
            gameManager.PushPairedSubmittersToFirebase(removedIds);
        }
        catch (Exception ex)
        {
            // A failure here is logged and swallowed, so the phase continues with whatever partial
            // state currentAnswers and pairedSubmitters were left in.
            Debug.LogError($"HandleMergingDuplicateAnswers failed: {ex.Message}");
        }
    }

    /// <summary>
    /// When a player joins mid-submission, add them to an existing party so their answer
    /// isn't discarded during merging. Only affects pairedSubmitters lookup.
    /// </summary>
    private void OnLateJoinDuringSubmitting(Player player)
    {
        // When no parties exist, a late joiner is left alone and simply counts as an individual
        // player.
        if (gameManager.pairedSubmitters == null || gameManager.pairedSubmitters.Count == 0)
            return;

        // Already in a party? Nothing to do.
        foreach (var members in gameManager.pairedSubmitters.Values)
        {
            if (members != null && Array.IndexOf(members, player.Id) >= 0)
                return;
        }

        // Add to the first party's member array (arbitrary but deterministic)
        string firstLeaderId = gameManager.pairedSubmitters.Keys.First();
        var existing = gameManager.pairedSubmitters[firstLeaderId];
        var expanded = new string[existing.Length + 1];
        existing.CopyTo(expanded, 0);
        expanded[existing.Length] = player.Id;
        gameManager.pairedSubmitters[firstLeaderId] = expanded;

        Debug.Log($"[SubmittingAnswersPhaseManager] Added late joiner {player.Id} to party leader group (leader: {firstLeaderId})");

        // Push the updated party groups to Firebase; no players are removed.
        gameManager.PushPairedSubmittersToFirebase(null);
    }
}
