using Syretec;
using UnityEngine;

/// <summary>
/// Invisibility: the hidden combatant stays on her tile, but no one else can see her. She herself
/// sees everyone.
/// </summary>
public static class GridInvisibilityRules
{
    /// <summary>True when the model currently holds the Invisible status.</summary>
    public static bool IsInvisible(CombatantModel model)
    {
        return model != null && model.HasStatus(StatusAilmentType.Invisible);
    }

    /// <summary>True when the target is invisible to the actor. The hidden combatant herself sees
    /// everyone.</summary>
    public static bool IsConcealedFrom(CombatantModel actor, CombatantModel target)
    {
        // A null actor sees no one hidden; comparing by Id lets the hidden combatant see herself.
        return target != null && IsInvisible(target) && (actor == null || actor.Id != target.Id);
    }

    /// <summary>Ticks one charge off the hidden state.</summary>
    public static void TickCharge(StatsService stats, string entityId)
    {
        // Both helpers do nothing when stats is null.
        stats?.TickSingleStatus(entityId, StatusAilmentType.Invisible);
    }

    /// <summary>Lifts the hidden state completely.</summary>
    public static void Cancel(StatsService stats, string entityId)
    {
        stats?.RemoveStatus(entityId, StatusAilmentType.Invisible);
    }
}
