using System.Collections.Generic;
using Syretec;
using UnityEngine;

/// <summary>
/// Pure helpers shared by the turn client, the grid action coordinator and tests.
/// Keeps the aimed-cell and recipient-player rules out of the Unity component
/// graph (no MonoBehaviour renderer access).
/// </summary>
public static class GridActionTargets
{
    /// <summary>
    /// Builds target data for one or more recipient player ids. Recipients with no
    /// live scene representation are skipped.
    /// </summary>
    public static ActionTargetData ForRecipients(
        GridManager gridManager,
        IReadOnlyList<string> recipientIds,
        int targetX,
        int targetY,
        ActionDefinition action = null,
        string actorId = null)
    {
        GridCoordinateConverter coordinates = gridManager?.Coordinates;
        if (coordinates == null)
        {
            return ActionTargetData.None;
        }

        Vector3 targetWorldPos = coordinates.GridToWorld(targetX, targetY);
        // The footprint is computed before the recipient checks, so a null recipient list or
        // missing character visuals still yield the area cells.
        List<Vector3> footprint = FootprintWorldPositions(gridManager, action, actorId, targetX, targetY);
        if (recipientIds == null)
        {
            return new ActionTargetData(targetWorldPos, null, footprint);
        }

        // Only recipients with a visual come back; the list may be shorter than recipientIds.
        List<GridCharacterVisual> visuals = gridManager.CharacterVisuals?.GetPlayerVisuals(recipientIds);
        if (visuals == null)
        {
            return new ActionTargetData(targetWorldPos, null, footprint);
        }

        List<CharacterRepresentation> representations = new List<CharacterRepresentation>(visuals.Count);
        foreach (GridCharacterVisual visual in visuals)
        {
            // Visuals without a representation are dropped rather than failing, so an empty
            // recipient list is possible.
            CharacterRepresentation representation = visual?.Representation;
            if (representation != null)
            {
                representations.Add(representation);
            }
        }

        return new ActionTargetData(targetWorldPos, representations, footprint);
    }

    /// <summary>
    /// World cells of the action's footprint, aimed from the actor's position (or the
    /// target cell when the actor has none). Null without an action or grid logic, and
    /// for an actor-relative shape (frontArc/aroundSelf) whose actor has no position.
    /// </summary>
    private static List<Vector3> FootprintWorldPositions(GridManager gridManager, ActionDefinition action, string actorId, int targetX, int targetY)
    {
        if (action == null)
        {
            return null;
        }

        GridLogic logic = gridManager?.Logic;
        if (logic == null)
        {
            return null;
        }

        (int x, int y, string side)? position = null;
        if (!string.IsNullOrEmpty(actorId))
        {
            position = logic.GetPlayerPosition(actorId);
        }

        // Ordinal match: a shape with different casing is not treated as actor-relative and falls
        // back to aiming from the target cell.
        bool actorRelative = "frontArc".Equals(action.gridAoeShape, System.StringComparison.Ordinal)
                             || "aroundSelf".Equals(action.gridAoeShape, System.StringComparison.Ordinal);
        // An actor-relative shape needs a real origin; aiming it from the target cell would draw
        // the wrong area.
        if (position == null && actorRelative)
        {
            return null;
        }

        // Without an actor position the aim origin is the target cell itself, e.g. target (4,2)
        // gives origin (4,2).
        int aimOriginX = position?.x ?? targetX;
        int aimOriginY = position?.y ?? targetY;
        (int footprintWidth, int footprintHeight) footprint = string.IsNullOrEmpty(actorId)
            ? (1, 1)
            : logic.GetEntityFootprint(actorId);
        List<(int X, int Y)> cells = GridActionResolver.FootprintCells(
            action, aimOriginX, aimOriginY, targetX, targetY, logic.Width, logic.Height,
            footprint.footprintWidth, footprint.footprintHeight);
        GridCoordinateConverter coordinates = gridManager.Coordinates;
        List<Vector3> worldPositions = new List<Vector3>(cells.Count);
        foreach ((int X, int Y) cell in cells)
        {
            worldPositions.Add(coordinates.GridToWorld(cell.X, cell.Y));
        }

        return worldPositions;
    }

    /// <summary>
    /// Rewrites a response recipient list to the entities a round actually affected.
    /// A missing or unsuccessful outcome leaves the list empty.
    /// </summary>
    public static void RewriteWithActualRecipients(List<string> responseTargetIds, GridActionOutcome outcome)
    {
        if (responseTargetIds == null)
        {
            return;
        }

        // Cleared before the success check so a failed or missing outcome leaves no stale aimed
        // targets in the response.
        responseTargetIds.Clear();
        if (outcome != null && outcome.Success)
        {
            responseTargetIds.AddRange(outcome.AffectedEntityIds);
        }
    }

    /// <summary>
    /// Target data holding only the aimed cell, with no recipients and no footprint.
    /// None when the grid is gone.
    /// </summary>
    public static ActionTargetData AimedCellOnly(GridManager gridManager, int targetX, int targetY)
    {
        GridCoordinateConverter coordinates = gridManager?.Coordinates;
        return coordinates == null
            ? ActionTargetData.None
            : new ActionTargetData(coordinates.GridToWorld(targetX, targetY), null, null);
    }
}
