using System.Collections.Generic;
using Newtonsoft.Json;
using Syretec;
using UnityEngine;

/// <summary>
/// Turns a player-made room (a <see cref="UserRoomDocument"/>) into the room data the grid plays:
/// a copy of the document's room, so play never edits the catalog's document. A shell reached from
/// a lobby is re-identified per lobby, runs the room's scripted behavior and has its stairs armed to
/// lead back to the lobby (stairs are added at the grid's centre when the room has none); a preview
/// shell is the bare room under the preview's id, with no behavior.
/// </summary>
public static class UserRoomShellBuilder
{
    public const string ReturnStairsId = "user_room_return_stairs";
    public const string DefaultSceneName = "LionsLabyrinthHallway";

    /// <summary>The lobby's detached rooms for a user room: one shell, or none when the room is not in the catalog.</summary>
    public static List<RoomData> BuildShells(string userRoomId, string lobbySectionId)
    {
        var shells = new List<RoomData>();
        UserRoomDocument document = UserRoomCatalog.Get(userRoomId);
        RoomData shell = Copy(document?.room);
        if (shell == null)
        {
            Debug.LogError($"[UserRoomShellBuilder] User room '{userRoomId}' is not in the catalog; the lobby leads nowhere");
            return shells;
        }

        shell.roomId = lobbySectionId + "_" + userRoomId;   // distinct per lobby
        shell.behaviorId = ScriptedRoomBehavior.BehaviorIdFor(userRoomId);
        if (string.IsNullOrEmpty(shell.sceneName)) shell.sceneName = DefaultSceneName;
        ArmReturnStairs(shell, lobbySectionId);
        shells.Add(shell);
        return shells;
    }

    /// <summary>The room of a document being edited, as the preview shows it; null without a room.</summary>
    public static RoomData BuildPreviewShell(UserRoomDocument document, string previewRoomId)
    {
        RoomData shell = Copy(document?.room);
        if (shell == null) return null;
        shell.roomId = previewRoomId;
        shell.behaviorId = null;
        if (string.IsNullOrEmpty(shell.sceneName)) shell.sceneName = DefaultSceneName;
        return shell;
    }

    /// <summary>The room's first stairs (or new ones at the centre) lead back to the lobby.</summary>
    static void ArmReturnStairs(RoomData shell, string lobbySectionId)
    {
        RoomObject stairs = shell.objects.Find(o => o != null && o.type == "stairs");
        if (stairs == null)
        {
            int x = (shell.grid?.width ?? 1) / 2;
            int y = (shell.grid?.height ?? 1) / 2;
            shell.objects.Add(DetachedRoomLobbyBehavior.BuildStairs(ReturnStairsId, x, y, lobbySectionId));
            return;
        }
        stairs.enterable = true;
        stairs.leadsTo = lobbySectionId;
        if (string.IsNullOrEmpty(stairs.prefab)) stairs.prefab = "Shared/Stairs";
    }

    /// <summary>A deep copy with every list present.</summary>
    static RoomData Copy(RoomData room)
    {
        if (room == null) return null;
        RoomData copy = JsonConvert.DeserializeObject<RoomData>(JsonConvert.SerializeObject(room));
        copy.objects ??= new List<RoomObject>();
        copy.spawnPoints ??= new List<SpawnPoint>();
        if (copy.grid != null) copy.grid.blocked ??= new List<int[]>();
        return copy;
    }
}
