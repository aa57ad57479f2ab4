using System.Threading.Tasks;
using UnityEngine;

namespace Syretec.Dungeon {
/// <summary>
/// Unlocks a door once a lockpick lands. Sets Locked=false on the
/// door's state (plus IsOpen=true when the object has
/// opensOnUnlock=true), withdraws the actions that only defeat a lock,
/// and writes the state through the communicator.
/// </summary>
public static class GridLockpickUnlocker {
	// The lockpick action id and the plain open action id.
	public const string LockpickActionId = "lockpick";
	public const string OpenActionId = "open";
	// Entry point: pulls the logic and room data off GridManager.
	public static Task Unlock(GridManager gridManager, IGridCommunicator gridCommunicator, string objectId) {
		if (gridManager == null) {
			Debug.LogWarning("[GridLockpickUnlocker] gridManager is null (resolver guards probably not wired); skipping unlock");
			return Task.CompletedTask;
		}

		return Unlock(gridManager.Logic, gridManager.CurrentRoom, gridCommunicator, objectId);
	}

	// Testable core: takes the logic and room data directly.
	public static async Task Unlock(GridLogic gridLogic, RoomData roomData, IGridCommunicator gridCommunicator, string objectId) {
		if (roomData?.objects == null) {
			Debug.LogWarning($"[GridLockpickUnlocker] roomData is null or has no objects; skipping unlock for '{objectId}'");
			return;
		}

		RoomObject target = roomData.GetObject(objectId);
		if (target == null) {
			Debug.LogWarning($"[GridLockpickUnlocker] No object with id '{objectId}'");
			return;
		}

		// Without live state there's nothing to mutate.
		if (gridLogic == null || !gridLogic.TryGetObject(objectId, out RoomObjectState state)) {
			Debug.LogWarning($"[GridLockpickUnlocker] No live state for '{objectId}'; skipping unlock");
			return;
		}

		// Unlocking an already unlocked object leaves its open flag and actions untouched and
		// sends nothing.
		if (!state.Locked) {
			Debug.Log($"[GridLockpickUnlocker] '{objectId}' already unlocked; no-op");
			return;
		}

		state.Locked = false;

		// opensOnUnlock is read from the authored room data, not the live state.
		if (target.opensOnUnlock) {
			state.IsOpen = true;
			// The opened-with action has just opened the object. Retire any
			// player-authored open affordance in the same data edit.
			GridInteractionResolver.RemoveActionsSpentByOpening(state);
		}

		RemoveLockDefeatingActions(state);

		// Both open and actions changed, but one write of the state
		// covers them.
		if (gridCommunicator != null) {
			// One write of the whole state covers both the open flag and the action list changes.
			await gridCommunicator.UpdateObject(objectId, RoomObjectState.ToFirebaseDict(state));
		}

		Debug.Log($"[GridLockpickUnlocker] Unlocked '{objectId}'" + (target.opensOnUnlock ? " (opensOnUnlock -> IsOpen=true)" : ""));
	}

	// The obstacle is gone, so every action that could only ever defeat
	// a lock is withdrawn. Without this, a surviving key action on an
	// open door reads as "locked, and you have the key".
	//  - LockpickActionId is dropped (a picked door can never be
	//    picked open again).
	//  - Any action with a "requires" gate is dropped.
	// Returns whether anything was removed.
	public static bool RemoveLockDefeatingActions(RoomObjectState state) {
		if (state?.Actions == null) {
			return false;
		}

		// Any action with a requires gate is removed, not only key actions, so non-null requires
		// must be reserved for lock-defeating actions.
		return state.Actions.RemoveAll(a => a != null && (
			a.id == LockpickActionId
			|| a.requires != null)) > 0;
	}
}

}
