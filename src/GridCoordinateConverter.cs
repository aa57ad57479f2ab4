using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Converts between grid coordinates and world space coordinates.
/// </summary>
public class GridCoordinateConverter
{
    /// <summary>
    /// When assigned, delegates all grid↔world conversions to the authored GridWorldLayout.
    /// Falls back to the built-in formula when null.
    /// </summary>
    public GridWorldLayout WorldLayout { get; set; }

    /// <summary>
    /// Authored walkable-surface levels ((x, y) → level); a null or empty dictionary keeps
    /// every surface at level 0.
    /// </summary>
    public IReadOnlyDictionary<(int x, int y), int> Elevations { get; set; }

    public GridCoordinateConverter(GridWorldLayout worldLayout = null)
    {
        WorldLayout = worldLayout;
    }

    /// <summary>Walkable surface height of a cell's authored level.</summary>
    public float SurfaceHeight(int x, int y)
        => GridElevation.WorldHeight(GridElevation.LevelAt(Elevations, (x, y)));

    /// <summary>Converts a 2D grid cell-center position to a Unity world position on the cell's surface.</summary>
    public Vector3 GridToWorld(int x, int y)
    {
        Vector3 flatPosition = WorldLayout != null
            ? WorldLayout.GridToWorld(x, y)
            : new Vector3(x + 0.5f, 0f, y + 0.5f);
        // Without a layout, cell (2, 3) maps to (2.5, h, 3.5), where h is the cell's surface
        // height.
        return flatPosition + Vector3.up * SurfaceHeight(x, y);
    }

    /// <summary>Grid position for a multi-cell object: uses the authored layout's anchor,
    /// or the footprint center when no layout is assigned.</summary>
    public Vector3 GridToWorldObject(int x, int y, int sizeX, int sizeY)
    {
        Vector3 flatPosition = WorldLayout != null
            ? WorldLayout.GridToWorldObject(x, y, sizeX, sizeY)
            : new Vector3(x + sizeX * 0.5f, 0f, y + sizeY * 0.5f);
        return flatPosition + Vector3.up * FootprintSurfaceHeight(x, y, sizeX, sizeY);
    }

    /// <summary>Grid position for a door, offset half a cell toward its facing when no layout is assigned.</summary>
    public Vector3 GridToWorldDoor(int x, int y, int sizeX, int sizeY, string facing)
    {
        // The door's height comes from the anchor cell only, not from the tallest footprint cell
        // like objects.
        Vector3 levelOffset = Vector3.up * SurfaceHeight(x, y);
        if (WorldLayout != null)
            return WorldLayout.GridToWorldDoor(x, y, sizeX, sizeY, facing) + levelOffset;

        Vector3 baseline = new Vector3(x + sizeX * 0.5f, 0f, y + sizeY * 0.5f) + levelOffset;
        switch (facing)
        {
            case "E": return baseline + new Vector3(0.5f, 0f, 0f);
            case "W": return baseline - new Vector3(0.5f, 0f, 0f);
            case "N": return baseline + new Vector3(0f, 0f, 0.5f);
            case "S": return baseline - new Vector3(0f, 0f, 0.5f);
            default: return baseline;
        }
    }

    /// <summary>Converts a single player tile position using the shared character visual offset.</summary>
    public Vector3 GridToWorldCharacter(int x, int y)
    {
        Vector3 flatPosition = WorldLayout != null
            ? WorldLayout.GridToWorldCharacter(x, y)
            : new Vector3(x + 0.5f, 0f, y + 0.5f) + GridWorldLayout.CharacterVisualOffset;
        return flatPosition + Vector3.up * SurfaceHeight(x, y);
    }

    /// <summary>Highest surface any footprint cell rests on, so a raised object sits on
    /// its tallest spot rather than an arbitrary corner.</summary>
    public float FootprintSurfaceHeight(int x, int y, int sizeX, int sizeY)
    {
        float tallest = 0f;
        // With no elevation data every surface is level 0, so the loops are skipped.
        if (Elevations == null || Elevations.Count == 0) return tallest;
        // Sizes of 0 or less still sample the anchor cell.
        for (int ox = 0; ox < Mathf.Max(1, sizeX); ox++)
            for (int oy = 0; oy < Mathf.Max(1, sizeY); oy++)
                tallest = Mathf.Max(tallest, SurfaceHeight(x + ox, y + oy));
        return tallest;
    }

    /// <summary>Converts a world position back to grid coordinates (truncated down; does not account for multi-cell object anchors).</summary>
    public (int x, int y) WorldToGrid(Vector3 worldPos)
    {
        if (WorldLayout != null)
            return WorldLayout.WorldToGrid(worldPos);
        // Flooring matches the +0.5 centering, so GridToWorld followed by WorldToGrid returns the
        // same cell, including negative cells.
        return (Mathf.FloorToInt(worldPos.x), Mathf.FloorToInt(worldPos.z));
    }

    /// <summary>Converts a facing string ("N", "E", "S", "W") to a rotation.</summary>
    public static Quaternion FacingToRotation(string facing)
    {
        switch (facing)
        {
            case "N": return Quaternion.Euler(0, 0, 0);
            case "E": return Quaternion.Euler(0, 90, 0);
            case "S": return Quaternion.Euler(0, 180, 0);
            case "W": return Quaternion.Euler(0, 270, 0);
            default: return Quaternion.identity;
        }
    }

    /// <summary>
    /// Only E and W pick a horizontal side; null means keep the current one.
    /// </summary>
    public static bool? SpineFaceRightwardFromFacing(string facing)
    {
        switch (facing)
        {
            case "E": return true;
            case "W": return false;
            default: return null;
        }
    }
}
