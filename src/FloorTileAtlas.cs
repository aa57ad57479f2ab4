/*
 * Maps a floor tile variant index to its cell in a 4 by 4 atlas, and to the UV scale and offset
 * that select that cell on a material.
 */
using UnityEngine;

/// <summary>Layout of the floor tile variants in a square atlas.</summary>
public static class FloorTileAtlas
{
    public const int Columns = 4;
    public const int Rows = 4;
    public const int VariantCount = 8;
    public const float CellSize = 0.25f;

    public static void GetCell(int variantIndex, out int column, out int row)
    {
        // Index 6 gives column 2 and row 1, so GetOffset returns (0.5, 0.25).
        column = variantIndex % Columns;
        row = variantIndex / Columns;
    }

    public static Vector2 GetScale()
    {
        return new Vector2(CellSize, CellSize);
    }

    public static Vector2 GetOffset(int variantIndex)
    {
        GetCell(variantIndex, out int column, out int row);
        return new Vector2(column * CellSize, row * CellSize);
    }
}
