/*
 * Defines the value records that combat resolution reports, using one struct shape for every kind
 * of outcome. Each static factory fills only the fields its kind uses, so the rest stay at their
 * defaults: null strings, zero amount and the default status value. Because it is a struct, each
 * event is copied when it is passed around or stored.
 */
namespace Syretec
{
  public struct CombatEvent {
    public CombatEventType type;
    public string actorId, targetId;
    /// <summary>
    /// Every factory stores amount exactly as it is passed and never changes its sign, so keeping
    /// to the sign rule is up to the caller.
    /// </summary>
    public int amount; // negative = damage, positive = heal
    public StatusAilmentType status;
    /// <summary>
    /// Only Skipped sets this field; every other kind leaves it null.
    /// </summary>
    public string skipReason;
    /// <summary>Same id as the <see cref="QueuedAction"/> that produced this step (for VN telegraph timing).</summary>
    public string actionId;
    public string actionLabel;
    public static CombatEvent Damage(string actor, string target, int amount,
        string actionId = null, string actionLabel = null) => new CombatEvent {
      type = CombatEventType.Damage,
      actorId = actor,
      targetId = target,
      amount = amount,
      actionId = actionId,
      actionLabel = actionLabel
    };

    public static CombatEvent Heal(string actor, string target, int amount,
        string actionId = null, string actionLabel = null) => new CombatEvent {
      type = CombatEventType.Heal,
      actorId = actor,
      targetId = target,
      amount = amount,
      actionId = actionId,
      actionLabel = actionLabel
    };

    /// <summary>
    /// Revived and Died leave actorId, actionId and actionLabel null, so these events cannot be
    /// matched to a queued action by id.
    /// </summary>
    public static CombatEvent Revived(string target) =>
        new CombatEvent { type = CombatEventType.Revived, targetId = target };

    public static CombatEvent Died(string target) =>
        new CombatEvent { type = CombatEventType.Died, targetId = target };

    public static CombatEvent StatusApplied(string actor, string target, StatusAilmentType s,
        string actionId = null, string actionLabel = null) => new CombatEvent {
      type = CombatEventType.Status,
      actorId = actor,
      targetId = target,
      status = s,
      actionId = actionId,
      actionLabel = actionLabel
    };

    public static CombatEvent Skipped(string actor, string reason,
        string actionId = null, string actionLabel = null) => new CombatEvent {
      type = CombatEventType.Skipped,
      actorId = actor,
      skipReason = reason,
      actionId = actionId,
      actionLabel = actionLabel
    };

    public static CombatEvent ProtectedFromAttack(string actor, string target,
        string actionId = null, string actionLabel = null) => new CombatEvent {
      type = CombatEventType.ProtectedFromAttack,
      actorId = actor,
      targetId = target,
      actionId = actionId,
      actionLabel = actionLabel
    };
  }
}
