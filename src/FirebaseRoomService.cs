using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Which player has claimed a character.
/// </summary>
public sealed class CharacterClaim {
    public string CharacterId { get; }
    public string ClaimedBy { get; }

    public CharacterClaim(string characterId, string claimedBy) {
        CharacterId = characterId;
        ClaimedBy = claimedBy;
    }

    public static CharacterClaim ParseFromDictionary(string characterId, Dictionary<string, object> dict) {
        // A missing dictionary, missing key or null value all yield a null ClaimedBy, meaning the
        // character is unclaimed.
        var claimedBy = dict != null && dict.TryGetValue("claimedBy", out var raw) && raw != null ? raw.ToString() : null;
        return new CharacterClaim(characterId, claimedBy);
    }
}

/// <summary>
/// A single thrown object as submitted by a player.
/// </summary>
public readonly struct ObjectThrowEntry {
    public string ThrowId { get; }
    public string Type { get; }
    public float AngleDeg { get; }
    public float Speed { get; }
    public bool Submitted { get; }

    public ObjectThrowEntry(string throwId, string type, float angleDeg, float speed, bool submitted) {
        ThrowId = throwId;
        Type = type;
        AngleDeg = angleDeg;
        Speed = speed;
        Submitted = submitted;
    }
}

/// <summary>
/// A single player's roll submission, with the web-app throw velocity and horizontal offset.
/// </summary>
public readonly struct RollSubmissionEntry {
    public string Key { get; }
    public Vector3 Velocity { get; }
    /// <summary>Web-app horizontal offset, normalized.</summary>
    public float XOffsetNormalized { get; }
    public bool Submitted { get; }

    public RollSubmissionEntry(string key, Vector3 velocity, float xOffsetNormalized, bool submitted) {
        Key = key;
        Velocity = velocity;
        XOffsetNormalized = xOffsetNormalized;
        Submitted = submitted;
    }

    /// <summary>
    /// Hydrates a Unity-side <see cref="PlayerRollState"/> from this snapshot entry
    /// so the existing roll-resolution code can run against host-authored data.
    /// </summary>
    public PlayerRollState ToPlayerRollState() => new PlayerRollState {
        WebAppVelocity = Velocity,
        WebAppXOffsetNormalized = XOffsetNormalized,
        Submitted = Submitted
    };
}

/// <summary>
/// The room's shared state: its open/closed state, the player cap and the banned players.
/// </summary>
public sealed class SharedState {
    /// <summary>The room state. Null when the field is absent.</summary>
    public string State { get; }
    public int? MaxPlayers { get; }
    public IReadOnlyCollection<string> BannedPlayers { get; }

    public SharedState(string state, int? maxPlayers, IReadOnlyCollection<string> bannedPlayers) {
        State = state;
        MaxPlayers = maxPlayers;
        // A null ban list becomes an empty set so IsBanned never has to null-check.
        BannedPlayers = bannedPlayers ?? new HashSet<string>();
    }

    public bool IsBanned(string playerId) =>
        !string.IsNullOrEmpty(playerId) && BannedPlayers.Contains(playerId);

    /// <summary>The no-data answer: nothing known, nothing banned, decide freely.</summary>
    public static readonly SharedState Empty = new SharedState(null, null, new HashSet<string>());
}
