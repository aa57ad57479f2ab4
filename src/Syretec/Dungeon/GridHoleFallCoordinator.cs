using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.Dungeon {
// Runtime half of a Hole: entering one starts a real fall. This fires on arrival by watching the two
// paths that reach a cell: a walked step's landing (OnPlayerArrivedAtCell) and a forced reposition /
// slide / throw / leap landing (OnForcedReposition). A player standing on a hole cell when it's revealed
// falls too (OnHiddenObjectRevealed).
//
// A player and an enemy fall in parallel: each runs its own coroutine, keyed by entity id, so one
// falling into a hole never stalls the other.
public sealed class GridHoleFallCoordinator : IDisposable {
	public const int HitPointsAfterFall = 1;

	// Feet-first sink, then the character is hidden; it stays out of sight while it is moved to the
	// landing cell. Shared by the player and the enemy path.
	const float SinkSeconds = 0.45f;
	const float SinkDepth = 1.8f;
	const float SinkScale = 0.55f;
	const float OutOfSightSeconds = 0.35f;
	// Emerge from above the landing cell, drop down onto it, knocked flat on it, then stand back up.
	const float DropHeight = 7f;
	const float DropSeconds = 0.55f;
	const float KnockedFlatSeconds = 1.1f;

	readonly GridManager gridManager;
	readonly IGridCommunicator communicator;
	readonly GridPlayerController playerController;
	readonly StatsService stats;
	readonly GridCombatCoordinator combat;
	readonly MonoBehaviour coroutineRunner;
	/// <summary>
	/// An id is added before its fall coroutine starts and removed in that coroutine's finally
	/// block, so a second trigger during the fall is ignored.
	/// </summary>
	readonly HashSet<string> falling = new HashSet<string>();   // entities mid-fall; ignore re-triggers

	public GridHoleFallCoordinator(
		GridManager gridManager,
		IGridCommunicator communicator,
		GridPlayerController playerController,
		StatsService stats,
		GridCombatCoordinator combat,
		MonoBehaviour coroutineRunner)
	{
		this.gridManager = gridManager;
		this.communicator = communicator;
		this.playerController = playerController;
		this.stats = stats;
		this.combat = combat;
		this.coroutineRunner = coroutineRunner;
		if (playerController != null)
		{
			playerController.OnPlayerArrivedAtCell += HandlePlayerArrivedAtCell;
			playerController.OnForcedReposition += HandleForcedReposition;
		}
		if (gridManager != null)
		{
			gridManager.RoomObjects.OnHiddenObjectRevealed += HandleHiddenObjectRevealed;
		}
	}

	/// <summary>
	/// Call this before the coordinator is dropped, or the subscriptions keep it alive and it keeps
	/// starting falls.
	/// </summary>
	public void Dispose() {
		if (playerController != null)
		{
			playerController.OnPlayerArrivedAtCell -= HandlePlayerArrivedAtCell;
			playerController.OnForcedReposition -= HandleForcedReposition;
		}
		if (gridManager != null)
		{
			gridManager.RoomObjects.OnHiddenObjectRevealed -= HandleHiddenObjectRevealed;
		}
	}

	// True while the entity is mid-fall (its own fall-and-respawn).
	public bool IsFalling(string entityId)
	{
		return falling.Contains(entityId);
	}

	// SUBSCRIBER for GridPlayerController.OnPlayerArrivedAtCell: a walked step landed.
	public void HandlePlayerArrivedAtCell(string playerId, int x, int y) {
		// A walked step has no travel animation to wait out, so the fall starts at once.
		TryFall(playerId, x, y, delaySeconds: 0f);
	}

	// SUBSCRIBER for GridPlayerController.OnForcedReposition: a slide/throw/leap landed. The fall
	// resolves AFTER the travel-animation delay, so the fall lines up with the slide. `from` is the
	// origin cell, used as the landing's "came from" frame.
	public void HandleForcedReposition(string entityId, (int x, int y) from, (int x, int y) to, float slideSeconds) {
		TryFall(entityId, to.x, to.y, slideSeconds, from);
	}

	// SUBSCRIBER for GridRoomObjectManager.OnHiddenObjectRevealed -- the "revealed underfoot" fall. Only
	// a Hole counts; every player standing on one of its cells falls. The occupants are snapshotted
	// before any fall starts.
	public void HandleHiddenObjectRevealed(string objectId) {
		GridLogic logic = gridManager != null ? gridManager.Logic : null;
		if (logic == null || !logic.TryGetObject(objectId, out RoomObjectState revealed)
				|| !GridHoles.IsHole(revealed.Type))
		{
			return;
		}

		// A multi-cell hole is expanded to all its covered cells, so a player on any of them
		// falls.
		var cells = new HashSet<(int x, int y)>(GridLogic.ExpandMultiCellPositions(revealed.Pos, revealed.Size));
		// Occupants are copied first because each fall moves the player in logic, which would
		// change AllPlayerPositions mid-loop.
		var occupants = new List<(string id, int x, int y)>();
		foreach (KeyValuePair<string, (int x, int y, string facing)> p in logic.AllPlayerPositions)
		{
			if (cells.Contains((p.Value.x, p.Value.y)))
			{
				occupants.Add((p.Key, p.Value.x, p.Value.y));
			}
		}
		foreach ((string id, int x, int y) in occupants)
		{
			// Only player positions are scanned, so an enemy standing on a revealed hole does not
			// fall here.
			TryFall(id, x, y);
		}
	}

	// Route a fall by what STANDS on the hole cell: an enemy runs the despawn fall, a player the
	// sink-and-land fall. Ignores an unknown entity, a non-hole cell, a flyer, a dead combatant and one
	// already falling.
	// delaySeconds > 0: the entity is mid a travel animation (a slide / throw / leap); the fall waits
	// that long before it plays.
	// cameFrom: the cell the entity travelled FROM, used to pick the landing cell. Null for a plain walk,
	// where the cell behind the hole against the facing is used instead.
	void TryFall(string entityId, int x, int y, float delaySeconds = 0f, (int x, int y)? cameFrom = null) {
		GridLogic logic = gridManager != null ? gridManager.Logic : null;
		// Re-entrancy guard: the same entity can be reported by both the arrival and the reveal
		// paths.
		if (logic == null || string.IsNullOrEmpty(entityId) || falling.Contains(entityId)) {
			return;
		}
		RoomObjectState hole = logic.HoleAt(x, y);
		if (hole == null || logic.IsFlying(entityId)) {
			return;
		}
		// A corpse lingers in its cell, so reject a dead combatant here.
		CombatantModel fallen = stats?.Get(entityId);
		// A null combatant model, such as a missing stats entry, still falls; only a known dead
		// one is skipped.
		if (fallen != null && !fallen.IsAlive) {
			return;
		}
		// Marked before the reveal below, because the reveal raises OnHiddenObjectRevealed, which
		// would otherwise start a second fall for this player.
		falling.Add(entityId);
		// A hidden hole is revealed as it is fallen into.
		if (hole.Hidden) {
			gridManager.RoomObjects.RevealHiddenObjectAsync(hole.Id, false, false, true);
		}
		// The coroutine runs on coroutineRunner, so disabling or destroying that object stops the
		// fall; the finally blocks then clear the falling flag and release input.
		coroutineRunner.StartCoroutine(GridEnemyRoster.IsEnemyId(entityId)
			? EnemyFall(entityId, logic, delaySeconds)
			: PlayerFall(entityId, hole, logic, (x, y), cameFrom, delaySeconds));
	}

	// A player in a hole is not killed: feet-first sink, then -- while hidden -- the logic move to the
	// landing cell, then the body drops from above onto it, lands knocked flat at HitPointsAfterFall hp
	// and stands back up. Input is held for the whole sequence and released when it ends or aborts.
	IEnumerator PlayerFall(string playerId, RoomObjectState hole, GridLogic logic, (int x, int y) holeCell,
			(int x, int y)? cameFrom, float delaySeconds) {
		// Pending movement is cancelled first, so a queued path cannot carry the player off after
		// the logic move.
		playerController?.CancelPendingMovement(playerId);
		playerController?.HoldEntityMovement(playerId);
		try {
			// Capture the facing BEFORE the fall can drift it; the landing search starts behind it.
			string fallFacing = logic.GetPlayerPosition(playerId)?.facing;
			if (delaySeconds > 0f) {
				yield return new WaitForSeconds(delaySeconds);
			}
			GridCharacterVisualManager visuals = gridManager.CharacterVisuals;
			visuals.TryGetPlayerVisual(playerId, out GridCharacterVisual visual);
			PlayOneShot(SoundEffectCommon.Combat_Attacks_Magic_Cast_Whoosh_5_3);
			if (visual != null) {
				yield return Sink(visual);
			}
			visuals.SetPlayerVisualHidden(playerId, true);
			// A room change during any wait abandons the fall.
			if (gridManager.Logic != logic) {
				yield break;
			}
			(int x, int y)? safe = GridHoles.LandingCell(logic, hole, playerId, cameFrom ?? Behind(holeCell, fallFacing));
			(int x, int y) landing = safe ?? holeCell;   // no safe side cell: lands back on the hole cell
			// The facing is reset to "S" on landing.
			logic.SetPlayerPosition(playerId, landing.x, landing.y, "S");
			yield return new WaitForSeconds(OutOfSightSeconds);
			if (gridManager.Logic != logic) {
				yield break;
			}
			Vector3 ground = gridManager.Coordinates.GridToWorldCharacter(landing.x, landing.y);
			if (visual != null) {
				visual.SetWorldPosition(ground + Vector3.up * DropHeight);
				visuals.SetPlayerVisualHidden(playerId, false);
				yield return Drop(visual, ground);
			} else {
				visuals.SetPlayerVisualHidden(playerId, false);
			}
			if (gridManager.Logic != logic) {
				yield break;
			}
			visuals.UpdatePlayerVisualPosition(playerId, landing.x, landing.y);
			communicator?.SetCharacterPosition(playerId, landing.x, landing.y);
			GridJumpMotion.PlayLanding(gridManager.Coordinates, landing.x, landing.y, true);
			// HP is set to exactly 1, whatever it was before, which can raise a player who had
			// less.
			stats?.SetHp(playerId, HitPointsAfterFall);
			if (visual != null) {
				// Knocked flat on landing, then back up unless the player died meanwhile.
				visual.PlayDeath();
				yield return new WaitForSeconds(KnockedFlatSeconds);
				// The visual may be destroyed during the wait; Unity's null check covers that. A
				// missing stats entry gives null, and != false then still allows the revive.
				if (visual != null && visual.IsInDownedPose && stats?.Get(playerId)?.IsAlive != false) {
					visual.PlayRevive();
				}
			}
		} finally {
			falling.Remove(playerId);
			playerController?.ReleaseEntityMovement(playerId);
		}
	}

	// Enemy = an AI unit: sink, hide, then remove it without a corpse. A room change during the fall
	// skips the kill.
	IEnumerator EnemyFall(string enemyId, GridLogic logic, float delaySeconds) {
		try {
			if (delaySeconds > 0f) {
				yield return new WaitForSeconds(delaySeconds);   // let the throw/slide travel-frame resolve first
			}
			GridCharacterVisualManager visuals = gridManager.CharacterVisuals;
			PlayOneShot(SoundEffectCommon.Combat_Attacks_Magic_Cast_Whoosh_5_3);
			if (visuals.TryGetPlayerVisual(enemyId, out GridCharacterVisual visual) && visual != null) {
				yield return Sink(visual);
			}
			visuals.SetPlayerVisualHidden(enemyId, true);
			if (gridManager.Logic != logic) {
				yield break;
			}
			// Unlike the player path, the kill happens as soon as the body is hidden, with no
			// landing delay.
			combat?.KillWithoutCorpse(enemyId);
		} finally {
			falling.Remove(enemyId);
		}
	}

	// Sink: translate DOWN and shrink, feet-first. The caller hides the body after this.
	static IEnumerator Sink(GridCharacterVisual visual) {
		visual.StopMove();
		Transform t = visual.transform;
		Vector3 start = t.position;
		Vector3 startScale = t.localScale;
		// Squaring the progress eases in, so the sink starts slow and speeds up; at half time the
		// body is a quarter of the way down.
		for (float elapsed = 0f; elapsed < SinkSeconds && visual != null; elapsed += Time.deltaTime) {
			float linear = elapsed / SinkSeconds;
			float f = linear * linear;
			t.position = start + Vector3.down * (SinkDepth * f);
			t.localScale = Vector3.LerpUnclamped(startScale, startScale * SinkScale, f);
			yield return null;
		}
		if (visual != null) {
			// Only the scale is restored; the position stays sunk, and later moves overwrite it.
			t.localScale = startScale;   // restore the scale; the body is hidden next
		}
	}

	// Drop the body from its current position down onto the ground point, accelerating as it falls.
	static IEnumerator Drop(GridCharacterVisual visual, Vector3 ground) {
		Transform t = visual.transform;
		Vector3 start = t.position;
		for (float elapsed = 0f; elapsed < DropSeconds && visual != null; elapsed += Time.deltaTime) {
			float linear = elapsed / DropSeconds;
			t.position = Vector3.LerpUnclamped(start, ground, linear * linear);
			yield return null;
		}
		if (visual != null) {
			t.position = ground;
		}
	}

	// The cell one step back from cell, in the reverse of each compass letter of the facing. A null or
	// empty facing returns the cell unchanged.
	internal static (int x, int y) Behind((int x, int y) cell, string facing) {
		int dx = 0;
		int dy = 0;
		// Each letter sets one axis, so "NE" gives (-1,+1) and a later repeat of an axis overrides
		// the earlier one. Unknown letters are ignored.
		foreach (char c in facing ?? string.Empty) {
			if (c == 'S') {
				dy = -1;
			} else if (c == 'N') {
				dy = 1;
			} else if (c == 'E') {
				dx = -1;
			} else if (c == 'W') {
				dx = 1;
			}
		}
		return (cell.x + dx, cell.y + dy);
	}

	static void PlayOneShot(SoundEffectCommon sound) {
		SoundEffectManager.Instance?.PlaySound(sound.ToSoundEffectKey(), 0.85f, 1f);
	}
}
}
