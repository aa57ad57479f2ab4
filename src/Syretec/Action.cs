using System;
using System.Collections.Generic;
using Syretec.Dungeon;

namespace Syretec
{
  /// <summary>
  /// One step of an action; an action is a list of these, and each step resolves its own power,
  /// targets and status effects.
  /// </summary>
  [System.Serializable]
  public class ActionStep
  {
    public int power;
    public bool isHeal = false;
    public string scalingStat; // e.g. "Strength", "Wisdom", "Speed", "Charisma", "Health"; null = raw power
    public TargetType targetType;
    public bool alwaysHits;
    public bool lethal;
    public float delayAfterSeconds;

    public List<StatusEffectDef> statusEffects;

    public bool CanTargetDead()
    {
      return isHeal && (targetType == TargetType.SingleDeadAlly);
    }

    /// <summary>
    /// Returns null for a missing or unparsable stat name, so a misspelled name silently falls back
    /// to raw power rather than throwing.
    /// </summary>
    public CharacterStat? GetScalingStat()
    {
      if (string.IsNullOrEmpty(scalingStat))
        return null;
      if (Enum.TryParse(scalingStat, out CharacterStat stat))
        return stat;
      return null;
    }

    /// <summary>
    /// Builds each effect against the target's id, so a Protecting effect with no explicit target
    /// protects the target while being placed on the actor.
    /// </summary>
    public List<(CombatantModel recipient, StatusEffect effect)>
      CreateStatusEffectsWithRecipients(
        CombatantModel actor,
        CombatantModel target,
        string sourceId = null)
    {
      var results = new List<(CombatantModel, StatusEffect)>();
      if (statusEffects == null)
        return results;

      foreach (var def in statusEffects)
      {
        // Null defs for type None are dropped here, so a step can list None without adding
        // anything.
        var effect = def.ToStatusEffect(sourceId, target.Id);
        if (effect == null)
          continue;

        if (effect.Type == StatusAilmentType.Protecting)
          results.Add((actor, effect));  // Protecting → applies to actor
        else
          results.Add((target, effect)); // Everything else → applies to target
      }
      return results;
    }
  }

  [System.Serializable]
  public class StatusEffectDef
  {
    public StatusAilmentType type;
    public int duration = 1; // -1 for permanent
    public string targetId; // null = defaults (original target for Protecting, attacker for Taunted)
    
    // Create a StatusEffect from this definition
    public StatusEffect ToStatusEffect(string sourceId = null, string defaultTargetId = null)
    {
      // None yields no effect at all, letting callers skip it rather than store an empty status.
      if (type == StatusAilmentType.None)
        return null;

      var effect = new StatusEffect(type, duration, sourceId);

      // Set appropriate target for specific status types
      if (type == StatusAilmentType.Taunted)
        effect.TargetId = targetId ?? sourceId; // Default: taunt the attacker
      else if (type == StatusAilmentType.Protecting)
        effect.TargetId = targetId ?? defaultTargetId; // Default: protect the original target
      else if (!string.IsNullOrEmpty(targetId))
        effect.TargetId = targetId;

      return effect;
    }
  }
}
