using System.Collections.Generic;
using Syretec;
using UnityEngine;

/// <summary>
/// Flashes an area action's footprint cells on the floor once they are resolved.
/// Red on a damaging action, green on a healing one, blue otherwise.
///
/// One instance per turn flow. It owns a single cached renderer child of the
/// current room container. Display only, never gates anything.
/// </summary>
public class GridAoeFlashPresenter
{
    /// <summary>
    /// Components above 1 push the tint past plain white, so the flash stays visible on lit floor
    /// tiles.
    /// </summary>
    public static readonly Color DamageColor = new Color(1.48f, 0.74f, 0.72f);
    public static readonly Color HealColor = new Color(0.76f, 1.4f, 0.82f);
    /// <summary>Colour for an area action that neither damages nor heals.</summary>
    public static readonly Color UtilityColor = new Color(0.775f, 0.85f, 1.6f);

    private readonly GridManager gridManager;
    private GridFloorFlashRenderer renderer;

    public GridAoeFlashPresenter(GridManager gridManager)
    {
        this.gridManager = gridManager;
    }

    /// <summary>Damaging wins, then healing, then utility blue. Pure.</summary>
    public static Color ColorFor(ActionDefinition action)
    {
        // A null action falls back to the damage colour, and damaging takes precedence over
        // healing when both apply.
        if (action == null || action.IsDamaging())
        {
            return DamageColor;
        }

        return action.IsHealing() ? HealColor : UtilityColor;
    }

    public void HandleFootprintResolved(
        ActionDefinition action,
        IReadOnlyList<(int X, int Y)> cells)
    {
        // Only area actions with at least one resolved cell flash; single-target actions never
        // draw anything.
        if (action == null || !action.HasAreaFootprint || cells == null || cells.Count == 0)
        {
            return;
        }

        if (gridManager == null || gridManager.FloorTiles == null)
        {
            return;
        }

        GridFloorFlashRenderer flashRenderer = EnsureRenderer();
        if (flashRenderer == null)
        {
            return;
        }

        flashRenderer.Flash(cells, gridManager.FloorTiles, ColorFor(action));
    }

    private GridFloorFlashRenderer EnsureRenderer()
    {
        // The container is read on every flash because the current room can change between
        // flashes.
        GameObject container = gridManager.CurrentRoomContainer;
        if (container == null)
        {
            return null;
        }

        // The renderer is created once per presenter and reused across rooms instead of being
        // recreated.
        if (renderer == null)
        {
            renderer = GridFloorFlashRenderer.Create(container.transform);
        }
        else if (renderer.transform.parent != container.transform)
        {
            // Re-parent under the current room container.
            renderer.transform.SetParent(container.transform, true);
        }

        return renderer;
    }
}
