using System.Collections.Generic;
using MelsaVik.FirebaseRest;
using Syretec.Dungeon.Save;

/// <summary>
/// Publishes <see cref="CharacterRosterManager"/> state to the active
/// room under <c>characterRoster/{characterId}</c>.
/// Static so any caller with a roster reference and a RoomService can drive
/// publishing without owning lifecycle coupling.
/// </summary>
public static class CharacterRosterPublisher
{
    /// <summary>
    /// Builds the per-entry payload dictionary that ships to
    /// <c>characterRoster/{id}</c>. Public + static so unit tests can verify the
    /// exact wire format without standing up a full scene.
    /// </summary>
    public static Dictionary<string, object> BuildEntryPayload(DlcSavedCharacter entry)
    {
        // A null entry throws here; BuildFullRosterPatch filters nulls before calling this.
        return new Dictionary<string, object>
        {
            { "characterId",         entry.characterId },
            { "playerName",          entry.playerName },
            { "mostRecentPlayerId",  entry.mostRecentPlayerId },
        };
    }

    /// <summary>
    /// Sends every publishable entry to <c>characterRoster/{characterId}</c>
    /// in a single multi-node patch as a <see cref="WriteDelivery.BestEffort"/>
    /// write. Does nothing when the service is missing or disconnected, or
    /// when there is nothing to publish.
    /// </summary>
    public static void PublishFull(RoomService roomService, IReadOnlyList<DlcSavedCharacter> roster)
    {
        if (roomService == null || !roomService.IsConnected) return;
        var patch = BuildFullRosterPatch(roster);
        // Skips the write entirely so an empty roster never sends an empty patch.
        if (patch.Count == 0) return;
        // Best-effort delivery means a dropped write is not retried here; the next PublishFull
        // sends the whole roster again.
        roomService.ApplyPatch(patch, WriteDelivery.BestEffort);
    }

    /// <summary>
    /// Build the multi-node PATCH body that <see cref="PublishFull"/> would
    /// send. Public + static for test access — pure function returning
    /// <c>{ characterRoster/&lt;id&gt;: { characterId, playerName,
    /// mostRecentPlayerId } }</c> entries for every roster row that has a
    /// non-empty characterId, or an empty dictionary if the roster is null
    /// or has no publishable entries. Caller is responsible for the
    /// service-connected guard.
    /// </summary>
    public static Dictionary<string, object> BuildFullRosterPatch(IReadOnlyList<DlcSavedCharacter> roster)
    {
        var patch = new Dictionary<string, object>();
        if (roster == null) return patch;
        foreach (var entry in roster)
        {
            // Entries without a characterId are skipped because they would produce the bare path
            // "characterRoster/".
            if (entry == null || string.IsNullOrEmpty(entry.characterId)) continue;
            // Keyed by character, so duplicate characterIds collapse to the last entry's payload.
            patch["characterRoster/" + entry.characterId] = BuildEntryPayload(entry);
        }
        return patch;
    }
}
