using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Syretec;

/// <summary>
/// Playback engine behind the action-triggered choreography phases:
/// finds the actor's representation and commands
/// Representation.ActivateActionChoreography(…, phase). BeforeImpact first
/// turns the actor towards the target tile and waits for the yaw to settle.
/// The returned task completes when the phase routine finishes.</summary>
public class GridSwingChoreographer : IGridSwingChoreographer
{
	private readonly ICoroutineRunner coroutineRunner;
	private readonly GridManager gridManager;

	public GridSwingChoreographer(ICoroutineRunner coroutineRunner, GridManager gridManager)
	{
		this.coroutineRunner = coroutineRunner;
		this.gridManager = gridManager;
	}

	/// <inheritdoc />
	public Task PlayWindUp(string actorId, string actionId, string targetObjectId)
	{
		return PlayPhase(actorId, actionId, targetObjectId, ActionChoreographyPhase.BeforeImpact);
	}

	/// <inheritdoc />
	public Task PlayFollowThrough(string actorId, string actionId, string targetObjectId)
	{
		return PlayPhase(actorId, actionId, targetObjectId, ActionChoreographyPhase.AfterImpact);
	}

	private Task PlayPhase(string actorId, string actionId, string targetObjectId, ActionChoreographyPhase phase)
	{
		// Without a runner or action id the phase completes immediately, so callers awaiting it
		// never stall.
		if (coroutineRunner == null || string.IsNullOrEmpty(actionId))
		{
			return Task.CompletedTask;
		}

		GridCharacterVisualManager manager = gridManager?.CharacterVisuals;
		if (manager == null || !manager.TryGetPlayerVisual(actorId, out GridCharacterVisual visual) || visual == null)
		{
			return Task.CompletedTask;
		}

		CharacterRepresentation representation = visual.Representation;
		if (representation == null || visual.IsInDownedPose)
		{
			// No representation, or a downed actor: nothing to play.
			return Task.CompletedTask;
		}

		// The task completes only from the routine's finally block, so it resolves even when the
		// routine throws or is cut short.
		TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
		try
		{
			coroutineRunner.StartCoroutine(PhaseRoutine(visual, representation, actionId, targetObjectId, phase, done));
		}
		catch (System.Exception exception)
		{
			// If starting the coroutine fails, the routine never runs and would never set done, so
			// a completed task is returned instead.
			Debug.LogWarning($"[GridSwingChoreographer] Skipping {phase} for {actorId}'s '{actionId}': {exception.Message}");
			return Task.CompletedTask;
		}

		return done.Task;
	}

	private IEnumerator PhaseRoutine(GridCharacterVisual visual, CharacterRepresentation representation, string actionId, string targetObjectId, ActionChoreographyPhase phase, TaskCompletionSource<bool> done)
	{
		try
		{
			ActionTargetData targets = TargetsFor(targetObjectId);
			if (phase == ActionChoreographyPhase.BeforeImpact)
			{
				// Face the target tile first, then wait for the yaw to settle.
				if (targets.AimedPosition.HasValue)
				{
					visual.SetFacingDirectionTowardsTargetPosition(targets.AimedPosition.Value);
				}

				// The yaw wait runs even without an aimed position, so wind-up always waits for
				// any turn already in progress.
				yield return Model3DCharacterRepresentation.WaitUntilYawSettled(representation);
			}

			yield return representation.ActivateActionChoreography(actionId, phase, targets);
		}
		finally
		{
			done.TrySetResult(true);
		}
	}

	/// <summary>World position of the target object's tile, plus the target's
	/// representation when it has one. A missing object or position returns
	/// <see cref="ActionTargetData.None"/> - the phase plays untargeted.</summary>
	private ActionTargetData TargetsFor(string targetObjectId)
	{
		GridCoordinateConverter coordinates = gridManager?.Coordinates;
		GridLogic logic = gridManager?.Logic;
		if (coordinates == null || logic == null)
		{
			return ActionTargetData.None;
		}

		// Pos needs at least x and y; anything shorter plays untargeted.
		if (logic.TryGetObject(targetObjectId, out RoomObjectState state) && state?.Pos != null && state.Pos.Length >= 2)
		{
			Vector3 tilePosition = coordinates.GridToWorld(state.Pos[0], state.Pos[1]);
			CharacterRepresentation targetRepresentation = TargetRepresentation(targetObjectId);
			return targetRepresentation != null
				? new ActionTargetData(tilePosition, new List<CharacterRepresentation> { targetRepresentation }, null)
				: new ActionTargetData(tilePosition, null, null);
		}

		return ActionTargetData.None;
	}

	/// <summary>Presentation lookup for a target id: a registered room object's
	/// representation first, then the enemy's; ids with no live visual -> null,
	/// and the phase plays aim-only.</summary>
	private CharacterRepresentation TargetRepresentation(string targetObjectId)
	{
		GridCharacterVisualManager manager = gridManager?.CharacterVisuals;
		if (manager == null || string.IsNullOrEmpty(targetObjectId))
		{
			return null;
		}

		if (manager.TryGetRoomCharacterVisual(targetObjectId, out GridCharacterVisual roomVisual) && roomVisual != null)
		{
			return roomVisual.Representation;
		}

		// Enemies are keyed by a derived id in the player-visual table, so the raw object id is
		// mapped through GridEnemyRoster.
		if (manager.TryGetPlayerVisual(GridEnemyRoster.EnemyIdFor(targetObjectId), out GridCharacterVisual visual) && visual != null)
		{
			return visual.Representation;
		}

		return null;
	}
}
