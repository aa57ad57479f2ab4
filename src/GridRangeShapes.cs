using System;
using Syretec;
using Syretec.Dungeon;

/// <summary>
/// Shared "is this cell in the actor's aimable zone?" predicate. Each
/// shaped <see cref="ActionDefinition"/> (row / column / diagonal / star) and the
/// line-of-sight gate derive their aimable zone from this single geometry so the
/// action panel's target overlay and the click validation can't drift apart.
/// Pure static; any shape id it doesn't recognise is treated as "everywhere".
/// </summary>
public static class GridRangeShapes
{
	/// <summary>
	/// True iff (<paramref name="targetX"/>,<paramref name="targetY"/>) is within
	/// the footprint's range under <paramref name="shape"/>. Null/empty shape or
	/// unknown id -> everywhere in range (the element is a no-op).
	/// </summary>
	public static bool IsCellInRangeShape(string shape, int actorX, int actorY, int actorW, int actorH, int targetX, int targetY)
	{
		if (string.IsNullOrEmpty(shape))
		{
			return true;
		}

		// A zero or negative size is read as one cell, so a degenerate footprint still has an
		// anchor cell to measure from.
		int width = Math.Max(1, actorW);
		int height = Math.Max(1, actorH);

		// Clamp the target to the actor's footprint rect and measure the residual
		// offset from that closest edge cell; cells inside the rect are
		// the zero offset (0, 0), which every shape accepts.
		int relX = targetX < actorX ? targetX - actorX
			: targetX > actorX + width - 1 ? targetX - (actorX + width - 1) : 0;
		// Example: actor at (2,2) size 2x1, target (6,3): relX = 6-3 = 3, relY = 3-2 = 1, so only
		// "star"-free shapes like none of row/column/diagonal accept it.
		int relY = targetY < actorY ? targetY - actorY
			: targetY > actorY + height - 1 ? targetY - (actorY + height - 1) : 0;

		// Cells under the footprint itself pass every shape, including row and column.
		if (relX == 0 && relY == 0)
		{
			return true;
		}

		switch (shape)
		{
			case "orthogonal":
				return relX == 0 || relY == 0;
			case "row":
				return relY == 0;
			case "column":
				return relX == 0;
			case "diagonal":
				// Equal absolute offsets measured from the nearest footprint edge, so a large
				// actor's diagonals start at each corner, not at the anchor.
				return Math.Abs(relX) == Math.Abs(relY);
			case "star":
				return relX == 0 || relY == 0 || Math.Abs(relX) == Math.Abs(relY);
			default:
				// Unknown id is treated as everywhere - the element no-ops instead of blocking.
				return true;
		}
	}

	/// <summary>
	/// The line-of-sight gate: an action pays a line-of-sight check iff it is a
	/// ranged aim (<c>gridRange</c> &gt;= 2); melee and shorter actions skip it.
	/// </summary>
	public static bool RequiresLineOfSight(ActionDefinition action)
	{
		// A null action never requires sight; gridRange 1 is handled by melee reach instead.
		return action != null && action.gridRange >= 2;
	}

	/// <summary>
	/// Cell-to-cell sight from a footprint: true iff at least one actor cell has a
	/// clear line to the target. <paramref name="isHardBlocked"/> is the blocking
	/// predicate; null means nothing blocks.
	/// </summary>
	public static bool HasLineOfSightFromFootprint(Func<int, int, bool> isHardBlocked, int actorX, int actorY, int actorW, int actorH, int targetX, int targetY)
	{
		if (isHardBlocked == null)
		{
			return true;
		}

		int width = Math.Max(1, actorW);
		int height = Math.Max(1, actorH);
		// Any single clear source cell suffices; the loop stops at the first one.
		for (int dx = 0; dx < width; dx++)
		{
			for (int dy = 0; dy < height; dy++)
			{
				if (GridVisionMath.HasLineOfSight(actorX + dx, actorY + dy, targetX, targetY, isHardBlocked))
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Elevation-aware sight from a footprint: hard blocks + per-source-cell
	/// elevation apex (max(source, target) + 1).
	/// </summary>
	public static bool HasLineOfSightFromFootprint(GridLogic logic, int actorX, int actorY, int actorW, int actorH, int targetX, int targetY)
	{
		if (logic == null)
		{
			return true;
		}

		int targetLevel = logic.ElevationAt(targetX, targetY);
		int width = Math.Max(1, actorW);
		int height = Math.Max(1, actorH);
		for (int dx = 0; dx < width; dx++)
		{
			for (int dy = 0; dy < height; dy++)
			{
				int sx = actorX + dx;
				int sy = actorY + dy;
				// Example: source level 1, target level 3 gives apex 4, so only cells above level
				// 4 block along with hard blocks.
				int apex = Math.Max(logic.ElevationAt(sx, sy), targetLevel) + 1;
				if (GridVisionMath.HasLineOfSight(sx, sy, targetX, targetY,
					(x, y) => logic.IsHardBlocked(x, y) || logic.ElevationAt(x, y) > apex))
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Melee reach for a footprint: only gridRange == 1 actions are subject to it;
	/// everything else (or missing action/logic) passes.
	/// </summary>
	public static bool IsWithinMeleeReach(ActionDefinition action, GridLogic logic, int actorX, int actorY, int actorW, int actorH, int targetX, int targetY)
	{
		// Returns true, not false, when it does not apply, so IsAimableFrom can chain it as a
		// pass-through filter.
		if (action == null || logic == null || action.gridRange != 1)
		{
			return true;
		}

		return FootprintInMeleeReach(logic, actorX, actorY, actorW, actorH, targetX, targetY);
	}

	/// <summary>Some actor cell at Chebyshev distance &lt;= 1 whose elevation is within melee reach of the target.</summary>
	public static bool FootprintInMeleeReach(GridLogic logic, int actorX, int actorY, int actorW, int actorH, int targetX, int targetY)
	{
		// Unlike the other helpers, null logic means out of reach here.
		if (logic == null)
		{
			return false;
		}

		int targetLevel = logic.ElevationAt(targetX, targetY);
		int width = Math.Max(1, actorW);
		int height = Math.Max(1, actorH);
		for (int dx = 0; dx < width; dx++)
		{
			for (int dy = 0; dy < height; dy++)
			{
				int x = actorX + dx;
				int y = actorY + dy;
				// Chebyshev distance 1 includes diagonal neighbours.
				if (Math.Max(Math.Abs(x - targetX), Math.Abs(y - targetY)) <= 1
					&& GridElevation.IsWithinMeleeReach(logic.ElevationAt(x, y), targetLevel))
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Whether (<paramref name="targetX"/>,<paramref name="targetY"/>) is one of
	/// <paramref name="action"/>'s aimable cells right now. Same as <see
	/// cref="IsAimableFrom(ActionDefinition, GridLogic, int, int, int, int, int, int)"/>
	/// but reads the actor's current footprint anchor off <paramref name="logic"/>.
	/// </summary>
	public static bool IsAimableCell(ActionDefinition action, GridLogic logic, string actorId, int targetX, int targetY)
	{
		if (action == null || logic == null)
		{
			return false;
		}

		(int actorX, int actorY, string areaId)? player = logic.GetPlayerPosition(actorId);
		if (!player.HasValue)
		{
			return false;
		}

		(int width, int height) = logic.GetEntityFootprint(actorId);
		return IsAimableFrom(action, logic, player.Value.actorX, player.Value.actorY, width, height, targetX, targetY);
	}

	/// <summary>
	/// Whether (<paramref name="targetX"/>,<paramref name="targetY"/>) is aimable from
	/// an explicit footprint anchor (<paramref name="actorX"/>,<paramref name="actorY"/>)
	/// of actor size <paramref name="actorW"/> x <paramref name="actorH"/>: within range
	/// (<see cref="GridActionResolver.RectChebyshev"/>), inside the range shape
	/// (<see cref="IsCellInRangeShape"/>), within melee reach for melee actions and
	/// in line of sight for ranged ones.
	/// </summary>
	public static bool IsAimableFrom(ActionDefinition action, GridLogic logic, int actorX, int actorY, int actorW, int actorH, int targetX, int targetY)
	{
		if (action == null || logic == null)
		{
			return false;
		}

		int width = Math.Max(1, actorW);
		int height = Math.Max(1, actorH);
		// A negative gridRange is treated as 0, leaving only cells touching or under the
		// footprint.
		if (GridActionResolver.RectChebyshev(actorX, actorY, width, height, targetX, targetY) > Math.Max(0, action.gridRange))
		{
			return false;
		}

		if (!IsCellInRangeShape(action.gridRangeShape, actorX, actorY, width, height, targetX, targetY))
		{
			return false;
		}

		if (!IsWithinMeleeReach(action, logic, actorX, actorY, width, height, targetX, targetY))
		{
			return false;
		}

		// Order runs cheapest first: range, shape, melee reach, then the per-cell sight walk.
		return !RequiresLineOfSight(action) || HasLineOfSightFromFootprint(logic, actorX, actorY, width, height, targetX, targetY);
	}
}
