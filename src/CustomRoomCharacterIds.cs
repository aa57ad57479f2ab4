using System;
using System.Collections.Generic;
using System.Linq;
using Syretec;

/// <summary>
/// The custom-room NPC whitelist: every CharacterId except the utility and hidden ones,
/// derived from the CharacterId enum rather than hand-filtered, so a character added to the
/// game updates this list automatically.
/// </summary>
public static class CustomRoomCharacterIds
{
    /// <summary>
    /// Computed once, at type initialization, from the enum and the two exclusion sets. Duplicate
    /// enum names come out as separate entries.
    /// </summary>
    private static readonly string[] Pickable = Enum.GetValues(typeof(CharacterId)).Cast<CharacterId>()
        .Where(id => !CharacterIdSets.Utility.Contains(id) && !CharacterIdSets.Hidden.Contains(id))
        .Select(id => id.ToString())
        .ToArray();

    /// <summary>
    /// Uses ordinal comparison, so an allowed id must match the enum name's exact casing.
    /// </summary>
    private static readonly HashSet<string> PickableSet = new HashSet<string>(Pickable, StringComparer.Ordinal);

    /// <summary>Every pickable character as a bare name.</summary>
    public static IReadOnlyList<string> Names() => Pickable;

    /// <summary>Whether <paramref name="characterId"/> is a bare-name entry in the pickable whitelist.</summary>
    public static bool Allows(string characterId) => characterId != null && PickableSet.Contains(characterId);
}
