/*
 * Holds one combatant's authored catalog data and turns it into runtime values such as stats and
 * action pools. The actions dictionary maps level strings to lists of action ids. Key "0" is the
 * starting deck, keys "1" and up are the pools unlocked at each level, and the highest numeric key
 * sets the max level. The deck and level getters return new lists, so callers can change the
 * result without altering the catalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Syretec
{
  [Serializable]
  public class CombatantCatalogEntry
  {
    public string id;
    public CharacterId characterId;
    public InworldVoiceSettings voice;
    public bool requiresUnlock;
    public bool pickerHidden;
    public Dictionary<CharacterStat, int> baseStats;
    public List<string> skillProficiencies;
    public List<string> defaultItems;
    public AuthoredCharacterLook authoredLook;
    public Dictionary<string, List<string>> actions;
    public Dictionary<string, List<string>> answerAbilities;
    public int xpValue;
    public float deathChoreographySeconds;

    public int GetStat(CharacterStat stat)
    {
      // A null baseStats or a missing stat yields 0, so ToCharacterStats sets every CharacterStat
      // value, using 0 for any that are not authored.
      if (baseStats != null && baseStats.TryGetValue(stat, out int val))
        return val;
      return 0;
    }

    public CharacterStats ToCharacterStats()
    {
      var stats = new CharacterStats();
      foreach (CharacterStat stat in Enum.GetValues(typeof(CharacterStat)))
        stats.SetStat(stat, GetStat(stat));
      return stats;
    }

    public bool HasSkillProficiency(Skill skill)
    {
      if (skillProficiencies == null)
        return false;
      // Matching uses the enum's name text, so the stored strings must equal Skill member names
      // exactly, including case.
      return skillProficiencies.Contains(skill.ToString());
    }
    
    // actions
    public List<string> GetStartingDeck()
    {
      if (actions is not null && actions.TryGetValue("0", out var list) && list != null)
        return new List<string>(list);
      return new List<string>();
    }

    /// <summary>Actions authored at exactly this character level.</summary>
    public List<string> GetActionsAtLevel(int level)
    {
      if (actions is not null && actions.TryGetValue(level.ToString(), out var list) && list != null)
        return new List<string>(list);
      return new List<string>();
    }

    /// <summary>Unique actions authored at levels 1 through this level.</summary>
    public List<string> GetActionsUpToLevel(int level)
    {
      var result = new List<string>();
      if (actions is null)
        return result;

      var seen = new HashSet<string>();
      // The loop starts at 1, so the starting deck under "0" is left out. For example, pools
      // 1:[a,b] and 2:[b,c] give [a,b,c] at level 2, in first-seen order.
      for (int lvl = 1; lvl <= level; lvl++)
      {
        if (!actions.TryGetValue(lvl.ToString(), out var pool) || pool == null)
          continue;
        foreach (var id in pool)
        {
          if (!seen.Add(id))
            continue;
          result.Add(id);
        }
      }
      return result;
    }
    
    // xp
    public int GetMaxLevel()
    {
      var ladder = PoolsByLevelAscending(actions);
      if (ladder.Count == 0)
        return 0;
      // If "0" is the only numeric key, the result is 0. Keys that are not numbers never count.
      return ladder[^1].level;
    }

    /// <summary>Milestone pools in ascending level order (never by JSON key insertion order).</summary>
    public static List<(int level, List<string> ids)> PoolsByLevelAscending(Dictionary<string, List<string>> byLevel)
    {
      var ladder = new List<(int level, List<string> ids)>();
      if (byLevel == null)
        return ladder;

      foreach (var kv in byLevel)
      {
        if (kv.Value == null)
          continue;
        if (!int.TryParse(kv.Key, out var level))
          continue;
        ladder.Add((level, kv.Value));
      }
      // List.Sort is unstable, so two keys that parse to the same level, such as "5" and "05", can
      // come out in either order.
      ladder.Sort((a, b) => a.level.CompareTo(b.level));
      return ladder;
    }
  }
}
