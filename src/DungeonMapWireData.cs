using System.Collections.Generic;
using Syretec.Dungeon;

/// <summary>
/// Pure serializer for the dungeon map: per-section grid position, type, map
/// piece index and exits (destination, door flag and open flag, open checked on
/// either side), plus the current/start section ids, the grid extent and the
/// map-piece item ids. Hidden passages appear only once visited.
/// </summary>
public static class DungeonMapWireData
{
	/// <summary>The map payload for the running game, or null when there is no
	/// layout or no map-piece item in the pack.</summary>
	public static Dictionary<string, object> BuildForGame(DlcGameManager dlcGM)
	{
		if (dlcGM?.DungeonLayout == null)
		{
			return null;
		}

		IReadOnlyList<string> pieceItemIds = dlcGM.MapPieceItemIds;
		if (pieceItemIds == null || pieceItemIds.Count == 0)
		{
			return null;
		}

		return Build(
			dlcGM.DungeonLayout,
			dlcGM.SavedRoomObjectStatesSnapshot,
			dlcGM.CurrentSectionId,
			pieceItemIds);
	}

	public static Dictionary<string, object> Build(
		DungeonLayout layout,
		IReadOnlyDictionary<string, IReadOnlyDictionary<string, RoomObjectState>> savedRoomObjectStates,
		string currentSectionId,
		IReadOnlyList<string> pieceItemIds)
	{
		(int minX, int minY, int maxX, int maxY) = DungeonMapRegions.ComputeBounds(layout);
		var countable = new Dictionary<string, DungeonSection>();
		foreach (DungeonSection section in layout.Sections.Values)
		{
			// Sections without exits are not drawn.
			if (section.ExitCount == 0)
			{
				continue;
			}

			// Hidden passages count only once visited, so they never leak onto the map early.
			if (section.Type != SectionType.HiddenPassage || IsVisited(section.Id, savedRoomObjectStates, currentSectionId))
			{
				countable[section.Id] = section;
			}
		}

		var sections = new Dictionary<string, object>(countable.Count);
		foreach (DungeonSection section in countable.Values)
		{
			var exits = new List<object>();
			foreach (KeyValuePair<Direction, DungeonExit> exit in section.Exits)
			{
				// Exits to sections not drawn are dropped, hiding the way into an unvisited hidden
				// passage too.
				if (!countable.TryGetValue(exit.Value.TargetSectionId, out DungeonSection target))
				{
					continue;
				}

				var entry = new Dictionary<string, object>
				{
					{ "dir", exit.Key.ToString().ToLowerInvariant() },
					{ "to", exit.Value.TargetSectionId }
				};
				// A door set on either side makes the exit a door, so one-sided door definitions
				// still draw.
				DoorType dirFromSource = exit.Value.DoorType != DoorType.Open
					? exit.Value.DoorType
					: TargetDoorType(target, exit.Key);
				if (dirFromSource != DoorType.Open)
				{
					entry["door"] = true;
					// The door counts as open if the saved state on either side says so.
					if (IsDoorOpen(savedRoomObjectStates, section.Id, exit.Key)
						|| IsDoorOpen(savedRoomObjectStates, target.Id, DirectionHelper.Opposite(exit.Key)))
					{
						entry["open"] = true;
					}
				}

				exits.Add(entry);
			}

			sections[section.Id] = new Dictionary<string, object>
			{
				{ "pos", new List<object> { section.GridPosition.x, section.GridPosition.y } },
				{ "type", TypeString(section.Type) },
				{ "piece", DungeonMapRegions.PieceIndex(section.GridPosition, (minX, minY, maxX, maxY)) },
				{ "exits", exits }
			};
		}

		var items = new List<object>(pieceItemIds.Count);
		foreach (string itemId in pieceItemIds)
		{
			items.Add(itemId);
		}

		return new Dictionary<string, object>
		{
			{ "currentSectionId", currentSectionId },
			{ "startSectionId", layout.StartSectionId },
			{ "gridWidth", maxX + 1 },
			{ "gridHeight", maxY + 1 },
			{ "pieceItems", items },
			{ "sections", sections }
		};
	}

	// Visited = has saved object states or is the current section.
	private static bool IsVisited(
		string sectionId,
		IReadOnlyDictionary<string, IReadOnlyDictionary<string, RoomObjectState>> savedRoomObjectStates,
		string currentSectionId)
	{
		if (sectionId == currentSectionId)
		{
			return true;
		}

		return savedRoomObjectStates != null && savedRoomObjectStates.ContainsKey(sectionId);
	}

	// The target's door type on the inbound exit facing back (Open when it has none).
	private static DoorType TargetDoorType(DungeonSection target, Direction dirFromSource)
	{
		return target.Exits.TryGetValue(DirectionHelper.Opposite(dirFromSource), out DungeonExit inbound)
			? inbound.DoorType
			: DoorType.Open;
	}

	// Saved door state key: door_{dir}.
	private static bool IsDoorOpen(
		IReadOnlyDictionary<string, IReadOnlyDictionary<string, RoomObjectState>> savedRoomObjectStates,
		string sectionId,
		Direction dir)
	{
		if (savedRoomObjectStates == null
			|| !savedRoomObjectStates.TryGetValue(sectionId, out IReadOnlyDictionary<string, RoomObjectState> objectStates)
			|| objectStates == null)
		{
			return false;
		}

		return objectStates.TryGetValue($"door_{dir}", out RoomObjectState state)
			&& state != null
			&& state.IsOpen;
	}

	private static string TypeString(SectionType type)
	{
		switch (type)
		{
			case SectionType.Room: return "room";
			case SectionType.FinalRoom: return "finalRoom";
			case SectionType.HiddenPassage: return "hiddenPassage";
			default: return "hallway";
		}
	}
}
