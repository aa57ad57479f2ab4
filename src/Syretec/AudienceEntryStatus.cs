namespace Syretec
{
    public static class AudienceEntryStatus
    {
        /// <summary>
        /// Wire values for an audience entry's state.
        /// </summary>
        public const string Waiting = "waiting";
        public const string Allowed = "allowed";
        public const string Removed = "removed";
    }
}
