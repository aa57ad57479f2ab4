/*
 * Models a player as a combatant, parsed from a server dictionary or merged from another snapshot.
 * Parsing fills identity fields with defaults for missing keys and takes combat stats from the
 * catalogue's base character. MergeIdentityFrom copies only identity fields into an existing
 * instance.
 */
using System;
using System.Collections.Generic;
using Syretec;

[Serializable]
public class Player : CombatantModel
{
  /// <summary>
  /// Reads and writes the inherited baseStats field.
  /// </summary>
  public CharacterStats Stats { get => baseStats; set => baseStats = value; }
  public int Score;
  public string DiceSkin;
  public string DiceStyle;
  public bool HasVoted;
  public string Vote;
  public bool startGame;
  public bool SkipIntro = false;
  /// <summary>
  /// long.MaxValue is also what parsing keeps when the dictionary has no joinTime.
  /// </summary>
  public long JoinTime = long.MaxValue;
  public bool Daggered = false;
  public bool finishedCustomization = false;
  public PlayerEquipment Equipment;
  public List<string> Tongues = new List<string>();

  public Player(string id, string name)
  {
    Id = id;
    Name = name;
    Score = 0;
    HasVoted = false;
    Vote = null;
    startGame = false;
    SkipIntro = false;
    JoinTime = long.MaxValue;
    Character = CharacterId.None;
  }

  public static Player ParseFromDictionary(Dictionary<string, object> playerDict, string backupId)
  {
    // Read first because the base character lookup below needs it.
    CharacterId character = playerDict.GetEnum<CharacterId>("characterId", CharacterId.None);
    // The constructor sets defaults, and the initializer then overwrites them with the
    // dictionary's values.
    var player = new Player(
        playerDict.GetString("playerId", backupId),
        playerDict.GetString("playerName", "Unknown"))
    {
      Score = playerDict.GetInt("score", 0),
      HasVoted = playerDict.GetBool("hasVoted", false),
      Vote = playerDict.GetString("vote", null),
      startGame = playerDict.GetBool("startGame", false),
      SkipIntro = playerDict.GetBool("skipIntro", false),
      DiceSkin = playerDict.GetString("diceSkin", null),
      DiceStyle = playerDict.GetString("diceStyle", null),
      JoinTime = playerDict.GetLong("joinTime", long.MaxValue),
      Daggered = playerDict.GetBool("daggered", false),
      Character = character
    };

    // Stats fall back to the catalogue's base character.
    CombatantModel baseCharacter = CombatantCatalog.GetBase(character == CharacterId.GameMaster ? CharacterId.None : character);
    if (player.finishedCustomization)
    {
      player.maxHp = baseCharacter.maxHp;
      player.hp = baseCharacter.hp;
      player.baseSpeed = baseCharacter.baseSpeed;
      player.strength = baseCharacter.strength;
      player.wisdom = baseCharacter.wisdom;
      player.charisma = baseCharacter.charisma;
      player.availableActions = baseCharacter.availableActions;
    }
    else
    {
      // Hit points and speed come from the dictionary when present, while strength, wisdom and
      // charisma always come from the base character.
      player.maxHp = playerDict.GetInt("maxHp", baseCharacter.maxHp);
      player.hp = playerDict.GetInt("hp", baseCharacter.hp);
      player.baseSpeed = playerDict.GetInt("baseSpeed", baseCharacter.baseSpeed);
      player.strength = baseCharacter.strength;
      player.wisdom = baseCharacter.wisdom;
      player.charisma = baseCharacter.charisma;
    }

    // Stats are replaced only when "stats" is itself a dictionary; otherwise they stay as the
    // constructor left them.
    if (playerDict.TryGetValue("stats", out object statsObj) && statsObj is Dictionary<string, object> statsDict)
      player.Stats = CharacterStats.ParseFromDictionary(statsDict);

    // Entries that are not strings are skipped.
    if (playerDict.TryGetValue("proficiencies", out object profObj) && profObj is List<object> profList)
    {
      foreach (object prof in profList)
        if (prof is string skill) player.AddSkillProficiency(skill);
    }

    // Duplicates are dropped with case-sensitive matching, keeping first-seen order; for example,
    // "Elvish", "Elvish", "elvish" gives "Elvish", "elvish".
    if (playerDict.TryGetValue("tongues", out object tonguesObj) && tonguesObj is List<object> tonguesList)
    {
      foreach (object tongue in tonguesList)
        if (tongue is string language && player.Tongues.Contains(language) == false) player.Tongues.Add(language);
    }

    return player;
  }

  /// <summary>
  /// Copies only the live portion of a server snapshot, preserving this client's local game role.
  /// </summary>
  public void MergeIdentityFrom(Player other, IReadOnlyCollection<string> preservedSkillGrants = null)
  {
    // A null snapshot leaves this player unchanged.
    if (other == null) return;

    // Daggered, stats, hit points and equipment are not copied.
    Name = other.Name;
    Score = other.Score;
    DiceSkin = other.DiceSkin;
    DiceStyle = other.DiceStyle;
    HasVoted = other.HasVoted;
    Vote = other.Vote;
    startGame = other.startGame;
    SkipIntro = other.SkipIntro;
    JoinTime = other.JoinTime;
    Character = other.Character;
    skillProficiencies = other.skillProficiencies != null
        ? new List<string>(other.skillProficiencies)
        : new List<string>();
    // Skills granted on this client are not in the snapshot; add them back.
    if (preservedSkillGrants != null)
      foreach (string skill in preservedSkillGrants)
        AddSkillProficiency(skill);
    // A fresh list is built, so later changes to the other player's tongues do not reach this one;
    // null becomes empty.
    Tongues = other.Tongues != null
        ? new List<string>(other.Tongues)
        : new List<string>();
  }
}
