using System;

namespace Syretec
{
  /// <summary>
  /// Represents a status effect that affects a creature's behavior.
  /// </summary>
  [Serializable]
  public class StatusEffect
  {
    public StatusAilmentType Type;

    // Private backing field with callback
    [UnityEngine.SerializeField]
    private int Duration;
    private Action<StatusEffect, int, int> _onDurationChanged;
    public Action OnRemoved;

    public string SourceId;        // e.g., "DryBones doomsday curse" for tracking
    public string TargetId;        // Optional: for Taunt, which creature is taunted

    // Explicit getter/setter for Duration with binding support
    public int GetDuration() => Duration;

    public void SetDuration(int newDuration)
    {
      // Listeners hear only real changes; setting the same value fires nothing.
      int oldDuration = Duration;
      Duration = newDuration;
      if (oldDuration != newDuration)
        _onDurationChanged?.Invoke(this, oldDuration, newDuration);
    }

    public event Action<StatusEffect, int, int> OnDurationChanged
    {
      add => _onDurationChanged += value;
      remove => _onDurationChanged -= value;
    }

    // ========== PROPERTIES ==========

    public bool IsPermanent => Duration == -1;
    public bool ShouldExpireEndOfTurn => Duration == 0;

    // ========== CONSTRUCTORS ==========

    public StatusEffect() { }

    /// <summary>
    /// Goes through SetDuration, but a new instance has no listeners yet, so no change event fires.
    /// </summary>
    public StatusEffect(StatusAilmentType type, int duration = 1, string sourceId = null)
    {
      Type = type;
      SetDuration(duration);
      SourceId = sourceId;
    }

    // ========== FACTORY METHODS ==========

    /// <summary>
    /// Create a taunt effect.
    /// </summary>
    public static StatusEffect Taunt(string targetId, int duration = 1, string sourceId = null)
    {
      // Taunt and Clone write the field directly and fire no change event.
      return new StatusEffect
      {
        Type = StatusAilmentType.Taunted,
        Duration = duration,
        TargetId = targetId,
        SourceId = sourceId
      };
    }

    /// <summary>
    /// Create a permanent status that lasts until explicitly removed.
    /// </summary>
    public static StatusEffect Permanent(StatusAilmentType type, string sourceId = null)
    {
      return new StatusEffect(type, -1, sourceId);
    }

    // ========== METHODS ==========

    /// <summary>
    /// Extend duration by the given amount.
    /// </summary>
    public void ExtendDuration(int amount)
    {
      // Permanent effects are left alone, and zero or negative amounts are ignored, so this can
      // never shorten an effect.
      if (GetDuration() == -1 || amount <= 0) return;  // Don't touch permanent, ignore non-positive amounts
      SetDuration(GetDuration() + amount);
    }

    /// <summary>
    /// Call at the end of a turn. Decrements duration if not permanent.
    /// Does NOT remove the effect - caller handles that.
    /// </summary>
    public void TickDuration()
    {
      // Stops at 0 instead of going negative, so an expired effect never turns into the permanent
      // value -1.
      if (GetDuration() == -1) return;  // Permanent
      if (GetDuration() > 0)
        SetDuration(GetDuration() - 1);
    }

    /// <summary>
    /// Create a copy of this status effect.
    /// </summary>
    public StatusEffect Clone()
    {
      return new StatusEffect
      {
        Type = Type,
        Duration = GetDuration(),
        SourceId = SourceId,
        TargetId = TargetId
      };
    }
  }
}
