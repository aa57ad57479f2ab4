using System.Collections.Generic;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Client-side tracker for skill checks that have been accepted but not yet
    /// resolved. Keyed by "{roomId}:{objectId}:{actionId}".
    /// One in-flight check per object-action pair on each client.
    /// </summary>
    public class SkillCheckInFlightTracker
    {
        private readonly HashSet<string> inFlight = new HashSet<string>();

        public bool IsInFlight(string roomId, string objectId, string actionId)
        {
            return inFlight.Contains(Key(roomId, objectId, actionId));
        }

        public bool HasAnyInFlight()
        {
            return inFlight.Count > 0;
        }

        /// <returns>
        /// True if the key was newly added (caller owns the check). False if it was
        /// already in flight.
        /// </returns>
        public bool AcquireInFlight(string roomId, string objectId, string actionId)
        {
            return inFlight.Add(Key(roomId, objectId, actionId));
        }

        public void ReleaseInFlight(string roomId, string objectId, string actionId)
        {
            // Releasing a key that is absent does nothing, so a double release is harmless.
            inFlight.Remove(Key(roomId, objectId, actionId));
        }

        public void Clear()
        {
            inFlight.Clear();
        }

        private static string Key(string roomId, string objectId, string actionId)
        {
            // Ids that contain ':' can produce keys that collide.
            return $"{roomId}:{objectId}:{actionId}";
        }
    }
}
