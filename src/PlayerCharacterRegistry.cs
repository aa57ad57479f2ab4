using System;
using System.Linq;
using Syretec;

/// <summary>
/// Single source of truth for player characters available in the game.
/// </summary>
public static class PlayerCharacterRegistry
{
    /// <summary>
    /// Order matters: Offered keeps this order.
    /// </summary>
    public static readonly CharacterId[] PlayerCharacters = new[]
    {
        CharacterId.Ranger,
        CharacterId.Cleric,
        CharacterId.Tiefling,
        CharacterId.Wizard,
        CharacterId.Paladin,
        CharacterId.Rogue,
        CharacterId.Fighter,
        CharacterId.FighterGoblin,
        CharacterId.Witch,
        CharacterId.Wizard2,
        CharacterId.Bard,
        CharacterId.TabaxiShowman,
        CharacterId.RogueBandit,
        CharacterId.Eloil,
    };

    /// <summary>Whether <paramref name="rig"/> is one of the game's playable
    /// character classes.</summary>
    public static bool IsPlayerClassRig(CharacterId rig) =>
        Array.IndexOf(PlayerCharacters, rig) >= 0;

    private static CharacterId[] offered;
    private static int offeredForLoad;

    /// <summary>
    /// The classes a player is actually offered, in registry order: those
    /// that neither require an unlock nor are hidden from the picker.
    /// </summary>
    public static CharacterId[] Offered
    {
        get
        {
            int load = CombatantCatalog.Loads;
            if (offered == null || offeredForLoad != load)
            {
                offered = PlayerCharacters.Where(IsOffered).ToArray();
                offeredForLoad = load;
            }
            return offered;
        }
    }

    /// <summary>
    /// A character missing from the catalog is not offered.
    /// </summary>
    static bool IsOffered(CharacterId characterId)
    {
        CombatantCatalogEntry stats = CombatantCatalog.GetBaseStats(characterId.ToString(), true);
        return stats != null && !stats.requiresUnlock && !stats.pickerHidden;
    }
}
