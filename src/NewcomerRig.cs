using System.Collections.Generic;
using System.Linq;
using Syretec;

public static class NewcomerRig
{
  /// <summary>
  /// The requested catalog id when it is selectable; otherwise a player-class rig drawn by
  /// <paramref name="spreadKey"/>, preferring rigs nobody has taken.
  /// </summary>
  public static string CatalogIdFor(string requested, string spreadKey, ICollection<CharacterId> taken)
  {
    IReadOnlyList<CombatantCatalogEntry> selectable = CombatantCatalog.GetSelectableCharacters();
    // A null or unlisted request falls through to a drawn rig.
    if (requested != null && selectable.Any(row => row.id == requested))
      return requested;

    List<CombatantCatalogEntry> rigs = selectable.Where(row => PlayerCharacterRegistry.IsPlayerClassRig(row.characterId)).ToList();
    List<CombatantCatalogEntry> free = rigs.Where(row => taken == null || taken.Contains(row.characterId) == false).ToList();
    // Rigs are shared only when every player-class rig is taken.
    List<CombatantCatalogEntry> pool = free.Count > 0 ? free : rigs;

    // The fixed id returned when no player-class rig is selectable.
    if (pool.Count == 0) return "Other";

    // Keyed by spreadKey, so clients drawing for the same key pick the same rig.
    return pool[GridDeterministicSelection.Index(pool.Count, new object[] { spreadKey })].id;
  }
}
