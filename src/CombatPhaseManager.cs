using System.Collections.Generic;
using UnityEngine;
using Syretec.VoteCombat;
using Syretec.VoteCombat.Host;
using Syretec.VoteCombat.Stage;
using Syretec.VoteCombat.UI;
using ReadingPrompt = Syretec.ReadingPrompt;

/// <summary>
/// CombatPhaseManager manages the Combat phase for TurnManager:
/// the combat check, entering combat, and the VoteCombat encounter lifecycle.
/// </summary>
public class CombatPhaseManager : BasePhaseManager
{
    // Specialized managers (created for Combat phase)
    private readonly RoundTranscriptArchiver roundTranscriptArchiver;
    private readonly CombatPhaseUIManager phaseUI;
    private readonly CombatCheckCoordinator checkCoordinator;
    private readonly CombatOutcomeHandler outcomeHandler;
    private readonly VoteCombatEncounterLifecycle voteCombat;
    private readonly VoteCombatProductionPresentation voteCombatPresentation;
    private PhaseRosterSubscription rosterSubscription;

    // Combat result handed from EnterCombat to the enter routine.
    private CheckCombatResult pendingCombat;

    /// <summary>
    /// Constructor - Initialize Combat phase with specialized managers
    /// </summary>
    /// <param name="gm">Game manager (central hub)</param>
    /// <param name="ui">UI manager</param>
    /// <param name="roomService">Room service for network operations</param>
    public CombatPhaseManager(GameManager gm, GameUIManager ui, RoomService roomService, RoundTranscriptArchiver roundTranscriptArchiver)
        : base(gm, ui, roomService, GameState.Combat)
    {
        this.roundTranscriptArchiver = roundTranscriptArchiver;

        // Initialize specialized managers
        phaseUI = new CombatPhaseUIManager(ui);
        checkCoordinator = new CombatCheckCoordinator(gm);
        outcomeHandler = new CombatOutcomeHandler(gm, ui, roundTranscriptArchiver);
        var sfx = new SoundEffectManagerVoteCombatSfx();
        voteCombat = new VoteCombatEncounterLifecycle(
            new GameManagerVoteCombatEncounterHost(gm, sfx),
            outcomeHandler);
        // The check coordinator is told when the fight's result is finalized.
        voteCombat.ResultFinalized += checkCoordinator.NoteFightFinalized;
        voteCombatPresentation = VoteCombatProductionPresentation.ForGame(gm, sfx);
        voteCombatPresentation.BindTo(voteCombat);

        // Listen for the pause panel toggling so the VoteCombat lifecycle
        // can react to the pause edge.
        if (ui != null)
        {
            // With a null ui there is no pause forwarding, and the lifecycle never receives pause
            // edges.
            ui.PauseVisibilityChanged += OnPauseVisibilityChanged;
        }
    }

    /// <summary>
    /// The VoteCombat encounter lifecycle and its production presentation.
    /// </summary>
    public VoteCombatEncounterLifecycle VoteCombat => voteCombat;
    public VoteCombatProductionPresentation VoteCombatPresentation => voteCombatPresentation;

    /// <summary>
    /// Set initial UI state
    /// </summary>
    public override void SetInitialUI()
    {
        base.SetInitialUI();
        phaseUI.SetInitialUI();
    }

    public override void UpdateGameCodeVisibility() => phaseUI.HideSceneCodeBanner();

    /// <summary>
    /// Check if combat check is in progress
    /// </summary>
    public bool IsCheckInProgress => checkCoordinator.IsCheckInProgress;

    /// <summary>
    /// Check if combat check has completed
    /// </summary>
    public bool IsCheckComplete => checkCoordinator.IsCheckComplete;

    /// <summary>
    /// Whether combat should start based on check results
    /// </summary>
    public bool ShouldStartCombat => checkCoordinator.ShouldStartCombat;

    /// <summary>
    /// Combat check result data (enemy info, messages)
    /// </summary>
    public CheckCombatResult PendingResult => checkCoordinator.PendingResult;

    /// <summary>
    /// Use Firebase emulator for local testing
    /// </summary>
    public void UseEmulatorForFirebaseFunctions(string host = "localhost", int port = 5001)
    {
        checkCoordinator.UseEmulatorForFirebaseFunctions(host, port);
    }

    /// <summary>
    /// Check for combat asynchronously (triggers Firebase functions)
    /// </summary>
    public void TriggerCombatCheckIfEnabled()
    {
        checkCoordinator.TriggerCombatCheckIfEnabled();
    }

    /// <summary>
    /// Wait for combat check to complete and return result
    /// Used by external managers (e.g., GameUIManager) to wait for combat check completion
    /// </summary>
    /// <param name="timeout">Maximum wait time in seconds (default: 10 seconds)</param>
    /// <returns>Coroutine that completes when check is done or timeout occurs</returns>
    public System.Collections.IEnumerator WaitForCombatCheck(float timeout = 10f)
    {
        return checkCoordinator.WaitForCombatCheck(timeout);
    }

    /// <summary>
    /// Clear pending result (after consumption)
    /// </summary>
    public void ClearPendingResult()
    {
        checkCoordinator.ClearPendingResult();
    }

    /// <summary>
    /// Resets the per-game combat check state for a new run.
    /// </summary>
    public void ResetForNewRun()
    {
        checkCoordinator.ResetForNewRun();
    }

    /// <summary>
    /// Resolve pending combat check by waiting for completion and returning result
    /// </summary>
    /// <param name="timeout">Maximum wait time in seconds</param>
    /// <returns>Coroutine that completes when check is FULLY resolved (including pre-combat setup)</returns>
    public System.Collections.IEnumerator ResolvePendingCombatCheck(float timeout = 2f)
    {
        // Wait for check to complete if it's in progress
        if (this.checkCoordinator.IsCheckInProgress)
        {
            UnityEngine.Debug.Log("[CombatPhaseManager] Waiting for combat check to complete...");
            yield return this.checkCoordinator.WaitForCombatCheck(timeout);
        }

        // On completion, handle the result
        if (this.checkCoordinator.ShouldStartCombat)
        {
            // Consuming the result takes it out of the coordinator, so the pending-result checks
            // after this point no longer see this fight.
            var combatResult = this.checkCoordinator.ConsumePendingResult();
            UnityEngine.Debug.Log($"[CombatPhaseManager] Combat triggered! Enemies: [{string.Join(", ", System.Array.ConvertAll(combatResult.EnemyCombatants ?? System.Array.Empty<EnemyCombatant>(), e => $"{e.Name} ({e.Id})"))}]");

            // Prewarm the encounter while the pre-combat message is on screen.
            voteCombat.Prewarm(combatResult);

            // Discard the narrator turn that the combat preempted.
            DiscardPreemptedNarratorTurn();

            // Add pre-combat message to chat history (if exists)
            if (gameManager.AIInteractor != null && !string.IsNullOrEmpty(combatResult.PreCombatMessage))
            {
                UnityEngine.Debug.Log($"[CombatPhaseManager] Appending pre-combat message to chat history: {combatResult.PreCombatMessage}");
                gameManager.AIInteractor.AddMessageToHistory(combatResult.PreCombatMessage, AIRole.Assistant);
            }

            // Show pre-combat message first (same as normal LLM message flow)
            if (!string.IsNullOrEmpty(combatResult.PreCombatMessage))
            {
                // The transcript entry and the Firebase prompt are recorded before the reveal, so
                // both already hold the message while it is being spoken.
                roundTranscriptArchiver?.AddRoundMessage(
                    RoundMessageSender.AI,
                    combatResult.PreCombatMessage,
                    gameManager.turnsTaken);
                gameManager.UpdateFirebasePrompt(combatResult.PreCombatMessage);

                // The TTS prepare call starts before the reveal coroutine is yielded, which gives
                // audio generation a head start on the text animation.
                gameManager.AIInteractor?.NotifyTTSToPrepareAudio?.Invoke(combatResult.PreCombatMessage, null);

                // Setup UI for prompt display (same as normal message flow)
                uiManager.SetTopVoteSlotActive(false);  // Hide first-vote card in combat
                // The player grid slides off below over 0.3 seconds to clear the screen for the
                // combat board.
                uiManager.PlayerGridUI.SetPlayerGridPosition(PlayerGridUIManager.PlayerGridPosition.OffScreenBelow, 0.3f);

                // Reveal and speak pre-combat message
                yield return gameManager.RevealAndSpeakPromptText(combatResult.PreCombatMessage,
                    Syretec.ReadingPrompt.PromptHeightPolicy.Story);
            }

            // Enter combat state after the prompt has been shown.
            EnterCombat(combatResult);
        }
        else
        {
            // No combat: apply the completed environment turn and clear the result
            this.TryApplyCompletedEnvironmentCompanionChanges();
            // The result is cleared even when nothing was applied, so a later check never sees a
            // stale no-combat result.
            this.checkCoordinator.ClearPendingResult();
        }
    }

    /// <summary>
    /// Removes the last narrator response that the combat preempted, discards its
    /// NarratorNotes when one was removed, and drops the pending environment turn.
    /// </summary>
    private void DiscardPreemptedNarratorTurn()
    {
        // NarratorNotes are discarded only when a narrator turn was actually removed, so a combat
        // with no buffered reply leaves earlier notes alone.
        bool buffered = false;
        // The remote interactor keeps its own narrator buffer, so it is asked directly; other
        // interactors fall back to popping the last assistant message from history.
        if (gameManager.aiInteractor is RemoteAIInteractor remote)
        {
            buffered = remote.DiscardLastNarratorTurn();
        }
        else if (gameManager.AIInteractor != null
                 && gameManager.AIInteractor.TryRemoveLastMessageFromHistory(AIRole.Assistant, out var removedMessage))
        {
            buffered = true;
            UnityEngine.Debug.Log($"[CombatPhaseManager] Removing last AI chat response before combat: {removedMessage}");
        }

        if (buffered)
        {
            gameManager.RandomEvents?.Effects.NarratorNotes.Discarded();
        }

        // The pending environment turn is dropped in every case, because its companion changes
        // belong to the turn the combat replaced.
        gameManager.QuestManager?.DiscardPendingEnvironmentTurn();
    }

    /// <summary>
    /// When no combat follows, applies the companion changes of an environment
    /// turn that has already resolved, once.
    /// </summary>
    private void TryApplyCompletedEnvironmentCompanionChanges()
    {
        var remote = gameManager.aiInteractor as RemoteAIInteractor;
        QuestManager quests = gameManager.QuestManager;
        if (remote == null || quests == null)
        {
            return;
        }

        // TryMarkCompanionChangesApplied is evaluated only once a resolved turn exists, and it
        // guards against a second application of the same changes.
        if (quests.TryGetResolvedEnvironmentTurn(remote.LastStructuredResponse, out var envTurn)
            && quests.TryMarkCompanionChangesApplied())
        {
            CompanionTurnApplicator.ApplyAICompanionChanges(gameManager, envTurn, nameof(CombatPhaseManager));
        }
    }

    /// <summary>
    /// Stores the combat result for the next enter routine and switches the game
    /// into the Combat state. Returns false when the game is already in Combat.
    /// </summary>
    public bool EnterCombat(CheckCombatResult combatResult)
    {
        // The guard keeps a second EnterCombat from overwriting pendingCombat while an encounter
        // that already read it is running.
        if (gameManager.currentState == GameState.Combat)
        {
            UnityEngine.Debug.LogWarning("[CombatPhaseManager] EnterCombat ignored: the game is already in Combat.");
            return false;
        }

        // pendingCombat has to be set before SetGameState, because the state change is what leads
        // to EnterRoutine reading it.
        pendingCombat = combatResult;
        gameManager.SetGameState(GameState.Combat);
        return true;
    }

    /// <summary>
    /// Combat phase enter routine
    /// </summary>
    public override System.Collections.IEnumerator EnterRoutine()
    {
        // Reset per-encounter outcome state before this encounter subscribes.
        this.outcomeHandler.ResetForNewEncounter();
        var combatResult = pendingCombat;
        // The field is cleared at once, so a later entry that skipped EnterCombat gets null
        // instead of replaying an old fight.
        pendingCombat = null;

        // Subscribe to roster events for the encounter
        this.SubscribeRosterHandlers();

        // Start the encounter through the VoteCombat lifecycle.
        voteCombat.Begin(combatResult);
        yield break;
    }

    /// <summary>
    /// Called when exiting Combat Phase
    /// </summary>
    public override void Exit()
    {
        base.Exit();

        this.UnsubscribeRosterHandlers();
        // Abort runs after unsubscribing, so a player leaving during the abort is not routed into
        // a fight that is being torn down.
        voteCombat.Abort();
    }

    /// <summary>
    /// Roster signals during the encounter (subscribed in enter, cleared in exit):
    /// a player who leaves has their seat retired from the fight.
    /// </summary>
    private void SubscribeRosterHandlers()
    {
        // The subscription object is created once and then reused, so repeated enter and exit
        // cycles subscribe and unsubscribe the same handlers.
        this.rosterSubscription ??= new PhaseRosterSubscription(
            gameManager.PlayerRosterManager,
            onPlayerJoined: null,
            onPlayerLeft: OnPlayerLeftDuringCombat);
        this.rosterSubscription.Subscribe();
    }

    /// <summary>
    /// Unsubscribe roster events when exiting phase
    /// </summary>
    private void UnsubscribeRosterHandlers()
    {
        this.rosterSubscription?.Unsubscribe();
    }

    /// <summary>
    /// Player left during combat: retire their vote seat and panel row.
    /// </summary>
    private void OnPlayerLeftDuringCombat(Player player)
    {
        if (player == null || string.IsNullOrEmpty(player.Id))
        {
            return;
        }

        // Leaves that arrive between fights are ignored; only an active encounter has seats to
        // retire.
        if (voteCombat.IsActive)
        {
            voteCombat.HandlePlayerLeaving(player.Id);
        }
    }

    /// <summary>
    /// Re-keys a player in the active fight when their id changes.
    /// </summary>
    public void NotifyPlayerMigrated(string oldPlayerId, string newPlayerId)
    {
        if (voteCombat.IsActive)
        {
            voteCombat.RekeyPlayer(oldPlayerId, newPlayerId);
        }
    }

    /// <summary>
    /// Attaches a late-joining player to the active fight.
    /// </summary>
    public void AttachLateJoinerToActiveCombat(string playerId)
    {
        if (string.IsNullOrEmpty(playerId))
        {
            return;
        }

        voteCombat.AttachLateJoiner(playerId);
    }

    /// <summary>
    /// Forwards the pause panel toggling to the VoteCombat lifecycle.
    /// </summary>
    private void OnPauseVisibilityChanged(bool visible)
    {
        voteCombat.PauseEdge(visible);
    }
}
