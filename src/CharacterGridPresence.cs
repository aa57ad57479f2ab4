using UnityEngine;

/// <summary>
/// Grid footprint and contact shadow spread of a character. Most characters are one
/// cell; selected big creatures occupy a fixed 2×1 footprint, and flyers keep a single
/// cell.
/// </summary>
public readonly struct CharacterGridPresence
{
    private CharacterGridPresence(
        int footprintWidth,
        int footprintHeight,
        float shadowWide,
        float shadowDeep,
        bool flies = false)
    {
        FootprintWidth = footprintWidth;
        FootprintHeight = footprintHeight;
        ShadowCellsWide = shadowWide;
        ShadowCellsDeep = shadowDeep;
        Flies = flies;
    }

    public int FootprintWidth { get; }
    public int FootprintHeight { get; }
    /// <summary>East-west diameter of the soft blob, in cells.</summary>
    public float ShadowCellsWide { get; }
    /// <summary>North–south diameter of the soft blob, in cells.</summary>
    public float ShadowCellsDeep { get; }
    /// <summary>Whether the character flies.</summary>
    public bool Flies { get; }

    /// <summary>
    /// Every footprint in For is 2×1 or 1×1, so only the 2×1 cases count here.
    /// </summary>
    public bool IsMultiCell => FootprintWidth > 1 || FootprintHeight > 1;
    /// <summary>
    /// Approximately is used so a float spread of exactly 1 is not treated as an override.
    /// </summary>
    public bool HasShadowOverride =>
        !Mathf.Approximately(ShadowCellsWide, 1f) || !Mathf.Approximately(ShadowCellsDeep, 1f);

    public static readonly CharacterGridPresence Default =
        new CharacterGridPresence(1, 1, 1f, 1f);
    /// <summary>
    /// Same size as Default; only the Flies flag differs.
    /// </summary>
    private static readonly CharacterGridPresence Flyer =
        new CharacterGridPresence(1, 1, 1f, 1f, flies: true);

    /// <summary>Footprint and shadow spread for one character.</summary>
    public static CharacterGridPresence For(Syretec.CharacterId characterId)
    {
        // Characters not listed get Default, one cell with a one-cell shadow.
        switch (characterId)
        {
            // 2 cells on the ground. Shadow is a wider soft blob than one cell.
            case Syretec.CharacterId.Bear:
                return new CharacterGridPresence(2, 1, shadowWide: 1.5f, shadowDeep: 1.5f);
            case Syretec.CharacterId.Troll:
                return new CharacterGridPresence(2, 1, shadowWide: 1.5f, shadowDeep: 1.5f);
            case Syretec.CharacterId.Wolf:
                // A long animal, so the blob reaches further east-west than north-south.
                return new CharacterGridPresence(2, 1, shadowWide: 2f, shadowDeep: 1.5f);
            case Syretec.CharacterId.SkeletonBoss:
                // Draws like Bear.
                return new CharacterGridPresence(2, 1, shadowWide: 1.5f, shadowDeep: 1.5f);

            // Rare / fantasy — naturally a bigger body, so a 2-cell form and a wider blob.
            case Syretec.CharacterId.TreeElemental: 
                // Roots make the silhouette a foot or so wider than its trunk.
                return new CharacterGridPresence(2, 1, shadowWide: 1.5f, shadowDeep: 1.5f);
            case Syretec.CharacterId.Minotaur:
                // A broad bull body and swinging axe: clearly a 2-cell form.
                return new CharacterGridPresence(2, 1, shadowWide: 1.5f, shadowDeep: 1.5f);
            case Syretec.CharacterId.RockElemental:
                // A bulky squat boulder body with outstretched arms: clearly a
                // 2-cell form.
                return new CharacterGridPresence(2, 1, shadowWide: 1.5f, shadowDeep: 1.5f);
            case Syretec.CharacterId.GiantBat:
                return Flyer;
            case Syretec.CharacterId.Imp:
                return Flyer;
            case Syretec.CharacterId.Ghost:
                return Flyer;

            default:
                return Default;
        }
    }

    public static CharacterGridPresence For(string characterName)
    {
        if (string.IsNullOrEmpty(characterName)) return Default;
        // Parsing is case-sensitive, and unknown or empty names fall back to Default instead of
        // throwing.
        if (!System.Enum.TryParse(characterName, out Syretec.CharacterId id)) return Default;
        return For(id);
    }

    /// <summary>
    /// Fills in the multi-cell footprint for a room object that has no size of its own.
    /// </summary>
    public static void ApplyFootprint(RoomObject roomObject)
    {
        // A size already set on the room object is never overwritten.
        if (roomObject == null || roomObject.size != null) return;
        CharacterGridPresence presence = For(roomObject.characterId);
        // Single-cell characters leave size null instead of writing {1, 1}.
        if (!presence.IsMultiCell) return;
        // Stored as width then height, e.g. Bear gives {2, 1}.
        roomObject.size = new int[] { presence.FootprintWidth, presence.FootprintHeight };
    }
}
