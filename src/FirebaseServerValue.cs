using System.Collections.Generic;

/// <summary>
/// Realtime Database server values: placeholders the server replaces with its own value when
/// the write is stored.
/// </summary>
public static class FirebaseServerValue
{
    /// <summary>
    /// {".sv": "timestamp"}: the server's time in milliseconds since the epoch. A fresh map on
    /// every read, so a write can never alter the placeholder another write uses.
    /// </summary>
    public static Dictionary<string, object> Timestamp =>
        new Dictionary<string, object> { { ".sv", "timestamp" } };
}
