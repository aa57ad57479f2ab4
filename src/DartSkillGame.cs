using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Syretec;

/// <summary>
/// Launches dart objects at a skill check target via the ObjectLauncher system.
/// Listens for new throws, and reports hit zone back to the skill check flow.
/// </summary>
public class DartSkillGame
{
    private const float ThrowTimeout = 60f;
    private const float WaitForDartsToLandSeconds = 2f;

    public DartSkillGame(GameManager gameManager, GameUIManager uiManager, RoomService roomService, SkillCheckPhaseUIManager skillCheckUIManager)
    {
        this.gameManager = gameManager;
        this.uiManager = uiManager;
        this.roomService = roomService;
        this.skillCheckUIManager = skillCheckUIManager;
    }

    private readonly GameManager gameManager;
    private readonly GameUIManager uiManager;
    private readonly RoomService roomService;
    private readonly SkillCheckPhaseUIManager skillCheckUIManager;

    private Syretec.DartLauncher dartLauncher;
    private Syretec.SkillGameTarget target;

    private readonly HashSet<string> seenThrowIds = new HashSet<string>();
    private readonly Dictionary<string, int> throwsReceived = new Dictionary<string, int>();
    private readonly Dictionary<string, int> dartsLanded = new Dictionary<string, int>();

    /// <summary>
    /// Runs the full dart game routine.
    /// </summary>
    public IEnumerator RunRoutine(
        Syretec.SkillCheck skillCheck,
        List<string> rollerIds,
        Dictionary<string, int> expectedThrowCounts,
        Dictionary<string, List<SkillCheckAttemptResult>> attemptResults,
        System.Action onThrowWindowClosed = null)
    {
        dartLauncher = Syretec.DartLauncher.FindInLoadedScene();
        if (dartLauncher == null)
        {
            Debug.LogWarning("[DartSkillGame] DartLauncher not found; cannot run dart game.");
            yield break;
        }

        // Switch to upright 3rd-person camera for dart throwing
        ObjectLauncherManager.SetCameraView(ObjectLauncherManager.LauncherCameraView.Upright);

        // Configure objectLauncher canvas rendering position
        uiManager.objectLauncherCanvasViewHandler?.ShowAtPosition(ObjectLauncherCanvasViewManager.LauncherViewLayeringPosition.BelowPlayerGrid);

        var instantiateTask = Syretec.AddressablePrefabService.Instance.GetOrInstantiateAsync(
            "Assets/MelsaVik/Addressable Groups/SkillGames/SkillGameTarget.prefab");

        yield return new WaitUntil(() => instantiateTask.IsCompleted);

        var go = instantiateTask.Result;
        // The camera was already switched to Upright above, so every early exit after that point
        // switches it back to Default.
        if (go == null)
        {
            Debug.LogError("[DartSkillGame] Failed to instantiate SkillGameTarget prefab.");
            ObjectLauncherManager.SetCameraView(ObjectLauncherManager.LauncherCameraView.Default);
            yield break;
        }

        target = go.GetComponent<Syretec.SkillGameTarget>();
        if (target == null)
        {
            Debug.LogError("[DartSkillGame] SkillGameTarget component not found on instantiated prefab.");
            // The instance has already been created, so it is destroyed here to avoid leaving an
            // unusable target in the scene.
            Syretec.AddressablePrefabService.Instance.DestroySingleton(
                "Assets/MelsaVik/Addressable Groups/SkillGames/SkillGameTarget.prefab");
            ObjectLauncherManager.SetCameraView(ObjectLauncherManager.LauncherCameraView.Default);
            yield break;
        }

        target.SetDifficultyScale(skillCheck.difficultyClass);
        target.SlideInFromAboveToRandomizedPosition();

        Debug.Log($"[DartSkillGame] Starting dart game: {skillCheck.skill} DC {skillCheck.difficultyClass}, " +
                  $"{rollerIds.Count} players, {expectedThrowCounts.Values.Sum()} total darts");

        // The tracking sets are shared across runs, so they are reset and every roller gets a
        // fresh result list before any throw is polled.
        seenThrowIds.Clear();
        throwsReceived.Clear();
        dartsLanded.Clear();
        foreach (var id in rollerIds)
        {
            throwsReceived[id] = 0;
            dartsLanded[id] = 0;
            attemptResults[id] = new List<SkillCheckAttemptResult>();
        }

        int totalDarts = expectedThrowCounts.Values.Sum();
        // The darts are spawned up front for the full total so that launches during the countdown
        // do not have to create them.
        dartLauncher.PreSpawnDarts(totalDarts);

        // Publish skill game config so per-client objectLauncher input gates apply
        yield return PublishSkillGameConfig(roomService, rollerIds, expectedThrowCounts);

        // Throws left over from an earlier game are removed so the poll does not replay them as
        // new throws.
        yield return ObjectThrowCommunicator.ClearObjectThrows(roomService);

        // Show timer UI so all clients see the countdown
        uiManager.timerText.gameObject.SetActive(true);
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(true);

        // Wait up to 60 s for all expected darts,
        // granting a brief bonus window once every player has thrown.
        var bonusGrace = new BonusThrowGrace();
        // The loop ends at 60 s or once every expected throw is in; the last delegate gives the
        // bonus grace time once each roller has thrown at least once.
        yield return PhaseCountdownLoop.Run(
            ThrowTimeout,
            () => AllThrowsReceived(rollerIds, expectedThrowCounts),
            () => ObjectThrowCommunicator.PollNewThrows(roomService, seenThrowIds,
                (playerId, submission) => HandleNewThrow(playerId, submission, skillCheck, rollerIds, expectedThrowCounts, attemptResults)),
            seconds => uiManager.SetTimerText($"{seconds}"),
            () =>
            {
                if (SoundEffectManager.Instance != null)
                    SoundEffectManager.Instance.PlaySound(
                        Syretec.SoundEffectCommon.UI_Percussion_Lyr_2.ToSoundEffectKey(), 1f, 1f);
            },
            5f,
            () => bonusGrace.SecondsLeft(rollerIds.All(id => throwsReceived.GetValueOrDefault(id) > 0), Time.time));

        // Notify that the throw window has closed
        onThrowWindowClosed?.Invoke();

        // Hide timer UI
        uiManager.timerText.gameObject.SetActive(false);
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(false);

        // Brief pause to let darts land and register hits
        yield return new WaitForSeconds(WaitForDartsToLandSeconds);

        // Ensure every expected attempt has a result.
        // Attempts without a throw or hit count as failures (1).
        foreach (var id in rollerIds)
        {
            // A player with no entry in expectedThrowCounts is treated as owing one throw,
            // matching HandleNewThrow and AllThrowsReceived.
            int expected = expectedThrowCounts.TryGetValue(id, out int count) ? count : 1;
            if (!attemptResults.TryGetValue(id, out var results))
            {
                results = new List<SkillCheckAttemptResult>();
                attemptResults[id] = results;
            }
            // Slots still empty after the landing pause are filled with failures (value 1), so
            // every expected attempt has a result when the routine ends.
            while (results.Count < expected)
            {
                results.Add(new SkillCheckAttemptResult(1, Syretec.SkillGameSpecialEffect.Normal));
            }

            // If the player didn't throw at all, mark their slot as Failure
            if (throwsReceived.GetValueOrDefault(id) == 0)
            {
                skillCheckUIManager?.SetPlayerResult(id, SkillCheckResultSlot.SlotState.Failure, 0);
            }
        }

        // Drop all darts so they fall and land on the floor
        dartLauncher.DropAllDarts();

        // Slide target off screen
        target.SlideOffscreenAbove();

        // Slide results list into view now that the target is gone and results are known
        skillCheckUIManager?.SetSkillCheckPanelScreenPosition(
            SkillCheckPhaseView.SkillCheckPanelScreenPosition.MiddleScreen, 0.5f, DG.Tweening.Ease.OutSine);

        yield return new WaitForSeconds(1.2f);

        // Clear all darts
        dartLauncher.ClearAllDarts(0.3f);

        // Destroy the target
        Syretec.AddressablePrefabService.Instance.DestroySingleton(
            "Assets/MelsaVik/Addressable Groups/SkillGames/SkillGameTarget.prefab");
        // Clearing the field makes any late onHit callback score its dart as Floor instead of
        // using a destroyed target.
        target = null;

        // Switch back to default top-down camera
        ObjectLauncherManager.SetCameraView(ObjectLauncherManager.LauncherCameraView.Default);

        // Throws are cleared before the config so no stale throws remain once the skill game node
        // is removed.
        yield return ObjectThrowCommunicator.ClearObjectThrows(roomService);
        yield return ClearSkillGameConfig();
    }

    /// <summary>
    /// Called when a new objectLauncher throw is detected from any player.
    /// Only accepts throws from the expected list of roller IDs.
    /// </summary>
    private void HandleNewThrow(
        string playerId,
        ObjectThrowSubmission submission,
        Syretec.SkillCheck skillCheck,
        List<string> rollerIds,
        Dictionary<string, int> expectedThrowCounts,
        Dictionary<string, List<SkillCheckAttemptResult>> attemptResults)
    {
        if (!rollerIds.Contains(playerId)) return;

        int expectedForPlayer = expectedThrowCounts.TryGetValue(playerId, out int exp) ? exp : 1;
        int receivedForPlayer = throwsReceived.GetValueOrDefault(playerId);
        // Extra submissions past the expected count are ignored, which also keeps the pre-spawned
        // dart pool from being overdrawn.
        if (receivedForPlayer >= expectedForPlayer) return; // already got all throws

        // The throw is counted before the player lookup, so a throw from a roller missing from
        // gameManager.players still counts towards AllThrowsReceived but launches no dart.
        throwsReceived[playerId] = receivedForPlayer + 1;

        // Get player
        if (!gameManager.players.TryGetValue(playerId, out var p))
        {
            return;
        }

        // Resolve dice skins (determines dart colors)
        var slot = uiManager.PlayerGridUI?.GetSlotByPlayerId(playerId);
        var (dartColorSkinId, fallbackSkinId, _) = ObjectLauncherManager.ResolveDiceSkinsForPlayer(p, slot, DiceType.D20);

        var palette = PlayerDartColors.For(dartColorSkinId != DiceSkinId.None ? dartColorSkinId : fallbackSkinId);

        // Ensure result lists are initialized for the player
        if (!attemptResults.TryGetValue(playerId, out var playerResults))
        {
            playerResults = new List<SkillCheckAttemptResult>();
            attemptResults[playerId] = playerResults;
        }

        // Determine the dart index for display ordering
        int dartIndex = receivedForPlayer;

        Debug.Log($"[DartSkillGame] Launching dart {dartIndex + 1}/{expectedForPlayer} for {playerId} " +
                  $"(angle={submission.AngleDeg:F1}, speed={submission.Speed:F0})");

        dartLauncher.LaunchDart(
            palette,
            submission.AngleDeg,
            submission.Speed,
            owningPlayerId: playerId,
            onHit: null,
            onAnyStick: (dart, collider) =>
            {
                // The target can be destroyed before a late dart lands; such hits are scored as
                // None, a failure.
                var zone = target != null ? target.ClassifyHit(collider) : Syretec.SkillGameTarget.DartHitZone.None;
                bool scored = zone == Syretec.SkillGameTarget.DartHitZone.ScoringTarget
                           || zone == Syretec.SkillGameTarget.DartHitZone.Bullseye;

                // Track all landed darts regardless of hit quality
                dartsLanded[playerId] = dartsLanded.GetValueOrDefault(playerId) + 1;

                // Record the result for this specific dart
                SkillCheckAttemptResult result = scored
                    ? (zone == Syretec.SkillGameTarget.DartHitZone.Bullseye
                        ? new SkillCheckAttemptResult(
                            20,
                            Syretec.SkillGameSpecialEffect.DartBullseye)
                        : new SkillCheckAttemptResult(
                            Mathf.Max(skillCheck.difficultyClass, 2),
                            Syretec.SkillGameSpecialEffect.Normal))
                    : new SkillCheckAttemptResult(1, Syretec.SkillGameSpecialEffect.Normal);

                // A dart can land after a later dart from the same player has already landed, so
                // the list is padded with default entries up to this dart's index; the final
                // fill-in loop in RunRoutine only appends past the end, so a padded default slot
                // stays default if its dart never lands.
                while (playerResults.Count <= dartIndex)
                {
                    playerResults.Add(default);
                }
                playerResults[dartIndex] = result;

                if (scored)
                {
                    int contribution = result.GetSuccessContribution(skillCheck);
                    Debug.Log($"[DartSkillGame] {zone}! Player {playerId} dart {dartIndex + 1} " +
                              $"(contribution={contribution})");
                }
                else
                {
                    Debug.Log($"[DartSkillGame] Non-scoring hit ({zone}). Player {playerId} dart {dartIndex + 1} " +
                              $"(stuck to '{collider.name}')");
                }

                // Backboard hits: unstick the dart after a delay so it falls
                if (zone == Syretec.SkillGameTarget.DartHitZone.Backboard)
                {
                    // The delayed call checks for null because the dart may be cleared by
                    // ClearAllDarts before the 1.2 s delay runs.
                    DG.Tweening.DOVirtual.DelayedCall(1.2f, () =>
                    {
                        if (dart != null) dart.UnstickAndDrop();
                    });
                }

                // Play hit/miss feedback
                SkillCheckResultSound.Play(scored);

                // Update UI result slot for this player (aggregated across throws)
                int totalSuccesses = playerResults.Sum(r => r.GetSuccessContribution(skillCheck));
                // One success marks the slot as a success, and two or more mark it as advantage
                // with a badge; for example two scoring darts give totalSuccesses 2 and the badge
                // "x2".
                bool playerSucceeded = totalSuccesses > 0;
                bool hasAdvantage = totalSuccesses > 1;
                var slotState = SkillCheckResultSlot.GetStateForResult(playerSucceeded, hasAdvantage);

                string badgeText = null;
                if (hasAdvantage)
                {
                    // Prefix with "x" so the label reads as "x5" rather than bare "5".
                    badgeText = $"x{totalSuccesses}";
                }

                string specialEffectLabel = null;
                if (hasAdvantage)
                {
                    // The bullseye label wins over the advantage label whenever any of this
                    // player's darts hit the bullseye.
                    bool anyBullseye = playerResults.Any(r => r.SpecialEffect == Syretec.SkillGameSpecialEffect.DartBullseye);
                    specialEffectLabel = anyBullseye
                        ? Syretec.Localization.T("skillCheck.bullseye")
                        : Syretec.Localization.T("skillCheck.advantage");
                }

                skillCheckUIManager?.SetPlayerResult(
                    playerId,
                    slotState,
                    totalSuccesses,
                    specialEffectLabel,
                    badgeText);
            });
    }

    /// <summary>
    /// Returns true once every expected roller has at least as many throws as they were served.
    /// </summary>
    private bool AllThrowsReceived(List<string> rollerIds, Dictionary<string, int> expectedThrowCounts)
    {
        foreach (var id in rollerIds)
        {
            int expected = expectedThrowCounts.TryGetValue(id, out int count) ? count : 1;
            if (throwsReceived.GetValueOrDefault(id) < expected) return false;
        }
        return true;
    }

    /// <summary>
    /// Publishes skill game config to Firebase for per-client objectLauncher input gates.
    /// </summary>
    public static IEnumerator PublishSkillGameConfig(
        RoomService roomService, List<string> rollerIds, Dictionary<string, int> expectedThrowCounts)
    {
        // Build per-player advantage map
        var advantageMap = new Dictionary<string, object>();
        foreach (var kvp in expectedThrowCounts)
        {
            // A player counts as having advantage when they are owed more than one dart; for
            // example 2 expected throws becomes true.
            advantageMap[kvp.Key] = kvp.Value > 1;
        }

        var patch = new Dictionary<string, object>
        {
            ["skillGame/mode"] = "dart",
            ["skillGame/playerIds"] = rollerIds,
            ["skillGame/advantage"] = advantageMap
        };
        // BestEffort delivery is used, and the routine only waits for the task to finish without
        // checking whether the write succeeded.
        var task = roomService.ApplyPatch(patch, MelsaVik.FirebaseRest.WriteDelivery.BestEffort);
        yield return new WaitUntil(() => task.IsCompleted);
    }

    /// <summary>
    /// Clears skill game config from Firebase.
    /// </summary>
    private IEnumerator ClearSkillGameConfig()
    {
        var patch = new Dictionary<string, object>
        {
            ["skillGame"] = null
        };
        var task = roomService.ApplyPatch(patch, MelsaVik.FirebaseRest.WriteDelivery.BestEffort);
        yield return new WaitUntil(() => task.IsCompleted);
    }
}
