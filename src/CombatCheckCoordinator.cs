using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Syretec;
using Syretec.VoteCombat.Core;

/// <summary>
/// Coordinates combat checks between the AI and the game state machine.
/// Determines whether combat should occur and stores the result for the combat state to use.
/// </summary>
public class CombatCheckCoordinator
{
    // Turns before this one are never checked for combat.
    public const int EarliestCheckTurn = 9;

    private readonly RemoteCombatInteractor remoteCombatInteractor;
    private readonly Func<IReadOnlyList<AIChatMessage>> chatHistory;
    private readonly Func<int> eligibleHumans;
    private readonly Func<bool> combatEnabled;
    private readonly Func<int> turn;
    private readonly Action<string> preparePreCombatAudio;
    private readonly Func<NarratorQuestContext> questContext;

    /// <summary>
    /// Set by NoteFightFinalized and cleared only by ResetForNewRun, so a run is checked for combat
    /// only until its first fight.
    /// </summary>
    private bool foughtThisRun;

    // Combat check state
    private CheckCombatResult pendingCombatResult;
    private bool combatCheckComplete;
    private bool combatCheckInProgress;
    private bool subscribed;
    /// <summary>
    /// lastRequestId only ever increases. activeRequestId is 0 when no answer is awaited, so 0
    /// never matches a real request, since the first ID handed out is 1.
    /// </summary>
    private int lastRequestId;
    private int activeRequestId;

    /// <summary>
    /// Ties the coordinator to live GameManager state through delegates, so each check reads
    /// current values at trigger time.
    /// </summary>
    public CombatCheckCoordinator(GameManager gameManager)
        : this(
            new RemoteCombatInteractor(null),
            () => gameManager.AIInteractor?.GetChatHistorySnapshot(),
            () => CountEligibleHumans(gameManager.players.Values, id => gameManager.LateJoinPlayerCoordinator?.IsAwaitingCustomization(id) ?? false),
            () => GameSettings.EnableCombat,
            () => gameManager.turnsTaken,
            preparePreCombatAudio: message => gameManager.AIInteractor?.NotifyTTSToPrepareAudio?.Invoke(message, null),
            questContext: () => (gameManager.AIInteractor as RemoteAIInteractor)?.QuestContext)
    {
    }

    internal CombatCheckCoordinator(
        RemoteCombatInteractor interactor,
        Func<IReadOnlyList<AIChatMessage>> chatHistory,
        Func<int> eligibleHumans,
        Func<bool> combatEnabled,
        Func<int> turn,
        Action<string> preparePreCombatAudio = null,
        Func<NarratorQuestContext> questContext = null)
    {
        remoteCombatInteractor = interactor;
        this.chatHistory = chatHistory;
        this.eligibleHumans = eligibleHumans;
        this.combatEnabled = combatEnabled;
        this.turn = turn;
        this.preparePreCombatAudio = preparePreCombatAudio;
        this.questContext = questContext;
    }

    public bool IsCheckInProgress => combatCheckInProgress;
    public bool IsCheckComplete => combatCheckComplete;
    public bool ShouldStartCombat => pendingCombatResult != null && pendingCombatResult.StartCombat;
    public CheckCombatResult PendingResult => pendingCombatResult;

    public void UseEmulatorForFirebaseFunctions(string host = "localhost", int port = 5001)
    {
        remoteCombatInteractor?.UseEmulator(host, port);
    }

    /// <summary>
    /// Called after ReadingPrompt to check if combat should happen based on the latest AI response.
    /// Sends an async request; sets IsCheckComplete when the response arrives.
    /// </summary>
    public void TriggerCombatCheckIfEnabled()
    {
        // Reset state for new check
        pendingCombatResult = null;
        combatCheckComplete = false;
        combatCheckInProgress = false;
        activeRequestId = 0;

        // Each early exit below sets combatCheckComplete, so WaitForCombatCheck returns at once
        // with no combat.
        if (!(combatEnabled?.Invoke() ?? false))
        {
            Debug.Log("[CombatCheckCoordinator] Combat disabled in settings, skipping combat check");
            combatCheckComplete = true;
            return;
        }

        int turnNow = turn?.Invoke() ?? 0;
        if (turnNow < EarliestCheckTurn || foughtThisRun)
        {
            Debug.Log($"[CombatCheckCoordinator] No combat check on turn {turnNow} (from turn {EarliestCheckTurn}, until the run's first fight; fought: {foughtThisRun})");
            combatCheckComplete = true;
            return;
        }

        if (remoteCombatInteractor == null)
        {
            Debug.LogWarning("[CombatCheckCoordinator] No remote combat interactor available, skipping combat check");
            combatCheckComplete = true;
            return;
        }

        var history = chatHistory?.Invoke();
        if (history == null || history.Count == 0)
        {
            Debug.LogWarning("[CombatCheckCoordinator] No chat history available for combat check");
            combatCheckComplete = true;
            return;
        }

        combatCheckInProgress = true;
        Subscribe();

        // The ID is taken before the request is sent, so the completion handler can match answers
        // even if one arrives right away.
        int requestId = ++lastRequestId;
        activeRequestId = requestId;
        // At least 1 is sent, even when every player is still customizing.
        int eligibleCount = Math.Max(1, eligibleHumans?.Invoke() ?? 0);

        Debug.Log($"[CombatCheckCoordinator] Starting combat check #{requestId} with {eligibleCount} counted players and {history.Count} messages");
        remoteCombatInteractor.CheckForCombat(requestId, history, questContext?.Invoke(), eligibleCount);
    }

    /// <summary>
    /// Records that this run has had a fight, ending further combat checks for the run.
    /// </summary>
    public void NoteFightFinalized()
    {
        foughtThisRun = true;
    }

    /// <summary>Clears the per-run fight flag; call when a new quest starts.</summary>
    public void ResetForNewRun()
    {
        foughtThisRun = false;
    }

    /// <summary>Counts the players that count toward round completion, minus anyone still
    ///        awaiting customization.</summary>
    internal static int CountEligibleHumans(IEnumerable<Player> players, Func<string, bool> isAwaitingCustomization)
    {
        if (players == null) return 0;

        int count = 0;
        foreach (Player player in players)
        {
            if (!PlayerRosterManager.CountsTowardRoundCompletion(player)) continue;
            if (isAwaitingCustomization != null && isAwaitingCustomization(player.Id)) continue;
            count++;
        }

        return count;
    }

    /// <summary>
    /// Waits for the combat check request to complete (response or error).
    /// </summary>
    public IEnumerator WaitForCombatCheck(float timeout = 10f)
    {
        float elapsed = 0f;
        while (!combatCheckComplete && elapsed < timeout)
        {
            elapsed += Time.deltaTime;
            yield return null;
        }

        // After a timeout, activeRequestId is cleared so a late answer is dropped instead of
        // starting combat after the game has moved on.
        if (!combatCheckComplete)
        {
            Debug.LogWarning($"[CombatCheckCoordinator] Combat check #{activeRequestId} timed out; its answer will be ignored");
            combatCheckComplete = true;
            combatCheckInProgress = false;
            activeRequestId = 0;
        }

        CleanupCombatCheckSubscription();
    }

    /// <summary>
    /// Clears pending combat result (after combat state is done with it).
    /// </summary>
    public void ClearPendingResult()
    {
        pendingCombatResult = null;
        combatCheckComplete = false;
        combatCheckInProgress = false;
        activeRequestId = 0;
        CleanupCombatCheckSubscription();
    }

    /// <summary>
    /// Returns the pending combat result and resets the check state.
    /// </summary>
    public CheckCombatResult ConsumePendingResult()
    {
        var result = pendingCombatResult;
        pendingCombatResult = null;
        combatCheckComplete = false;
        combatCheckInProgress = false;
        activeRequestId = 0;
        return result;
    }

    private void OnCombatCheckCompleted(int requestId, CheckCombatResult result)
    {
        // Drop answers to requests the coordinator has already given up on.
        if (activeRequestId == 0 || requestId != activeRequestId)
        {
            Debug.Log($"[CombatCheckCoordinator] Dropping stale combat check result #{requestId} (active #{activeRequestId})");
            return;
        }
        activeRequestId = 0;

        // A null result is treated as "no combat" with an empty enemy list, so ShouldStartCombat
        // reads false and enemy counts never hit null.
        if (result == null) result = new CheckCombatResult { StartCombat = false, EnemyCombatants = new EnemyCombatant[0] };

        pendingCombatResult = result;
        combatCheckComplete = true;
        combatCheckInProgress = false;

        Debug.Log($"[CombatCheckCoordinator] Combat check completed: startCombat={result.StartCombat}, enemies={result.EnemyCombatants?.Length ?? 0}");

        // Prepare pre-combat message audio if combat is starting
        if (result.StartCombat && !string.IsNullOrEmpty(result.PreCombatMessage))
        {
            Debug.Log($"[CombatCheckCoordinator] Pre-combat message: {result.PreCombatMessage}");
            preparePreCombatAudio?.Invoke(result.PreCombatMessage);
        }

        CleanupCombatCheckSubscription();
    }

    private void Subscribe()
    {
        // The guard keeps a repeat call from adding the handler twice, which would run
        // OnCombatCheckCompleted twice per answer.
        if (subscribed || remoteCombatInteractor == null) return;
        remoteCombatInteractor.OnCombatCheckCompleted += OnCombatCheckCompleted;
        subscribed = true;
    }

    private void CleanupCombatCheckSubscription()
    {
        if (remoteCombatInteractor != null)
        {
            // Removing the handler is harmless even when it was not added, so this can run on
            // every path.
            remoteCombatInteractor.OnCombatCheckCompleted -= OnCombatCheckCompleted;
        }
        subscribed = false;
    }
}
