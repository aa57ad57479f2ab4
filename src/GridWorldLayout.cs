using UnityEngine;
using Syretec.Dungeon;

/// <summary>
/// Shared grid-to-world conversion for prefab-scene rooms, so every builder agrees
/// on one mapping and one object sizing.
/// </summary>
public class GridWorldLayout : MonoBehaviour
{
    public float CellSize => cellSize;

    // Logical grid cell placed at this transform's origin. Zero keeps interior cell (0,0)
    // at the parent origin. Hallways pass (2,2) so the walkable interior aligns with the static
    // art, which is authored around interior cell (0,0).
    public Vector2Int CellOriginOffset => cellOriginOffset;

    public const float FloorSurfaceY = 0f;
    public const float CharacterGroundClearance = 0.02f;
    // Visual offset added to every character's placed position.
    public static readonly Vector3 CharacterVisualOffset =
        new Vector3(0f, CharacterGroundClearance, -0.1f);

    public void SetCellOriginOffset(Vector2Int offset) => cellOriginOffset = offset;

    /// <summary>World center of grid cell (x, y) under this transform.</summary>
    public Vector3 GridToWorld(int x, int y) => transform.position + LocalCellCenter(x, y);

    /// <summary>
    /// World center of an object with a sizeX x sizeY cell footprint whose lower-left cell is
    /// (x, y). No margin adjustments.
    /// </summary>
    public Vector3 GridToWorldObject(float x, float y, float sizeX, float sizeY)
    {
        var half = cellSize * 0.5f;
        // Model coordinates are absolute grid cells. Subtract the registered
        // interior origin before placing the local plane.
        var localGridX = x - cellOriginOffset.x;
        var localGridY = y - cellOriginOffset.y;
        var local = new Vector3(
            localGridX * cellSize + sizeX * half,
            FloorSurfaceY,
            localGridY * cellSize + sizeY * half);
        return transform.position + local;
    }

    public Vector3 GridToWorldDoor(int x, int y, int sizeX, int sizeY, string facing)
    {
        var center = GridToWorldObject(x, y, sizeX, sizeY);
        float half = cellSize * 0.5f;
        switch (facing)
        {
            // Moves the point half a cell from the footprint center toward the named side; any
            // other facing string keeps the center.
            case "E": return center + new Vector3(half, 0f, 0f);
            case "W": return center + new Vector3(-half, 0f, 0f);
            case "N": return center + new Vector3(0f, 0f, half);
            case "S": return center + new Vector3(0f, 0f, -half);
            default: return center;
        }
    }

    /// <summary>World position for a character standing on a grid cell.</summary>
    public Vector3 GridToWorldCharacter(int x, int y) => GridToWorld(x, y) + CharacterVisualOffset;

    public (int x, int y) WorldToGrid(Vector3 worldPos)
    {
        var local = worldPos - transform.position;
        // Floor division keeps negative local positions in negative cells; -0.2 maps to cell -1,
        // not 0.
        int cellX = Mathf.FloorToInt(local.x / cellSize);
        int cellY = Mathf.FloorToInt(local.z / cellSize);
        return (cellX + cellOriginOffset.x, cellY + cellOriginOffset.y);
    }

    Vector3 LocalCellCenter(int x, int y)
    {
        var half = cellSize * 0.5f;
        var localX = x - cellOriginOffset.x;
        var localY = y - cellOriginOffset.y;
        return new Vector3(localX * cellSize + half, FloorSurfaceY, localY * cellSize + half);
    }

    /// <summary>World center of a gridWidth x gridHeight rectangle (for dressings, doors, decals).</summary>
    public Vector3 GridCenter(int gridWidth, int gridHeight)
    {
        int ox = cellOriginOffset.x;
        int oy = cellOriginOffset.y;
        // The offset is treated as a margin on both sides. Example: width 10 with offset 2 gives
        // an interior width of 6.
        int interiorW = gridWidth - ox * 2;
        int interiorH = gridHeight - oy * 2;
        if (interiorW <= 0 || interiorH <= 0)
            return GridToWorldObject(0, 0, gridWidth, gridHeight);
        // Interior (walkable) block of this footprint.
        return GridToWorldObject(ox, oy, interiorW, interiorH);
    }

    /// <summary>World size of one grid cell along each axis.</summary>
    [SerializeField] float cellSize = 1f;

    // Defaults to the origin; hallway scenes serialize a non-zero value.
    [SerializeField, Tooltip("Logical grid cell placed at this transform's origin. Hallway scenes use (2,2) so the walkable interior aligns with static art authored at interior (0,0). Premade JSON rooms use (0,0).")]
    Vector2Int cellOriginOffset = Vector2Int.zero;
}
