using System;
using System.Collections.Generic;
using Syretec.Dungeon.Save;

/// <summary>
/// Maps Save &amp; Quit resume positions (stored as character IDs) onto the grid's spawn-position
/// dictionary, which is keyed by spawn objectId. The spawn objectId and the characterId may
/// differ, so each spawn entry is resolved to its character first.
/// Returns the count so callers can tell whether a resume was actually honored.
/// </summary>
public static class GridResumePositionMapper
{
  /// <summary>
  /// Overrides each resolvable spawn entry whose character has a resume position.
  /// savedCharacters uses last-write-wins semantics: with duplicate saves for one
  /// characterId, the LAST entry is used.
  /// </summary>
  /// <returns>Number of spawn positions replaced by resume positions.</returns>
  public static int ApplyOverrides(
    IReadOnlyList<DlcSavedCharacter> savedCharacters,
    IDictionary<string, (int x, int y, string facing)> spawnPositions,
    Func<string, string> resolveCharacterId)
  {
    if (savedCharacters == null || spawnPositions == null || resolveCharacterId == null)
    {
      return 0;
    }

    Dictionary<string, DlcSavedCharacter> byCharacterId = new Dictionary<string, DlcSavedCharacter>();
    foreach (DlcSavedCharacter saved in savedCharacters)
    {
      if (saved != null && !string.IsNullOrEmpty(saved.characterId))
      {
        // Later entries overwrite earlier ones with the same characterId, which gives
        // last-write-wins.
        byCharacterId[saved.characterId] = saved;
      }
    }

    int overridden = 0;
    // Iterates over a snapshot of the keys because the loop writes into the dictionary.
    foreach (string objectId in new List<string>(spawnPositions.Keys))
    {
      string characterId = resolveCharacterId(objectId);
      // Spawns that resolve to an empty character ID, or to a character with no save, keep their
      // authored position.
      if (!string.IsNullOrEmpty(characterId) && byCharacterId.TryGetValue(characterId, out DlcSavedCharacter resume))
      {
        // A saved position with no facing defaults to "S".
        spawnPositions[objectId] = (resume.gridX, resume.gridY, resume.facing ?? "S");
        overridden++;
      }
    }

    return overridden;
  }
}
