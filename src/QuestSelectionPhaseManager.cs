/*
 * Runs quest selection as a dart minigame. On entry it makes sure quest options exist and shows
 * them on the quest board, then polls thrown-dart submissions each frame, launches one dart per
 * player and counts which flyer each dart hits. The loop ends when the 60-second countdown runs
 * out or every current player has thrown. The flyer with the most hits is then committed through a
 * QuestCommitter, and the board and darts are cleared before control passes to a campaign run, the
 * intro, or prompt reading. If the scene has no dart launcher, the first option wins by default.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Syretec;

public class QuestSelectionPhaseManager : BasePhaseManager
{
    const float QuestSelectionTimeoutSeconds = 60f;
    const float WaitForDartsToLandSeconds = 1.5f;
    const float WinnerRevealLingerSeconds = 1.5f;
    const float DartsFallingSeconds = 1.2f;
    const float QuestBoardHideSeconds = 1.0f;

    /// <summary>
    /// Hit count per quest option, indexed by flyer index. It is sized to the option count on each
    /// entry, so all counts start at zero.
    /// </summary>
    int[] flyerHitCounts;

    /// <summary>
    /// Passed to the throw poller on every frame of the countdown, and cleared on entry.
    /// </summary>
    readonly HashSet<string> seenThrowIds = new HashSet<string>();
    /// <summary>
    /// Players whose throw has been accepted. It limits each player to one dart per phase and lets
    /// the countdown end early.
    /// </summary>
    readonly HashSet<string> playersWhoThrew = new HashSet<string>();
    /// <summary>
    /// Flyer index of the first hit credited to each player; later hits by the same player do not
    /// overwrite it.
    /// </summary>
    readonly Dictionary<string, int> firstHitFlyerByPlayer = new Dictionary<string, int>();

    readonly IntroPhaseManager introPhaseManager;
    readonly QuestCommitter questCommitter;

    DartLauncher activeDartLauncher;

    public QuestSelectionPhaseManager(GameManager gm, GameUIManager ui, RoomService roomService, IntroPhaseManager introPhaseManager)
        : base(gm, ui, roomService, GameState.QuestSelection)
    {
        this.introPhaseManager = introPhaseManager;
        this.questCommitter = new QuestCommitter(gm, ui, roomService, PrefetchTTSForIntroChain);
    }

    public override void SetInitialUI()
    {
        base.SetInitialUI();

        if (uiManager == null) return;

        bool showInGameCode = !GameSettings.HideGameCode;

        uiManager.PlayerGridUI.SetGridActive(true);
        uiManager.questBoard.SetContainerActive(true);
        uiManager.inGameCodeContainer.SetActive(showInGameCode);
        uiManager.HidePrompt();

        if (uiManager.turnCounterContainer != null) uiManager.turnCounterContainer.gameObject.SetActive(false);

        ObjectLauncherManager.SetCameraView(ObjectLauncherManager.LauncherCameraView.Upright);
        uiManager.objectLauncherCanvasViewHandler?.ShowAtPosition(ObjectLauncherCanvasViewManager.LauncherViewLayeringPosition.Above);
    }

    public override IEnumerator EnterRoutine()
    {
        if (gameManager == null || uiManager == null)
        {
            Debug.LogError("[QuestSelectionPhaseManager] GameManager or UIManager is null");
            BailOutToLobby();
            yield break;
        }

        PrepareQuestsIfNeeded();

        if (gameManager.questOptions == null || gameManager.questOptions.Count == 0)
        {
            // A creator pack with no quests gets a narrated explanation, then a lobby reset. The
            // reset task is awaited by checking IsCompleted each frame, and BailOutToLobby is the
            // fallback only if that task faulted.
            if (GameManager.SelectedGamePackId == "CreatorContent")
            {
                Debug.LogWarning("[QuestSelectionPhaseManager] No creator quests available (no shipped, draft, or workshop quests); explaining and returning to lobby.");

                if (gameManager.narratorManager != null)
                {
                    yield return gameManager.narratorManager.SpeakDialogue(NarratorDialogue.NoCreatorQuests, true);
                }

                var resetToLobby = gameManager.ResetToLobby();
                yield return new WaitUntil(() => resetToLobby.IsCompleted);

                if (resetToLobby.IsFaulted)
                {
                    Debug.LogError($"[QuestSelectionPhaseManager] ResetToLobby failed: {resetToLobby.Exception}");
                    BailOutToLobby();
                }
            }
            else
            {
                Debug.LogError("[QuestSelectionPhaseManager] No quest options available; cannot continue quest selection.");
                BailOutToLobby();
            }
            yield break;
        }

        // Per-phase state is reset before any throw is tallied, so counts from an earlier round
        // cannot carry over into this pick.
        seenThrowIds.Clear();
        playersWhoThrew.Clear();
        firstHitFlyerByPlayer.Clear();
        flyerHitCounts = new int[gameManager.questOptions.Count];

        gameManager.ClearOldVotes();
        // Old throws are cleared before polling begins.
        yield return ObjectThrowCommunicator.ClearObjectThrows(roomService);

        activeDartLauncher = DartLauncher.FindInLoadedScene();
        if (activeDartLauncher == null)
        {
            Debug.LogWarning("[QuestSelectionPhaseManager] No DartLauncher in MainScene; choosing a quest without the dart minigame.");
            yield return RevealChosenQuest();
            yield break;
        }

        // One dart is pre-spawned per player, or none when the player map is null.
        activeDartLauncher.PreSpawnDarts(gameManager.players?.Count ?? 0);

        float timeRemaining = QuestSelectionTimeoutSeconds;
        // Holds the whole second last shown, so the timer text is rewritten only when it changes.
        // For example, 59.98 still rounds up to 60 and causes no update, while 58.99 shows 59.
        int previousTimerInt = Mathf.CeilToInt(timeRemaining);
        
        uiManager.timerText.gameObject.SetActive(true);
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(true);
        uiManager.SetTimerText($"{Mathf.CeilToInt(timeRemaining)}");
        
        // AllCurrentPlayersThrew returns true for an empty or null player map, so an empty room
        // skips straight to the reveal.
        while (timeRemaining > 0f && !AllCurrentPlayersThrew())
        {
            ObjectThrowCommunicator.PollNewThrows(roomService, seenThrowIds, HandleNewThrow);
            timeRemaining -= Time.deltaTime;

            int currentTimerInt = Mathf.CeilToInt(timeRemaining);
            if (currentTimerInt != previousTimerInt)
            {
                uiManager.SetTimerText($"{currentTimerInt}");
                
                // Ticks once per displayed second from 5 down to 1; the change to 0 happens at or
                // below zero and is excluded.
                if (timeRemaining <= 5f && timeRemaining > 0f && SoundEffectManager.Instance != null)
                {
                    SoundEffectManager.Instance.PlaySound(SoundEffectCommon.UI_Percussion_Lyr_2.ToSoundEffectKey());
                }
            }
            previousTimerInt = currentTimerInt;
            
            yield return null;
        }
        
        uiManager.timerText.gameObject.SetActive(false);
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(false);

        yield return RevealChosenQuest();
    }

    IEnumerator RevealChosenQuest()
    {
        // The landing delay applies only when darts were actually thrown, so the no-launcher path
        // reveals at once.
        if (activeDartLauncher != null)
        {
            yield return new WaitForSeconds(WaitForDartsToLandSeconds);
        }

        var winnerIndex = PickWinningFlyer();
        Debug.Log($"[QuestSelectionPhaseManager] Winner index {winnerIndex} (hits: {string.Join(",", flyerHitCounts)})");

        uiManager.questBoard.SelectQuest(winnerIndex);

        yield return CommitWinningQuest(winnerIndex);

        yield return new WaitForSeconds(WinnerRevealLingerSeconds);

        if (activeDartLauncher != null)
        {
            activeDartLauncher.DropAllDarts();
            yield return new WaitForSeconds(DartsFallingSeconds);
        }

        uiManager.questBoard.Hide();
        yield return new WaitForSeconds(QuestBoardHideSeconds);

        if (activeDartLauncher != null)
        {
            activeDartLauncher.ClearAllDarts(0.3f);
        }
        yield return ObjectThrowCommunicator.ClearObjectThrows(roomService);

        // Campaign quests start their own run. Other quests finish the intro as a separate
        // coroutine, or go straight to prompt reading when no intro manager was supplied.
        if (CampaignQuests.IsCampaignQuest(gameManager.currentQuest?.Id))
        {
            gameManager.StartCreatorCampaignRun(gameManager.currentQuest.Id);
        }
        else if (introPhaseManager != null)
        {
            gameManager.StartCoroutine(introPhaseManager.FinishIntro());
        }
        else
        {
            gameManager.SetGameState(GameState.ReadingPrompt);
        }
    }

    public override void Exit()
    {
        // Falls back to a scene lookup so darts are still cleared when the phase exits before a
        // launcher was stored.
        var launcher = activeDartLauncher != null ? activeDartLauncher : DartLauncher.FindInLoadedScene();
        if (launcher != null) launcher.ClearAllDarts(0.3f);
        activeDartLauncher = null;
        // Undoes the upright camera view set in SetInitialUI.
        ObjectLauncherManager.SetCameraView(ObjectLauncherManager.LauncherCameraView.Default);
    }

    bool AllCurrentPlayersThrew()
    {
        if (gameManager.players == null || gameManager.players.Count == 0) return true;
        foreach (var playerId in gameManager.players.Keys)
        {
            if (!playersWhoThrew.Contains(playerId)) return false;
        }
        return true;
    }

    void HandleNewThrow(string playerId, ObjectThrowSubmission submission)
    {
        // Invalid submissions, repeat throws and unknown players are dropped before the player is
        // marked as having thrown.
        if (string.IsNullOrEmpty(playerId) || submission == null) return;

        if (playersWhoThrew.Contains(playerId)) return;

        if (gameManager.players == null || !gameManager.players.TryGetValue(playerId, out Player player)) return;

        playersWhoThrew.Add(playerId);

        PlayerSlot slot = uiManager.PlayerGridUI != null ? uiManager.PlayerGridUI.GetSlotByPlayerId(playerId) : null;
        var (boardSkin, rerollSkin, _) = ObjectLauncherManager.ResolveDiceSkinsForPlayer(player, slot, DiceType.D20);
        // The board skin is preferred; the reroll skin is used only when the board skin is the
        // default value.
        DiceSkinId winningSkinId = boardSkin != default ? boardSkin : rerollSkin;
        var palette = PlayerDartColors.For(winningSkinId);

        if (activeDartLauncher == null) return;
        // The hit callback credits the flyer the dart struck, so counts grow while darts are in
        // flight after the countdown ends.
        activeDartLauncher.LaunchDart(palette, submission.AngleDeg, submission.Speed, playerId, (Dart dart, QuestFlyerTarget target) =>
        {
            HandleDartHit(playerId, target);
        });
    }

    void RepopulateCurrentAnswersAndShowQuestBoard()
    {
        gameManager.currentAnswers.Clear();
        for (int i = 0; i < gameManager.questOptions.Count; i++)
        {
            var quest = gameManager.questOptions[i];
            // Time counts down from the option count, so with three options the entries get 3, 2
            // and 1 in list order. Votes start at 0 and DiceRoll at 1.
            Answer currentAnswer = new Answer("", quest.Title)
            {
                Id = quest.Id,
                PlayerName = "",
                Votes = 0,
                DiceRoll = 1,
                Time = gameManager.questOptions.Count - i,
            };
            gameManager.currentAnswers.Add(currentAnswer);
        }
        uiManager.questBoard?.SetupQuests(gameManager.questOptions);
        uiManager.questBoard?.Show();
    }

    void HandleDartHit(string playerId, QuestFlyerTarget target)
    {
        if (target == null || flyerHitCounts == null) return;
        int flyerIndex = target.FlyerIndex;
        // Hits on flyers outside the option range are ignored rather than throwing.
        if (flyerIndex < 0 || flyerIndex >= flyerHitCounts.Length) return;
        flyerHitCounts[flyerIndex]++;

        if (!firstHitFlyerByPlayer.ContainsKey(playerId))
        {
            firstHitFlyerByPlayer[playerId] = flyerIndex;
        }
    }

    /// <summary>
    /// Only a strictly greater count replaces the leader, so ties go to the lowest index. Hits
    /// [2,3,3] pick index 1. All-zero or empty counts pick 0.
    /// </summary>
    int PickWinningFlyer()
    {
        int winningIndex = 0;
        int bestHits = flyerHitCounts.Length > 0 ? flyerHitCounts[0] : 0;
        for (int i = 1; i < flyerHitCounts.Length; i++)
        {
            if (flyerHitCounts[i] > bestHits)
            {
                bestHits = flyerHitCounts[i];
                winningIndex = i;
            }
        }
        return winningIndex;
    }

    IEnumerator CommitWinningQuest(int winnerIndex)
    {
        if (gameManager.questOptions == null || gameManager.questOptions.Count == 0)
        {
            Debug.LogError("[QuestSelectionPhaseManager] CommitWinningQuest called with no quests prepared");
            yield break;
        }

        // An out-of-range index is clamped to the list bounds; with three options, index 5 becomes
        // 2.
        var safeIndex = Mathf.Clamp(winnerIndex, 0, gameManager.questOptions.Count - 1);
        var winnerOption = gameManager.questOptions[safeIndex];
        if (winnerOption == null)
        {
            Debug.LogError($"[QuestSelectionPhaseManager] Winner quest at index {winnerIndex} is null; picking a random fallback");
            // Replaces a null option with the first entry of a freshly drawn selection, called
            // with false.
            var fallback = Syretec.QuestOptions.GetQuestSelectionOptions(false);
            winnerOption = fallback[0];
        }

        yield return questCommitter.Commit(winnerOption);
    }

    void PrepareQuestsIfNeeded()
    {
        // Options that already exist are only shown, and currentAnswers is not rebuilt.
        if (gameManager.questOptions != null && gameManager.questOptions.Count > 0)
        {
            uiManager.questBoard?.SetupQuests(gameManager.questOptions);
            uiManager.questBoard?.Show();
            return;
        }

        Debug.Log("[QuestSelectionPhaseManager] No quests prepared; picking random quests (optional guided third).");
        // A null PlayerGm counts as inactive when drawing the options.
        gameManager.questOptions = Syretec.QuestOptions.GetQuestSelectionOptions(gameManager.PlayerGm?.IsActive ?? false);
        RepopulateCurrentAnswersAndShowQuestBoard();
    }
}
