using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using Syretec.Labyrinth;
using Syretec.RewardReveal;

/// <summary>
/// The demo's prize exit. Eloil stands at the centre of the hallway with a
/// hidden chest beside him and says his lines. A short beat later the chest
/// is revealed and opened, and the prize draw's answer is shown: a prize
/// win gets Eloil's congratulations, any other outcome his consolation
/// line. Then the room fades and the run ends in victory on its own.
///
/// The draw's result is published to the phones whenever it answers, even
/// after the local finale has moved on. The draw id comes from the game
/// code and the run seed, so re-walking the exit in the same run uses the
/// same id.
/// </summary>
public class DemoExitRoomBehavior : IRoomBehavior, IWorldSuspendingRoomBehavior
{
	/// <summary>Line 1 of Eloil's scripted close.</summary>
	public const string Line1Key = "lions-labyrinth.demoExit.eloil.line1";
	/// <summary>Line 2 of Eloil's scripted close — see <see cref="Line1Key"/>.</summary>
	public const string Line2Key = "lions-labyrinth.demoExit.eloil.line2";
	/// <summary>The consolation line, said when no prize was won.</summary>
	public const string UnlockedKey = "lions-labyrinth.demoExit.eloil.unlocked";
	/// <summary>The congratulations Eloil delivers for a prize win, once the
	/// reveal shows what was won.</summary>
	public const string PrizeWonKey = "lions-labyrinth.demoExit.eloil.prizeWon";

	/// <summary>The run prize's notice key.</summary>
	public const string NoticeKey = "demoPrize";
	/// <summary>The chest in the vanilla hallway.</summary>
	public const string ChestId = "demo_exit_chest";
	/// <summary>A short beat before the finale starts.</summary>
	internal const float ArrivalBeatSeconds = 1f;
	/// <summary>The most the chest waits for the prize draw — a slow draw
	/// is the consolation path, not a stalled send-off.</summary>
	internal const float DrawWaitSeconds = 15f;
	/// <summary>Failsafe: how long the finale may suspend world actions.</summary>
	internal const float FinaleFailsafeSeconds = 120f;
	/// <summary>How many cells east of the hallway's centre the chest sits.</summary>
	private const int ChestOffset = 2;

	/// <summary>
	/// Seams holds every side effect of the finale, so tests can drive it without a grid, network
	/// or UI.
	/// </summary>
	private readonly Seams seams;
	private RoomData roomData;
	private bool finaleRunning;
	private float finaleDeadline;

	/// <summary>Production build: real seams.</summary>
	public DemoExitRoomBehavior()
		: this(null) { }

	/// <summary>Test hook: override the seams.</summary>
	internal DemoExitRoomBehavior(Seams seams)
	{
		this.seams = seams ?? new Seams();
	}

	/// <summary>
	/// World actions stay suspended only while the finale runs and the failsafe deadline has not
	/// passed, so a coroutine that never finishes cannot freeze the world for more than 120
	/// seconds.
	/// </summary>
	public bool SuspendsWorldActions => finaleRunning && Time.realtimeSinceStartup < finaleDeadline;

	/// <summary>
	/// Eloil's two scripted lines. Exposed for tests.
	/// </summary>
	internal static List<string> BuildLineKeys()
	{
		return new List<string> { Line1Key, Line2Key };
	}

	/// <summary>
	/// Eloil's close: the given line followed by the Hall of Heroes exit
	/// lines for the selected game pack.
	/// </summary>
	internal static List<string> WithHallOfHeroes(string lastLineKey)
	{
		var keys = new List<string> { lastLineKey };
		keys.AddRange(Syretec.HallOfHeroesPolicy.ExitLineKeys(GameManager.SelectedGamePackId));
		return keys;
	}

	/// <summary>
	/// The run result's notice for the phones: the run id, the outcome,
	/// the prize and its claim code when present, and the non-empty
	/// player ids.
	/// </summary>
	internal static Dictionary<string, object> BuildPrizeNotice(string runId, Syretec.DemoRunResult result)
	{
		var notice = new Dictionary<string, object> { { "id", runId }, { "outcome", result.Outcome } };
		if (!string.IsNullOrEmpty(result.Prize)) notice["prize"] = result.Prize;
		if (!string.IsNullOrEmpty(result.ClaimCode)) notice["claimCode"] = result.ClaimCode;
		// A null player list becomes an empty list, and null or empty ids are dropped, so the
		// phones always get a list, possibly empty.
		notice["playerIds"] = (result.PlayerIds ?? new List<string>()).Where(id => !string.IsNullOrEmpty(id)).Cast<object>().ToList();
		return notice;
	}

	/// <summary>
	/// The dungeon run's id: the first 16 bytes of a SHA-256 digest of the
	/// game code and the run seed, as hex.
	/// </summary>
	internal static string RunIdFor(string roomCode, int runSeed)
	{
		using (var sha = SHA256.Create())
		{
			// The "demoRun:" prefix and the colon separators are part of the hashed text; changing
			// them changes every run id, and re-walking the exit would no longer reuse the earlier
			// draw id.
			byte[] raw = sha.ComputeHash(Encoding.UTF8.GetBytes("demoRun:" + roomCode + ":" + runSeed));
			var sb = new StringBuilder(32);
			// 16 bytes at two hex digits each gives a 32-character id, which matches the builder's
			// capacity.
			for (int i = 0; i < 16; i++) sb.Append(raw[i].ToString("x2"));
			return sb.ToString();
		}
	}

	// No seed or game code → a fresh id.
	private static string RunIdOf(GridExplorationContext context)
	{
		var runSeed = context?.Game?.DlcGameManager?.DungeonLayout?.Seed;
		string code = context?.Game?.GameCode;
		// Without a seed or a game code there is nothing stable to hash, so each entry draws under
		// a new id.
		if (!runSeed.HasValue || string.IsNullOrEmpty(code)) return Syretec.UnlockGrantsClient.NewId();
		return RunIdFor(code, runSeed.Value);
	}

	/// <summary>
	/// Where the chest and Eloil's hop target are in the hallway (pure, for
	/// tests): the chest two steps east of the hallway's centre, Eloil's
	/// hop target one step east of it, right beside the chest.
	/// </summary>
	internal static (
		(int x, int y) chest, (int x, int y) eloil) StagingCells(RoomData roomData)
	{
		int mx = roomData.grid.width / 2;
		int my = roomData.grid.height / 2;
		// With a 12-wide, 9-tall grid the centre is (6,4), so the chest goes to (8,4) and Eloil's
		// hop target to (7,4).
		return ((mx + ChestOffset, my), (mx + ChestOffset - 1, my));
	}

	public void ConfigureRoom(RoomData roomData)
	{
		// A room with no grid is left untouched and roomData is not stored, so the later hop is
		// skipped.
		if (roomData?.grid == null) return;
		this.roomData = roomData;
		int cx = roomData.grid.width / 2;
		int cy = roomData.grid.height / 2;

		var objects = roomData.objects ?? (roomData.objects = new List<RoomObject>());
		// Spawns are replaced before Eloil is placed at the centre.
		HallwayCenterSpawns.Replace(roomData, null);
		// Eloil at the hallway's centre, facing south.
		LabyrinthEloilNpc.EnsurePlaced(roomData, cx, cy, "S");
		// The hidden prize chest beside him, unless it is already there.
		if (roomData.GetObject(ChestId) == null) roomData.objects.Add(BuildChest(roomData));
		Debug.Log($"[DemoExitRoomBehavior] Configured the demo exit: Eloil at ({cx},{cy}) facing the south doorway, his prize chest beside him");
	}

	internal static RoomObject BuildChest(RoomData roomData)
	{
		var chest = StagingCells(roomData).chest;
		// The staged cell can be blocked, so the chest takes the nearest open cell and may not be
		// exactly two steps east.
		var pos = GridInteriorCellClamp.NearestOpenCell(roomData, chest.x, chest.y);
		return new RoomObject
		{
			id = ChestId,
			type = "container",
			prefab = "Shared/Chest",
			pos = new[] { pos.x, pos.y },
			facing = "S",
			hidden = true,
			actions = new List<RoomObjectAction>()
		};
	}

	public IEnumerator OnRoomEnter(GridExplorationContext context)
	{
		// A second entry while the finale runs ends at once, so it neither starts a second draw
		// nor ends the run twice.
		if (finaleRunning) yield break; // duplicate entry during the finale
		finaleRunning = true;
		// The failsafe deadline is set before anything can yield, so the suspension is bounded
		// from the first frame.
		finaleDeadline = Time.realtimeSinceStartup + FinaleFailsafeSeconds;
		string runId = RunIdOf(context);
		// The draw starts before any beat or line, so its network time overlaps with the scripted
		// lines.
		var draw = seams.DrawPrize(context, runId);
		// The result is published out-of-band and never waits on the finale.
		_ = PublishWhenDrawn(context, runId, draw);
		try
		{
			// Walk-in beat, then Eloil's scripted lines.
			yield return seams.Beat(ArrivalBeatSeconds);
			yield return seams.PlayLines(context, BuildLineKeys());
			// The chest appears; the draw keeps running in parallel,
			// bounded by DrawWaitSeconds.
			yield return seams.RevealChest(context);
			// The wait is measured from the chest reveal, not from room entry; for example, a draw
			// that answers 20 s after the reveal is treated here as no answer.
			float deadline = Time.realtimeSinceStartup + DrawWaitSeconds;
			while (draw != null && !draw.IsCompleted && Time.realtimeSinceStartup < deadline) yield return null;
			// A draw that failed, was cancelled or had not finished counts as no result, which
			// leads to the consolation path.
			var result = DrawnInTime(draw);
			// The chest opens whether or not the draw answered.
			seams.OpenChest(context);
			// An answered draw shows its reward: the prize, or Eloil for any other outcome.
			if (result != null)
			{
				var reveal = result.IsPrize ? RewardRevealContent.ForDemoPrize(result.Prize) : RewardRevealContent.ForCharacter(Syretec.CharacterId.Eloil);
				// The reveal screen is skipped when no reveal content is built.
				if (reveal != null) yield return seams.RevealReward(context, reveal);
			}
			// A prize win gets the congratulations; otherwise Eloil hops
			// beside the chest and says the consolation line.
			if (result?.IsPrize ?? false)
			{
				yield return seams.PlayLines(context, WithHallOfHeroes(PrizeWonKey));
			}
			else
			{
				// The hop is skipped when ConfigureRoom never stored a grid, but the consolation
				// line still plays.
				if (roomData?.grid != null) yield return seams.Hop(context, roomData, StagingCells(roomData).eloil);
				yield return seams.PlayLines(context, WithHallOfHeroes(UnlockedKey));
			}
			yield return seams.FadeRoom(context);
			Debug.Log($"[DemoExitRoomBehavior] Send-off done — ending the demo run in victory");
			// The run is ended only after the fade; if the coroutine is stopped earlier, the
			// finally block still clears the running flag but the run does not end.
			context?.Game?.EndDlcRun(true);
		}
		finally
		{
			// The flag is cleared on both normal completion and early stop, so a later entry can
			// start the finale again.
			finaleRunning = false;
		}
	}

	public void OnPlayerSteppedOnTrigger(string playerId, string triggerId, GridExplorationContext context) { }
	public void OnInteractionResolved(string playerId, InteractionResult result, GridExplorationContext context) { }
	public void OnSkillCheckResolved(string playerId, string objectId, string actionId, Syretec.SkillCheckResult result, GridExplorationContext context) { }

	public void OnRoomExit(GridExplorationContext context)
	{
		// Leaving the room lifts the suspension at once, even while the coroutine is still
		// running.
		finaleRunning = false;
		Debug.Log($"[DemoExitRoomBehavior] Room exit");
	}

	private static Syretec.DemoRunResult DrawnInTime(Task<Syretec.DemoRunResult> draw)
	{
		if (draw == null) return null;
		// Only a successful completion yields a result; reading Result on a faulted task would
		// throw.
		if (draw.Status == TaskStatus.RanToCompletion) return draw.Result;
		if (!draw.IsCompleted) Debug.LogWarning("[DemoExitRoomBehavior] The Next Fest draw did not answer in time; Eloil celebrates now and the phones hear the result when it comes");
		return null;
	}

	/// <summary>
	/// Whenever the draw answers, publish its notice to the phones — even
	/// when the local finale already ran with the consolation. Failures
	/// only log.
	/// </summary>
	private async Task PublishWhenDrawn(GridExplorationContext context, string runId, Task<Syretec.DemoRunResult> draw)
	{
		if (draw == null) return;
		Syretec.DemoRunResult result;
		// The await rethrows a failed or cancelled draw, which is only logged; the phones are not
		// told.
		try { result = await draw; }
		catch (Exception ex)
		{
			Debug.LogWarning($"[DemoExitRoomBehavior] The Next Fest draw failed: {ex.GetBaseException().Message}");
			return;
		}
		// A null result, for example from missing communicator or code, publishes nothing.
		if (result == null) return;
		Debug.Log($"[DemoExitRoomBehavior] The Next Fest draw answered '{result.Outcome}'; telling the phones");
		try
		{
			seams.PublishPrize(context, BuildPrizeNotice(runId, result));
		}
		catch (Exception ex)
		{
			Debug.LogWarning($"[DemoExitRoomBehavior] The Next Fest result of run {runId} could not be published: {ex.Message}");
		}
	}

	// ------------------------------------------------------------------
	// Seams — real wiring by default; tests swap in stand-ins.
	// ------------------------------------------------------------------
	internal sealed class Seams
	{
		public Func<GridExplorationContext, List<string>, IEnumerator> PlayLines = (context, keys) => LabyrinthEloilNpc.PlayLineKeys(context, keys);
		public Func<GridExplorationContext, IEnumerator> FadeRoom = context => RoomFadeUtility.FadeOutAndDeactivate(context?.GridManager?.CurrentRoomContainer);
		public Func<float, IEnumerator> Beat = DefaultBeat;
		public Func<GridExplorationContext, string, Task<Syretec.DemoRunResult>> DrawPrize = DefaultDrawPrize;
		public Func<GridExplorationContext, IEnumerator> RevealChest = DefaultRevealChest;
		public Action<GridExplorationContext> OpenChest = DefaultOpenChest;
		public Action<GridExplorationContext, Dictionary<string, object>> PublishPrize = (context, notice) => context?.Game?.PublishDemoPrize(notice);
		public Func<GridExplorationContext, RewardRevealContent, IEnumerator> RevealReward = DefaultRevealReward;
		public Func<GridExplorationContext, RoomData, (int x, int y), IEnumerator> Hop = LabyrinthEloilNpc.HopTo;
	}

	private static Task<Syretec.DemoRunResult> DefaultDrawPrize(GridExplorationContext context, string runId)
	{
		string code = context?.Game?.GameCode;
		// Missing wiring returns an already completed null result rather than a null task, so the
		// finale does not wait and takes the consolation path.
		if (context?.FunctionsCommunicator == null || string.IsNullOrEmpty(code)) return Task.FromResult<Syretec.DemoRunResult>(null);
		return new Syretec.UnlockGrantsClient(context.FunctionsCommunicator).CompleteDemoRunAsync(code, runId);
	}

	// Reveals the hidden chest, sparkles on its cell, and waits for the reveal to finish.
	private static IEnumerator DefaultRevealChest(GridExplorationContext context)
	{
		var roomObjects = context?.GridManager?.RoomObjects;
		if (roomObjects == null) yield break;
		var reveal = roomObjects.RevealHiddenObjectAsync(ChestId);
		if (context.GridManager.Logic != null
			&& context.GridManager.Logic.TryGetObject(ChestId, out var state)
			&& state.Pos != null && state.Pos.Length >= 2)
			Syretec.GridCreaturePoof.SparkleAtCell(context.GridManager.Coordinates, state.Pos[0], state.Pos[1]);
		// The finale waits until the reveal finishes; there is no timeout here.
		yield return new WaitUntil(() => reveal.IsCompleted);
	}

	// Marks the chest open, sends the new state and notifies the spawner.
	private static void DefaultOpenChest(GridExplorationContext context)
	{
		var gridLogic = context?.GridManager?.Logic;
		// If the chest has no logic state, nothing is opened or sent.
		if (gridLogic == null || !gridLogic.TryGetObject(ChestId, out var state)) return;
		state.IsOpen = true;
		// The state is pushed to the communicator before the spawner is notified.
		context.GridCommunicator?.UpdateObject(ChestId, RoomObjectState.ToFirebaseDict(state));
		context.GridManager.RoomObjects?.NotifyObjectOpened(ChestId);
	}

	// Plays the reward reveal screen on the UI canvas.
	private static IEnumerator DefaultRevealReward(GridExplorationContext context, RewardRevealContent content)
	{
		var canvas = context?.UIManager != null ? context.UIManager.canvas : null;
		return RewardRevealScreen.Play(canvas != null ? canvas.transform : null, content);
	}

	private static IEnumerator DefaultBeat(float seconds)
	{
		yield return new WaitForSeconds(seconds);
	}
}
