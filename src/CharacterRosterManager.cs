using System;
using System.Collections.Generic;
using System.Linq;
using Syretec.Dungeon.Save;

/// <summary>
/// Host-side owner of the persistent character roster (one entry per Le Havre
/// character, capped at <see cref="MaxCharacters"/>). SeedFromPlayers() populates it
/// from the connected players at dungeon start.
///
/// <para>An entry's <c>mostRecentPlayerId</c> names the player who last played as
/// that character. An entry is only held against other claimers while that player
/// is still connected and still playing that character; otherwise it is claimable.</para>
///
/// <para>No LLM dependency: pure data manager wrapping List&lt;DlcSavedCharacter&gt;
/// instances. Mutation comes from outside callers.</para>
/// </summary>
public class CharacterRosterManager
{
    public const int MaxCharacters = 8;

    private readonly List<DlcSavedCharacter> roster = new();

    /// <summary>
    /// Construct empty or seed from an existing roster (e.g. resuming a
    /// persisted run so reconnecting players keep their claims).
    /// Throws when the roster has more than <see cref="MaxCharacters"/> entries,
    /// as a defensive guard against a corrupted save.
    /// </summary>
    public CharacterRosterManager(IReadOnlyList<DlcSavedCharacter> initialRoster)
    {
        // A null roster yields an empty manager rather than throwing.
        if (initialRoster == null) return;
        foreach (var entry in initialRoster)
        {
            // Null entries are dropped and do not count toward the cap, so a save with eight real
            // entries plus nulls still loads.
            if (entry == null) continue;
            // Checked before adding, so the ninth non-null entry throws and the entries already
            // added stay in this half-built instance.
            if (roster.Count >= MaxCharacters)
                throw new ArgumentException(
                    $"initialRoster has more than {MaxCharacters} entries", nameof(initialRoster));
            roster.Add(entry);
        }
    }

    public IReadOnlyList<DlcSavedCharacter> Roster => roster;

    // ---- Host-side lifecycle ------------------------------------------

    /// <summary>
    /// Populate the roster from the connected players. Each player with a
    /// non-default Character becomes a roster entry with their
    /// mostRecentPlayerId pre-set to their connection id; a character already
    /// on the roster is claimed by that player instead.
    /// </summary>
    public void SeedFromPlayers(IReadOnlyDictionary<string, Player> players)
    {
        if (players == null) return;
        foreach (var kvp in players)
        {
            var p = kvp.Value;
            if (p == null) continue;
            // Players with no character chosen get no entry and claim nothing.
            if (p.Character == Syretec.CharacterId.None) continue;
            var characterId = p.Character.ToString();
            // Dictionary order decides who wins when two players share a character: the first adds
            // it, and a later one only claims it if the first is no longer holding it.
            if (FindByCharacterId(characterId) == null)
            {
                // Returns null without error once the roster is full, so players beyond the eighth
                // character are silently left off.
                AddNewCharacter(p.Id, characterId, p.Name);
            }
            else
            {
                // Restored-from-save path: a player rejoining this run with the
                // same character they had last session. Reclaim the existing
                // entry instead of leaving a stale `mostRecentPlayerId`
                // pointing at their old connection id.
                ClaimByCharacterId(p.Id, characterId, players);
            }
        }
    }

    public bool CanAddNewCharacter => roster.Count < MaxCharacters;

    // ---- Host-side queries --------------------------------------------

    /// <summary>
    /// Find the roster entry "held" by the given player connection id (i.e. their
    /// most-recently-played character), or null if none.
    /// </summary>
    public DlcSavedCharacter TryClaimByPlayerId(string playerId)
    {
        // Entries with a null or empty mostRecentPlayerId are never matched by an empty id.
        if (string.IsNullOrEmpty(playerId)) return null;
        // Returns the first match only; ReleaseEntriesHeldBy keeps at most one entry per player
        // after claims and adds, but a loaded roster may still hold duplicates.
        foreach (var entry in roster)
            if (entry.mostRecentPlayerId == playerId) return entry;
        return null;
    }

    public DlcSavedCharacter FindByCharacterId(string characterId)
    {
        if (string.IsNullOrEmpty(characterId)) return null;
        foreach (var entry in roster)
            if (string.Equals(entry.characterId, characterId, StringComparison.Ordinal))
                return entry;
        return null;
    }

    /// <summary>
    /// Claim the roster entry for a specific <paramref name="characterId"/>.
    /// Returns the entry on success, null if not found or held by a different
    /// connected player. Idle entries (whose <c>mostRecentPlayerId</c>
    /// points at a disconnected connection) are claimable by anyone.
    /// </summary>
    /// <param name="playerId">Claimer's connection id.</param>
    /// <param name="characterId">LeHavreCharacter string id.</param>
    /// <param name="connectedPlayers">
    /// Live host-side connection dictionary, used to determine whether the
    /// entry's current holder is actually still connected. If null, no entry
    /// is treated as held.
    /// </param>
    public DlcSavedCharacter ClaimByCharacterId(
        string playerId,
        string characterId,
        IReadOnlyDictionary<string, Player> connectedPlayers = null)
        => ClaimByCharacterId(playerId, characterId, connectedPlayers, out _);

    /// <summary>
    /// Variant that also surfaces the character ids of any entries the claimer
    /// just released (via <see cref="ReleaseEntriesHeldBy"/>). Same return
    /// + reject semantics as the 3-arg form; the release side effect is
    /// identical, just now observable to callers that need to react to it.
    /// </summary>
    /// <param name="playerId">Claimer's connection id.</param>
    /// <param name="characterId">LeHavreCharacter string id.</param>
    /// <param name="connectedPlayers">Live host-side connection dictionary.</param>
    /// <param name="releasedCharacterIds">
    /// Out: the characterIds whose <c>mostRecentPlayerId</c> was just cleared
    /// for this claimer (always empty on the reject paths). May be empty even
    /// on success if the claimer held no other entry.
    /// </param>
    public DlcSavedCharacter ClaimByCharacterId(
        string playerId,
        string characterId,
        IReadOnlyDictionary<string, Player> connectedPlayers,
        out IReadOnlyList<string> releasedCharacterIds)
    {
        releasedCharacterIds = Array.Empty<string>();
        // A null characterId is caught by FindByCharacterId returning null.
        if (string.IsNullOrEmpty(playerId)) return null;
        var entry = FindByCharacterId(characterId);
        if (entry == null) return null;

        if (IsActivelyHeldByOther(entry, playerId, connectedPlayers))
        {
            GameLogger.LogWarning("CharacterRosterManager",
                $"ClaimByCharacterId rejected: {characterId} held by connected player {entry.mostRecentPlayerId} (claimer={playerId})");
            return null;
        }

        // Reclaiming an entry the claimer already holds is a no-op apart from the release pass
        // below.
        entry.mostRecentPlayerId = playerId;
        // Release any OTHER entries the claimer was holding so a player can only
        // be registered as one character at a time. Without this, a player
        // rejoining with a different character than their original would leave
        // TWO entries pointing at their connection id.
        releasedCharacterIds = ReleaseEntriesHeldBy(playerId, exceptCharacterId: entry.characterId);
        return entry;
    }

    /// <summary>
    /// Preflight: would the host accept a claim from
    /// <paramref name="playerId"/> for <paramref name="characterId"/>?
    /// A character not yet on the roster is claimable while the roster has room.
    ///
    /// Matches <see cref="ClaimByCharacterId(string, string, IReadOnlyDictionary{string, Player})"/>'s
    /// "stale holder is fair game" semantics: an entry whose <c>mostRecentPlayerId</c>
    /// isn't currently in <paramref name="connectedPlayers"/> is claimable.
    /// </summary>
    public bool CanClaim(string playerId, string characterId,
        IReadOnlyDictionary<string, Player> connectedPlayers = null)
    {
        if (string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(characterId)) return false;
        var entry = FindByCharacterId(characterId);
        // Not checking for an empty characterId here is fine because it was rejected above; a full
        // roster makes every unlisted character unclaimable.
        if (entry == null) return CanAddNewCharacter;  // new entry — gated by MaxCharacters
        return !IsActivelyHeldByOther(entry, playerId, connectedPlayers);
    }

    /// <summary>
    /// Returns true when the entry has a non-empty <c>mostRecentPlayerId</c>,
    /// that player differs from <paramref name="claimerId"/>, and that player
    /// is present in <paramref name="connectedPlayers"/> as the character
    /// they're still playing as. If <paramref name="connectedPlayers"/> is null,
    /// the entry is not treated as held.
    /// </summary>
    private static bool IsActivelyHeldByOther(
        DlcSavedCharacter entry,
        string claimerId,
        IReadOnlyDictionary<string, Player> connectedPlayers)
    {
        // The claimer's own entry is never held against them, so re-claiming is always accepted.
        if (string.IsNullOrEmpty(entry.mostRecentPlayerId) || entry.mostRecentPlayerId == claimerId)
            return false;
        // A holder missing from the dictionary, or mapped to null, counts as disconnected.
        if (connectedPlayers == null
            || !connectedPlayers.TryGetValue(entry.mostRecentPlayerId, out var holderPlayer)
            || holderPlayer == null)
            return false;
        // If the player at that connectionId has changed character, treat the
        // original entry as idle, not held.
        return string.Equals(holderPlayer.Character.ToString(), entry.characterId, StringComparison.Ordinal);
    }

    /// <summary>
    /// For every roster entry currently attributed to <paramref name="playerId"/>
    /// (excluding <paramref name="exceptCharacterId"/>, which the caller is
    /// about to assign explicitly), set <c>mostRecentPlayerId</c> to null. Used
    /// after a successful claim/add to enforce one-player-one-character.
    /// Returns the list of characterIds that were released.
    /// </summary>
    private IReadOnlyList<string> ReleaseEntriesHeldBy(string playerId, string exceptCharacterId)
    {
        List<string> released = null;
        foreach (var entry in roster)
        {
            if (entry.mostRecentPlayerId != playerId) continue;
            if (string.Equals(entry.characterId, exceptCharacterId, StringComparison.Ordinal)) continue;
            // Only cleared, never removed, so the roster size and the MaxCharacters cap are
            // unaffected.
            entry.mostRecentPlayerId = null;
            (released ??= new List<string>()).Add(entry.characterId);
        }
        // No allocation on the typical no-release path; empty list is
        // clearer than null for callers that just want to enumerate.
        return released ?? (IReadOnlyList<string>)Array.Empty<string>();
    }

    /// <summary>Roster entries with no current <c>mostRecentPlayerId</c> (or whose
    /// player is no longer connected) — these are claimable.</summary>
    public IReadOnlyList<DlcSavedCharacter> GetUnclaimedCharacters(
        IReadOnlyDictionary<string, Player> connectedPlayers)
    {
        // With no connection data every entry is returned, matching IsActivelyHeldByOther's
        // treatment of a null dictionary; the copy keeps callers from mutating the roster.
        if (connectedPlayers == null) return roster.ToList();
        var result = new List<DlcSavedCharacter>();
        foreach (var entry in roster)
        {
            // Unlike IsActivelyHeldByOther, this does not check whether the connected holder
            // switched character, so such an entry is left out here even though a claim for it
            // would succeed.
            if (string.IsNullOrEmpty(entry.mostRecentPlayerId)
                || !connectedPlayers.ContainsKey(entry.mostRecentPlayerId))
            {
                result.Add(entry);
            }
        }
        return result;
    }

    /// <summary>
    /// Add a new roster entry for the given player. Caps at
    /// <see cref="MaxCharacters"/> — returns null when the roster is full.
    /// </summary>
    public DlcSavedCharacter AddNewCharacter(string playerId, string characterId, string playerName)
        => AddNewCharacter(playerId, characterId, playerName, out _);

    /// <summary>
    /// Variant that also surfaces the released-character ids. See the
    /// <see cref="ClaimByCharacterId(string, string, IReadOnlyDictionary{string, Player}, out IReadOnlyList{string})"/>
    /// overload for the semantics of <paramref name="releasedCharacterIds"/>.
    /// </summary>
    /// <param name="playerId">New character's owner connection id.</param>
    /// <param name="characterId">LeHavreCharacter string id (unique per player on this run).</param>
    /// <param name="playerName">Display name to persist alongside the new entry.</param>
    public DlcSavedCharacter AddNewCharacter(
        string playerId, string characterId, string playerName,
        out IReadOnlyList<string> releasedCharacterIds)
    {
        releasedCharacterIds = Array.Empty<string>();
        // The full-roster check runs before argument validation, so a full roster logs a warning
        // even for empty ids.
        if (!CanAddNewCharacter)
        {
            GameLogger.LogWarning("CharacterRosterManager",
                $"AddNewCharacter rejected: roster full ({roster.Count}/{MaxCharacters}) for {playerId}");
            return null;
        }
        if (string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(characterId)) return null;
        // Don't double-add the same character even if mostRecentPlayerId differs.
        foreach (var existing in roster)
        {
            // Rejects the duplicate instead of reassigning it; use ClaimByCharacterId to take over
            // an existing entry.
            if (string.Equals(existing.characterId, characterId, StringComparison.Ordinal))
            {
                GameLogger.LogWarning("CharacterRosterManager",
                    $"AddNewCharacter rejected: {characterId} already on roster (player={playerId})");
                return null;
            }
        }
        var entry = new DlcSavedCharacter
        {
            characterId = characterId,
            mostRecentPlayerId = playerId,
            playerName = playerName,
        };
        roster.Add(entry);
        // Runs after the add so the new entry becomes the player's only held character; any
        // previous one is released.
        releasedCharacterIds = ReleaseEntriesHeldBy(playerId, exceptCharacterId: characterId);
        return entry;
    }
}
