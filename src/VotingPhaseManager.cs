/*
 * Runs the voting phase as a coroutine. When nothing has arrived it first waits briefly, then
 * reveals answers card by card, re-ingesting the room's answers between cards and batches so late
 * arrivals still land. Next it runs the voting timer until it expires, the audience policy stops
 * it, or everyone has voted, and finally it switches to FinishedVoting. VotingAnswerProcessor
 * decides which answers join and in what order, while VotingRevealLedger tracks shown cards and
 * the one being read; the ledger is reset on both enter and exit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Syretec;

public class VotingPhaseManager : BasePhaseManager
{
    // Inter-card landing beats.
    internal const float UnreadCardHoldSeconds = 2f;
    /// <summary>
    /// Delay between a card's arrival and the start of its narration.
    /// </summary>
    internal const float CardLandSeconds = 0.3f;
    /// <summary>
    /// Pause after a heard line, and the floor on the hold when narration was not heard.
    /// </summary>
    internal const float AfterNarrationSeconds = 0.5f;

    /// <summary>
    /// Null until EnterRoutine runs, so any ingest or ordering call must come after it.
    /// </summary>
    private VotingAnswerProcessor answerProcessor;

    /// <summary>
    /// Handed to Ballot in the constructor, so the ballot and the reveal work on one board state.
    /// </summary>
    private readonly VotingRevealLedger ledger = new VotingRevealLedger();

    public VotingPhaseManager(GameManager gm, GameUIManager ui, RoomService roomService) : base(gm, ui, roomService, GameState.Voting)
    {
        Ballot = new RunningBallot(gm, ui, roomService, ledger);
    }

    public RunningBallot Ballot { get; }

    public override void SetInitialUI()
    {
        base.SetInitialUI();
        if (uiManager == null) return;

        // The game code stays visible unless the setting hides it; the timer and its container
        // stay hidden until the reveal ends.
        bool showCode = !GameSettings.HideGameCode;
        uiManager.AnswerGridUI.SetGridActive(true);
        uiManager.PlayerGridUI.SetGridActive(true);
        uiManager.inGameCodeContainer.SetActive(showCode);
        uiManager.timerText.gameObject.SetActive(false);
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(false);
        uiManager.HidePrompt();
        if (uiManager.turnCounterContainer != null)
        {
            uiManager.turnCounterContainer.gameObject.SetActive(false);
        }
        // Turn sheet off during voting.
        Syretec.QuestBoard.Instance?.SetContainerActive(false);
    }

    public override IEnumerator EnterRoutine()
    {
        if (gameManager == null || uiManager == null)
        {
            Debug.LogError("[VotingPhaseManager] GameManager or UIManager is null");
            yield break;
        }

        // A new processor on each entry picks up the current PartyLeaderManager, and the reset
        // clears board state from any earlier round.
        answerProcessor = new VotingAnswerProcessor(gameManager.PartyLeaderManager);
        ledger.Reset();

        Debug.Log($"[VotingPhaseManager] Starting voting phase. answers={gameManager.currentAnswers.Count} players={gameManager.players.Count}");

        // With players seated but no answers, this waits up to 2 s for one answer before treating
        // the round as empty.
        if (gameManager.currentAnswers.Count == 0 && gameManager.players.Count > 0)
        {
            Debug.Log("[VotingPhaseManager] No answers yet, waiting for at least one in-flight/auto-submitted Answer");
            yield return WaitForLateUploads(1, 2.0f);
            Debug.Log($"[VotingPhaseManager] 'No Answers'grace-period ended. answers count={gameManager.currentAnswers.Count}");
        }

        if (gameManager.currentAnswers.Count == 0)
        {
            gameManager.narratorManager.Speak(NarratorDialogue.NoAnswers);
            yield return new WaitForSeconds(3f);
        }
        else
        {
            uiManager.AnswerGridUI.ClearAnswerSlots();

            // The loop repeats until an ingest pass leaves nothing unrevealed, so answers that
            // arrive during a batch get a batch of their own.
            IngestLateAnswers();
            List<Answer> pendingReveals = BuildPendingRevealOrder();

            while (pendingReveals.Count > 0)
            {
                // All drawings in the batch are preloaded before any of its cards is shown.
                if (gameManager.DrawingCommunicator is { } drawings)
                    yield return drawings.PreloadDrawings(pendingReveals);

                // Decided once per batch, from the pooled text.
                TextSpeaker.PrepareAnswerNarrationIfEligible(pendingReveals);
                PrepareSecretWordLine();

                // Ingesting before each card refreshes the list, and a card that is no longer in
                // currentAnswers is skipped.
                yield return RevealPending(pendingReveals, ingestFirst: true);

                IngestLateAnswers();
                pendingReveals = BuildPendingRevealOrder();
            }

            Debug.Log($"[VotingPhaseManager] Reveal complete. revealed={ledger.Shown.Count} total={gameManager.currentAnswers.Count}");

            PrepareSecretWordLine();

            // Post-reveal effects receive the merged groups and Ballot.Remove so they can take
            // cards off the ballot, and they speak through the narrator.
            yield return gameManager.RandomEvents.Effects.Answers.AfterReveal(gameManager.currentAnswers, MergedDuplicates, Ballot.Remove, line => gameManager.narratorManager.SpeakDynamicText(line, gameManager.useAITTS, true));

            float timer = gameManager.AnswerTimeLimit;
            uiManager.timerText.gameObject.SetActive(true);
            uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(true);

            // Counts down AnswerTimeLimit in frame time. When there are more answers than shown
            // cards, the unshown ones are revealed first, and the clock does not run during those
            // reveals because only one frame's delta is subtracted afterwards.
            while (timer > 0 && AudienceRoundPolicy.ShouldRunVotingTimer(
                gameManager.players.Count,
                gameManager.currentAnswers.Count,
                gameManager.currentAnswers.Any(AudienceAnswerIds.IsAudienceAnswer) ||
                    gameManager.currentAnswers.Any(answer => CpuPlayers.IsCpu(answer?.PlayerId))) &&
                !gameManager.AllPlayersVoted())
            {
                if (gameManager.currentAnswers.Count > ledger.Shown.Count)
                {
                    List<Answer> pending = BuildPendingRevealOrder();
                    yield return RevealPending(pending, ingestFirst: false);
                }

                timer -= Time.deltaTime;
                // Rounds up, so 9.2 seconds left displays as 10.
                uiManager.SetTimerText($"{Mathf.CeilToInt(timer)}");
                yield return null;
            }
        }

        gameManager.SetGameState(GameState.FinishedVoting);
    }

    /// <summary>
    /// Polls every 0.1 s, ingesting each time, until expectedCount answers exist or the limit
    /// passes; elapsed counts requested waits, so slow frames stretch the real wait.
    /// </summary>
    private IEnumerator WaitForLateUploads(int expectedCount, float maximumWaitDuration)
    {
        float elapsed = 0f;
        while (elapsed < maximumWaitDuration)
        {
            int previousCount = gameManager.currentAnswers.Count;
            IngestLateAnswers();
            if (gameManager.currentAnswers.Count > previousCount)
            {
                // Late answers joined the pool mid-grace; enqueue them too.
                TextSpeaker.PrepareAnswerNarrationIfEligible(gameManager.currentAnswers);
            }
            if (gameManager.currentAnswers.Count >= expectedCount)
            {
                Debug.Log($"[VotingPhaseManager] All {expectedCount} answers received after {elapsed:F1}s grace");
                yield break;
            }
            yield return new WaitForSeconds(0.1f);
            elapsed += 0.1f;
        }
    }

    private void IngestLateAnswers()
    {
        // No ingest runs while a paired ballot or group answer is active, so the answer list stays
        // fixed then.
        if (gameManager.GuidedCustomQuest.IsPairedBallotActive) return;
        if (gameManager.GroupAnswer.IsActive) return;
        // Roster-gated: a same-round answer from someone no longer seated
        // must not enter the ballot.
        List<Answer> snapshotAnswers = VotingAnswerProcessor.RosteredRoundAnswers(roomService.Answers, gameManager.SeatedPlayers, gameManager.turnsTaken).ToList();
        // Each snapshot answer is sanitized and passed through the rewrite effect before the
        // processor compares it with the current answers.
        foreach (Answer answer in snapshotAnswers)
        {
            gameManager.SanitizeAnswerAttachments(answer);
            gameManager.RandomEvents.Effects.Answers.Rewrite(answer);
        }

        // turnsTaken serves as the round number here, matching the roster filter above.
        var result = answerProcessor.IngestLateAnswers(snapshotAnswers, gameManager.currentAnswers, gameManager.pairedSubmitters, ledger.RevealedIds(), gameManager.turnsTaken);

        foreach (var a in result.AnswersToAdd)
        {
            Debug.Log($"[VotingPhaseManager] Ingested late answer id={a.Id} player={a.PlayerId} drawing={a.ContainsDrawing}");
            gameManager.currentAnswers.Add(a);
            // A late answer joins the reveal mid-loop; enqueue it.
            TextSpeaker.PrepareAnswerNarrationIfEligible(a);
        }
        // Changed groups replace the stored map and are pushed to the room, and additions or
        // attachment changes republish the whole answer list.
        if (result.PairedSubmittersChanged)
        {
            gameManager.pairedSubmitters = result.PairedSubmitters;
            gameManager.PushPairedSubmittersToFirebase(null);
        }
        if (result.AnswersToAdd.Count > 0)
        {
            gameManager.AudienceRound?.KeepPlayerSeats();
        }

        if (result.AnswersToAdd.Count > 0 || result.AttachmentsChanged)
        {
            gameManager.PublishVotingAnswers(gameManager.currentAnswers, true);
        }
    }

    /// <summary>
    /// While a group answer is active, effects get no merged-duplicate map.
    /// </summary>
    private IReadOnlyDictionary<string, string[]> MergedDuplicates => gameManager.GroupAnswer.IsActive ? null : gameManager.pairedSubmitters;

    private void PrepareSecretWordLine()
    {
        gameManager.RandomEvents.Effects.Answers.PrepareSecretWord(gameManager.currentAnswers, MergedDuplicates, line => gameManager.narratorManager.PrefetchDynamicText(line, gameManager.useAITTS));
    }

    private List<Answer> BuildPendingRevealOrder()
    {
        return answerProcessor.BuildPendingRevealOrder(gameManager.currentAnswers, ledger.RevealedIds(), gameManager.pairedSubmitters);
    }

    private IEnumerator RevealPending(List<Answer> pending, bool ingestFirst)
    {
        foreach (Answer answer in pending)
        {
            if (ingestFirst)
            {
                IngestLateAnswers();
            }
            if (gameManager.currentAnswers.Contains(answer))
            {
                yield return RevealCard(answer);
            }
        }
    }

    private IEnumerator RevealCard(Answer answer)
    {
        // The slot is the card's index in the ledger's shown list.
        int slotIndex = ledger.Reveal(answer);

        Debug.Log($"[VotingPhaseManager] Revealing answer slot={slotIndex} id={answer.Id} player={answer.PlayerId} drawing={answer.ContainsDrawing}");
        yield return RevealOneAnswer(slotIndex, answer);
        ledger.DoneReading(answer.Id);
    }

    private IEnumerator RevealOneAnswer(int slotIndex, Answer answer)
    {
        // Drawings animate and hold for 3.3 s, eligible text is narrated after the card lands, and
        // any other text holds for UnreadCardHoldSeconds.
        bool animated = answer != null && answer.ContainsDrawing;
        uiManager.AnswerGridUI.SetAnswerSlot(slotIndex, answer, hasVoted: false, isHighlighted: false, isClickable: false, resetVotedStampState: true, animateArrival: true, animateDrawing: animated);

        if (animated)
        {
            yield return new WaitForSeconds(3.3f);
        }
        else if (AnswerNarrationPolicy.IsEligible(answer, TextSpeaker.ShouldNarrateAnswers))
        {
            // Let the card land before the voice speaks.
            yield return new WaitForSeconds(CardLandSeconds);
            // Skips narration if the card was taken off the board during the landing pause.
            if (!ledger.IsShown(answer.Id))
            {
                yield break;
            }

            AnswerNarrationOutcome outcome = new AnswerNarrationOutcome();
            string answerLine = AnswerNarrationPolicy.GetNarrationText(answer);

            yield return TextSpeaker.Instance.SpeakAnswerBounded(answerLine, $"slot={slotIndex}", true, outcome, false);

            // A heard line gets the short pause; otherwise the card stays at least 1.7 s counting
            // speech time. For example, 0.4 s spoken gives 1.3 s, and 1.5 s spoken gives the 0.5 s
            // floor.
            yield return new WaitForSeconds(outcome.Heard
                ? AfterNarrationSeconds
                : Mathf.Max(AfterNarrationSeconds, 1.7f - outcome.Seconds));
        }
        else
        {
            yield return new WaitForSeconds(UnreadCardHoldSeconds);
        }
    }

    public override void Exit()
    {
        // Belt-and-suspenders: if the coroutine ended mid-reveal, whatever
        // line was still on the narrator service must not keep droning
        // into the next phase.
        if (TextSpeaker.Instance != null)
        {
            TextSpeaker.Instance.InterruptCurrentSpeech();
        }
        // Leaves no shown cards or reading mark for the next entry.
        ledger.Reset();
    }
}
