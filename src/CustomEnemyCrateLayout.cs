using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An 8x2 footprint for up to 8 encounter creatures. Up to four sit on every other cell
/// of the top row; five through eight alternate between the front and top rows.
/// </summary>
public static class CustomEnemyCrateLayout
{
public const int Width = 8;
public const int Depth = 2;
public const int MaxCreatures = 8;
public const int SingleRowMax = 4;

/// <summary>
/// Centers the 8-wide footprint horizontally; the top row is at half the grid height, rounded down.
/// </summary>
public static (int x, int y) Origin(RoomData roomData) => (
roomData.grid.width / 2 - Width / 2,
roomData.grid.height / 2);

public static List<(int x, int y)> FootprintCells(RoomData roomData)
{
(int x, int y) = Origin(roomData);
var cells = new List<(int x, int y)>(Width * Depth);
for (int row = 0; row < Depth; row++)
for (int column = 0; column < Width; column++)
cells.Add((x + column, y + row));
return cells;
}

public static List<(int x, int y)> CreatureCells(RoomData roomData, int count)
{
// Counts outside 0..8 are clamped, so a negative count gives an empty list.
count = Mathf.Clamp(count, 0, MaxCreatures);
(int x, int topY) = Origin(roomData);
int frontY = topY + 1;
var cells = new List<(int x, int y)>(count);
if (count <= SingleRowMax)
{
// Every other cell is used: 3 creatures span 5 cells starting at x+1, giving x+1, x+3 and x+5.
int span = count == 0 ? 0 : count * 2 - 1;
int firstInRow = x + (Width - span) / 2;
for (int column = 0; column < count; column++)
cells.Add((firstInRow + column * 2, topY));
return cells;
}

// Five to eight creatures are packed side by side and centered. Even indexes go to the front row,
// so 5 creatures start at x+1.
int firstInFront = x + (Width - count) / 2;
for (int column = 0; column < count; column++)
cells.Add((firstInFront + column, column % 2 == 0 ? frontY : topY));
return cells;
}

/// <summary>Cell one step left of and below the footprint's origin, for Eloil.</summary>
public static (int x, int y) EloilCell(RoomData roomData)
{
(int x, int originY) = Origin(roomData);
// Diagonally outside the footprint, so Eloil never shares a cell with a creature.
return (x - 1, originY - 1);
}

/// <summary>Two rows in front of the footprint, nearest row first.</summary>
public static List<SpawnPoint> FrontSpawnPoints(RoomData roomData)
{
(int x, int originY) = Origin(roomData);
int frontInside = originY - 2;
var points = new List<SpawnPoint>();
for (int y = frontInside; y >= frontInside - 1; y--)
for (int localX = 1; localX <= Width - 2; localX++)
{
int gridX = x + localX;
// Skips the outer grid border and anything below row 1 so points stay on interior cells.
if (y < 1 || gridX < 1 || gridX >= roomData.grid.width - 1)
continue;
// The points leave out the end columns of the footprint, giving up to six points per row.
points.Add(new SpawnPoint { x = gridX, y = y, facing = "N", group = "Center" });
}
return points;
}
}
