using System.Collections.Generic;

namespace Syretec.Labyrinth
{
    /// <summary>
    /// Replaces the "Center" spawn markers in a hallway's authored room data.
    ///
    /// When furnishing turns the center into a solid fixture, the markers there must go with it.
    /// </summary>
    public static class HallwayCenterSpawns
    {
        public static void Replace(RoomData room, IEnumerable<SpawnPoint> replacement)
        {
            if (room == null)
            {
                return;
            }
            // A null list is created first, so replacements can still be added.
            room.spawnPoints ??= new List<SpawnPoint>();
            // Only markers in group "Center" are removed; null entries are skipped and left in
            // place.
            room.spawnPoints.RemoveAll(sp => sp != null && sp.group == "Center");
            if (replacement != null)
            {
                // A null replacement just clears the center markers.
                room.spawnPoints.AddRange(replacement);
            }
        }
    }
}
