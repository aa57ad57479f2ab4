/*
 * Turns each user-made room in the catalog into a hallway-based room definition, walking the
 * entries in ordinal key order so the output order does not depend on catalog iteration order.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Builds <see cref="DungeonRoomDef"/>s from the user-made rooms in
    /// <see cref="UserRoomCatalog"/>, ordered by key.
    /// </summary>
    public static class UserRoomPool
    {
        public static List<DungeonRoomDef> ResolverDefs()
        {
            var defs = new List<DungeonRoomDef>();
            foreach (var pair in UserRoomCatalog.Rooms.OrderBy(p => p.Key, System.StringComparer.Ordinal))
            {
                var doc = pair.Value;
                // Entries with no document or no room are skipped, so the list can be shorter than
                // the catalog.
                if (doc?.room == null)
                    continue;

                // A missing def counts as 1 player, and values are pinned to 1..8: 0 becomes 1, 12
                // becomes 8.
                int minPlayers = Mathf.Clamp(doc.def?.minPlayers ?? 1, 1, 8);
                defs.Add(new DungeonRoomDef(
                    pair.Key,
                    "",
                    "LionsLabyrinthHallway",
                    hallwayBased: true,
                    minPlayers: minPlayers));
            }

            return defs;
        }
    }
}
