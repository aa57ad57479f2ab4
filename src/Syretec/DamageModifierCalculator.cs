/*
 * Computes damage after status modifiers and a poison tick from max HP. The actor's Strengthened
 * and Weakened statuses scale the magnitude first. The target's Shielded, Buddy and Solo statuses
 * then adjust the result, which is clamped at zero.
 */
using System;

namespace Syretec
{
    public static class DamageModifierCalculator
    {
        public static int ComputeModifiedDamage(CombatantModel actor, CombatantModel target, int magnitude)
        {
            int baseMagnitude = Math.Max(0, magnitude);

            int offenseApplied = baseMagnitude;
            if (actor != null && actor.HasStatus(StatusAilmentType.Strengthened))
                offenseApplied = (int)Math.Ceiling(offenseApplied * 1.5f);
            if (actor != null && actor.HasStatus(StatusAilmentType.Weakened))
                offenseApplied = (int)Math.Floor(offenseApplied * 0.75f);
            offenseApplied = Math.Max(0, offenseApplied);

            if (target == null)
                return offenseApplied;

            int finalDamage = offenseApplied;
            if (target.HasStatus(StatusAilmentType.Shielded))
                finalDamage = (int)Math.Ceiling(finalDamage * 0.5f);
            if (target.HasStatus(StatusAilmentType.Buddy))
                finalDamage += 1;

            StatusEffect solo = target.GetStatus(StatusAilmentType.Solo);
            if (solo != null && !string.IsNullOrEmpty(solo.SourceId))
                finalDamage += solo.SourceId == (actor != null ? actor.Id : null) ? 2 : -1;

            return Math.Max(0, finalDamage);
        }

        public static int ComputePoisonTickDamage(int maxHp)
        {
            if (maxHp <= 0) return 1;
            // Ceiling of maxHp/20, at least 1: 45 gives 64/20=3.
            return Math.Max(1, (maxHp + 19) / 20);
        }
    }
}
