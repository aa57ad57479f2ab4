using System.Collections;
using System.Collections.Generic;

/// <summary>
/// The ghost NPC used by custom items: places a ghost object on the room grid and plays
/// scripted lines spoken by it.
/// </summary>
public static class CustomItemGhostNpc
{
    /// <summary>The ghost's object id in the room.</summary>
    public const string ObjectId = "conjurer_ghost";

    /// <summary>
    /// Localization key for the ghost's speaker name, used by both dialogue players.
    /// </summary>
    public const string NameKey = "lions-labyrinth.customItem.ghost.name";
    public const Syretec.CharacterId Character = Syretec.CharacterId.Ghost;

    /// <summary>
    /// Puts the ghost down on the grid of a room, at the nearest open cell to the requested one.
    /// A room that already holds a <c>conjurer_ghost</c> object is left untouched.
    /// </summary>
    public static void EnsurePlaced(RoomData roomData, int gridX, int gridY, string facing)
    {
        // A null room is ignored; a room with a null objects list is dropped by the list overload.
        if (roomData == null) return;
        // Snap to the nearest open cell so the ghost never stands inside a wall or closed door.
        var (x, y) = GridInteriorCellClamp.NearestOpenCell(roomData, gridX, gridY);
        EnsurePlaced(roomData.objects, x, y, facing);
    }

    /// <summary>
    /// Adds the ghost NPC object to the given objects list, unless one with the ghost's id is
    /// already there. Nothing happens without a list or a facing.
    /// </summary>
    public static void EnsurePlaced(List<RoomObject> objects, int gridX, int gridY, string facing)
    {
        // Without a facing the ghost is not placed at all.
        if (objects == null || string.IsNullOrEmpty(facing)) return;
        foreach (RoomObject o in objects)
        {
            // Matching on the id keeps repeated calls from adding a second ghost.
            if (o?.id == ObjectId) return;
        }

        // The ghost is placed at the given cell as it is; snapping happens only in the room
        // overload.
        objects.Add(new RoomObject
        {
            id = ObjectId,
            type = "npc",
            characterId = Syretec.CharacterId.Ghost.ToString(),
            pos = new[] { gridX, gridY },
            facing = facing,
            baseStats = GhostStatBlock(),
        });
    }

    /// <summary>The ghost's base stats.</summary>
    static Dictionary<Syretec.CharacterStat, int> GhostStatBlock()
    {
        // A new dictionary per call, so placed ghosts never share a stat block.
        return new Dictionary<Syretec.CharacterStat, int>
        {
            { Syretec.CharacterStat.Health, 40 },
            { Syretec.CharacterStat.Strength, 6 },
            { Syretec.CharacterStat.Speed, 6 },
            { Syretec.CharacterStat.Wisdom, 9 },
            { Syretec.CharacterStat.Charisma, 6 },
        };
    }

    /// <summary>
    /// Plays localized line keys as the ghost's dialogue, focusing the camera on the ghost.
    /// </summary>
    public static IEnumerator PlayLineKeys(
        GridExplorationContext context,
        List<string> lineKeys,
        float delayPerLine = 0f)
    {
        // The focus position is resolved once, before the lines play, so a ghost that moves during
        // the dialogue is not followed.
        yield return ScriptedDialogueSequence.Play(
            lineKeys,
            context,
            NameKey,
            GridCameraController.ResolveRoomObjectFocusPosition(context, ObjectId),
            delayPerLine,
            speakerRoomObjectId: ObjectId,
            focusProfile: GridCameraController.FocusProfile.Dialogue);
    }

    /// <summary>
    /// Plays scripted lines as the ghost's dialogue, focusing the camera on the ghost.
    /// </summary>
    public static IEnumerator PlayLines(
        GridExplorationContext context,
        List<ScriptedLine> lines)
    {
        // Same as PlayLineKeys, but with no delay between lines.
        yield return ScriptedDialogueSequence.Play(
            lines,
            context,
            NameKey,
            GridCameraController.ResolveRoomObjectFocusPosition(context, ObjectId),
            0f,
            speakerRoomObjectId: ObjectId,
            focusProfile: GridCameraController.FocusProfile.Dialogue);
    }
}
