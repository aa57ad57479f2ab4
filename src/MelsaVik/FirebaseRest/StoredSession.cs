namespace MelsaVik.FirebaseRest
{
    /// <summary>A persisted Firebase session: enough to resume silent authentication after a restart.</summary>
    public sealed class StoredSession
    {
        public string RefreshToken { get; set; }
        public string UserId { get; set; }
    }
}
