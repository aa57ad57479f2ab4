using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Syretec.Dungeon;
using Syretec.Labyrinth;

/// <summary>
/// A lobby room with one staircase at its centre leading up to the first of a set of detached shell rooms. The
/// shells are built once and registered as runtime sections when the lobby is entered; the stairs travel to their
/// leadsTo section.
/// </summary>
public class DetachedRoomLobbyBehavior : IRoomBehavior
{
	public const string UpperStairsId = "lobby_upper_stairs";

	public delegate List<RoomData> DetachedRoomShellBuilder(string lobbySectionId);

	private readonly DetachedRoomShellBuilder buildShells;
	private List<RoomData> shells;
	private string lobbySectionId;

	public DetachedRoomLobbyBehavior(DetachedRoomShellBuilder buildShells)
	{
		this.buildShells = buildShells ?? throw new ArgumentNullException(nameof(buildShells));
	}

	/// <summary>Stairs pointing to the given section (catalog prefab, "Shared/Stairs" as fallback).</summary>
	public static RoomObject BuildStairs(string id, int x, int y, string leadsToSectionId)
	{
		ObjectTemplateCatalog.Instance.TryGetTemplate("stairs", out var stairsTemplate);
		return new RoomObject
		{
			id = id,
			type = "stairs",
			prefab = stairsTemplate?.prefab ?? "Shared/Stairs",
			pos = new[] { x, y },
			enterable = true,
			leadsTo = leadsToSectionId
		};
	}

	public void ConfigureRoom(RoomData roomData)
	{
		if (roomData?.grid == null) return;
		lobbySectionId = roomData.roomId;
		// Finding the stairs means this room was already decorated, so stairs and spawns are not
		// added twice; the lobby id is still refreshed.
		if (roomData.GetObject(UpperStairsId) != null) return; // already decorated

		roomData.objects ??= new List<RoomObject>();

		int x = roomData.grid.width / 2;
		int y = roomData.grid.height / 2;
		// Shells are built once per behavior and then reused, so their ids stay the same across
		// entries.
		shells ??= buildShells(roomData.roomId);
		// With no shells, the stairs lead to null.
		string upperSectionId = shells.Count > 0 ? shells[0].roomId : null;
		roomData.objects.Add(BuildStairs(UpperStairsId, x, y, upperSectionId));

		// Spawns on the eight cells around the stairs, so the arriving player does not land on them.
		var spawnPoints = new List<SpawnPoint>();
		for (int dx = -1; dx <= 1; dx++)
		for (int dy = -1; dy <= 1; dy++)
		{
		    // The centre cell is skipped, leaving eight spawn cells.
		    if (dx == 0 && dy == 0) continue;
			spawnPoints.Add(new SpawnPoint { x = x + dx, y = y + dy, facing = "S", group = "Center" });
		}
		HallwayCenterSpawns.Replace(roomData, spawnPoints);
		Debug.Log($"[DetachedRoomLobbyBehavior] Injected lobby stairs at ({x},{y}) -> '{upperSectionId}'");
	}

	/// <summary>
	/// Ensures the shell rooms exist as sections before travel.
	/// </summary>
	public System.Collections.IEnumerator OnRoomEnter(GridExplorationContext context)
	{
		RegisterDetachedSections(context?.Game?.DlcGameManager);
		yield break;
	}

	/// <summary>Registers each shell that is not yet a section (idempotent).</summary>
	public void RegisterDetachedSections(DlcGameManager dlcGM)
	{
		if (dlcGM?.DungeonLayout == null) { Debug.LogWarning($"[DetachedRoomLobbyBehavior] No dungeon layout; detached rooms not registered"); return; }
		// If the lobby is entered before ConfigureRoom, the shells are built with a null lobby id.
		shells ??= buildShells(lobbySectionId);
		foreach (var shell in shells) // each shell registered once, idempotently
			if (shell?.roomId != null && dlcGM.DungeonLayout.GetSection(shell.roomId) == null)
			{
				int seed = StableStringHash.Hash(shell.roomId);
				var grid = new Vector2Int(1000 + (seed & 255), 1000 + ((seed >> 8) & 255)); // off-grid: detached from the generated map
				dlcGM.RegisterRuntimeSection(new DungeonSection(shell.roomId, SectionType.HiddenPassage, grid),
				    new HallwayRoomResult(shell, new List<DoorVisualDescriptor>())); // doorless detached room
			}
	}

	public void OnPlayerSteppedOnTrigger(string playerId, string triggerId, GridExplorationContext context) { }
	public void OnInteractionResolved(string playerId, InteractionResult result, GridExplorationContext context) { }
	public void OnSkillCheckResolved(string playerId, string objectId, string actionId, Syretec.SkillCheckResult result, GridExplorationContext context) { }
	public void OnRoomExit(GridExplorationContext context) { }
}
