using MelsaVik.FirebaseRest;
using Syretec;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

/// <summary>
/// StatCustomization phase. Every player's stat panel is shown dimmed with their base stats.
/// Each player accepts their own panel. When everyone has accepted (or the timeout fires),
/// each player's stats are read and applied via
/// <see cref="PlayerStatsBootstrap.ApplyAcceptedStatsAndBind"/> before the game moves to Intro.
/// </summary>
public class StatCustomizationPhaseManager : BasePhaseManager
{
    private readonly NarratorManager narratorManager;
    private readonly IntroSkipVoteMonitor skipMonitor;

    /// <summary>
    /// Seconds allowed for accepting before remaining players are auto-accepted.
    /// </summary>
    private const float CustomizationTimeout = 120f;

    /// <summary>
    /// Players whose stats have been applied this phase; guards against applying the same player
    /// twice.
    /// </summary>
    private readonly HashSet<string> acceptedPlayerIds = new HashSet<string>();

    public StatCustomizationPhaseManager(
        GameManager gm,
        GameUIManager ui,
        RoomService roomService,
        NarratorManager narratorManager
    ) : base(gm, ui, roomService, GameState.StatCustomization)
    {
        this.narratorManager = narratorManager;
        skipMonitor = new IntroSkipVoteMonitor(roomService);
    }

    public override IEnumerator EnterRoutine()
    {
        Debug.Log("[StatCustomizationPhaseManager] Entering StatCustomization phase");

        // Preload stat icons and the stat-row prefab before showing the panels.
        Task iconPreload = StatIconAddressableService.Instance.PreloadAsync();
        Task rowPreload = PlayerSlotStatPanel.PreloadStatRowPrefabAsync();
        // Both preloads must finish before panels are built; a faulted task counts as completed
        // and does not block.
        yield return new WaitUntil(() => iconPreload.IsCompleted && rowPreload.IsCompleted);

        // Reset on each entry so acceptances from an earlier run do not count.
        acceptedPlayerIds.Clear();

        // Ensure players.{id}.statCustomization exists for every player.
        yield return EnsureAllPlayersHaveStatCustomization();

        // Subscribe to late joins so they appear in the grid as well.
        if (gameManager.PlayerRosterManager != null)
        {
            // Unsubscribed after waiting and again in Exit, so a phase left early does not keep
            // receiving joins.
            gameManager.PlayerRosterManager.OnPlayerJoined += OnLateJoinDuringStatCustomization;
        }

        // Skip-vote monitor rides along on the instruction narrator line.
        skipMonitor.Begin();

        yield return skipMonitor.Speak(narratorManager, NarratorDialogue.StatCustomizationInstructions, hideAtEnd: true);

        skipMonitor.End();

        // Bring the panels up dimmed with each player's base stats.
        yield return ShowAllStatPanelsDimmed();

        // Wait for every player to hit Accept (or timeout fires).
        yield return WaitForAllAccepted();

        if (gameManager.PlayerRosterManager != null)
        {
            gameManager.PlayerRosterManager.OnPlayerJoined -= OnLateJoinDuringStatCustomization;
        }

        // Tear down the panels and move on to Intro.
        yield return CleanUpAndTransition();
    }

    public override void Exit()
    {
        skipMonitor.End();
        if (gameManager.PlayerRosterManager != null)
        {
            gameManager.PlayerRosterManager.OnPlayerJoined -= OnLateJoinDuringStatCustomization;
        }
        acceptedPlayerIds.Clear();
    }

    public void NotifyPlayerMigrated(string oldPlayerId, string newPlayerId)
    {
        // Moves an existing acceptance to the new id so a migrated player is not asked or
        // auto-accepted again.
        if (acceptedPlayerIds.Remove(oldPlayerId))
        {
            acceptedPlayerIds.Add(newPlayerId);
        }
    }

    // --- Routines ---

    /// <summary>
    /// Fills in <c>players.{id}.statCustomization</c> for any player row missing it.
    /// </summary>
    private IEnumerator EnsureAllPlayersHaveStatCustomization()
    {
        // Uses the cached room snapshot; a player whose entry only exists remotely and not in the
        // snapshot gets defaults written again.
        var cached = roomService.LatestSnapshot?.StatCustomization;

        var updates = new Dictionary<string, object>();
        foreach (var kvp in gameManager.players)
        {
            if (cached != null && cached.ContainsKey(kvp.Key)) continue;
            Debug.Log($"[StatCustomizationPhaseManager] Player {kvp.Key} missing statCustomization — writing default");
            foreach (var u in BasicCharacterCustomizationPhaseManager.BuildLateJoinerStatCustomizationUpdates(kvp.Value))
            {
                // Updates from all players go into one patch; a repeated key keeps the last value.
                updates[u.Key] = u.Value;
            }
        }

        if (updates.Count == 0) yield break;

        Task write = roomService.ApplyPatch(updates, WriteDelivery.BestEffort);
        yield return new WaitUntil(() => write.IsCompleted);
    }

    /// <summary>
    /// Brings up every player's stat panel dimmed at their base stats.
    /// </summary>
    private IEnumerator ShowAllStatPanelsDimmed()
    {
        // Keep playerNameText visible so each client can see which player belongs to which panel.
        uiManager.PlayerGridUI.SetPlayerGridPosition(
            PlayerGridUIManager.PlayerGridPosition.SilhouetteAndNameVisible,
            tweenDuration: 0.5f);
        // Slightly longer than the 0.5s grid tween so panels appear after the grid settles.
        yield return new WaitForSeconds(0.6f);

        foreach (var kvp in gameManager.players)
        {
            ShowDimmedStatPanel(kvp.Key);
        }

        yield return new WaitForSeconds(0.5f);
    }

    private void ShowDimmedStatPanel(string playerId)
    {
        var slot = uiManager.PlayerGridUI.GetSlotByPlayerId(playerId);
        if (slot?.StatPanel == null) return;

        // Pull the player's existing baseStats, or fall back to the catalog so the panel still
        // populates for players who didn't go through character customization.
        CharacterStats baseStats = null;
        var cached = roomService.LatestSnapshot?.StatCustomization;
        if (cached != null && cached.TryGetValue(playerId, out var cust))
        {
            baseStats = cust?.BaseStats;
        }

        // Catalog fallback only when the snapshot has no base stats and the player has a
        // character; otherwise every stat shows 0.
        if (baseStats == null
            && gameManager.players.TryGetValue(playerId, out var player)
            && player.Character != CharacterId.None)
        {
            baseStats = BasicCharacterCustomizationPhaseManager.BuildBaseStatsFromCatalog(player.Character);
        }

        var statsList = new List<(CharacterStat, int)>();
        foreach (CharacterStat stat in Enum.GetValues(typeof(CharacterStat)))
        {
            statsList.Add((stat, baseStats?.GetStat(stat) ?? 0));
        }
        slot.StatPanel.ShowWithStats(statsList.ToArray());
        slot.StatPanel.SetDimmed(true);
        slot.ExpandVertically(625f, 0.5f);
    }

    private IEnumerator WaitForAllAccepted()
    {
        float timer = CustomizationTimeout;
        int displayedSecond = Mathf.CeilToInt(timer);

        uiManager.timerText.gameObject.SetActive(true);
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(true);
        uiManager.SetTimerText($"{displayedSecond}");

        // Polls every 0.5s rather than per frame. The loop ends when the accepted count of
        // players still present reaches the player count.
        while (AcceptedPresentCount() < gameManager.players.Count && timer > 0f)
        {
            // Detect new acceptances → apply stats and flip panel to accepted state.
            foreach (string playerId in new List<string>(gameManager.players.Keys))
            {
                if (acceptedPlayerIds.Contains(playerId)) continue;

                // Re-read per player because the snapshot can change while an earlier
                // ApplyAcceptedStats was yielding.
                var cached = roomService.LatestSnapshot?.StatCustomization;
                PlayerStatCustomization cust =
                    cached != null && cached.TryGetValue(playerId, out var c) ? c : null;
                if (cust == null || !cust.Accepted) continue;

                // Player has Accepted.
                acceptedPlayerIds.Add(playerId);
                Debug.Log($"[StatCustomizationPhaseManager] Player {playerId} accepted stats");
                yield return ApplyAcceptedStats(playerId);
            }

            // Fixed 0.5s step per pass; time spent inside ApplyAcceptedStats is not deducted, so
            // the real wait can exceed 120s.
            timer -= 0.5f;
            int newSecond = Mathf.CeilToInt(timer);
            if (newSecond != displayedSecond)
            {
                uiManager.SetTimerText($"{newSecond}");
                // Plays a tick when the displayed second changes in the final 5 seconds, i.e. at
                // 5, 4, 3, 2 and 1.
                if (timer <= 5f && timer > 0f && SoundEffectManager.Instance != null)
                {
                    SoundEffectManager.Instance.PlaySound(
                        SoundEffectCommon.UI_Percussion_Lyr_2.ToSoundEffectKey(), 1f, 1f);
                }
            }
            displayedSecond = newSecond;
            yield return new WaitForSeconds(0.5f);
        }

        uiManager.timerText.gameObject.SetActive(false);
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(false);

        // Timeout — auto-accept any players who didn't act.
        if (AcceptedPresentCount() < gameManager.players.Count)
        {
            Debug.LogWarning("[StatCustomizationPhaseManager] Customization timeout - auto-accepting remaining players");
            foreach (string playerId in new List<string>(gameManager.players.Keys))
            {
                if (acceptedPlayerIds.Contains(playerId)) continue;
                acceptedPlayerIds.Add(playerId);
                yield return ApplyAcceptedStats(playerId);
            }
        }

        yield return new WaitForSeconds(1f);
    }

    private int AcceptedPresentCount()
    {
        int count = 0;
        foreach (string id in acceptedPlayerIds)
        {
            if (gameManager.players.ContainsKey(id)) count++;
        }
        return count;
    }

    /// <summary>
    /// Reads the player's accepted stat set, applies and binds it, and flips the panel
    /// to its accepted state.
    /// </summary>
    private IEnumerator ApplyAcceptedStats(string playerId)
    {
        var slot = uiManager.PlayerGridUI.GetSlotByPlayerId(playerId);

        if (!gameManager.players.TryGetValue(playerId, out var player))
        {
            yield break;
        }

        var readTask = ReadAcceptedStatsAsync(playerId, player);
        // The read task never faults: ReadAcceptedStatsAsync catches read failures and falls back,
        // so Result is safe to read here.
        yield return new WaitUntil(() => readTask.IsCompleted);

        CharacterStats stats = readTask.Result;
        PlayerStatsBootstrap.ApplyAcceptedStatsAndBind(
            gameManager.Stats,
            gameManager.PlayerStatsBinder,
            playerId,
            player,
            stats);

        // Grant starting items once the stats are applied.
        gameManager.Unlocks.StartingItems.GrantAtCustomization(playerId);

        // Flip panel to accepted state — dim off, slam-punch the slot as feedback.
        if (slot?.StatPanel != null)
        {
            foreach (CharacterStat stat in Enum.GetValues(typeof(CharacterStat)))
            {
                slot.StatPanel.SetStat(stat, stats.GetStat(stat));
            }
            slot.StatPanel.SetDimmed(false);

            // Kills running tweens and resets scale first so a repeated punch does not start from
            // an already punched scale.
            slot.transform.DOKill();
            slot.transform.localScale = Vector3.one;
            slot.transform.DOPunchScale(new Vector3(0.1f, 0.1f, 0f), 0.45f, 1, 0.8f);

            SoundEffectManager.Instance?.PlaySound(
                SoundEffectCommon.UI_Latches_Heavy_Unlock_1.ToSoundEffectKey(), 0.75f, 1f);
        }
    }

    /// <summary>
    /// Stored base stats win; null or a failed read falls back to catalog values, and 0 for each
    /// stat when the catalog has none.
    /// </summary>
    private async Task<CharacterStats> ReadAcceptedStatsAsync(string playerId, Player player)
    {
        CharacterStats stats = null;
        IPlayerStatsPersistence persistence = gameManager.GetPlayerStatsPersistence();
        if (persistence != null)
        {
            try
            {
                stats = await persistence.ReadBaseStats(playerId);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[StatCustomizationPhaseManager] ReadBaseStats failed for {playerId}: {e}");
            }
        }
        if (stats == null)
        {
            // No stored baseStats — fall back to the catalog.
            var fallbackBase = CombatantCatalog.GetBaseStats(player.Character);
            stats = new CharacterStats();
            foreach (CharacterStat stat in Enum.GetValues(typeof(CharacterStat)))
            {
                stats.SetStat(stat, fallbackBase != null ? fallbackBase.GetStat(stat) : 0);
            }
        }
        return stats;
    }

    // --- Late joiners ---

    // Late join during StatCustomization: show their dimmed panel, then write their
    // default stat customization.
    private void OnLateJoinDuringStatCustomization(Player player)
    {
        Debug.Log($"[StatCustomizationPhaseManager] Late joiner {player.Id} added to stat customization with 1 point");
        ShowDimmedStatPanel(player.Id);
        WriteLateJoinerStatCustomizationAsync(player);
    }

    /// <summary>
    /// async void: fire and forget, with failures only logged.
    /// </summary>
    private async void WriteLateJoinerStatCustomizationAsync(Player player)
    {
        try
        {
            var updates = BasicCharacterCustomizationPhaseManager.BuildLateJoinerStatCustomizationUpdates(player);
            if (updates.Count == 0) return;

            await roomService.ApplyPatch(updates, WriteDelivery.BestEffort);
        }
        catch (Exception e)
        {
            Debug.LogError($"[StatCustomizationPhaseManager] Failed to write stat customization for late joiner: {e.Message}");
        }
    }

    // --- Cleanup ---

    private IEnumerator CleanUpAndTransition()
    {
        foreach (string playerId in gameManager.players.Keys)
        {
            var slot = uiManager.PlayerGridUI.GetSlotByPlayerId(playerId);
            slot?.CollapseVertically(0.4f);
        }
        // Begins moving the grid before the 0.4s collapse fully ends.
        yield return new WaitForSeconds(0.3f);

        uiManager.PlayerGridUI.SetPlayerGridPosition(
            PlayerGridUIManager.PlayerGridPosition.SilhouetteAndNameVisible,
            tweenDuration: 0.5f);
        ObjectLauncherManager.FadeOutAndClearAllDice(0.3f);
        ObjectLauncherManager.Instance?.TargetZoneMap?.SlideOffScreenAndHide(1f);
        yield return new WaitForSeconds(0.5f);

        foreach (string playerId in gameManager.players.Keys)
        {
            var slot = uiManager.PlayerGridUI.GetSlotByPlayerId(playerId);
            slot?.StatPanel?.Hide();
        }

        // Wipe customization state so it doesn't carry over.
        Task clearTask = roomService.SetValue("statCustomization", null);
        yield return new WaitUntil(() => clearTask.IsCompleted);

        gameManager.SetGameState(GameState.Intro);
    }
}
