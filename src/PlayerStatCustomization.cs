/*
 * Holds a player's stat customization for one character and parses it from a dictionary. Parsing
 * keeps missing base stats as null and clamps the level to at least 1.
 */
using Syretec;
using System.Collections.Generic;

public class PlayerStatCustomization
{
  public CharacterStats BaseStats { get; set; }
  public bool Accepted { get; set; }

  /// <summary>Which character these base stats are for.</summary>
  public CharacterId Character { get; set; }

  /// <summary>Is this customization for the character in hand?</summary>
  public bool IsFor(CharacterId heldCharacter) => heldCharacter != CharacterId.None && Character == heldCharacter;

  /// <summary>The character's level; at least 1.</summary>
  public int Level { get; set; } = 1;
  public int AvailablePoints { get; set; }

  public int AbilityPoints { get; set; }

  public static PlayerStatCustomization ParseFromDictionary(Dictionary<string, object> dict)
  {
    // A null dictionary gives null, not an empty customization.
    if (dict == null)
      return null;

    CharacterStats baseStats = null;
    // Base stats stay null when the key is missing or its value is not a dictionary.
    if (dict.TryGetValue("baseStats", out object statsObj) && statsObj is Dictionary<string, object> statsDict)
      baseStats = CharacterStats.ParseFromDictionary(statsDict);

    // A missing level reads as 0; any level below 1 becomes 1, so -2 and 0 both give 1.
    int lv = dict.GetInt("level", 0);

    return new PlayerStatCustomization
    {
      BaseStats = baseStats,
      Accepted = dict.GetBool("accepted", false),
      Character = dict.GetEnum<CharacterId>("characterId", CharacterId.None),
      AvailablePoints = dict.GetInt("availablePoints", 0),
      AbilityPoints = dict.GetInt("abilityPoints", 0),
      Level = lv > 0 ? lv : 1
    };
  }
}
