using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Syretec;
using Syretec.Achievements;
using Syretec.Dungeon;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Drives a manual skill check on the grid. A check is started for a specific
    /// (player, object, action), waits for the player's web-app roll, launches the d20
    /// dice into the room and resolves the result:
    ///
    ///  - focus = true: waits for the player's step to land, pauses movement, moves the
    ///    camera to the player closeup and shows the skill-check UI with its result
    ///    celebration. Concurrent focused starts are refused.
    ///
    ///  - focus = false: no camera, movement or skill-check UI changes; a pending banner
    ///    above the player shows the result.
    ///
    ///  - Standalone checks resolve straight to their callback without the post-success
    ///    action handler.
    /// </summary>
    public class GridManualSkillCheckController : MonoBehaviour
    {
        /// <summary>True while a focused check is running — used to refuse
        /// concurrent focused checks.</summary>
        public bool IsFocusedCheckInProgress { get; private set; }

        /// <summary>
        /// Keyed by player id, so each player has at most one active check; RekeyPlayer moves an
        /// entry to a new key.
        /// </summary>
        private readonly Dictionary<string, ActiveManualCheck> activeChecks = new();

        /// <summary>Per-player in-flight state.</summary>
        public class ActiveManualCheck
        {
            public string PlayerId;
            public string ObjectId;
            public string ActionId;
            public bool Focus;
            public Action<SkillCheckResult> OnResolved;
            public Action OnAborted;
            public bool Standalone;

            /// <summary>
            /// Records whether movement was already paused before this check, so cleanup releases
            /// only its own pause.
            /// </summary>
            public bool MovementWasPausedAtStart;
            public GameObject ContainmentWalls;
            public Coroutine FlowCoroutine;
            /// <summary>
            /// Holds dice in spawn order, so index i lines up with settledFaces[i] when the settle
            /// timeout falls back.
            /// </summary>
            public List<DeterministicDice> Dice = new();
            public WorldSpaceSkillCheckBanner PendingBanner;
        }

        private IGridGameContext game;
        private GridManager gridManager;
        private GridPlayerController playerController;
        private GridCameraController cameraController;
        private GridDiceLauncher diceLauncher;
        private SkillCheckPhaseUIManager skillCheckUIManager;
        private RoomService roomService;
        private IDiceRollCommunicator diceComm;
        private SkillCheckInFlightTracker inFlightTracker;
        private IGridCommunicator gridCommunicator;
        private Func<GridInteractionResolver> resolverProvider;
        private Func<bool> isTransitioningProvider;

        private const float RollTimeout = 60f;
        private const float DiceSettleTimeout = 8f;
        /// <summary>Hard cap on the simulated time of a rigged toss; converted to
        /// fixed steps.</summary>
        private const float RiggedTossMaxSimulatedSeconds = 12f;

        private const float ContainmentWallHeight = 3f;
        private const float RoomLandingInset = 1f;
        private const float DespawnFadeDuration = 0.3f;
        /// <summary>Dice-roll context sent with the web-app roll request.</summary>
        private const string DiceRollContext = "gridSkillCheck";

        /// <summary>
        /// Fraction of the viewport half-width that the web-app xOffset (−1..1) is
        /// allowed to shift a spawned die to the left or right of center.
        /// </summary>
        private const float XOffsetSpawnScale = 0.5f;

        /// <summary>Viewport X position where the camera-surface spawn sits (0.5 = centered).</summary>
        private const float SpawnViewportX = 0.5f;

        /// <summary>Viewport Y position where the camera-surface spawn sits (0 = bottom edge).</summary>
        private const float SpawnViewportY = -0.05f;

        /// <summary>
        /// Depth from the camera where the dice spawn.
        /// </summary>
        private const float SpawnViewportDepth = 1.6f;

        public void Initialize(IGridGameContext game, GridManager gridManager,
            GridPlayerController playerController, GridCameraController cameraController,
            GridDiceLauncher diceLauncher, SkillCheckPhaseUIManager skillCheckUIManager,
            RoomService roomService, SkillCheckInFlightTracker inFlightTracker,
            IGridCommunicator gridCommunicator, Func<GridInteractionResolver> resolverProvider,
            Func<bool> isTransitioningProvider)
        {
            this.game = game;
            this.gridManager = gridManager;
            this.playerController = playerController;
            this.cameraController = cameraController;
            this.diceLauncher = diceLauncher;
            this.skillCheckUIManager = skillCheckUIManager;
            this.roomService = roomService;
            // Disposes any communicator from an earlier Initialize before making a new one, so a
            // repeated Initialize does not leave two of them live.
            diceComm?.Dispose();
            diceComm = roomService?.GenerateDiceRollCommunicator();
            this.inFlightTracker = inFlightTracker;
            this.gridCommunicator = gridCommunicator;
            this.resolverProvider = resolverProvider;
            this.isTransitioningProvider = isTransitioningProvider;
        }

        private void OnDestroy()
        {
            diceComm?.Dispose();
            diceComm = null;
        }

        /// <summary>
        /// Start a manual skill check for the given player on (objectId, actionId) with
        /// the given authored requirement. The flow arms the player's web-app roll and
        /// the dice resolve the check. <paramref name="onResolved"/> receives the dice
        /// result. <paramref name="focus"/> selects the view-owning flow — see the class
        /// docs. A start is refused (calling onAborted) when an identity is missing,
        /// while transitioning, while a focused check runs and a focused one is
        /// requested, or when the player already has an active check.
        /// <paramref name="standalone"/> marks a check that resolves straight to its
        /// callback.
        /// </summary>
        public void StartManualSkillCheck(string playerId, string objectId, string actionId,
            SkillCheckData skillCheck, bool focus, Action<SkillCheckResult> onResolved = null,
            bool standalone = false, Action onAborted = null)
        {
            if (string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(objectId) || string.IsNullOrEmpty(actionId))
            {
                Debug.LogWarning("[GridManualSkillCheckController] Ignoring start with missing identity");
                onAborted?.Invoke();
                return;
            }
            // Transition and focus refusals release the in-flight key because the caller may
            // already hold it; the duplicate-player refusal leaves it alone, since that key may
            // belong to the running check.
            if (isTransitioningProvider != null && isTransitioningProvider())
            {
                Debug.LogWarning("[GridManualSkillCheckController] Refusing start while transitioning");
                ReleaseInFlight(objectId, actionId);
                onAborted?.Invoke();
                return;
            }
            if (focus && IsFocusedCheckInProgress)
            {
                Debug.LogWarning("[GridManualSkillCheckController] Refusing focused start while focused already in progress");
                ReleaseInFlight(objectId, actionId);
                onAborted?.Invoke();
                return;
            }
            // Checked after the focus test, so a focused request from a player who already has a
            // check is refused as focused-busy.
            if (activeChecks.ContainsKey(playerId))
            {
                Debug.LogWarning($"[GridManualSkillCheckController] Player '{playerId}' already has an active check; ignoring");
                onAborted?.Invoke();
                return;
            }

            var state = new ActiveManualCheck
            {
                PlayerId = playerId,
                ObjectId = objectId,
                ActionId = actionId,
                Focus = focus,
                OnResolved = onResolved,
                OnAborted = onAborted,
                Standalone = standalone
            };
            // Registered before the coroutine starts, so a second start for the same player in the
            // same frame is refused.
            activeChecks[playerId] = state;
            if (focus) IsFocusedCheckInProgress = true;

            state.FlowCoroutine = StartCoroutine(RunCheck(state, skillCheck));
        }

        /// <summary>
        /// Abort every active check (e.g. entering a menu, room transition) without
        /// invoking the resolve callbacks; each check's onAborted is invoked.
        /// </summary>
        public void CancelAll()
        {
            if (activeChecks.Count == 0) return;
            // Works on a snapshot because cleanup and the abort callbacks may change activeChecks.
            var snapshot = new List<ActiveManualCheck>(activeChecks.Values);
            foreach (var check in snapshot)
            {
                if (check.FlowCoroutine != null)
                {
                    StopCoroutine(check.FlowCoroutine);
                    check.FlowCoroutine = null;
                }
                // Skips the per-roller communicator cleanup because a single room-scoped clear
                // follows the loop.
                CleanupCheck(check, success: false, markPerPlayer: false, skipDiceCommCleanup: true);
            }
            activeChecks.Clear();
            IsFocusedCheckInProgress = false;
            // One room-scoped clear instead of a removal per roller.
            diceComm?.ClearRollerData();
            // Callbacks run only after every check is torn down and the focus flag is reset, so an
            // abort handler can start a new check right away.
            foreach (var check in snapshot)
            {
                check.OnAborted?.Invoke();
            }
        }

        /// <summary>
        /// Re-key any in-flight checks rolling as <paramref name="oldPlayerId"/> to
        /// <paramref name="newPlayerId"/>. No-op if the old id has no active check.
        /// </summary>
        public void RekeyPlayer(string oldPlayerId, string newPlayerId)
        {
            if (string.IsNullOrEmpty(newPlayerId) || oldPlayerId == newPlayerId) return;
            // Remove with out fetches and unkeys in one step; an unknown old id returns here
            // without touching the UI.
            if (!activeChecks.Remove(oldPlayerId, out var state)) return;
            state.PlayerId = newPlayerId;
            activeChecks[newPlayerId] = state;
            skillCheckUIManager?.RekeyPlayer(oldPlayerId, newPlayerId);
        }

        private IEnumerator RunCheck(ActiveManualCheck check, SkillCheckData skillCheck)
        {
            // Read once at the start, so the post-success handler uses the room the check began in
            // even if the current room changes.
            string roomId = CurrentRoomId();
            if (!game.Players.TryGetValue(check.PlayerId, out var player) || player == null)
            {
                Debug.LogWarning($"[GridManualSkillCheckController] No player record for '{check.PlayerId}'; aborting");
                // This early exit and the later ones all follow the same order: cleanup,
                // unregister, clear focus, then the callback. Cleanup has to run while the entry
                // is still registered, because it counts activeChecks to choose between a room
                // clear and a per-roller removal.
                CleanupCheck(check, success: false, markPerPlayer: false);
                activeChecks.Remove(check.PlayerId);
                if (check.Focus) IsFocusedCheckInProgress = false;
                check.OnAborted?.Invoke();
                yield break;
            }

            // An unknown or empty skill id falls back to Lockpicking rather than failing.
            Skill skillEnum = ParseSkill(skillCheck.skill);
            int dc = skillCheck.difficultyClass;
            bool rawRoll = skillCheck.rawRoll;

            int modifier = SkillCheckUtils.GetSkillModifier(player, skillEnum);

            // Authored faces rig the toss to a fixed face.
            int? riggedFace = SkillCheckUtils.RollRiggedD20(skillCheck.faces);
            // Proficient players roll with advantage (two dice, the best counts) on
            // normal, unrigged checks.
            bool advantage = !rawRoll && !riggedFace.HasValue
                             && player.HasSkillProficiency(skillEnum.ToString());

            if (check.Focus)
            {
                // Focused: wait for the step to land, pause movement and take the camera.
                if (playerController != null)
                {
                    // Waits at most 1.5 seconds for the step, so the camera does not move
                    // mid-step.
                    yield return playerController.WaitForStepToLand(check.PlayerId, 1.5f);
                }
                if (playerController != null)
                {
                    // Preserve a pre-existing pause so cleanup only releases its own.
                    check.MovementWasPausedAtStart = playerController.MovementPaused;
                    playerController.MovementPaused = true;
                }
                cameraController?.SetFocusOnPlayerCloseup(check.PlayerId);

                if (!rawRoll && skillCheckUIManager != null)
                {
                    // Polled once per frame, because a coroutine cannot await a Task.
                    var ensureViewTask = skillCheckUIManager.EnsureViewAsync();
                    while (!ensureViewTask.IsCompleted) yield return null;

                    // Card at the TOP of the screen so it never overlaps the dice.
                    skillCheckUIManager.Initialize(new SkillCheck
                    {
                        skill = skillCheck.skill,
                        difficultyClass = dc
                    }, rollerCount: 1, new List<string> { check.PlayerId }, new List<Player> { player },
                        skillGameType: SkillGameType.Dice,
                        overridePanelPosition: SkillCheckPhaseView.SkillCheckPanelScreenPosition.TopScreen);
                }
            }

            // A raw roll always gets a banner, because it has no skill-check card; focused dice
            // checks use the card instead.
            if ((rawRoll || !check.Focus) &&
                gridManager != null &&
                gridManager.CharacterVisuals.TryGetPlayerVisual(check.PlayerId, out var rollerVisual) &&
                rollerVisual != null)
            {
                check.PendingBanner = GridSkillCheckBannerService.PresentPending(
                    rollerVisual,
                    skillEnum,
                    dc,
                    modifier,
                    WorldSpaceSkillCheckBanner.DisplayStyle.Normal,
                    rawRoll ? WorldSpaceSkillCheckBanner.ResultMode.RawRoll : WorldSpaceSkillCheckBanner.ResultMode.PassFail);
            }

            // Advantage spawns two dice and takes the higher face. For example, faces 7 and 15
            // give 15.
            int expectedDiceCount = advantage ? 2 : 1;

            // Arm the player's web-app roll.
            if (diceComm != null)
            {
                // Advantage asks the web app for two rolls. Its roll UI is shown only for focused
                // checks.
                var addTask = diceComm.AddRoller(check.PlayerId, new PlayerRollSpec(DiceType.D20, expectedDiceCount),
                    focused: check.Focus, context: DiceRollContext);
                // Waits until the roller is armed before polling submissions, so no roll arrives
                // before the spawn loop starts.
                yield return new WaitUntil(() => addTask.IsCompleted);
            }

            // Spawn a die for each web-app roll as it arrives.
            Camera gridCam = cameraController?.Camera;

            // Room interior where this check's dice land. Null until a room is built.
            Rect? landingSurface = gridManager != null ? gridManager.ComputeRoomWorldRect() : (Rect?)null;
            // Stays null when no room rect exists; the dice are then launched without a landing
            // target or walls.
            Rect? landingTargetRect = null;
            if (landingSurface.HasValue)
            {
                // Physics containment walls around the room, destroyed at cleanup.
                check.ContainmentWalls = GridDiceLauncher.SpawnContainmentWalls(
                    landingSurface.Value, ContainmentWallHeight,
                    diceLauncher != null ? diceLauncher.transform : null);
                // Pulls the target 1 unit in from each wall. For example, a 10x8 room gives an 8x6
                // target.
                landingTargetRect = InsetRect(landingSurface.Value, RoomLandingInset);
            }

            Vector3 rescueFallbackAnchor = landingSurface.HasValue
                ? new Vector3(landingSurface.Value.center.x, 0f, landingSurface.Value.center.y)
                : Vector3.zero;
            // Evaluated lazily, so a rescued die goes to the player's position at rescue time. It
            // uses the room center when the player has no visual, and is flattened to y = 0.
            Func<Vector3> rescueAnchorProvider = () =>
            {
                // Live player position: return a stray die to where the player stands now.
                GridCharacterVisual v = null;
                gridManager?.CharacterVisuals.TryGetPlayerVisual(check.PlayerId, out v);
                var at = v != null ? v.transform.position : rescueFallbackAnchor;
                return new Vector3(at.x, 0f, at.z);
            };
            DiceSkinId playerDiceSkin = PlayerDiceSlots.SkinOf(check.PlayerId,
                CpuPlayers.SeatedWith(game?.Players, roomService?.Players)?.Values);
            var diceLook = ObjectLauncherManager.ResolveDiceLookForPlayer(player, playerDiceSkin);
            DiceSkinId requestedDiceSkin = diceLook.Item1;
            DiceSkinId fallbackDiceSkin = diceLook.Item2;
            string diceStyle = diceLook.Item3;
            var specialEffect = DiceLauncher.GetDiceItemSpecialEffectForPlayer(game?.ItemsManager, check.PlayerId);
            // Filled by index from settle callbacks, and a slot stays null until its die settles.
            var settledFaces = new int?[expectedDiceCount];
            var settledDice = new DeterministicDice[expectedDiceCount];
            int spawnedCount = 0;
            bool launchFailed = false;
            bool playerDisappeared = false;
            float timeRemaining = RollTimeout;
            var allRolls = new List<PlayerRollState>();
            // Submissions are re-read each frame, and only entries past spawnedCount are new. The
            // timeout counts down only while fewer dice than expected have spawned.
            while (spawnedCount < expectedDiceCount && timeRemaining > 0f && !launchFailed)
            {
                // The player may leave the room during the roll window. Waiting out the
                // timeout would spawn dice that can never settle — abort promptly instead.
                if (!IsPlayerStillRolling(check.PlayerId))
                {
                    playerDisappeared = true;
                    break;
                }

                // The list is reused to avoid a per-frame allocation, so it must be cleared before
                // each refill.
                allRolls.Clear();
                diceComm?.GetPlayerRollSubmissions(check.PlayerId, allRolls);
                while (spawnedCount < allRolls.Count && spawnedCount < expectedDiceCount)
                {
                    // Copied into a local so the settle lambda captures this die's index, not the
                    // changing spawnedCount.
                    int dieIndex = spawnedCount;
                    var rollState = allRolls[dieIndex];
                    var throwVelocity = ResolveThrowVelocity(gridCam, rollState.WebAppVelocity);
                    var spawnPoint = ResolveCameraSpawnPoint(gridCam, rollState.WebAppXOffsetNormalized);
                    var die = diceLauncher.LaunchInGridWorld(
                        spawnPoint, throwVelocity, landingTargetRect, rescueAnchorProvider,
                        requestedDiceSkin, fallbackDiceSkin, specialEffect, (settled, face) =>
                    {
                        // Only the first settle counts; a rigged toss shows its forced face.
                        if (settledFaces[dieIndex].HasValue) return;
                        if (riggedFace.HasValue) settled.ShowSettledResultNumber(riggedFace.Value);
                        settledFaces[dieIndex] = face;
                        settledDice[dieIndex] = settled;
                    }, diceStyle);

                    if (die == null)
                    {
                        launchFailed = true;
                        break;
                    }

                    check.Dice.Add(die);
                    spawnedCount++;

                    // A rigged toss is simulated to its physical landing on the forced face.
                    if (riggedFace.HasValue)
                    {
                        // Runs right after launch. On a landing, the die is put back at its launch
                        // pose and then thrown live; the face that counts is still riggedFace.
                        LandRiggedToss(die, riggedFace.Value);
                    }
                }

                if (spawnedCount >= expectedDiceCount) break;
                timeRemaining -= Time.deltaTime;
                yield return null;
            }

            // A partial spawn, such as one of two advantage dice before timeout, still resolves.
            // Only zero dice aborts.
            if (spawnedCount == 0)
            {
                string why = playerDisappeared ? "left the room" : "timed out";
                Debug.LogWarning($"[GridManualSkillCheckController] {check.PlayerId} {why}; aborting check on '{check.ObjectId}'");
                CleanupCheck(check, success: false, markPerPlayer: false);
                activeChecks.Remove(check.PlayerId);
                if (check.Focus) IsFocusedCheckInProgress = false;
                check.OnAborted?.Invoke();
                yield break;
            }

            if (launchFailed)
            {
                Debug.LogError($"[GridManualSkillCheckController] Dice launch failed for {check.PlayerId}; aborting check");
                CleanupCheck(check, success: false, markPerPlayer: false);
                activeChecks.Remove(check.PlayerId);
                if (check.Focus) IsFocusedCheckInProgress = false;
                check.OnAborted?.Invoke();
                yield break;
            }

            // Wait for the dice to settle, with a timeout fallback.
            float settleTimer = 0f;
            // Allows at most 8 seconds for settling, measured in frame time, before falling back.
            while (!AllSettled(settledFaces, spawnedCount) && settleTimer < DiceSettleTimeout)
            {
                settleTimer += Time.deltaTime;
                yield return null;
            }

            for (int i = 0; i < spawnedCount; i++)
            {
                if (settledFaces[i].HasValue) continue;
                Debug.LogWarning($"[GridManualSkillCheckController] Dice timeout for {check.PlayerId} (die {i}); " +
                                 "falling back to most-recent face");
                if (i < check.Dice.Count && check.Dice[i] != null)
                {
                    // Clamped to at least 1 so that an unset resting face of 0 never reaches the
                    // result.
                    settledFaces[i] = Mathf.Max(1, check.Dice[i].mostRecentRestingFaceValue);
                    settledDice[i] = check.Dice[i];
                }
                else
                {
                    settledFaces[i] = 1;
                }
            }

            // Pad defensively when fewer dice were spawned than expected.
            for (int i = spawnedCount; i < expectedDiceCount; i++)
            {
                settledFaces[i] = 1;
            }

            // Takes the highest clamped face across all dice, so advantage keeps the better roll.
            // Padded slots hold 1, which never beats a real face.
            int faceValue = 1;
            for (int i = 0; i < expectedDiceCount; i++)
            {
                int face = Mathf.Clamp(settledFaces[i].Value, 1, 20);
                if (face > faceValue) faceValue = face;
            }
            // A rigged toss always reports its forced face.
            if (riggedFace.HasValue) faceValue = riggedFace.Value;

            // The natural-20 stat counts the die face, not the total, and a rigged 20 also counts.
            if (faceValue >= 20)
            {
                AchievementService.IncrementStat(AchievementStatId.Nat20Count, 1);
            }

            int total = faceValue + modifier;
            // Gets both the face and the total, so the success rule can depend on the natural face
            // as well as on the total.
            bool success = SkillCheckUtils.IsSuccess(faceValue, total, dc);
            var result = new SkillCheckResult(skillEnum, dc, modifier, faceValue,
                total, success, advantage);

            if (rawRoll)
            {
                // A raw roll has no pass/fail goal: show the rolled number on the
                // player's banner.
                if (check.PendingBanner != null)
                {
                    check.PendingBanner.ResolveWith(result);
                    check.PendingBanner = null;
                    // With a pending banner the pause is a fixed 0.9 seconds; otherwise the code
                    // waits the banner's own reveal delay.
                    yield return new WaitForSeconds(0.9f);
                }
                else
                {
                    if (gridManager != null &&
                        gridManager.CharacterVisuals.TryGetPlayerVisual(check.PlayerId, out var rollVisual) &&
                        rollVisual != null)
                    {
                        GridSkillCheckManager.Present(
                            rollVisual,
                            result,
                            WorldSpaceSkillCheckBanner.DisplayStyle.Normal,
                            WorldSpaceSkillCheckBanner.ResultMode.RawRoll);
                    }
                    yield return new WaitForSeconds(WorldSpaceSkillCheckBanner.SecondsUntilResultShown);
                }

                Debug.Log(
                    $"[GridManualSkillCheckController] {check.PlayerId} raw-rolled {faceValue} " +
                    $"on '{check.ObjectId}/{check.ActionId}' (mod={modifier:+#;-#;0}, total={total})");
            }
            else
            {
                // Show the result on the dice, the banner and, when focused, the
                // skill-check UI.
                foreach (var die in settledDice)
                {
                    // settledDice can hold nulls for padded slots or dice that were lost.
                    die?.ApplySkillCheckResultVisuals(success);
                }

                if (check.PendingBanner != null)
                {
                    check.PendingBanner.ResolveWith(result);
                    check.PendingBanner = null;
                }

                if (check.Focus && skillCheckUIManager != null)
                {
                    skillCheckUIManager.SetPlayerResult(check.PlayerId,
                        success ? SkillCheckResultSlot.SlotState.Success : SkillCheckResultSlot.SlotState.Failure,
                        success ? 1 : 0);
                    yield return skillCheckUIManager.PlayResultCelebration(success);
                }
                else
                {
                    yield return new WaitForSeconds(0.9f);
                }

                Debug.Log(
                    $"[GridManualSkillCheckController] {check.PlayerId} -> {(success ? "PASS" : "FAIL")} " +
                    $"on '{check.ObjectId}/{check.ActionId}' (d20={faceValue}, mod={modifier:+#;-#;0}, DC={dc}, adv={advantage})");
            }

            // Standalone checks resolve straight to their callback; they do not run the
            // post-success action handler or mark the action attempted.
            if (check.Standalone)
            {
                // Standalone checks never mark the action attempted, regardless of repeatable.
                CleanupCheck(check, success, markPerPlayer: false);
                activeChecks.Remove(check.PlayerId);
                if (check.Focus) IsFocusedCheckInProgress = false;
                check.OnResolved?.Invoke(result);
                yield break;
            }

            // Resolve the flow's callback before the post-success action handler.
            check.OnResolved?.Invoke(result);
            if (success && !rawRoll)
            {
                yield return GridSkillCheckManager.RunPostSuccessActionHandler(
                    resolverProvider?.Invoke(),
                    game.SkillCheckMemory,
                    roomId,
                    check.PlayerId,
                    check.ObjectId,
                    check.ActionId,
                    game.Progression,
                    !skillCheck.perPlayer);
            }

            // Non-repeatable checks mark the action attempted for this player, on pass or fail.
            CleanupCheck(check, success, markPerPlayer: !skillCheck.repeatable);
            activeChecks.Remove(check.PlayerId);
            if (check.Focus) IsFocusedCheckInProgress = false;
        }

        /// <summary>True once every expected die has settled a face.</summary>
        internal static bool AllSettled(int?[] faces, int count)
        {
            for (int i = 0; i < count; i++)
            {
                if (!faces[i].HasValue) return false;
            }
            return true;
        }

        private void CleanupCheck(ActiveManualCheck check, bool success, bool markPerPlayer,
            bool skipDiceCommCleanup = false)
        {
            if (check == null) return;

            string roomId = CurrentRoomId();
            if (markPerPlayer)
            {
                GridPlayerActionExhaustedSync.MarkAttempted(game?.SkillCheckMemory, gridCommunicator,
                    roomId, check.ObjectId, check.ActionId, check.PlayerId);
            }
            // Always releases the room/object/action key here, even on abort, so the pair can be
            // tried again.
            ReleaseInFlight(check.ObjectId, check.ActionId);

            if (check.Dice != null)
            {
                foreach (var die in check.Dice)
                {
                    if (die == null) continue;
                    if (diceLauncher != null)
                        StartCoroutine(diceLauncher.FadeAndDespawn(die, DespawnFadeDuration));
                    else
                        Destroy(die.gameObject);
                }
                check.Dice.Clear();
            }

            if (check.ContainmentWalls != null)
            {
                Destroy(check.ContainmentWalls);
                check.ContainmentWalls = null;
            }

            if (check.PendingBanner != null)
            {
                Destroy(check.PendingBanner.gameObject);
                check.PendingBanner = null;
            }

            if (diceComm != null && !skipDiceCommCleanup)
            {
                // The count includes the check being cleaned up, so 1 or fewer means it is the
                // last roller.
                if (activeChecks.Count <= 1)
                {
                    // Last roller leaving: one room-scoped clear instead of a
                    // per-roller removal.
                    diceComm.ClearRollerData();
                }
                else
                {
                    diceComm.RemoveRoller(check.PlayerId);
                }
            }

            if (check.Focus)
            {
                // Restore whatever pause state the player had before this check began
                // so we don't unpause them out from under other flows; only release
                // our own pause.
                if (playerController != null && !check.MovementWasPausedAtStart)
                {
                    playerController.MovementPaused = false;
                }
                cameraController?.SetFocusOnMapCenter();
                // Hide the skill-check UI so the next focused check doesn't start
                // from a stale state.
                if (skillCheckUIManager != null) skillCheckUIManager.Hide(DespawnFadeDuration);
            }
        }

        private void ReleaseInFlight(string objectId, string actionId)
        {
            inFlightTracker?.ReleaseInFlight(CurrentRoomId(), objectId, actionId);
        }

        private string CurrentRoomId()
        {
            // An empty string when no room is loaded, so in-flight keys still form with an empty
            // room part.
            return gridManager?.CurrentRoom?.roomId ?? "";
        }

        /// <summary>
        /// Resolve an authored skill id ("dexterity", "lockpicking", …) to the enum.
        /// Lockpicking is the fallback, so authored data that doesn't set an
        /// explicit skill still produces a sane DC + modifier resolution.
        /// </summary>
        internal static Skill ParseSkill(string raw)
        {
            return !string.IsNullOrEmpty(raw) && Enum.TryParse<Skill>(raw, ignoreCase: true, out var parsed)
                ? parsed
                : Skill.Lockpicking;
        }

        /// <summary>
        /// Map a web-app xOffset (−1..1) to a world position for one spawned die, in
        /// front of the camera just below the bottom of the viewport.
        /// </summary>
        internal static Vector3 ResolveCameraSpawnPoint(Camera cam, float xOffsetNormalized)
        {
            if (cam == null)
            {
                // Defensive fallback without a camera.
                return Vector3.up * 1.5f;
            }
            // The extra 0.5 maps the offset onto a half-width. For example, xOffset 1 gives 0.5 +
            // 1 × 0.5 × 0.5 = 0.75 of the viewport.
            float sx = SpawnViewportX + xOffsetNormalized * XOffsetSpawnScale * 0.5f;
            // A viewport Y slightly below 0 spawns the die just under the bottom edge of the
            // screen.
            return cam.ViewportToWorldPoint(new Vector3(sx, SpawnViewportY, SpawnViewportDepth));
        }

        /// <summary>
        /// Inset a room rect by <paramref name="inset"/> on every side for the
        /// contained dice landing target. Degenerate (tiny) rects keep their center
        /// rather than collapsing to zero size.
        /// </summary>
        internal static Rect InsetRect(Rect rect, float inset)
        {
            // For example, a width of 1.5 with an inset of 1 gives w = 0, so the rect collapses to
            // its center x.
            float w = Mathf.Max(0f, rect.width - inset * 2f);
            float h = Mathf.Max(0f, rect.height - inset * 2f);
            float xMin = w > 0f ? rect.xMin + inset : rect.center.x;
            float yMin = h > 0f ? rect.yMin + inset : rect.center.y;
            return new Rect(xMin, yMin, w, h);
        }

        /// <summary>
        /// Simulate a rigged toss to its physical landing on the forced face, returning
        /// true when it landed. On success the die is put back at its launch pose.
        /// </summary>
        internal static bool LandRiggedToss(DeterministicDice dice, int face)
        {
            float step = Time.fixedDeltaTime;
            var physics = FindAnyObjectByType<PhysicsManager>();
            // Physics speed divided by the step, so the simulation matches the live physics rate.
            float scale = (physics != null ? physics.physicsSpeedModifier : 1f) / step;
            // For example, with a 0.02 second step, 12 seconds gives 600 steps.
            int maxSteps = Mathf.CeilToInt(RiggedTossMaxSimulatedSeconds / step);
            var rescue = dice.GetComponent<GridDiceFallRescue>();
            Vector3 startPosition = dice.transform.position;
            Quaternion startRotation = dice.transform.rotation;
            bool landed = DeterministicDiceRoller.SimulateLaunched(
                new[] { dice }, new[] { face }, step, scale, maxSteps,
                onPreStep: rescue != null ? () => rescue.TryRescue() : null);
            if (landed)
            {
                // Restore the launch pose after the simulation.
                dice.transform.SetPositionAndRotation(startPosition, startRotation);
            }
            return landed;
        }

        /// <summary>
        /// Convert a web-app velocity vector into a world-space throw vector rotated
        /// by the camera's yaw.
        /// </summary>
        internal static Vector3 ResolveThrowVelocity(Camera cam, Vector3 webVelocity)
        {
            var unityVelocity = ObjectLauncherManager.ConvertWebAppVelocityToUnityVelocity(webVelocity);
            if (cam == null) return unityVelocity;
            float yawDeg = cam.transform.eulerAngles.y;
            // Only yaw is applied, so camera pitch never tips the throw into or out of the floor.
            return Quaternion.Euler(0f, yawDeg, 0f) * unityVelocity;
        }

        private bool IsPlayerStillRolling(string playerId)
        {
            // With no game context the check treats the player as still rolling, so the timeout
            // alone ends the wait.
            if (game == null) return true;
            if (!game.Players.ContainsKey(playerId)) return false;

            if (gridManager?.Logic != null)
            {
                var playerRoomPos = gridManager.Logic.GetPlayerPosition(playerId);
                // A player with no grid position has left the room.
                if (!playerRoomPos.HasValue) return false;
            }

            return true;
        }
    }
}
