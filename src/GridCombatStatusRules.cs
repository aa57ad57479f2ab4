using System;
using System.Collections.Generic;
using Syretec;
using UnityEngine;

/// <summary>
/// Host-side combat status mechanics (<c>combat-status.md</c> §2/§7): movement-budget
/// modifiers, stun, and turn-end poison + duration tick on top of the shared
/// <see cref="StatsService"/> status vocabulary and
/// <see cref="DamageModifierCalculator.ComputePoisonTickDamage"/>.
///
/// Pure rule helpers take ids and <see cref="StatsService"/> only — no Unity presentation —
/// so they are testable; the <see cref="GridCombatCoordinator"/> calls them at its turn
/// seams and refreshes overworld presentation.
/// </summary>
public static class GridCombatStatusRules
{
    /// <summary>Flat move bonus from Hasten (§2.2).</summary>
    public const int HastenBonusCells = 1;

    /// <summary>Flat move penalty from Slowed (§2.2).</summary>
    public const int SlowedPenaltyCells = 1;

    /// <summary>
    /// Similar to the player-chase rule: stat 0–5 → 2, every +3 stat adds a cell (max 8).
    /// </summary>
    public static int BaseMovementBudget(int speed)
    {
        // Negative speed counts as 0. Examples: speed 5 gives 1+1=2, speed 9 gives 4, speed 21 or
        // more caps at 8.
        return Math.Min(8, Math.Max(2, 1 + Math.Max(0, speed) / 3));
    }

    /// <summary>
    /// Apply Hasten / Slowed / Immobile to a base budget at a turn start (§2.2).
    /// </summary>
    public static int MovementBudget(CombatantModel model, int baseBudget, int extraHastenCells = 0)
    {
        // The base budget is floored at 1 before any status applies; only Immobile can bring it to
        // 0.
        int budget = Math.Max(1, baseBudget);
        if (model == null)
            return budget;

        // Immobile overrides Hasten and Slowed completely.
        if (model.HasStatus(StatusAilmentType.Immobile))
            return 0;

        // A negative extraHastenCells is ignored, so Hasten never reduces movement.
        if (model.HasStatus(StatusAilmentType.Hasten))
            budget += HastenBonusCells + Math.Max(0, extraHastenCells);

        // Slowed applies after Hasten and never drops the budget below 1. Example: base 3 with
        // both gives 3+1-1=3.
        if (model.HasStatus(StatusAilmentType.Slowed))
            budget = Math.Max(1, budget - SlowedPenaltyCells);

        return budget;
    }

    /// <summary>
    /// Stun consumes at the start of the stunned entity's own turn (§2.3): returns true and
    /// clears the ailment if the entity is Stunned.
    /// </summary>
    public static bool ConsumeStunIfStunned(StatsService stats, string entityId)
    {
        var model = stats?.Get(entityId);
        if (model == null || !model.HasStatus(StatusAilmentType.Stunned))
            return false;

        stats.RemoveStatus(entityId, StatusAilmentType.Stunned);
        return true;
    }

    /// <summary>
    /// Turn-end processing (§2.4, §2.5): poison tick, then duration decrement + expiry removal.
    /// </summary>
    public static void ProcessTurnEnd(StatsService stats, string entityId)
    {
        var model = stats?.Get(entityId);
        // Dead entities skip both the poison tick and the duration countdown.
        if (model == null || !model.IsAlive)
            return;

        // Invincible blocks the poison damage, but durations still tick below.
        if (model.HasStatus(StatusAilmentType.Poisoned)
            && !model.HasStatus(StatusAilmentType.Invincible))
        {
            // The tick scales with max HP, not current HP.
            int tickDamage = DamageModifierCalculator.ComputePoisonTickDamage(model.maxHp);
            stats.ApplyDamage(entityId, tickDamage);
        }

        // Durations tick after the poison damage, so poison still deals its last tick on the turn
        // it expires.
        stats.TickStatusDurations(entityId);
        foreach (var expired in model.ExpiredStatuses())
            stats.RemoveStatus(entityId, expired);
    }

    /// <summary>
    /// Clear combat-only (ephemeral) ailments so the next fight starts clean. Statuses
    /// accepted by <see cref="PostCombatStatusWhitelist.ShouldPersist"/> are kept.
    /// </summary>
    public static void ClearCombatOnlyStatuses(StatsService stats, string entityId)
    {
        var model = stats?.Get(entityId);
        if (model?.StatusEffects == null)
            return;

        // Removals are collected first, because removing while enumerating StatusEffects would
        // break the loop.
        var toRemove = new List<StatusAilmentType>();
        foreach (var pair in model.StatusEffects)
        {
            if (!PostCombatStatusWhitelist.ShouldPersist(pair.Value))
                toRemove.Add(pair.Key);
        }

        foreach (var ailment in toRemove)
            stats.RemoveStatus(entityId, ailment);
    }
}
