using System.Collections.Generic;

/// <summary>
/// One resolved skill check, per (encounter, player). A check never runs twice for the
/// same key, whichever way it resolved: success latches the encounter state, failure
/// bars the perception target, and neither is waiting for a second attempt.
///
/// Keys are self-describing instead of one combined flag per encounter, so a failed
/// check cannot mask the party's success.
/// </summary>
public class GridSkillCheckMemory
{
    readonly HashSet<string> resolved = new HashSet<string>();

    public bool HasResolved(string key)
    {
        // A null or empty key is never resolved, and MarkResolved never stores one.
        return !string.IsNullOrEmpty(key) && resolved.Contains(key);
    }

    public void MarkResolved(string key)
    {
        if (string.IsNullOrEmpty(key))
            return;

        resolved.Add(key);
    }

    public void Clear()
    {
        resolved.Clear();
    }

    /// <summary>
    /// Drops every key matching the predicate so the check (and the encounter it gates)
    /// can be re-run. Used by the debug menu to replay encounters without restarting.
    /// </summary>
    public int Forget(System.Predicate<string> predicate)
    {
        // Returns how many keys were dropped; a null predicate drops none.
        return predicate == null ? 0 : resolved.RemoveWhere(predicate);
    }

    public IReadOnlyCollection<string> Snapshot()
    {
        // A copy, so later marks do not change a snapshot already handed out.
        return new List<string>(resolved);
    }

    public void Restore(IEnumerable<string> keys)
    {
        // Restore replaces rather than merges; a null key set leaves the memory empty.
        resolved.Clear();

        if (keys == null)
            return;

        foreach (var key in keys)
            if (!string.IsNullOrEmpty(key))
                resolved.Add(key);
    }

    public static string PerceptionKey(string roomId, string objectId, string playerId)
    {
        return $"perception:{roomId}:{objectId}:{playerId}";
    }

    // Action-level skill checks (gated figure actions). Separate namespace from perception so
    // a player's fail-forever perception target marker can never cross-resolve an action check.
    public static string ObjectActionKey(string roomId, string objectId, string actionId)
    {
        return $"objectAction:{roomId}:{objectId}:{actionId}";
    }

    public static string ActionSkillCheckKey(string roomId, string objectId, string actionId, string playerId)
    {
        return $"actionCheck:{roomId}:{objectId}:{actionId}:{playerId}";
    }

    /// <summary>
    /// Colon-separated wire form for a player action target. Mirrors the suffix of
    /// <see cref="ActionSkillCheckKey"/> so the authority-tick key, the popup's resolved
    /// record, and the executor's pendingActionCheck key all collapse into the single string
    /// the action button carries to the backend.
    /// </summary>
    public static string PlayerActionWireKey(string roomId, string objectId, string actionId)
    {
        return $"{roomId}:{objectId}:{actionId}";
    }

    // Dialogue-choice skill checks (authored DialoguePartySkillCheck on a chosen branch).
    // The party-level key (no player suffix) is the authored-once gate: rolled once per room
    // visit, exactly like the perception latch. The player-suffixed key is the resolved-once
    // memory for a single player's roll.
    public static string DialogueChoicePartyKey(string dialogueId, string nodeId, string choiceId)
    {
        return $"dialogueChoice:{dialogueId}:{nodeId}:{choiceId}";
    }

    public static string DialogueChoicePlayerKey(string dialogueId, string nodeId, string choiceId, string playerId)
    {
        // Starts with the party key, so a prefix match on the party key also covers every player's
        // key.
        return $"{DialogueChoicePartyKey(dialogueId, nodeId, choiceId)}:{playerId}";
    }

    // Authored set-piece NPCs: talking to one ushers it out of the room. Survives in the
    // skill-check memory so the late, asynchronous visual removal cannot be lost to a room
    // snapshot/reload in between.
    public static string DialogueNpcGoneKey(string npcObjectId)
    {
        return $"dialogueNpcGone:{npcObjectId}";
    }

    // Per-room variant, keyed by the room's scope (see RoomScopeId) so an NPC gone in one
    // room's scope does not vanish from another. Null or empty parts yield no key.
    public static string RoomNpcGoneKey(string roomScopeId, string npcObjectId)
    {
        // Returns null, and HasResolved and MarkResolved treat a null key as neither resolved nor
        // stored.
        if (string.IsNullOrEmpty(roomScopeId) || string.IsNullOrEmpty(npcObjectId))
            return null;

        return $"roomNpcGone:{roomScopeId}:{npcObjectId}";
    }

    // The key namespace a room's dialogue state lives under - its behavior id, or
    // its room id when it has none. Both sides of every dialogue key must come from here.
    public static string RoomScopeId(RoomData roomData)
    {
        if (!string.IsNullOrEmpty(roomData?.behaviorId))
            return roomData.behaviorId;
        return roomData?.roomId;
    }


    /// <summary>
    /// Parses an action skill-check memory key back into its parts. Used by the debug menu to
    /// reset one NPC without replaying the rest.
    /// </summary>
    public static bool TryParseActionSkillCheckKey(string key, out string roomId, out string objectId,
        out string actionId, out string playerId)
    {
        roomId = null;
        objectId = null;
        actionId = null;
        playerId = null;

        if (string.IsNullOrEmpty(key) || !key.StartsWith("actionCheck:", System.StringComparison.Ordinal))
            return false;

        // Any part containing a colon gives more than four parts and the parse fails.
        var parts = key.Substring("actionCheck:".Length).Split(':');
        if (parts.Length != 4)
            return false;

        roomId = parts[0];
        objectId = parts[1];
        actionId = parts[2];
        playerId = parts[3];
        return !string.IsNullOrEmpty(roomId) && !string.IsNullOrEmpty(objectId)
            && !string.IsNullOrEmpty(actionId) && !string.IsNullOrEmpty(playerId);
    }
}
