using System;
using System.Collections.Generic;
using UnityEngine;
using Syretec.Dungeon;
using Syretec.Labyrinth;

/// <summary>
/// Builds + registers a hand-built detached section: a 12×9 border-ring-walled room with a return portal and
/// placed NPCs with one hand-built line each, no generated content. Spawns are a narrow zone inside the walls.
/// </summary>
public static class DetachedRoomBuilder
{
	public const int RoomWidth = 12;
	public const int RoomHeight = 9;
	public const string ReturnPortalId = "detached_return_portal";

	/// <summary>The player's arrival cell in a detached section, next to the return portal.</summary>
	public static (int x, int y) ArrivalCell => (6, 6);

	public class DetachedNpc
	{
		public string CharacterId;
		public string Line; // hand-built single line for the NPC's dialogue
	}

	/// <summary>
	/// Registers the detached section, its return portal and one-line NPCs, and returns the arrival cell — or
	/// returns null if the layout/ids are missing.
	/// </summary>
	public static (int x, int y)? BuildAndRegister(
		DlcGameManager dlcGM, GridDialogueManager dialogueManager, string sectionId, string returnSectionId, List<DetachedNpc> npcs)
	{
		if (dlcGM?.DungeonLayout == null || string.IsNullOrEmpty(sectionId) || string.IsNullOrEmpty(returnSectionId))
		{
			Debug.LogWarning($"[DetachedRoomBuilder] Missing dlc manager/section ids; cannot build");
			return null;
		}
		// The return portal sits in the interior, inside the border ring.
		const int returnX = 6;
		// The return portal is on the bottom interior row, y 7, just inside the wall at y 8, one
		// row below the arrival cell (6,6).
		const int returnY = 7;
		var arrival = ArrivalCell;
		var objects = new List<RoomObject> { BuildReturnPortal(returnX, returnY, returnSectionId) };
		PlaceNpcs(objects, dialogueManager, sectionId, npcs);

		var roomData = new RoomData {
			roomId = sectionId,
			sceneName = "LionsLabyrinthHallway",
			grid = new GridDimensions { width = RoomWidth, height = RoomHeight, blocked = BuildBorderRing() },
			objects = objects,
			spawnPoints = BuildSpawnPoints(arrival)
		};
		int seed = StableStringHash.Hash(sectionId);
		// The hash places each section at a grid cell in 1000..1255 on both axes, far from
		// generated sections; two ids can still land on the same cell.
		var section = new DungeonSection(sectionId, SectionType.HiddenPassage, new Vector2Int(1000 + (seed & 255), 1000 + ((seed >> 8) & 255)));
		// No generated doors (empty list).
		dlcGM.RegisterRuntimeSection(section, new HallwayRoomResult(roomData, new List<DoorVisualDescriptor>()));
		// The count assumes every object after the portal is an NPC.
		Debug.Log($"[DetachedRoomBuilder] Built detached room '{sectionId}' with {(objects.Count - 1)} NPC(s), return -> '{returnSectionId}'");
		return arrival;
	}

	private static RoomObject BuildReturnPortal(int x, int y, string returnSectionId)
	{
		ObjectTemplateCatalog.Instance.TryGetTemplate("portal", out var portalTemplate);
		return new RoomObject
		{
			id = ReturnPortalId,
			type = "portal",
			prefab = portalTemplate != null ? portalTemplate.prefab : null,
			pos = new[] { x, y },
			enterable = true,
			leadsTo = returnSectionId
		};
	}

	private static void PlaceNpcs(List<RoomObject> objects, GridDialogueManager dialogueManager, string sectionId, List<DetachedNpc> npcs)
	{
		if (npcs == null) return;
		// At most five NPCs are placed; extra ones are dropped.
		var spots = new[] { (6, 2), (3, 3), (8, 3), (2, 4), (9, 4) }; // away from the return portal (6,7)
		int i = 0;
		foreach (var npc in npcs)
		{
			// A null entry stops placement of all later NPCs rather than skipping just that one.
			if (npc == null) break;
			if (i >= spots.Length) break;
			// An unknown character is skipped without using up a spot, so the next NPC takes it
			// and its index.
			if (!Enum.TryParse<Syretec.CharacterId>(npc.CharacterId, out _))
				{ Debug.LogWarning($"[DetachedRoomBuilder] Unknown characterId '{npc?.CharacterId}'; skipping NPC"); continue; }
			string npcId = $"detached_npc_{sectionId}_{i}";
			string dialogueId = npcId + "_dialogue";
			dialogueManager?.RegisterRuntimeDialogue(DialogueData.ForAiPlacedNpc(dialogueId, npcId, npc.CharacterId, npc.Line));
			objects.Add(new RoomObject
			{ id = npcId, type = "npc", characterId = npc.CharacterId, pos = new[] { spots[i].Item1, spots[i].Item2 }, facing = "S",
				dialogueId = dialogueId, actions = new List<RoomObjectAction> { new RoomObjectAction { id = "talk", focus = false } } });
			i++;
		}
	}

	// The outer ring of cells, blocked as walls.
	private static List<int[]> BuildBorderRing()
	{
		var blocked = new List<int[]>();
		// Rows 0 and 8 are the top and bottom walls, hard-coded for a height of 9.
		for (int x = 0; x < RoomWidth; x++) { blocked.Add(new[] { x, 0 }); blocked.Add(new[] { x, 8 }); }
		// Columns 0 and 11 cover only y 1..7, so the corners are not added twice.
		for (int y = 1; y < 8; y++) { blocked.Add(new[] { 0, y }); blocked.Add(new[] { 11, y }); }
		return blocked;
	}

	/// <summary>A narrow arrival strip, 5 wide and 2 tall, ending on the arrival cell (x 4..8, y 5..6 around
	/// (6,6)); cells outside the interior are skipped.</summary>
	private static List<SpawnPoint> BuildSpawnPoints((int x, int y) around)
	{
		var points = new List<SpawnPoint>();
		for (int dx = -2; dx <= 2; dx++) // 5 wide
			for (int dy = -1; dy <= 0; dy++) // 2 tall
			{
				int x = around.x + dx;
				int y = around.y + dy;
				// Only interior cells are kept; with the arrival at (6,6) all ten cells qualify.
				if (x > 0 && x < RoomWidth - 1 && y > 0 && y < RoomHeight - 1)
					points.Add(new SpawnPoint { x = x, y = y, facing = "N", group = "Center" });
			}
		return points;
	}
}
