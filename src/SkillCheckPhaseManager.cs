/*
 * Runs the skill-check phase. On entry it reads the skill check from the AI interactor's current
 * message, chooses the rollers, and gives each one die, or two if proficient. It then runs either
 * a dart game or a timed dice-roll window. Per-die results collect in attemptResults, filled by
 * dice-landing callbacks, the dart game or timeout defaults, while roster handlers add or drop
 * rollers mid-phase. FinishSkillCheck turns the results into an overall success and a
 * representative roll, records them, reports the roll to the AI, clears shared roll data and waits
 * for a new AI message before moving to ReadingPrompt. EnterRoutine must run first, since it
 * resets the per-round dictionaries and creates the dice communicator and session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Syretec;
using MelsaVik.FirebaseRest;

public class SkillCheckPhaseManager : BasePhaseManager
{
	/// <summary>
	/// Controls which players roll during a skill check.
	/// </summary>
	private enum RollerSelectionMode
	{
		Single,
		Multiple,
		All
	}

	/// <summary>
	/// Defaults to All and is changed only by the Set*Rollers methods, so the mode carries over
	/// from round to round; late joiners are folded in only in All mode.
	/// </summary>
	private RollerSelectionMode rollerSelectionMode = RollerSelectionMode.All;

	public string SingleThrowerId { get; set; }
	public List<string> MultipleRollerIds { get; set; } = new List<string>();

	/// <summary>
	/// Null until the first EnterRoutine, which the roster handlers check for. The same list
	/// instance is passed to the dice or dart routine, so joins, leaves and migrations made here
	/// are seen by the running game.
	/// </summary>
	private List<string> activeRollerIds;

	private IDiceRollCommunicator diceComm;
	private DiceRollPhaseSession diceSession;
	private PhaseRosterSubscription rosterSubscription;
	/// <summary>
	/// Used both as the dice window's timeout and to set windowEndsAt, the hard deadline for
	/// forfeited dice to settle.
	/// </summary>
	private const float RollTimeout = 60f;

	/// <summary>
	/// Dice-game roll state per player id, handed to the DiceRollManager helpers that poll, settle,
	/// forfeit and default rolls; LaunchDiceForPlayer writes each landed face value into its state.
	/// </summary>
	private readonly Dictionary<string, List<PlayerRollState>> pendingRolls = new Dictionary<string, List<PlayerRollState>>();
	/// <summary>
	/// One entry per die in launch order. LaunchDiceForPlayer reserves a default slot at launch and
	/// overwrites it on landing, and the timeout path pads missing entries with rolls of 1.
	/// </summary>
	private readonly Dictionary<string, List<SkillCheckAttemptResult>> attemptResults = new Dictionary<string, List<SkillCheckAttemptResult>>();
	/// <summary>
	/// Dice each roller must throw, 1 or 2; the number of keys is used as the roller count when
	/// judging overall success.
	/// </summary>
	private readonly Dictionary<string, int> expectedRollCounts = new Dictionary<string, int>();
	public SkillCheck CurrentSkillCheck { get; set; }
	public SkillCheckPhaseUIManager SkillCheckUIManager { get; set; }
	/// <summary>
	/// Roster handlers read this to choose between republishing the dart config and calling the
	/// dice communicator.
	/// </summary>
	private SkillGameType currentSkillGameType = SkillGameType.Dice;

	public SkillCheckPhaseManager(GameManager gm, GameUIManager ui, RoomService roomService)
		: base(gm, ui, roomService, GameState.SkillCheck)
	{
	}

	/// <summary>
	/// Moves the player grid off screen below, hides the timer and its parent until a dice window
	/// opens, and shows the game code unless settings hide it.
	/// </summary>
	public override void SetInitialUI()
	{
		base.SetInitialUI();
		// Only the base setup runs when there is no UI manager.
		if (uiManager == null) return;

		bool showInGameCode = !GameSettings.HideGameCode;

		uiManager.ShowPrompt();

		uiManager.PlayerGridUI.SetGridActive(true);
		uiManager.PlayerGridUI.SetPlayerGridPosition(PlayerGridUIManager.PlayerGridPosition.OffScreenBelow, 0.3f, 0f, false);

		uiManager.inGameCodeContainer.SetActive(showInGameCode);
		uiManager.timerText.gameObject.SetActive(false);
		uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(false);

		if (uiManager.turnCounterContainer != null)
		{
			uiManager.turnCounterContainer.gameObject.SetActive(true);
		}

		QuestBoard.Instance?.SetContainerActive(false);

		uiManager.objectLauncherCanvasViewHandler?.ShowAtPosition(ObjectLauncherCanvasViewManager.LauncherViewLayeringPosition.Above);
	}

	/// <summary>
	/// Any missing prerequisite ends the routine early; a missing skill check or an empty roller
	/// list sends the game to SubmittingAnswers instead of running a game.
	/// </summary>
	public override IEnumerator EnterRoutine()
	{
		if (gameManager == null || uiManager == null)
		{
			Debug.LogError("[SkillCheckPhaseManager] GameManager or UIManager is null");
			yield break;
		}

		// Coroutines cannot await a Task, so completion is polled each frame; a faulted task also
		// reports IsCompleted, so a failed preload does not stall the phase.
		var skillIconPreload = SkillIconAddressableService.Instance.PreloadAsync();
		if (!skillIconPreload.IsCompleted)
		{
			yield return new WaitUntil(() => skillIconPreload.IsCompleted);
		}

		if (SkillCheckUIManager != null)
		{
			var ensureViewTask = SkillCheckUIManager.EnsureViewAsync();
			if (!ensureViewTask.IsCompleted)
			{
				yield return new WaitUntil(() => ensureViewTask.IsCompleted);
			}
		}

		gameManager.narratorManager?.Hide();

		uiManager?.EnvironmentManager?.SlideAllCharactersOffscreenBelow(0.5f);

		// The "as" cast yields null for any other message type, which is handled the same way as a
		// message without a skill check.
		var skillCheckMessage = gameManager.aiInteractor.currentMessage as SkillCheckMessage;
		if (skillCheckMessage == null || skillCheckMessage.skillCheck == null)
		{
			Debug.LogError("[SkillCheckPhaseManager] No skill check in current message");
			gameManager.SetGameState(GameState.SubmittingAnswers);
			yield break;
		}

		CurrentSkillCheck = skillCheckMessage.skillCheck;
		Debug.Log($"[SkillCheckPhaseManager] Starting skill check: {CurrentSkillCheck.skill} DC {CurrentSkillCheck.difficultyClass}");

		activeRollerIds = GetRollerPlayerIds();
		if (activeRollerIds.Count == 0)
		{
			Debug.LogError("[SkillCheckPhaseManager] No players available to roll");
			gameManager.SetGameState(GameState.SubmittingAnswers);
			yield break;
		}

		Debug.Log($"[SkillCheckPhaseManager] Rollers: {string.Join(", ", activeRollerIds)} (selection: {rollerSelectionMode})");

		// Clears the previous round's data before any roller is counted or dice are launched; the
		// results lists are kept between rounds until this point.
		pendingRolls.Clear();
		attemptResults.Clear();
		expectedRollCounts.Clear();
		currentSkillGameType = SkillGameType.Dice;

		diceComm = roomService.GenerateDiceRollCommunicator();
		diceSession = new DiceRollPhaseSession(diceComm);

		// For example, a player proficient in the checked skill and one who is not give {A: 2, B:
		// 1}; an id not found in gameManager.players falls back to 1.
		foreach (var rollerId in activeRollerIds)
		{
			if (gameManager.players.TryGetValue(rollerId, out Player player))
			{
				int rollCount = GetExpectedRollCount(player);
				expectedRollCounts[rollerId] = rollCount;
			}
			else
			{
				expectedRollCounts[rollerId] = 1;
			}
		}

		int playersWithAdvantage = expectedRollCounts.Values.Count(c => c > 1);
		if (playersWithAdvantage > 0)
		{
			Debug.Log($"[SkillCheckPhaseManager] {playersWithAdvantage} player(s) have proficiency bonus dice for {CurrentSkillCheck.skill}");
		}

		// Grid players follow roller order and skip ids missing from gameManager.players, so this
		// list can be shorter than the roller count passed below.
		var rollerGridPlayers = new List<Player>();
		foreach (var rollerId in activeRollerIds)
		{
			if (gameManager.players.TryGetValue(rollerId, out var rp))
			{
				rollerGridPlayers.Add(rp);
			}
		}
		var gameType = SkillGameSelector.Choose(CurrentSkillCheck);
		currentSkillGameType = gameType;
		Debug.Log($"[SkillCheckPhaseManager] Selected skill game: {gameType}");
		SkillCheckUIManager?.Initialize(
			CurrentSkillCheck,
			activeRollerIds.Count,
			activeRollerIds,
			rollerGridPlayers,
			gameType);

		// Subscribing only after the counts are filled and the panel is initialized means join and
		// leave callbacks act on this round's data.
		SubscribeRosterHandlers();

		if (gameType == SkillGameType.Dart)
		{
			yield return RunDartGame(skillCheckMessage, activeRollerIds);
		}
		else
		{
			yield return RunDiceGame(skillCheckMessage, activeRollerIds);
		}
	}

	/// <summary>
	/// Returns how many dice this player should roll for this skill check:
	/// two when the player is proficient in the checked skill, otherwise one.
	/// </summary>
	private int GetExpectedRollCount(Player player)
	{
		// A null CurrentSkillCheck or no enum value from GetSkillEnum leaves a single die;
		// proficiency is looked up by the enum value's name.
		var skillEnum = CurrentSkillCheck?.GetSkillEnum();
		if (skillEnum.HasValue)
		{
			if (player.HasSkillProficiency(skillEnum.Value.ToString()))
			{
				return 2;
			}
		}
		return 1;
	}

	/// <summary>
	/// DartSkillGame gets the shared roll counts and result dictionary plus the unsubscribe
	/// callback, so it can end roster tracking itself; FinishSkillCheck unsubscribes again
	/// regardless.
	/// </summary>
	private IEnumerator RunDartGame(SkillCheckMessage skillCheckMessage, List<string> rollerIds)
	{
		var dartGame = new DartSkillGame(gameManager, uiManager, roomService, SkillCheckUIManager);
		yield return dartGame.RunRoutine(
			CurrentSkillCheck,
			rollerIds,
			expectedRollCounts,
			attemptResults,
			UnsubscribeRosterHandlers);

		yield return FinishSkillCheck(skillCheckMessage);
	}

	/// <summary>
	/// Watches the roster for the duration of the skill check (both dice and dart games) so
	/// late joiners can be folded into the roll and folded out cleanly on departure. Idempotent
	/// — safe to call from multiple paths in the phase.
	/// </summary>
	private void SubscribeRosterHandlers()
	{
		// The subscription object is built once per manager and reused in later rounds; only
		// Subscribe runs each time.
		if (rosterSubscription == null)
		{
			rosterSubscription = new PhaseRosterSubscription(
				gameManager.PlayerRosterManager,
				OnPlayerJoinedDuringSkillCheck,
				OnPlayerLeftDuringSkillCheck);
		}
		rosterSubscription.Subscribe();
	}

	/// <summary>
	/// Null-safe before the first subscription; called at the end of the dice window, from the dart
	/// game, in FinishSkillCheck and in Exit.
	/// </summary>
	private void UnsubscribeRosterHandlers()
	{
		rosterSubscription?.Unsubscribe();
	}

	private IEnumerator RunDiceGame(SkillCheckMessage skillCheckMessage, List<string> rollerIds)
	{
		// Post the configuration so every dice-roll participant can populate their dice queues,
		// then park until every roller has thrown every expected die or time runs out.
		var rollerSpecs = new Dictionary<string, PlayerRollSpec>();
		foreach (var kvp in expectedRollCounts)
		{
			// Every roller is published with D20 dice, as many as their expected count.
			rollerSpecs[kvp.Key] = new PlayerRollSpec(DiceType.D20, kvp.Value);
		}
		yield return diceSession.PublishRollerSetup(rollerSpecs, false);
		uiManager.timerText.gameObject.SetActive(true);
		uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(true);
		// Kept apart from the window itself so that dice forfeited by the grace logic still get
		// until the original 60-second deadline to settle.
		float windowEndsAt = Time.time + RollTimeout;
		var bonusGrace = new BonusThrowGrace();

		// New submissions launch dice through LaunchDiceForPlayer. capSeconds gives
		// BonusThrowGrace the current time and whether every roller has landed at least one die,
		// and its answer caps the seconds left in the window.
		yield return diceSession.RunTimedRollWindow(
			allSettled: () => DiceRollManager.AreAllMultiDiceSettled(rollerIds, pendingRolls, expectedRollCounts),
			pollSubmissions: () => DiceRollManager.PollNewMultiSubmissions(
				diceComm, rollerIds, pendingRolls, expectedRollCounts, LaunchDiceForPlayer),
			onDisplaySeconds: seconds => uiManager.SetTimerText($"{seconds}"),
			onTickSfx: () =>
			{
				if (SoundEffectManager.Instance != null)
				{
					SoundEffectManager.Instance.PlaySound(SoundEffectCommon.UI_Percussion_Lyr_2.ToSoundEffectKey(), 1f, 1f);
				}
			},
			timeoutSeconds: RollTimeout,
			capSeconds: () => bonusGrace.SecondsLeft(
				DiceRollManager.EveryRollerHasLandedADie(rollerIds, pendingRolls),
				Time.time));

		// Once the window closes, joiners and leavers no longer change the roller set.
		UnsubscribeRosterHandlers();

		uiManager.timerText.gameObject.SetActive(false);
		uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(false);
		// When the grace period ran out, unthrown dice are forfeited and dice still in flight may
		// settle until windowEndsAt; for a window opened at 10 s, the wait ends no later than 70
		// s.
		if (bonusGrace.HasRunOut(Time.time))
		{
			DiceRollManager.ForfeitUnthrownDice(rollerIds, pendingRolls, expectedRollCounts);
			yield return new WaitUntil(() =>
				DiceRollManager.AreAllMultiDiceSettled(rollerIds, pendingRolls, expectedRollCounts)
				|| Time.time >= windowEndsAt);
		}

		if (!DiceRollManager.AreAllMultiDiceSettled(rollerIds, pendingRolls, expectedRollCounts))
		{
			Debug.LogWarning("[SkillCheckPhaseManager] Roll timeout - using default 'failure' rolls for missing players");
			// Unsettled dice get a default roll of 1.
			DiceRollManager.AssignDefaultMultiRolls(rollerIds, pendingRolls, expectedRollCounts, 1);
			foreach (var rollerId in rollerIds)
			{
				if (!attemptResults.TryGetValue(rollerId, out var results))
				{
					results = new List<SkillCheckAttemptResult>();
					attemptResults[rollerId] = results;
				}
				// A launched but unlanded die already holds a reserved default slot, so it counts
				// here and stays default; a proficient roller with one entry and two expected gets
				// one appended roll of 1.
				int expected = expectedRollCounts.TryGetValue(rollerId, out var c) ? c : 1;
				while (results.Count < expected)
				{
					results.Add(new SkillCheckAttemptResult(1, SkillGameSpecialEffect.Normal));
				}
				// On this path every roller's panel is set to Failure, including rollers whose
				// dice did land.
				SkillCheckUIManager?.SetPlayerResult(rollerId, SkillCheckResultSlot.SlotState.Failure, 0);
			}
		}

		// A one-second pause after the window before the shared finish path.
		yield return new WaitForSeconds(1f);
		yield return FinishSkillCheck(skillCheckMessage);
	}

	/// <summary>
	/// Shared finish path for both the dice and dart skill check games.
	/// Records the round and achievement progress, applies the skill-check
	/// outcome to the scene state, then clears per-round roll data, plays the
	/// result celebration on the skill check panel, fades out the thrown dice,
	/// and waits for the AI's response to the reported result.
	/// </summary>
	private IEnumerator FinishSkillCheck(SkillCheckMessage skillCheckMessage)
	{
		// Also tear down here in case a game path leaves the subscription live through to results.
		UnsubscribeRosterHandlers();

		// Both values come from the flattened results, with expectedRollCounts.Count as the roller
		// count; a leaver's already recorded results stay in attemptResults while their count key
		// is gone.
		bool success = CalculateOverallSuccess();
		int representativeRoll = GetRepresentativeRoll();

		// Counts natural 20s over every recorded die of every player, and feeds the achievement
		// stat only when at least one occurred.
		int nat20Count = attemptResults.Values
			.SelectMany(list => list)
			.Count(r => r.IsNatural20());
		if (nat20Count > 0)
		{
			Syretec.Achievements.AchievementService.IncrementStat(Syretec.Achievements.AchievementStatId.Nat20Count, nat20Count);
		}

		gameManager.roundTranscriptArchiver?.AddSkillCheckRound(
			gameManager.turnsTaken,
			skillCheckMessage.narrative,
			CurrentSkillCheck,
			success);

		Debug.Log($"[SkillCheckPhaseManager] Skill check result: {(success ? "SUCCESS" : "FAILURE")} (representative roll: {representativeRoll})");

		ApplySkillCheckOutcomeToSceneState(success);

		// Started now and awaited after the celebration, so the AI request runs while the result
		// animation plays.
		var resolveTask = ResolveSkillCheckAsync(representativeRoll, CurrentSkillCheck);

		// Not awaited: the remote cleanup runs in the background while the finish sequence
		// continues.
		ClearRollDataAsync();

		gameManager.ItemsManager.ClearRoundState();
		if (SkillCheckUIManager != null)
		{
			yield return SkillCheckUIManager.PlayResultCelebration(success);
		}
		// If the AI takes 8 seconds or more, the thinking-hard text is shown once.
		float beginResolveTaskWait = Time.time;
		bool hasShownDungeonMasterThinkingHardText = false;
		while (!resolveTask.IsCompleted)
		{
			if (!hasShownDungeonMasterThinkingHardText && Time.time - beginResolveTaskWait >= 8f)
			{
				uiManager.SetDungeonMasterThinkingHardTextVisibility(true);
				hasShownDungeonMasterThinkingHardText = true;
			}
			yield return null;
		}
		// Keeps at least 2 seconds from the start of the wait; if resolving took 0.5 s, this waits
		// 1.5 s more.
		float remainingWaitTime = beginResolveTaskWait + 2.0f - Time.time;
		if (remainingWaitTime > 0f)
		{
			yield return new WaitForSeconds(remainingWaitTime);
		}
		ObjectLauncherManager.FadeOutAndClearAllDice(0.3f);
		SkillCheckUIManager?.Hide(0.3f);
		yield return new WaitForSeconds(0.5f);
		// Waits for the interactor to hold a new non-null message other than the skill-check
		// message, giving up after 20 seconds and continuing anyway.
		float currentMessageWaitStart = Time.time;
		const float currentMessageWaitTimeout = 20f;
		while (gameManager.aiInteractor.currentMessage == null
			   || gameManager.aiInteractor.currentMessage == skillCheckMessage)
		{
			if (Time.time - currentMessageWaitStart > currentMessageWaitTimeout)
			{
				Debug.LogError("[SkillCheckPhaseManager] Timeout waiting for AI response");
				break;
			}
			yield return null;
		}

		uiManager.SetDungeonMasterThinkingHardTextVisibility(false);
		uiManager?.EnvironmentManager?.SlideAllCharactersBackOnScreen();
		gameManager.SetGameState(GameState.ReadingPrompt);
	}

	/// <summary>
	/// Ids come in grid order. A lone player always rolls, whatever the mode; Single falls back to
	/// a random player when SingleThrowerId is empty or unknown.
	/// </summary>
	private List<string> GetRollerPlayerIds()
	{
		var allPlayerIds = PlayerGridOrder.Order(gameManager.players.Values)
			.Select(p => p.Id)
			.ToList();

		if (allPlayerIds.Count == 1)
		{
			return allPlayerIds;
		}

		switch (rollerSelectionMode)
		{
			case RollerSelectionMode.Single:
				if (!string.IsNullOrEmpty(SingleThrowerId) && gameManager.players.ContainsKey(SingleThrowerId))
				{
					return new List<string> { SingleThrowerId };
				}
				// Random.Range with int arguments excludes the maximum, so the index lies in [0,
				// Count).
				return new List<string> { allPlayerIds[UnityEngine.Random.Range(0, allPlayerIds.Count)] };

			case RollerSelectionMode.Multiple:
				// Keeps only known ids, in grid order, with duplicates collapsed; if none match,
				// the list is empty and EnterRoutine aborts to SubmittingAnswers.
				if (MultipleRollerIds != null && MultipleRollerIds.Count > 0)
				{
					var multipleSet = new HashSet<string>(MultipleRollerIds);
					return allPlayerIds.Where(id => multipleSet.Contains(id)).ToList();
				}
				return allPlayerIds;

			case RollerSelectionMode.All:
			default:
				return allPlayerIds;
		}
	}

	/// <summary>
	/// Late-joiner handler. Adds the new player as a regular roller.
	/// If no UI slot is free, the joiner simply doesn't roll in this round.
	/// </summary>
	private async void OnPlayerJoinedDuringSkillCheck(Player player)
	{
		if (activeRollerIds == null) return;
		if (activeRollerIds.Contains(player.Id)) return;

		// In Single and Multiple modes the roller set stays fixed for the round.
		if (rollerSelectionMode != RollerSelectionMode.All)
		{
			return;
		}

		int rollCount = GetExpectedRollCount(player);

		// A null SkillCheckUIManager yields null, not false, so the joiner is still added without
		// a panel slot.
		if (SkillCheckUIManager?.AddPlayer(player.Id, player) == false)
		{
			Debug.LogWarning($"[SkillCheckPhaseManager] No UI slot available for late joiner {player.Id}; skipping");
			return;
		}

		activeRollerIds.Add(player.Id);
		expectedRollCounts[player.Id] = rollCount;

		try
		{
			// The dart config is republished by a coroutine that is not awaited, while the dice
			// path awaits AddRoller; because this is async void, failures are caught here and only
			// logged.
			if (currentSkillGameType == SkillGameType.Dart)
			{
				// Re-publish the dart game config including the joiner.
				gameManager.StartCoroutine(DartSkillGame.PublishSkillGameConfig(roomService, activeRollerIds, expectedRollCounts));
			}
			else
			{
				await diceComm.AddRoller(player.Id, new PlayerRollSpec(DiceType.D20, rollCount), false);
			}
		}
		catch (Exception ex)
		{
			Debug.LogError($"[SkillCheckPhaseManager] Failed to add late joiner roller: {ex.Message}");
		}

		// Logged even when the remote update failed, since local state was already changed.
		Debug.Log($"[SkillCheckPhaseManager] Late joiner {player.Id} added to skill check " +
				  $"(game: {currentSkillGameType}, rollCount: {rollCount})");
	}

	/// <summary>
	/// Late-leaver handler. Drops the player from the active rollers list,
	/// the expected roll counts and the skill check panel, and removes them
	/// as a roller from the dice communicator or the dart game config.
	/// </summary>
	private async void OnPlayerLeftDuringSkillCheck(Player player)
	{
		if (activeRollerIds == null) return;
		if (!activeRollerIds.Contains(player.Id)) return;

		// Pending roll states and recorded attempt results are left in place; only the id list,
		// the count key and the panel slot are dropped.
		activeRollerIds.Remove(player.Id);
		expectedRollCounts.Remove(player.Id);
		SkillCheckUIManager?.RemovePlayer(player.Id);

		try
		{
			if (currentSkillGameType == SkillGameType.Dart)
			{
				// Re-publish without the departed player.
				gameManager.StartCoroutine(DartSkillGame.PublishSkillGameConfig(roomService, activeRollerIds, expectedRollCounts));
			}
			else
			{
				await diceComm.RemoveRoller(player.Id);
			}
		}
		catch (Exception ex)
		{
			Debug.LogError($"[SkillCheckPhaseManager] Failed to remove departed roller: {ex.Message}");
		}

		Debug.Log($"[SkillCheckPhaseManager] Player {player.Id} left during skill check; removed from rollers");
	}

	/// <summary>
	/// Moves every per-roller entry to the new id. If RekeyRoller reports the old id was not a
	/// roller, nothing else changes; the existing results list is moved under the new key, not
	/// copied.
	/// </summary>
	public void NotifyPlayerMigrated(string oldPlayerId, string newPlayerId)
	{
		if (!DiceRollManager.RekeyRoller(activeRollerIds, pendingRolls, expectedRollCounts, oldPlayerId, newPlayerId))
		{
			return;
		}

		if (attemptResults.Remove(oldPlayerId, out var results))
		{
			attemptResults[newPlayerId] = results;
		}

		SkillCheckUIManager?.RekeyPlayer(oldPlayerId, newPlayerId);
	}

	/// <summary>
	/// Dice launched here report back through the landing callback, which overwrites the reserved
	/// slot and refreshes the player's panel.
	/// </summary>
	private void LaunchDiceForPlayer(string playerId, PlayerRollState rollState)
	{
		if (!attemptResults.TryGetValue(playerId, out var playerResults))
		{
			playerResults = new List<SkillCheckAttemptResult>();
			attemptResults[playerId] = playerResults;
		}
		// Reserves this die's slot before launch; a player's first die uses index 0 and the second
		// index 1, so landing order cannot shuffle results.
		int rollIndex = playerResults.Count;
		playerResults.Add(default);

		var playerSlot = uiManager.PlayerGridUI.GetSlotByPlayerId(playerId);
		gameManager.players.TryGetValue(playerId, out var playerData);

		var (primarySkin, secondarySkin, diceBackTexture) = ObjectLauncherManager.ResolveDiceSkinsForPlayer(playerData, playerSlot, DiceType.D20);

		var specialEffect = DiceLauncher.GetDiceItemSpecialEffectForPlayer(gameManager.ItemsManager, playerId);

		var launchedDice = ObjectLauncherManager.LaunchDiceNonDeterministic(
			new[] { DiceType.D20 },
			specialEffect,
			requestedThrowVelocity: ObjectLauncherManager.ConvertWebAppVelocityToUnityVelocity(rollState.WebAppVelocity),
			horizontalSpawnpointOffset: ObjectLauncherManager.ConvertWebAppNormalizedOffsetToUnityHorizontalSpawnOffset(rollState.WebAppXOffsetNormalized),
			primarySkin,
			secondarySkin,
			false,
			false,
			false,
			(diceLabel, value) =>
			{
				var attemptResult = new SkillCheckAttemptResult(value, specialEffect);
				// The callback tolerates firing again for the same die; the earlier value is kept
				// so a repeat landing can be compared with it.
				var previous = rollIndex < playerResults.Count ? playerResults[rollIndex] : default;
				playerResults[rollIndex] = attemptResult;

				rollState.FaceValue = value;
				rollState.HasLanded = true;

				bool aSuccess = CurrentSkillCheck != null && CurrentSkillCheck.IsSuccess(attemptResult.ReportedValue);
				diceLabel.ApplySkillCheckResultVisuals(aSuccess);

				// A slot still equal to default marks a die that had not landed before; the sound
				// plays on the first landing, or when a repeat landing flips success to failure or
				// back.
				bool previousWasLanded = !previous.Equals(default(SkillCheckAttemptResult));
				bool bOutcomeChanged = previousWasLanded
				                       && (CurrentSkillCheck != null && CurrentSkillCheck.IsSuccess(previous.ReportedValue)) != aSuccess;
				if (!previousWasLanded || bOutcomeChanged)
				{
					SkillCheckResultSound.Play(aSuccess);
				}

				// successCount sums the success contributions of all the player's dice; for
				// example, two landed dice contributing 1 each give 2, which shows the advantage
				// state, the label "x2" and a nat20 tag if either was a natural 20.
				int totalContribution = playerResults.Sum(r => r.GetSuccessContribution(CurrentSkillCheck));
				bool anyNat20 = playerResults.Any(r => r.IsNatural20());

				int successCount = totalContribution;
				bool isAdvantage = successCount > 1;
				var panelState = SkillCheckResultSlot.GetStateForResult(successCount > 0, isAdvantage);

				string rerollTag = null;
				string countLabel = null;
				if (isAdvantage)
				{
					rerollTag = anyNat20 ? Localization.T("skillCheck.nat20") : Localization.T("skillCheck.advantage");
					countLabel = $"x{successCount}";
				}
				SkillCheckUIManager?.SetPlayerResult(playerId, panelState, successCount, rerollTag, countLabel);
			},
			diceBackTexture);

		// Each roller throws a single die; track the launched dice for late-join visualization.
		if (launchedDice != null && launchedDice.Count > 0)
		{
			rollState.LaunchedDice = launchedDice[0];
		}
	}

	/// <summary>
	/// Both reductions delegate to SkillCheckOutcomePipeline with all dice flattened and
	/// expectedRollCounts.Count as the roller count.
	/// </summary>
	private bool CalculateOverallSuccess()
	{
		return SkillCheckOutcomePipeline.CalculateOverallSuccess(
			attemptResults.Values.SelectMany(list => list),
			expectedRollCounts.Count,
			CurrentSkillCheck);
	}

	private int GetRepresentativeRoll()
	{
		return SkillCheckOutcomePipeline.GetRepresentativeRoll(
			attemptResults.Values.SelectMany(list => list).ToList(),
			expectedRollCounts.Count,
			CurrentSkillCheck);
	}

	/// <summary>
	/// Clears the dice session's roller data, then writes null to the skillGame key with
	/// best-effort delivery, so the dart config is cleared after dice rounds too.
	/// </summary>
	private async System.Threading.Tasks.Task ClearRollDataAsync()
	{
		if (diceSession != null)
		{
			await diceSession.ClearRollerDataAsync();
		}

		// Clean up the per-round dart skill-game config.
		await roomService.ApplyPatch(
			new Dictionary<string, object>
			{
				{ "skillGame", null }
			},
			WriteDelivery.BestEffort);
	}

	/// <summary>
	/// Disposes the session and drops the communicator; the next EnterRoutine creates fresh ones.
	/// </summary>
	public override void Exit()
	{
		base.Exit();
		UnsubscribeRosterHandlers();
		diceSession?.Dispose();
		diceSession = null;
		diceComm = null;
	}

	/// <summary>
	/// A remote interactor resolves the roll itself. Otherwise a developer message is sent, e.g.
	/// "[Skill Check Result: Stealth DC 12, Rolled 15 - &lt;outcome label&gt;]".
	/// </summary>
	private async System.Threading.Tasks.Task ResolveSkillCheckAsync(int roll, SkillCheck skillCheck)
	{
		if (gameManager.aiInteractor is RemoteAIInteractor remoteInteractor)
		{
			await remoteInteractor.ResolveSkillCheck(roll, skillCheck);
			return;
		}

		bool success = skillCheck.IsSuccess(roll);
		string outcome = skillCheck.GetOutcomeLabel(roll);
		string resultMessage = $"[Skill Check Result: {skillCheck.skill} DC {skillCheck.difficultyClass}, Rolled {roll} - {outcome}]";
		gameManager.aiInteractor.SendMessageToLLM(resultMessage, AIRole.Developer);
	}

	/// <summary>
	/// Selection changes take effect at the next EnterRoutine, where GetRollerPlayerIds reads them.
	/// </summary>
	public void SetSingleRoller(string playerId)
	{
		rollerSelectionMode = RollerSelectionMode.Single;
		SingleThrowerId = playerId;
		MultipleRollerIds.Clear();
	}

	public void SetMultipleRollers(List<string> playerIds)
	{
		rollerSelectionMode = RollerSelectionMode.Multiple;
		SingleThrowerId = null;
		// Stores the caller's list as given; null becomes an empty list, which GetRollerPlayerIds
		// treats as every player.
		MultipleRollerIds = playerIds ?? new List<string>();
	}

	public void SetAllRollers()
	{
		rollerSelectionMode = RollerSelectionMode.All;
		SingleThrowerId = null;
		MultipleRollerIds.Clear();
	}

	/// <summary>
	/// Applies state changes from a skill check outcome to the scene's runtime state.
	/// </summary>
	private void ApplySkillCheckOutcomeToSceneState(bool success)
	{
		var questManager = gameManager.QuestManager;
		var sceneRuntimeState = questManager?.SceneRuntimeState;
		var envResponse = questManager?.LastEnvironmentResponse;

		if (sceneRuntimeState == null || envResponse == null) return;

		if (!string.IsNullOrEmpty(envResponse.skillCheckId))
		{
			if (questManager.ActiveQuest?.HasScenes == true)
			{
				var scene = questManager.CurrentScene;
				if (scene?.Objects == null) return;

				foreach (var obj in scene.Objects)
				{
					if (obj.SkillChecks == null) continue;

					foreach (var check in obj.SkillChecks)
					{
						if (check.Id != envResponse.skillCheckId) continue;

						if (success && check.SuccessStateChange.HasValue)
						{
							sceneRuntimeState.SetObjectState(obj.Id, check.SuccessStateChange.Value);
							Debug.Log($"[SkillCheckPhaseManager] Applied state change: {obj.Id} -> {check.SuccessStateChange.Value}");
						}
						return;
					}
				}
			}
		}
	}
}
