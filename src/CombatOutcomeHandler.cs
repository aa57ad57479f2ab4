/*
 * Turns a finished encounter into the game's next steps through an ICombatOutcomeContext, which
 * handles archiving, chat history, penalties, narration requests and state changes.
 * OnCombatResultFinalized runs first, once per encounter: it archives the result, plans a penalty
 * on a loss, adds a developer-role result marker to the history and, unless a player GM is active,
 * requests the aftermath narration. ContinueAfterEncounterRoutine then waits for that narration,
 * pushes it to the phones and sets the next state, while ResolveOutcome unlocks achievements,
 * applies any penalty and runs the closeout. ResetForNewEncounter must run between encounters to
 * re-arm the once-only guard and drop an unused penalty plan.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Syretec;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Host;
using Syretec.Achievements;
using ReadingPrompt = Syretec.ReadingPrompt;

/// <summary>
/// Handles what follows a finished encounter: archives the result, asks for the post-combat
/// narration, applies penalties and moves the game on to the next state.
/// </summary>
public class CombatOutcomeHandler
{
    private readonly ICombatOutcomeContext context;
    private readonly GameManager gameManager;
    private readonly GameUIManager uiManager;

    /// <summary>
    /// Guards OnCombatResultFinalized, so a repeated call for the same encounter does not archive,
    /// mark characters dead or request narration twice.
    /// </summary>
    private bool postCombatPrefetchStarted;
    /// <summary>
    /// Planned at finalize time on a loss, so the penalty summary written into the history marker
    /// and the penalty ResolveOutcome applies come from the same plan.
    /// </summary>
    private DefeatPenaltyPlan pendingPenaltyPlan;

    /// <summary>
    /// The game and UI managers are kept only for PresentFinalNarration; through the internal
    /// constructor they stay null and that step does nothing.
    /// </summary>
    public CombatOutcomeHandler(GameManager gameManager, GameUIManager uiManager, RoundTranscriptArchiver roundTranscriptArchiver)
        : this(new GameManagerCombatOutcomeContext(gameManager, roundTranscriptArchiver))
    {
        this.gameManager = gameManager;
        this.uiManager = uiManager;
    }

    internal CombatOutcomeHandler(ICombatOutcomeContext context)
    {
        this.context = context ?? throw new ArgumentNullException(nameof(context));
    }

    internal DefeatPenaltyPlan PendingPenaltyPlan => pendingPenaltyPlan;

    public void ResetForNewEncounter()
    {
        postCombatPrefetchStarted = false;
        pendingPenaltyPlan = null;
    }

    /// <summary>
    /// Records the finalized result once per encounter and requests the post-combat narration.
    /// </summary>
    public void OnCombatResultFinalized(EncounterOutcomeReport outcome)
    {
        if (outcome == null) return;
        if (postCombatPrefetchStarted) return;
        postCombatPrefetchStarted = true;

        context.ArchiveCombatResult(context.RoundIndex, outcome.Result, outcome.AllEnemyNames());

        string penaltySummary = null;
        if (outcome.Result == CombatResult.Loss)
        {
            pendingPenaltyPlan = context.PlanPartyWipePenalty();
            penaltySummary = DefeatPenaltyApplier.Summarize(pendingPenaltyPlan);
        }

        string marker = AIPromptConfig.FormatCombatResultMarker(outcome.Result, outcome.KilledEnemyNames, outcome.SurvivingEnemyNames, outcome.EnemiesFled, penaltySummary);
        context.AddHistoryMessage(marker, AIRole.Developer);
        Debug.Log($"[CombatOutcomeHandler] {marker}");

        foreach (string characterId in outcome.KilledQuestCharacterIds)
        {
            context.MarkQuestCharacterDead(characterId);
        }

        // With a player GM active no narration is requested, and ContinueAfterEncounterRoutine
        // likewise skips waiting for it and pushing it.
        if (context.PlayerGmActive) return;

        Debug.Log($"[CombatOutcomeHandler] Requesting the post-combat narration ({outcome.Result})...");
        if (outcome.Result == CombatResult.Loss)
        {
            // Called before RequestNarration, so the suppression is already in place when the
            // aftermath narration is requested.
            context.SuppressNextEndQuest();
        }
        context.RequestNarration(NarratorTurn.CombatAftermath(outcome.Result));
    }

    /// <summary>
    /// Waits for the post-combat prompt, shows it on the phones and moves to the next state.
    /// </summary>
    public IEnumerator ContinueAfterEncounterRoutine(EncounterOutcomeReport outcome, Action afterStateChange = null, Func<bool> shouldEnterNextState = null, float phoneHoldSeconds = 0f)
    {
        if (outcome == null) yield break;

        // Mirrors the check in OnCombatResultFinalized: a narration was requested only when no
        // player GM is active, so only then is there one to wait for and push.
        bool narrated = !context.PlayerGmActive;
        if (narrated)
        {
            // Ends as soon as CurrentNarrative is non-empty, or after 20 seconds with only a
            // warning; the routine continues either way, possibly with an empty narrative.
            yield return WaitForPrefetchedPrompt(20f);
        }

        // Lets the caller stop here if the game already left Combat during the wait, so the state
        // is not changed twice.
        if (shouldEnterNextState != null && !shouldEnterNextState())
        {
            Debug.Log("[CombatOutcomeHandler] The game left Combat during the post-combat wait; not changing the state again.");
            yield break;
        }

        string narrative = context.CurrentNarrative ?? "";

        // A win after which the quest is no longer Questing skips the phones and ReadingPrompt:
        // the final narration is shown on screen, then the game goes to GameOver.
        if (outcome.Result == CombatResult.Win && context.QuestState != QuestState.Questing)
        {
            Debug.Log($"[CombatOutcomeHandler] Quest already ended ({context.QuestState}) after combat victory; skipping ReadingPrompt.");
            yield return PresentFinalNarration(narrative);
            context.SetGameState(GameState.GameOver);
            afterStateChange?.Invoke();
            yield break;
        }

        if (narrated)
        {
            context.PushPromptToPhones(narrative);
        }

        // Keeps the post-combat line on the phones for phoneHoldSeconds before the state changes;
        // the caller check repeats because the game may leave Combat during the hold.
        if (narrated && phoneHoldSeconds > 0f)
        {
            yield return new WaitForSeconds(phoneHoldSeconds);
            if (shouldEnterNextState != null && !shouldEnterNextState())
            {
                Debug.Log("[CombatOutcomeHandler] The game left Combat while the phones showed the post-combat line; not changing the state again.");
                yield break;
            }
        }

        context.SetGameState(NextStateFor(outcome));
        afterStateChange?.Invoke();
    }

    /// <summary>Closes out an encounter that ended without a result, as a flight.</summary>
    public void CloseOutAbortedEncounter(IReadOnlyList<CombatantModel> humans)
    {
        // Closed out as a Flee with empty name lists and without going through ResolveOutcome, so
        // no achievement is unlocked and no penalty is applied here.
        var outcome = new EncounterOutcomeReport(CombatResult.Flee, false, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());
        context.RunCloseout(outcome, humans ?? Array.Empty<CombatantModel>());
    }

    internal void ResolveOutcome(EncounterOutcomeReport outcome, IReadOnlyList<CombatantModel> humans)
    {
        switch (outcome.Result)
        {
            case CombatResult.Loss:
                Debug.Log("[CombatOutcomeHandler] Combat lost - party wiped, penalty applied, the adventure continues");
                context.UnlockAchievement(AchievementId.PartyWiped);
                // Falls back to planning now if finalize did not store a plan; clearing the field
                // keeps the same plan from being applied twice.
                DefeatPenaltyPlan plan = pendingPenaltyPlan ?? context.PlanPartyWipePenalty();
                pendingPenaltyPlan = null;
                context.ApplyPenalty(plan);
                context.RunCloseout(outcome, humans);
                return;
            case CombatResult.Flee:
                Debug.Log("[CombatOutcomeHandler] Party fled - no penalty, the enemies live on");
                context.UnlockAchievement(AchievementId.FledCombat);
                context.RunCloseout(outcome, humans);
                return;
            default:
                Debug.Log("[CombatOutcomeHandler] Combat won - moving on with the post-combat prompt");
                context.RunCloseout(outcome, humans);
                return;
        }
    }

    /// <summary>
    /// Returns ReadingPrompt for every outcome; the parameter is not read.
    /// </summary>
    internal static GameState NextStateFor(EncounterOutcomeReport outcome)
    {
        return GameState.ReadingPrompt;
    }

    private IEnumerator PresentFinalNarration(string narrative)
    {
        // Without both managers or without text this returns at once, and the caller still sets
        // GameOver.
        if (gameManager == null || uiManager == null || string.IsNullOrEmpty(narrative)) yield break;

        uiManager.ShowPrompt();
        uiManager.PlayerGridUI.SetPlayerGridPosition(PlayerGridUIManager.PlayerGridPosition.OffScreenBelow, 0.3f);
        yield return gameManager.RevealAndSpeakPromptText(narrative, ReadingPrompt.PromptHeightPolicy.Story);
        yield return new WaitForSeconds(1.5f);
    }

    private IEnumerator WaitForPrefetchedPrompt(float timeoutSeconds)
    {
        float start = Time.time;
        while (Time.time - start < timeoutSeconds)
        {
            if (!string.IsNullOrEmpty(context.CurrentNarrative)) yield break;
            yield return null;
        }

        Debug.LogWarning("[CombatOutcomeHandler] Timed out waiting for prefetched post-combat AI prompt.");
    }
}
