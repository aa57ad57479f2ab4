using System.Collections.Generic;

namespace MelsaVik.FirebaseRest
{
    /// <summary>
    /// Renames players in two places: the in-memory Player and the room doc
    /// via a BestEffort patch of each player's name.
    /// </summary>
    public static class RoomPlayerRename
    {
        public static void Rename(RoomService room, Player player, string newName)
        {
            RenameAll(room, new[] { player }, newName);
        }

        public static void RenameAll(RoomService room, IEnumerable<Player> players, string newName)
        {
            // A null or empty name changes no one, locally or remotely.
            if (string.IsNullOrEmpty(newName)) return;
            var updates = new System.Collections.Generic.Dictionary<string, object>();
            foreach (var p in players)
            {
                if (p == null || string.IsNullOrEmpty(p.Id)) continue;
                // The local name is set even when the room is null or disconnected and no patch is
                // sent.
                p.Name = newName;
                // One multi-path patch for all players; a duplicate Id just overwrites the same
                // key.
                updates["players/" + p.Id + "/playerName"] = newName;
            }
            if (updates.Count == 0 || room == null || !room.IsConnected) return;
            room.ApplyPatch(updates, WriteDelivery.BestEffort);
        }
    }
}
