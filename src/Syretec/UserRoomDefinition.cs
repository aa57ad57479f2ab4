namespace Syretec
{
    /// <summary>
    /// Player-facing metadata for a user room (distinct from room.json grid data).
    /// </summary>
    [System.Serializable]
    public class UserRoomDefinition
    {
        public string title;
        public string description;

        /// <summary>
        /// Defaults to 1 when the JSON has no minPlayers field.
        /// </summary>
        public int minPlayers = 1;
    }
}
