using System.Collections;
using Syretec;
using Syretec.Dungeon;
using UnityEngine;
using ReadingPrompt = Syretec.ReadingPrompt;

/// <summary>
/// Phase manager for grid exploration mode.
/// Dumb ferry: holds references, instantiates GridExplorationModule,
/// and forwards lifecycle calls. All gameplay logic lives in the module.
/// </summary>
public class GridExplorationPhaseManager : BasePhaseManager
{
    GridManager gridManager;
    GridCameraController cameraController;
    SkillCheckPhaseUIManager skillCheckUIManager;
    IFunctionsCommunicator functionsCommunicator;
    Syretec.Dungeon.GridDiceLauncher pendingDiceLauncher;

    GridExplorationModule module;

    IGridCommunicator pendingGridCommunicator;

    /// <summary>
    /// The roster hook is registered once per manager and never removed; RemovePlayerFromActiveRoom
    /// is a no-op while no module exists.
    /// </summary>
    public GridExplorationPhaseManager(GameManager gm, GameUIManager ui, RoomService roomService)
        : base(gm, ui, roomService, GameState.GridExploration)
    {
        // Drop a leaving player from the active room.
        gm.PlayerRosterManager.OnPlayerLeft += player =>
        {
            if (player != null) RemovePlayerFromActiveRoom(player.Id);
        };
    }

    public void SetGridComponents(GridManager manager) => gridManager = manager;
    public void SetGridCameraController(GridCameraController camera) => cameraController = camera;
    public void SetSkillCheckUIManager(SkillCheckPhaseUIManager manager) => skillCheckUIManager = manager;
    public void SetGridDiceLauncher(Syretec.Dungeon.GridDiceLauncher launcher) => pendingDiceLauncher = launcher;
    public void SetFunctionsCommunicator(IFunctionsCommunicator communicator) => functionsCommunicator = communicator;
    public void SetGridCommunicator(IGridCommunicator communicator) => pendingGridCommunicator = communicator;

    /// <summary>
    /// Identity migration — moves the player's grid session state from the old id
    /// onto the new one and republishes their charges, progression and equipment.
    /// </summary>
    public void NotifyPlayerMigrated(string oldPlayerId, string newPlayerId)
    {
        // Without an active session there is no grid state to move, so migration is skipped
        // entirely.
        if (module == null) return;
        // Dialogue is cancelled rather than rekeyed, so a conversation open under the old id ends
        // instead of carrying over.
        module.DialogueManager?.CancelSession(oldPlayerId);
        module.PlayerController?.RekeyPlayer(oldPlayerId, newPlayerId);
        gridManager?.CharacterVisuals?.RekeyPlayerVisual(oldPlayerId, newPlayerId);
        module.EnterableExitCoordinator?.RekeyPlayer(oldPlayerId, newPlayerId);
        ManualSkillCheckController?.RekeyPlayer(oldPlayerId, newPlayerId);
        module.ChargeTracker?.Rekey(oldPlayerId, newPlayerId);
        // Publishing runs after the rekey so it reads charges already stored under the new id.
        module.ChargeTracker?.PublishFor(newPlayerId);
        gameManager.Progression?.PublishFor(newPlayerId);
        // Equipment is published only when the new id is in the roster with a player object, since
        // it needs that player's character.
        if (gameManager.players.TryGetValue(newPlayerId, out var migrated) && migrated != null)
            gameManager.Equipment?.PublishFor(newPlayerId, migrated.Character.ToString());
    }

    // Phase manager facade. Lets GameManager trigger ferry ops without
    // reaching into `module.X` directly.
    public Syretec.Dungeon.GridManualSkillCheckController ManualSkillCheckController => module?.SessionControllers.ManualSkillCheck;
    public GridDialogueManager DialogueManager => module?.DialogueManager;
    public GridExplorationModule ActiveModule => module;
    /// <summary>The grid's GridManager, or null when no grid session is active.</summary>
    public GridManager ActiveGridManager => module == null ? null : gridManager;

    public void ToggleTurnBasedMode()
    {
        if (module == null)
        {
            UnityEngine.Debug.LogWarning("[GridExplorationPhaseManager] No grid session active — cannot toggle turn-based mode");
            return;
        }

        module.TurnCoordinator.Toggle();
    }

    public GridLogic GridLogicForSave => gridManager?.Logic;
    public GridActionChargeTracker ChargeTrackerForSave => module?.ChargeTracker;
    public bool GridCombatActive => module?.CombatCoordinator?.InCombat == true;

    /// <summary>Consumes one action if the player's current turn is active.</summary>
    public bool TrySpendCombatAction(string playerId) => module?.TurnCoordinator?.TrySpendAction(playerId) == true;
    /// <summary>Whether the player's current turn is active with actions left.</summary>
    public bool CanSpendCombatAction(string playerId) => module?.TurnCoordinator?.CanSpendAction(playerId) == true;
    public GridMerchantCoordinator MerchantCoordinator => module?.MerchantCoordinator;
    
    /// <summary>Refill a player's action meters to full.</summary>
    public void RefreshGridActions(string playerId)
    {
        module?.ChargeTracker?.RefreshEntity(playerId);
    }

    /// <summary>Rest-loop counters for save/load. Null when no grid session is
    /// active.</summary>
    public (int campsRemaining, int napsRemaining, int campsConsumed)? RestCountersForSave => module?.CampCoordinator.RestCountersForSave;
    /// <summary>
    /// Reports zero rather than null when no session is active, unlike RestCountersForSave.
    /// </summary>
    public int CampsConsumed => module?.CampCoordinator.CampsConsumed ?? 0;

    /// <summary>
    /// Forwards a simulated intent for a player to the active grid session.
    /// </summary>
    public void SimulateIntent(string playerId, System.Collections.Generic.Dictionary<string, object> intent)
    {
        if (module == null)
        {
            UnityEngine.Debug.LogWarning("[GridExplorationPhaseManager] No grid session active");
            return;
        }
        module.Lifecycle.SimulateIntent(playerId, intent);
    }

    public void ResetSkillCheckMemory()
    {
        if (module?.Lifecycle != null)
        {
            // The lifecycle reset is used when a session exists; the fallback below clears only
            // the GameManager stores.
            module.Lifecycle.ResetSkillCheckMemory();
        }
        else
        {
            // No grid session active, but still clear GameManager memory for safety
            gameManager.SkillCheckMemory.Clear();
            gameManager.SkillCheckInFlightTracker.Clear();
            UnityEngine.Debug.Log("[GridExplorationPhaseManager] Reset skill check memory (no active grid session)");
        }
    }

    public override void SetInitialUI()
    {
        base.SetInitialUI();
        if (uiManager == null) return;
        uiManager.objectLauncherCanvasViewHandler?.HideAll();

        UpdateGameCodeVisibility();
        uiManager.HidePrompt();
        uiManager.SetPromptLayout(ReadingPrompt.PromptHeightPolicy.Compact);
        uiManager.PlayerGridUI.SetGridActive(true);
        uiManager.PlayerGridUI.SetPlayerGridPosition(PlayerGridUIManager.PlayerGridPosition.OffScreenBelow, 0.3f);
        uiManager.timerText.gameObject.SetActive(false);
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(false);
        if (uiManager.turnCounterContainer != null)
        {
            uiManager.turnCounterContainer.gameObject.SetActive(false);
        }

        // Hide quest board (below prompt in Hierarchy)
        QuestBoard.Instance?.SetContainerActive(false);
    }

    /// <summary>
    /// Module creation happens in LoadRoom or LoadRoomFromData, so this routine waits on frames
    /// until one of them has built and initialized the grid.
    /// </summary>
    public override IEnumerator EnterRoutine()
    {
        UnityEngine.Debug.Log("[GridExplorationPhaseManager] Entering grid exploration");

        // Wait for grid to be ready
        while (module == null || !module.Lifecycle.GridInitialized)
            yield return null;

        module.Lifecycle.ActivateGameplay();

        yield return null;
    }

    public override void Exit()
    {
        UnityEngine.Debug.Log("[GridExplorationPhaseManager] Exiting grid exploration");
        module?.Lifecycle.Exit();
    }

    /// <summary>
    /// Load a room by ID (standard grid cinematics).
    /// </summary>
    public void LoadRoom(string roomId)
    {
        EnsureModule();
        module.Lifecycle.LoadRoom(roomId);
    }

    /// <summary>
    /// Load a room from a pre-loaded RoomData (dungeon exploration).
    /// </summary>
    public void LoadRoomFromData(RoomData roomData, string entryGroup = null)
    {
        EnsureModule();
        module.Lifecycle.LoadRoomFromData(roomData, entryGroup);
    }

    /// <summary>
    /// Warm the environment for the given environmentId ahead of the next
    /// room load that uses it.
    /// </summary>
    public void PreloadEnvironment(string environmentId)
    {
        // A fresh controller is created per call and not kept; any warm-up must come from
        // TransitionToEnvironment itself.
        var envController = new GridEnvironmentController();
        envController.TransitionToEnvironment(environmentId);
    }

    public void UnloadRoom(bool restoreBackground = true, bool preserveRestSession = false)
    {
        // Unloading with no session is a no-op, so calling it twice is harmless.
        if (module == null) return;

        module.Lifecycle.UnloadRoom(restoreBackground, preserveRestSession);

        // Preserving the rest session keeps the module and its communicator alive for the next
        // room load; otherwise both are dropped and a later load builds a new module.
        if (!preserveRestSession)
        {
            module.Dispose();
            module = null;
            // The communicator is cleared too, so a rebuilt module gets none until
            // SetGridCommunicator is called again.
            pendingGridCommunicator = null;
        }
    }

    /// <summary>Spawn a summoned companion right now (beat fired). No-op if no room loaded.</summary>
    public void SpawnCompanionInActiveRoom(string companionId)
    {
        module?.Lifecycle.SpawnCompanionNow(companionId);
    }

    /// <summary>Despawn a companion right now (beat/dismiss fired). Idempotent no-op when not present.</summary>
    public void DespawnCompanionFromActiveRoom(string companionId)
    {
        module?.Lifecycle.DespawnCompanionNow(companionId);
    }

    /// <summary>Swap a player's sprite look to match their currently-equipped cosmetics.</summary>
    public void RefreshPlayerCosmetics(string playerId, PlayerEquipment equipment)
    {
        gridManager?.CharacterVisuals?.RefreshCosmetics(playerId, equipment);
    }

    /// <summary>Rebind a player's grid sprite to the current stats.</summary>
    public void RefreshPlayerStatsBinding(string playerId)
    {
        // Unlike RefreshPlayerCosmetics, CharacterVisuals is dereferenced without a null check.
        gridManager?.CharacterVisuals.RefreshStatsBinding(playerId, gameManager.Stats);
    }

    /// <summary>
    /// Attach a character that appeared on the roster after the grid session
    /// loaded, then restore its saved action charges and refresh them.
    /// </summary>
    public void AttachLateJoinerToActiveRoom(string playerId)
    {
        // Late joiners are only attached to a running session; with no module the call is ignored.
        if (module == null) return;
        module.Lifecycle.AttachLateJoiner(playerId);

        // Saved charges are restored only when the save was last used by this player.
        var charged = gameManager.players.TryGetValue(playerId, out var lateBare) ? lateBare : null;
        // Players with no character chosen never look up a roster save.
        var lateSave = charged != null && charged.Character != Syretec.CharacterId.None
            ? gameManager.CharacterRoster?.FindByCharacterId(charged.Character.ToString()) : null;
        // Charges from a save last used by a different player are not restored, so one player
        // cannot inherit another's meters.
        if (lateSave?.actionCharges != null && lateSave.actionCharges.Count > 0
            && lateSave.mostRecentPlayerId == playerId)
            module.ChargeTracker?.RestoreCharges(playerId, lateSave.actionCharges);
        // Refresh runs whether or not charges were restored, filling the meters either way.
        module.ChargeTracker?.RefreshEntity(playerId);
    }

    /// <summary>
    /// Remove a disconnected player from the running grid session: cancel their
    /// dialogue and detach them from the room.
    /// </summary>
    public void RemovePlayerFromActiveRoom(string playerId)
    {
        module?.DialogueManager?.CancelSession(playerId);
        module?.Lifecycle.DetachPlayer(playerId);
    }

    void EnsureModule()
    {
        if (module == null)
        {
            // Components are captured at creation; setters called later do not reach an existing
            // module.
            module = new GridExplorationModule(
                gameManager, uiManager, roomService,
                gridManager, cameraController, skillCheckUIManager,
                functionsCommunicator, pendingGridCommunicator, pendingDiceLauncher
            );
        }
    }

    /// <summary>
    /// Forwards an envelope verb to the chat controller, the cinematic director
    /// or the player controller, depending on its kind.
    /// </summary>
    public void ForwardEnvelopeVerb(
        string playerId, string kind,
        System.Collections.Generic.Dictionary<string, object> data)
    {
        // Verbs other than chat and cinematic fall through to the player controller, including
        // unknown kinds.
        if (module == null) return;
        // Chat goes to the ChatController.
        if (kind == "chat")
        {
            module.ChatController?.HandleChatIntent(playerId, data);
            return;
        }
        // Cinematic playback goes to the CinematicDirector.
        if (kind == "cinematic")
        {
            module.CinematicDirector?.HandleCinematicIntent(playerId, data);
            return;
        }

        module.PlayerController?.HandleEnvelopeVerb(playerId, kind, data);
    }
}
