using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using Syretec;
using MelsaVik.FirebaseRest;

public class LobbyPhaseManager : BasePhaseManager
{
    private readonly LobbyPhaseUIManager lobbyUI;
    private readonly LobbyReadyTracker readyTracker = new LobbyReadyTracker();
    /// <summary>
    /// Setter-only properties push UI only on an actual change, so repeated writes of the same
    /// value cost no redraw.
    /// </summary>
    private int CountdownRemainingSeconds
    {
        set
        {
            if (countdownRemainingSeconds == value) return;
            countdownRemainingSeconds = value;
            lobbyUI.ApplyUIState(isCountingDown, countdownRemainingSeconds);
        }
    }
    private bool IsCountingDown
    {
        set
        {
            if (isCountingDown == value) return;
            isCountingDown = value;
            lobbyUI.ApplyUIState(isCountingDown, countdownRemainingSeconds);
        }
    }
    private int countdownRemainingSeconds;
    private bool isCountingDown = false;
    private bool countdownCompleted = false;
    private Coroutine activeCountdown;


    public LobbyPhaseManager(GameManager gm, GameUIManager ui, RoomService roomService)
        : base(gm, ui, roomService, GameState.Lobby)
    {
        lobbyUI = new LobbyPhaseUIManager(ui);
    }

    public void NotifyPlayerMigrated(string oldPlayerId, string newPlayerId)
    {
        readyTracker.Rekey(oldPlayerId, newPlayerId);
    }


    public override void SetInitialUI()
    {
        base.SetInitialUI();
        lobbyUI.SetInitialUI();
    }

    public override void UpdateGameCodeVisibility()
    {
        // Game code is now shown on LobbyMenu only, not in-game
    }

    public override IEnumerator EnterRoutine()
    {
        // Reset so a second visit to the lobby runs the countdown loop again.
        countdownCompleted = false;

        // Sync the seat flag before building the seat UI.
        gameManager.PlayerGm?.SyncSeatFlag();

        // Preload stat icons and the stat row prefab before the seat panels need them.
        var iconTask = StatIconAddressableService.Instance.PreloadAsync();
        var rowTask = PlayerSlotStatPanel.PreloadStatRowPrefabAsync();
        // Both preloads must finish before the snapshot handler builds seat panels that use them.
        yield return new WaitUntil(() => iconTask.IsCompleted && rowTask.IsCompleted);

        // Handler is run once directly so the current roster is processed before any change event
        // arrives.
        roomService.PlayersChanged += OnSnapshotForDlcStatCustomization;
        roomService.StatCustomizationChanged += OnSnapshotForDlcStatCustomization;
        OnSnapshotForDlcStatCustomization();
        gameManager.PublishCharacterRosterToFirebase();

        // Each pass waits for the threshold, then counts down; an abort nulls activeCountdown and
        // the loop returns to waiting.
        while (!countdownCompleted)
        {
            // Wait until the start threshold is met
            yield return WaitForStartThreshold();

            // Run countdown — if conditions change during countdown, it aborts and we loop back
            activeCountdown = gameManager.StartCoroutine(RunCountdown());

            // Wait for countdown to finish or abort
            yield return new WaitUntil(() => activeCountdown == null);
            // If RunCountdown aborted (conditions changed), loop back and re-check conditions
        }

        // Clear the lobby snapshot hooks.
        roomService.PlayersChanged -= OnSnapshotForDlcStatCustomization;
        roomService.StatCustomizationChanged -= OnSnapshotForDlcStatCustomization;

        // Apply tunable settings before transitioning to Intro.
        gameManager.ApplyLobbyTunableSettings();

        // Begin the run.
        gameManager.PlayerGm?.BeginRun();

        // Seed the character roster from the finalized lobby.
        gameManager.SeedCharacterRosterFromLobby();

        // DLC packs skip equipment initialization.
        if (!gameManager.IsDlcPack)
            gameManager.Equipment?.EnsureAllInitialized();

        // Proceed to Intro
        gameManager.SetGameState(GameState.Intro);
    }

    private IEnumerator WaitForStartThreshold()
    {
        // Wait until start conditions are met
        yield return new WaitUntil(StartThresholdMet);
    }

    private bool StartThresholdMet()
    {
        // Quest creation blocks starting even when every player is ready.
        if (gameManager.QuestCreationActive) return false;
        return IsStartThresholdMet(roomService.Players, roomService.StatCustomization);
    }

    private IEnumerator RunCountdown()
    {
        // Set initial countdown value
        CountdownRemainingSeconds = 3;
        IsCountingDown = true;

        // Countdown loop - check for abort every frame
        while (countdownRemainingSeconds > 0)
        {
            // Wait 1 second of real time
            float deadline = Time.realtimeSinceStartup + 1f;
            while (Time.realtimeSinceStartup < deadline)
            {
                // Check if start threshold is still met - abort if not
                if (!StartThresholdMet())
                {
                    AbortCountdown();
                    yield break;
                }
                yield return null;
            }

            CountdownRemainingSeconds = countdownRemainingSeconds - 1;
        }

        // Final check before completing (guard against edge case at count hitting 0)
        if (!StartThresholdMet())
        {
            AbortCountdown();
            yield break;
        }

        // Countdown finished successfully
        countdownCompleted = true;
        // Completion sets countdownCompleted before nulling activeCountdown so the waiting loop
        // sees success and exits.
        activeCountdown = null;
    }

    private void AbortCountdown()
    {
        activeCountdown = null;
        // IsCountingDown is left true on success; only an abort clears the countdown display
        // state.
        IsCountingDown = false;
        CountdownRemainingSeconds = 0;
    }

    private void CancelCountdown()
    {
        if (activeCountdown != null)
        {
            gameManager.StopCoroutine(activeCountdown);
        }
        AbortCountdown();
    }

    public override void Exit()
    {
        // The lobby menu is kept when the next state still uses it, and torn down otherwise.
        if (!LobbyMenuPresenter.StateUsesLobbyMenu(gameManager.currentState))
        {
            uiManager.LobbyMenuPresenter?.Destroy();
            gameManager.TearDownCreationPreviews();
        }
        // Unhook the snapshot callbacks.
        roomService.PlayersChanged -= OnSnapshotForDlcStatCustomization;
        roomService.StatCustomizationChanged -= OnSnapshotForDlcStatCustomization;
        // Cancel countdown if still running
        CancelCountdown();
        // Clear startGame flags in local objects and Firebase
        ClearStartGameFlags(gameManager.players);
        // Reset seat visuals before leaving Lobby — don't leak the dim into Intro / grid.
        foreach (var kvp in gameManager.players)
            uiManager.PlayerGridUI.GetSlotByPlayerId(kvp.Key)?.SetSeatDimmed(false);
        // Switch seats back to room (pip) appearance for non-Lobby game states.
        uiManager.PlayerGridUI.SetLobbySeats(false);
        // Ready state is dropped on leaving, so re-entering the lobby starts every seat unready.
        readyTracker.Clear();
        // Close the player slot context panels as the lobby is left.
        uiManager.PlayerSlotContextPanels?.CloseAll(0f);
        gameManager?.RefreshPlayerGrid();
    }

    /// <summary>
    /// Predicate for the lobby to proceed: every player is ready and at least
    /// one has set startGame true. Static so tests can exercise without a GameManager.
    /// </summary>
    public static bool IsStartThresholdMet(
        IReadOnlyDictionary<string, Player> players,
        IReadOnlyDictionary<string, PlayerStatCustomization> statCustomization)
    {
        if (!AllPlayersReady(players, statCustomization)) return false;
        // Example: three ready players with one startGame true passes; all ready with none set
        // fails.
        foreach (var kvp in players)
            if (kvp.Value.startGame) return true;
        return false;
    }

    /// <summary>
    /// True when every non-CPU player has both a character and an accepted
    /// stat sheet, and at least one of them is not the game master.
    /// </summary>
    public static bool AllPlayersReady(
        IReadOnlyDictionary<string, Player> players,
        IReadOnlyDictionary<string, PlayerStatCustomization> statCustomization)
    {
        // An empty or null roster is never ready.
        if (players == null || players.Count == 0) return false;
        bool hasPlayerSeat = false;
        foreach (var kvp in players)
        {
            // CPU seats need no character or sheet and do not count toward hasPlayerSeat.
            if (CpuPlayers.IsCpu(kvp.Key)) continue;
            if (kvp.Value == null ||
                kvp.Value.Character == Syretec.CharacterId.None) return false;
            if (statCustomization == null ||
                !statCustomization.TryGetValue(kvp.Key, out var stats) ||
                stats?.Accepted != true) return false;
            // A lobby with only the game master and CPU seats is not ready.
            hasPlayerSeat |= !PlayerRosterManager.IsGameMaster(kvp.Value);
        }
        return hasPlayerSeat;
    }

    private async void ClearStartGameFlags(Dictionary<string, Player> players)
    {
        var updates = new Dictionary<string, object>();
        foreach (var kvp in players)
        {
            if (kvp.Value.startGame)
            {
                kvp.Value.startGame = false;
                updates[$"players/{kvp.Key}/startGame"] = false;
            }
        }

        // No write is sent when no flag was set.
        if (updates.Count > 0)
        {
            await roomService.ApplyPatch(updates, MelsaVik.FirebaseRest.WriteDelivery.BestEffort);
        }
    }

    // Lobby snapshot handler: keeps each player's stat sheet written for the
    // character they hold, reads accepted sheets, and refreshes the seat looks.
    private void OnSnapshotForDlcStatCustomization()
    {
        foreach (var kvp in roomService.Players)
        {
            string playerId = kvp.Key;
            var player = kvp.Value;
            // Hold runs before ReadSheet so a character switch un-reads the seat before the new
            // sheet is considered.
            readyTracker.Hold(playerId, player.Character);
            if (player.Character == Syretec.CharacterId.None)
            {
                // Vacated seats drop their pending sheet write instead of writing one for no
                // character.
                gameManager.StatCustomizationWriter?.Forget(playerId);
                continue;
            }
            gameManager.StatCustomizationWriter?.EnsureWritten(playerId, player.Character);
        }

        // A sheet counts only while its owner is in the roster holding that character.
        foreach (var kvp in roomService.StatCustomization)
        {
            string playerId = kvp.Key;
            PlayerStatCustomization customization = kvp.Value;
            // Sheets with no base stats, for absent players, or for another character are ignored.
            if (customization?.BaseStats == null ||
                !roomService.Players.TryGetValue(playerId, out var player) ||
                !customization.IsFor(player.Character)) continue;

            // AcceptStats, which grants starting items, fires only on the accepted rising edge,
            // not on every snapshot.
            if (readyTracker.ReadSheet(playerId, player.Character, customization.Accepted)) AcceptStats(playerId);
        }

        ApplyGameMasterReadyLook();
        ApplySeatReadyLook();
    }

    /// <summary>
    /// Opt-in seats read like the GM: dimmed until their latest chosen sheet is
    /// accepted, lit after. CPU seats stay automatic and are never dimmed.
    /// </summary>
    private void ApplySeatReadyLook()
    {
        foreach (var kvp in roomService.Players)
        {
            // The GM seat is handled by ApplyGameMasterReadyLook, which dims the portrait instead
            // of the seat.
            if (PlayerRosterManager.IsGameMaster(kvp.Value)) continue;
            PlayerSlot seat = uiManager.PlayerGridUI.GetSlotByPlayerId(kvp.Key);
            if (seat == null) continue;
            bool ready = CpuPlayers.IsCpu(kvp.Key) || readyTracker.IsReady(kvp.Key);
            seat.SetSeatDimmed(!ready);
        }
    }

    /// <summary>
    /// GM seat mirrors the player look: dimmed until the GM's latest chosen stat
    /// sheet is accepted, lit after. Runs on every roster/stat-customization snapshot.
    /// </summary>
    private void ApplyGameMasterReadyLook()
    {
        string gmId = PlayerRosterManager.FindGameMasterId(roomService.Players);
        if (gmId == null) return;
        PlayerSlot gmSlot = uiManager.PlayerGridUI.GetSlotByPlayerId(gmId);
        if (gmSlot == null) return;
        bool accepted =
            roomService.StatCustomization != null &&
            roomService.StatCustomization.TryGetValue(gmId, out var gmStats) &&
            gmStats?.Accepted == true;
        gmSlot.SetPortraitDimmed(!accepted);
        // Only the accepted rising edge plays feedback.
        if (readyTracker.SetReady(gmId, accepted)) PlayReadyFeedback(gmSlot);
    }

    private void AcceptStats(string playerId)
    {
        PlayerSlot slot = uiManager.PlayerGridUI.GetSlotByPlayerId(playerId);
        // Starting items are granted when the sheet is accepted.
        gameManager.Unlocks.StartingItems.GrantAtCustomization(playerId);
        if (slot != null)
        {
            slot.SetSeatDimmed(false);
            PlayReadyFeedback(slot);
        }
        UnityEngine.Debug.Log("[LobbyPhaseManager] Stats accepted for " + playerId);
    }

    private static void PlayReadyFeedback(PlayerSlot slot)
    {
        // Kills running tweens and resets scale so back-to-back punches do not accumulate scale
        // drift.
        slot.transform.DOKill();
        slot.transform.localScale = Vector3.one;
        // SetLink ties the tween to the slot's GameObject so it dies with it.
        slot.transform.DOPunchScale(new Vector3(0.1f, 0.1f, 0f), 0.45f, 1, 0.8f).SetLink(slot.gameObject);
        SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Latches_Heavy_Unlock_1.ToSoundEffectKey(), 0.75f);
    }
}
