namespace Syretec
{
    /// <summary>
    /// Loaded view of a .dbroom.json file (def + room).
    /// </summary>
    [System.Serializable]
    public class UserRoomDocument
    {
        public UserRoomDefinition def;
        public RoomData room;
        public RoomLogicData logic;

        /// <summary>
        /// Null when the document has no room; Serialize and SaveDraft reject such documents.
        /// </summary>
        public string RoomId
        {
            get { return room != null ? room.roomId : null; }
        }
    }
}
