using System;
using System.Collections.Generic;

namespace Syretec
{
  [Serializable]
  public class CombatantModel
  {
    public string Id;
    public string Name;
    public Team team;
    public bool hostile;
    public int maxHp;
    public int hp;
    public int baseSpeed;
    public int strength;
    public int wisdom;
    public int charisma;
    public CharacterStats baseStats;
    /// <summary>
    /// Only counts while hp is 0; IsDeadFromInjuries needs hp at or below 0 and at least
    /// MAX_INJURIES of these.
    /// </summary>
    public int injuries;        // count of unresolved hits while on 0 HP
    public const int MAX_INJURIES = 3;
    public string CatalogId;    // which catalog entry this was built from
    public string CompanionId;  // tracking variable from quest init for enabling followups

    /// <summary>
    /// Active stat modifiers applied to this character.
    /// Each modifier increments a base stat by its amount.
    /// Examples: Doopli's hat gives +1 to Wisdom, tired debuffs reduce speed temporarily.
    /// Removed by scope or by source.
    /// </summary>
    public List<ActiveModifier> activeModifiers = new List<ActiveModifier>();

    private Dictionary<StatusAilmentType, StatusEffect> _statusEffects = new Dictionary<StatusAilmentType, StatusEffect>();

    // EVENTS
    public event Action<StatusEffect> OnStatusAdded;
    public event Action<StatusEffect> OnStatusRemoved;

    // CharacterId
    public CharacterId Character;

    public List<string> availableActions;

    // skill proficiencies
    public List<string> skillProficiencies = new List<string>();

    // STATUS METHODS

    /// <summary>
    /// All active status effects. Use Add/Remove methods, not direct access.
    /// </summary>
    public IReadOnlyDictionary<StatusAilmentType, StatusEffect> StatusEffects => _statusEffects;

    public bool IsAlive => hp > 0;

    public bool HasSkillProficiency(string skill)
    {
      return !string.IsNullOrEmpty(skill) && skillProficiencies != null && skillProficiencies.Contains(skill);
    }

    public bool AddSkillProficiency(string skill)
    {
      if (string.IsNullOrEmpty(skill))
        return false;
      if (skillProficiencies == null)
        skillProficiencies = new List<string>();
      if (skillProficiencies.Contains(skill))
        return false;
      skillProficiencies.Add(skill);
      return true;
    }

    public bool RemoveSkillProficiency(string skill)
    {
      if (string.IsNullOrEmpty(skill) || skillProficiencies == null)
        return false;
      return skillProficiencies.Remove(skill);
    }

    /// <summary>
    /// With MAX_INJURIES 3, a downed fighter stays down but not dead after two injuries and dies on
    /// the third.
    /// </summary>
    public bool IsDeadFromInjuries => !IsAlive && injuries >= MAX_INJURIES;

    /// <summary>
    /// Check if a specific status type is active.
    /// </summary>
    public bool HasStatus(StatusAilmentType type)
    {
      return _statusEffects.ContainsKey(type);
    }

    /// <summary>
    /// Get the status effect of a specific type, or null if not present.
    /// </summary>
    public StatusEffect GetStatus(StatusAilmentType type)
    {
      _statusEffects.TryGetValue(type, out var effect);
      return effect;
    }

    /// <summary>
    /// Add a status effect. Replaces existing effect of same type.
    /// </summary>
    public void AddStatus(StatusEffect effect)
    {
      if (effect == null || effect.Type == StatusAilmentType.None)
        return;

      // Buddy/Solo are mutually exclusive — while one is held, the other is not added.
      if (effect.Type == StatusAilmentType.Buddy && HasStatus(StatusAilmentType.Solo))
        return;
      if (effect.Type == StatusAilmentType.Solo && HasStatus(StatusAilmentType.Buddy))
        return;

      // Removing first fires OnRemoved and OnStatusRemoved for the old effect before OnStatusAdded
      // fires for the new one.
      RemoveStatus(effect.Type);  // Clear existing first (calls OnRemoved callback)
      _statusEffects[effect.Type] = effect;
      OnStatusAdded?.Invoke(effect);
    }

    /// <summary>
    /// Add a status effect by type with optional duration.
    /// </summary>
    public void AddStatus(StatusAilmentType type, int duration = 1, string sourceId = null)
    {
      AddStatus(new StatusEffect(type, duration, sourceId));
    }

    /// <summary>
    /// Remove a status effect by type.
    /// </summary>
    public void RemoveStatus(StatusAilmentType type)
    {
      if (_statusEffects.TryGetValue(type, out var effect))
      {
        _statusEffects.Remove(type);
        effect.OnRemoved?.Invoke();  // Call any cleanup callback
        OnStatusRemoved?.Invoke(effect);
      }
    }

    /// <summary>
    /// Remove all status effects.
    /// </summary>
    public void ClearAllStatuses()
    {
      // Iterates over a snapshot, because RemoveStatus changes the dictionary and the removal
      // callbacks run during the loop.
      var effects = new List<StatusEffect>(_statusEffects.Values);
      foreach (var effect in effects)
      {
        RemoveStatus(effect.Type);
      }
    }

    /// <summary>
    /// Call at end of turn to decrement durations.
    /// Does NOT remove them - caller decides how to handle expiration.
    /// </summary>
    public void TickStatusDurations()
    {
      // Only durations change here, never the dictionary, so it is fine to loop over it directly.
      foreach (var kvp in _statusEffects)
      {
        kvp.Value.TickDuration();  // Use method, not property assignment
      }
    }

    /// <summary>
    /// Get list of status effects that should expire (duration == 0).
    /// Caller handles removal and any ability cleanup.
    /// </summary>
    public List<StatusAilmentType> ExpiredStatuses()
    {
      var expired = new List<StatusAilmentType>();
      foreach (var kvp in _statusEffects)
      {
        // Permanent effects (-1) never reach 0 through ticking, so they never show up here.
        if (kvp.Value != null && kvp.Value.GetDuration() == 0)
          expired.Add(kvp.Key);
      }
      return expired;
    }

    // ========== BASE STATS STORAGE METHODS ==========

    /// <summary>
    /// Ensure baseStats exists. Called at initialization.
    /// Creates baseStats from current stats if missing (for backward compatibility).
    /// </summary>
    public void EnsureBaseStats()
    {
      if (baseStats == null)
      {
        // Takes the current values as the baseline, so if this runs after modifiers were already
        // folded into those fields, they become permanent.
        baseStats = new CharacterStats(maxHp, strength, baseSpeed, wisdom, charisma);
      }
    }

    /// <summary>
    /// Recompute effective stats from base + active modifiers.
    /// This is the core mechanism for tracking what was modified, by how much, and from what source.
    /// </summary>
    public void RecomputeEffective()
    {
      // Without a baseline nothing is recomputed; AddModifier and SetBaseStat create one first.
      if (baseStats == null) return;

      // Deep clone: Start with fresh copy of base stats
      var modified = baseStats.Clone();
      
      // Step 2: Apply all active modifiers sequentially
      // Example: Doopli base 3 + hat +1 = 4, but then if quest deactivates hat = 3 again
      if (activeModifiers != null && activeModifiers.Count > 0)
      {
        foreach (var modifier in activeModifiers)
        {
          if (modifier != null)
          {
            // Modifiers only add; a base of 3 with +1 and -2 gives 2, and because addition is
            // order-free the list order does not matter.
            modified.IncrementStat(modifier.Modifier.Stat, modifier.Modifier.Amount);
          }
        }
      }

      // Step 3: Update effective stats from modified copy
      maxHp = modified.GetStat(CharacterStat.Health);
      baseSpeed = modified.GetStat(CharacterStat.Speed);
      strength = modified.GetStat(CharacterStat.Strength);
      wisdom = modified.GetStat(CharacterStat.Wisdom);
      charisma = modified.GetStat(CharacterStat.Charisma);

      // Cap HP if it exceeds max (when HP debuff expires, HP stays low)
      if (hp > maxHp)
        hp = maxHp;
    }

    /// <summary>
    /// Get baseStats for persistence. Returns the immutable stat baseline used for recalculation.
    /// Example: Doopli returns base 3 (not 4 with hat) so when next battle occurs, RecomputeEffective() recalculates from base.
    /// </summary>
    public CharacterStats GetBaseStatsForPersistence()
    {
      // Returns a copy so callers cannot change the live baseline.
      return baseStats != null ? baseStats.Clone() : new CharacterStats(maxHp, strength, baseSpeed, wisdom, charisma);
    }

    /// <summary>
    /// Directly modify a base stat (used by: (1) RestoreFromSave to apply saved pre-battle stats,
    /// (2) Equipping items that increment stats). For temporary debuffs, use AddModifier instead.
    /// </summary>
    /// <param name="stat">Which stat to modify</param>
    /// <param name="value">New base value (not a delta)</param>
    public void SetBaseStat(CharacterStat stat, int value)
    {
      EnsureBaseStats();
      baseStats.SetStat(stat, value);
      RecomputeEffective();
    }

    /// <summary>
    /// Add a stat modifier that will be applied on top of base stats.
    /// e.g., temporary HP debuff during a single dungeon fight, (or if statuseffect then spannign multiple encounters), or equipped item.
    /// </summary>
    public void AddModifier(ModifierScope scope, CharacterStat stat, int amount, string sourceId = null)
    {
      EnsureBaseStats();

      if (activeModifiers == null)
        activeModifiers = new List<ActiveModifier>();

      var modifier = new ActiveModifier(stat, amount, scope, sourceId);
      activeModifiers.Add(modifier);

      RecomputeEffective();
    }

    /// <summary>
    /// Remove all modifiers of a specific scope.
    /// </summary>
    public int RemoveModifiers(ModifierScope scope)
    {
      if (activeModifiers == null || activeModifiers.Count == 0)
        return 0;

      // Null entries are left in the list by both removal methods.
      int removed = activeModifiers.RemoveAll(m => m != null && m.Scope == scope);
      if (removed > 0)
        RecomputeEffective();
      return removed;
    }

    /// <summary>
    /// Remove all modifiers from a specific source.
    /// </summary>
    public int RemoveModifiersBySource(string sourceId)
    {
      if (string.IsNullOrEmpty(sourceId) || activeModifiers == null || activeModifiers.Count == 0)
        return 0;

      int removed = activeModifiers.RemoveAll(m => m != null && m.SourceId == sourceId);
      if (removed > 0)
        RecomputeEffective();
      return removed;
    }

    /// <summary>
    /// Create a deep clone of this combatant model.
    /// Used to snapshot baseline stats before battle so quest modifications can be detected.
    /// </summary>
    public CombatantModel Clone()
    {
      // MemberwiseClone still shares availableActions and CharacterStats references unless they
      // are replaced below.
      var clone = (CombatantModel)this.MemberwiseClone();

      // Deep copy status effects
      clone._statusEffects = new Dictionary<StatusAilmentType, StatusEffect>();
      foreach (var kvp in _statusEffects)
      {
        // Effect clones take type, duration and ids, but not their OnRemoved or duration
        // callbacks.
        clone._statusEffects[kvp.Key] = kvp.Value.Clone();
      }

      clone.skillProficiencies = skillProficiencies != null
        ? new List<string>(skillProficiencies)
        : new List<string>();

      clone.availableActions = availableActions != null
        ? new List<string>(availableActions)
        : null;

      // Deep copy stat modifiers
      clone.activeModifiers = new List<ActiveModifier>();
      if (activeModifiers != null)
      {
        foreach (var modifier in activeModifiers)
        {
          if (modifier != null)
            clone.activeModifiers.Add(modifier.Clone());
        }
      }

      // Deep copy base stats so changes to base don't affect clone
      clone.baseStats = baseStats?.Clone();

      // Clear event subscriptions — the clone must not inherit the original's
      // handlers (e.g. StatusPanel sync), or UI updates will target the wrong model
      clone.OnStatusAdded = null;
      clone.OnStatusRemoved = null;

      return clone;
    }
  }
}
