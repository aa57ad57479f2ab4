/*
 * Turns one player's rest-vote node into three flags, treating a missing node, a missing key or a
 * null value as false.
 */
using System.Collections.Generic;

/// <summary>
/// Lightweight vote state parsed from games/.../submissions/restVotes snapshot.
/// </summary>
public class RestVoteSnapshot
{
    public bool VotedToNap;
    public bool VotedToCamp;
    public bool VotedToSleep;

    public static RestVoteSnapshot Parse(Dictionary<string, object> node)
    {
        return new RestVoteSnapshot
        {
            VotedToNap = ReadBool(node, "votedToNap"),
            VotedToCamp = ReadBool(node, "votedToCamp"),
            VotedToSleep = ReadBool(node, "votedToSleep")
        };
    }

    private static bool ReadBool(Dictionary<string, object> dict, string key)
    {
        if (dict == null || !dict.TryGetValue(key, out var v) || v == null)
            return false;
        if (v is bool b) return b;
        // Non-bool values are parsed from their string form without regard to case, so "True"
        // counts; anything else is false.
        return bool.TryParse(v.ToString(), out var parsed) && parsed;
    }
}
