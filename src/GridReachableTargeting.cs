using System.Collections.Generic;
using Syretec;

/// <summary>
/// Shared "which stand cells can start this aim, and which is each recipient's
/// nearest landable stand" geometry for the stepped targeting modes. A static
/// class - there is no state (every argument is per-call).
///
/// <para>Every stand query also filters <c>logic.IsExitCell</c> so an exit pad
/// never appears as a landable stand.</para>
/// </summary>
public static class GridReachableTargeting
{
	/// <summary>
	/// Every cell the caster can END a stepped aim's move on: its current
	/// footprint anchor first (not moving at all is always offered), then
	/// the <c>moveBudget</c>-BFS set from <see cref="GridLogic.GetReachableCellCosts"/>
	/// ranked by (cost asc, x asc, y asc), with exit cells left out.
	/// <paramref name="playerBlocksOccupancy"/> and <paramref name="hazardCells"/> are
	/// passed straight through to <see cref="GridLogic.GetReachableCellCosts"/>.
	/// </summary>
	public static List<(int x, int y)> StandCells(GridLogic logic, string actorId, int moveBudget, System.Func<string, bool> playerBlocksOccupancy = null, IReadOnlyCollection<(int x, int y)> hazardCells = null)
	{
		List<(int x, int y)> stands = new List<(int x, int y)>();
		if (logic == null)
		{
			return stands;
		}

		(int actorX, int actorY, string areaId)? player = logic.GetPlayerPosition(actorId);
		if (!player.HasValue)
		{
			return stands;
		}

		// The anchor is always first, so NearestStandCellToAim prefers not moving when that
		// already works.
		stands.Add((player.Value.actorX, player.Value.actorY));
		if (moveBudget <= 0)
		{
			return stands;
		}

		// The BFS result can contain the anchor itself; it is skipped below so it is never listed
		// twice.
		Dictionary<(int x, int y), int> reachable = logic.GetReachableCellCosts(player.Value.actorX, player.Value.actorY, moveBudget, actorId, hazardCells, playerBlocksOccupancy);
		// Skip the actor's own anchor (already added first) and any exit cell.
		var entries = new List<KeyValuePair<(int x, int y), int>>(reachable.Count);
		foreach (KeyValuePair<(int x, int y), int> entry in reachable)
		{
			if (entry.Key.x == player.Value.actorX && entry.Key.y == player.Value.actorY)
			{
				continue;
			}

			if (logic.IsExitCell(entry.Key.x, entry.Key.y))
			{
				continue;
			}

			entries.Add(entry);
		}

		// The x then y tiebreak makes the order deterministic when costs tie, whatever order the
		// dictionary enumerates in.
		entries.Sort((a, b) =>
		{
			int costCompare = a.Value.CompareTo(b.Value);
			if (costCompare != 0)
			{
				return costCompare;
			}

			int xCompare = a.Key.x.CompareTo(b.Key.x);
			return xCompare != 0 ? xCompare : a.Key.y.CompareTo(b.Key.y);
		});

		foreach (KeyValuePair<(int x, int y), int> entry in entries)
		{
			stands.Add(entry.Key);
		}

		return stands;
	}

	/// <summary>
	/// Whether <paramref name="action"/> fired FROM a footprint anchored at
	/// (<paramref name="standX"/>,<paramref name="standY"/>) can land on
	/// <paramref name="recipientId"/> right now, using the recipient's live footprint.
	///
	/// <para>Blast format (<c>gridRange</c> &lt;= 0): any recipient cell inside the action's
	/// <see cref="GridActionResolver.FootprintCells"/> from the stand. Ranged format
	/// (<c>gridRange</c> &gt; 0): any recipient cell that
	/// <see cref="GridRangeShapes.IsAimableFrom"/> accepts from the stand.</para>
	/// </summary>
	public static bool CanAimFrom(ActionDefinition action, GridLogic logic, string actorId, int standX, int standY, string recipientId)
	{
		if (action == null || logic == null || string.IsNullOrEmpty(actorId) || string.IsNullOrEmpty(recipientId))
		{
			return false;
		}

		// Self-targeting always lands, before any footprint or range check.
		if (recipientId == actorId)
		{
			return true;
		}

		List<(int x, int y)> recipientCells = logic.GetEntityCells(recipientId);
		if (recipientCells.Count == 0)
		{
			// No live footprint left to aim at.
			return false;
		}

		(int width, int height) = logic.GetEntityFootprint(actorId);
		// Blast actions are centred on the stand itself, hence the stand passed as both origin and
		// aim point.
		if (action.gridRange <= 0)
		{
			// Uses the actor's current footprint size even for a hypothetical stand cell.
			var stoodCells = GridActionResolver.FootprintCells(action, standX, standY, standX, standY, logic.Width, logic.Height, width, height);
			foreach ((int x, int y) in recipientCells)
			{
				if (stoodCells.Contains((x, y)))
				{
					return true;
				}
			}

			return false;
		}

		foreach ((int x, int y) in recipientCells)
		{
			if (GridRangeShapes.IsAimableFrom(action, logic, standX, standY, width, height, x, y))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Convenience: <see cref="CanAimFrom"/> against the actor's own CURRENT footprint anchor.
	/// </summary>
	public static bool CanAimNow(ActionDefinition action, GridLogic logic, string actorId, string recipientId)
	{
		(int actorX, int actorY, string areaId)? player = logic?.GetPlayerPosition(actorId);
		if (!player.HasValue)
		{
			return false;
		}

		return CanAimFrom(action, logic, actorId, player.Value.actorX, player.Value.actorY, recipientId);
	}

	/// <summary>
	/// First stand cell in <paramref name="standCells"/>'s order from which <see cref="CanAimFrom"/>
	/// can land on <paramref name="recipientId"/>, or null when none can.
	/// </summary>
	public static (int x, int y)? NearestStandCellToAim(ActionDefinition action, GridLogic logic, string actorId, IReadOnlyList<(int x, int y)> standCells, string recipientId)
	{
		if (standCells == null)
		{
			return null;
		}

		foreach ((int x, int y) in standCells)
		{
			if (CanAimFrom(action, logic, actorId, x, y, recipientId))
			{
				return (x, y);
			}
		}

		return null;
	}

	/// <summary>
	/// Memoizing facade over <see cref="NearestStandCellToAim"/> for a fixed
	/// <paramref name="standCells"/> list. <c>CanLand</c> wraps
	/// <see cref="Landability.StandCellFor"/> != null. Key = the ActionDefinition
	/// instance + the recipient id.
	/// </summary>
	public static Landability LandabilityProbe(GridLogic logic, string actorId, IReadOnlyList<(int x, int y)> standCells)
	{
		return new Landability(logic, actorId, standCells);
	}

	/// <summary>Memoized landability (see <see cref="LandabilityProbe"/>).</summary>
	public sealed class Landability
	{
		private readonly GridLogic logic;
		private readonly string actorId;
		private readonly IReadOnlyList<(int x, int y)> standCells;
		/// <summary>
		/// The key uses the ActionDefinition reference, so two equal-looking definitions are cached
		/// separately. Results are never invalidated, so a probe is only valid while the grid and
		/// stand list stay unchanged.
		/// </summary>
		private readonly Dictionary<(ActionDefinition, string), (int x, int y)?> memo
			= new Dictionary<(ActionDefinition, string), (int x, int y)?>();

		public Landability(GridLogic logic, string actorId, IReadOnlyList<(int x, int y)> standCells)
		{
			this.logic = logic;
			this.actorId = actorId;
			this.standCells = standCells;
			// A null recipient is never landable and is not cached.
			CanLand = (action, recipient) => recipient != null && StandCellFor(action, recipient.Id).HasValue;
		}

		/// <summary>
		/// "This recipient is landable from at least one stand cell" - a delegate
		/// so callers can capture and invoke it with a runtime argument.
		/// </summary>
		public System.Func<ActionDefinition, CombatantModel, bool> CanLand { get; }

		/// <summary>Memoized <see cref="GridReachableTargeting.NearestStandCellToAim"/>.</summary>
		public (int x, int y)? StandCellFor(ActionDefinition action, string recipientId)
		{
			var key = (action, recipientId);
			if (memo.TryGetValue(key, out (int x, int y)? cached))
			{
				return cached;
			}

			(int x, int y)? stand = GridReachableTargeting.NearestStandCellToAim(action, logic, actorId, standCells, recipientId);
			memo[key] = stand;
			return stand;
		}
	}
}
