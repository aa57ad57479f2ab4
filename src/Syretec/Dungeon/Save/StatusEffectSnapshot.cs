/*
 * Captures live StatusEffect instances as serializable pairs of type and remaining duration, which
 * DlcSaveRestore turns back into StatusEffect objects.
 */
using System;
using System.Collections.Generic;

namespace Syretec.Dungeon.Save
{
    [Serializable]
    public class StatusEffectSnapshot
    {
        public StatusAilmentType type;
        public int    remainingDuration;

        public static List<StatusEffectSnapshot> ListFrom(IReadOnlyList<StatusEffect> statuses)
        {
            var list = new List<StatusEffectSnapshot>();
            // A null input yields an empty list, and null effects are skipped.
            if (statuses == null) return list;
            foreach (var effect in statuses)
            {
                if (effect == null) continue;
                list.Add(new StatusEffectSnapshot
                {
                    type              = effect.Type,
                    remainingDuration = effect.GetDuration(),
                });
            }
            return list;
        }
    }
}
