using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;

namespace Syretec.Labyrinth
{
    /// <summary>
    /// A labyrinth room type's authored set dressing: the props its behavior does not place itself,
    /// kept as a JSON list of room objects in StreamingAssets/grid/dressing/&lt;behaviorId&gt;.json
    /// (object templates apply as in room files). A room type without a file has no dressing.
    /// </summary>
    public static class LabyrinthRoomDressing
    {
        public static string PathFor(string behaviorId) =>
            Path.Combine(Application.streamingAssetsPath, "grid", "dressing", behaviorId + ".json");

        /// <summary>The dressing for <paramref name="behaviorId"/>; null when there is none or it cannot be read.</summary>
        public static List<RoomObject> Load(string behaviorId)
        {
            if (string.IsNullOrEmpty(behaviorId)) return null;
            string path = PathFor(behaviorId);
            if (!File.Exists(path)) return null;

            List<RoomObject> objects;
            try
            {
                var settings = new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Ignore };
                settings.Converters.Add(new StringEnumConverter());
                objects = JsonConvert.DeserializeObject<List<RoomObject>>(File.ReadAllText(path), settings);
            }
            catch (JsonException e)
            {
                Debug.LogError($"[LabyrinthRoomDressing] '{path}' is unreadable: {e.Message}");
                return null;
            }
            if (objects == null) return null;

            RoomDataLoader.ApplyObjectTemplates(new RoomData { objects = objects });
            return objects;
        }

        /// <summary>
        /// Adds the room type's dressing to <paramref name="room"/>. A piece is skipped when its id is
        /// already in the room, or when any cell it covers is outside the grid, blocked, a spawn point
        /// or taken by another object, so dressing never walls off what the behavior set up.
        /// </summary>
        public static void Apply(RoomData room)
        {
            if (room == null) return;
            List<RoomObject> dressing = Load(room.behaviorId);
            if (dressing == null || dressing.Count == 0) return;

            room.objects ??= new List<RoomObject>();
            var ids = new HashSet<string>();
            var taken = new HashSet<(int, int)>();
            foreach (var o in room.objects)
            {
                if (o == null) continue;
                if (!string.IsNullOrEmpty(o.id)) ids.Add(o.id);
                if (o.pos != null && o.pos.Length >= 2) taken.UnionWith(GridLogic.ExpandMultiCellPositions(o.pos, o.size));
            }
            if (room.grid?.blocked != null)
            {
                foreach (var b in room.grid.blocked) if (b != null && b.Length >= 2) taken.Add((b[0], b[1]));
            }
            if (room.spawnPoints != null)
            {
                foreach (var sp in room.spawnPoints) if (sp != null) taken.Add((sp.x, sp.y));
            }

            int width = room.grid?.width ?? 0;
            int height = room.grid?.height ?? 0;
            foreach (var piece in dressing)
            {
                if (piece == null || piece.pos == null || piece.pos.Length < 2) continue;
                if (!string.IsNullOrEmpty(piece.id) && ids.Contains(piece.id)) continue;
                var cells = GridLogic.ExpandMultiCellPositions(piece.pos, piece.size);
                bool fits = true;
                foreach (var (x, y) in cells)
                {
                    if (x < 0 || y < 0 || x >= width || y >= height || taken.Contains((x, y))) { fits = false; break; }
                }
                if (!fits) continue;

                room.objects.Add(piece);
                if (!string.IsNullOrEmpty(piece.id)) ids.Add(piece.id);
                taken.UnionWith(cells);
            }
        }
    }
}
