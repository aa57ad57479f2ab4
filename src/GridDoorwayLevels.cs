using System;
using System.Collections.Generic;
using Syretec.Dungeon;

/// <summary>
/// Doorway elevation helpers for a room's perimeter exits:
/// <list type="number">
/// <item><see cref="RaiseToLandings"/> sets every exit cell's level to its landing cell's level
/// (the in-room neighbour opposite the exit's side).</item>
/// <item><see cref="SideLiftLevels"/> / <see cref="SideLiftLevel"/> give, per side, the max positive
/// level of that side's exit cells.</item>
/// </list>
/// </summary>
public static class GridDoorwayLevels
{
	/// <summary>The side whose outer perimeter <paramref name="cell"/> sits on, checked in the
	/// order North, South, West, East (a corner cell takes the first match), or null for an
	/// interior cell.</summary>
	public static Direction? SideOf((int x, int y) cell, int width, int height)
	{
		// North is the top row (highest y); corners resolve North/South before West/East.
		if (cell.y == height - 1)
		{
			return Direction.North;
		}
		if (cell.y == 0)
		{
			return Direction.South;
		}
		if (cell.x == 0)
		{
			return Direction.West;
		}
		if (cell.x == width - 1)
		{
			return Direction.East;
		}
		return null;
	}

	/// <summary>The exit cell's landing cell - its neighbour in the <c>Opposite(side)</c>
	/// direction - or null when the cell is not on the perimeter.</summary>
	public static (int x, int y)? LandingOf((int x, int y) pad, int width, int height)
	{
		Direction? side = SideOf(pad, width, height);
		if (side == null)
		{
			return null;
		}
		(int x, int y) offset = DirectionHelper.ToOffset(DirectionHelper.Opposite(side.Value));
		return (pad.x + offset.x, pad.y + offset.y);
	}

	/// <summary>Entry-time pass over the room's own elevation cells: every exit cell takes its
	/// <see cref="LandingOf(ValueTuple{int,int},int,int)">landing cell</see>'s level (a level of 0
	/// removes the entry). The room's elevation is rewritten only when something changed.</summary>
	public static void RaiseToLandings(RoomData room)
	{
		if (room?.grid == null)
		{
			return;
		}

		Dictionary<(int x, int y), int> elevations = GridElevation.ParseCells(room.grid.elevation);
		bool changed = false;
		foreach ((int x, int y) pad in RoomObjectStateFactory.CollectExitCells(room))
		{
			(int x, int y)? landing = LandingOf(pad, room.grid.width, room.grid.height);
			if (landing == null)
			{
				continue;
			}
			// A landing with no entry reads as level 0.
			int padLevel = GridElevation.LevelAt(elevations, landing.Value);
			if (GridElevation.LevelAt(elevations, pad) == padLevel)
			{
				continue;
			}
			if (padLevel == 0)
			{
				// Level 0 is stored by absence, keeping the elevation list sparse.
				elevations.Remove(pad);
			}
			else
			{
				elevations[pad] = padLevel;
			}
			changed = true;
		}

		// Leaving the serialized elevation untouched when nothing changed avoids rewriting room
		// data needlessly.
		if (changed)
		{
			room.grid.elevation = GridElevation.ToCells(elevations);
		}
	}

	/// <summary>Per side of the perimeter, the max positive level of any exit cell found in
	/// <paramref name="elevations"/> for that side; a side with no such cell has no entry.</summary>
	public static Dictionary<Direction, int> SideLiftLevels(
		IReadOnlyDictionary<(int x, int y), int> elevations,
		IEnumerable<(int x, int y)> exitCells,
		int width,
		int height)
	{
		var sideLift = new Dictionary<Direction, int>();
		if (elevations == null || exitCells == null)
		{
			return sideLift;
		}

		foreach ((int x, int y) in exitCells)
		{
			Direction? side = SideOf((x, y), width, height);
			// Cells with level 0 or less, or no entry, never lift a side.
			if (side == null || !elevations.TryGetValue((x, y), out int level) || level <= 0)
			{
				continue;
			}
			if (!sideLift.TryGetValue(side.Value, out int current) || level > current)
			{
				sideLift[side.Value] = level;
			}
		}
		return sideLift;
	}

	/// <summary>The lift level of <paramref name="side"/> on <paramref name="logic"/>: the
	/// <see cref="SideLiftLevels"/> value over the cells on that side holding an exit object,
	/// or 0 when there is none or <paramref name="logic"/> is null.</summary>
	public static int SideLiftLevel(GridLogic logic, Direction side)
	{
		if (logic == null)
		{
			return 0;
		}
		var exitCells = new List<(int x, int y)>();
		for (int x = 0; x < logic.Width; x++)
		{
			for (int y = 0; y < logic.Height; y++)
			{
				if (SideOf((x, y), logic.Width, logic.Height) != side)
				{
					continue;
				}
				foreach (RoomObjectState state in logic.GetObjectsAt(x, y))
				{
					if (state.Type == "exit")
					{
						exitCells.Add((x, y));
						// One exit object is enough to mark the cell; break avoids adding the cell
						// twice.
						break;
					}
				}
			}
		}
		return SideLiftLevels(logic.Elevations, exitCells, logic.Width, logic.Height).TryGetValue(side, out int liftLevel)
			? liftLevel
			: 0;
	}
}
