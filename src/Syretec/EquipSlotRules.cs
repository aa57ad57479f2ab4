using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec
{
    // Mutually exclusive equip slot groups. Equipping an item into one slot vacates every other
    // slot of its group; collapsing a loadout drops the losing side of each conflict.
    public static class EquipSlotRules
    {
        // Each group is a set of slot names that exclude one another. BothHands is a weapon that
        // occupies both hands; it cannot coexist with a one-handed weapon. Slots are listed
        // outermost first.
        private static readonly string[][] Groups = {
            new[] { "BothHands", "OneHand" },
        };

        /// <summary>
        /// Shared empty result, so callers must not cast and mutate it.
        /// </summary>
        private static readonly string[] NoSlots = Array.Empty<string>();

        /// <summary>
        /// Groups are exposed read-only; arrays satisfy IReadOnlyList through covariance.
        /// </summary>
        public static IReadOnlyList<IReadOnlyList<string>> ExclusiveGroups => Groups;

        // The slot names mutually exclusive with `slotName` - every other slot in its group, so a
        // character must vacate all of them to equip `slotName`. Empty for a slot in no group.
        public static IReadOnlyList<string> SlotsExcludedBy(string slotName)
        {
            // A null or empty slot name belongs to no group.
            if (string.IsNullOrEmpty(slotName)) return NoSlots;
            foreach (var group in Groups)
            {
                // A slot belongs to at most one group in practice; the first group containing it
                // is used.
                if (Array.IndexOf(group, slotName) < 0) continue;
                var excluded = new List<string>(group.Length - 1);
                foreach (var member in group)
                    if (!string.Equals(member, slotName, StringComparison.Ordinal))
                        excluded.Add(member);
                return excluded;
            }
            return NoSlots;
        }

        // True only for a conflict the invariant can act on: an exclusion whose other slot
        // genuinely holds something.
        public static bool ConflictIsFilled(IReadOnlyDictionary<string, string> loadout,
                                            string slotName)
        {
            // An empty loadout cannot hold a conflicting item.
            if (loadout == null || loadout.Count == 0) return false;
            foreach (var excluded in SlotsExcludedBy(slotName))
            {
                // A slot present with an empty item id counts as vacant.
                if (loadout.TryGetValue(excluded, out var item) && !string.IsNullOrEmpty(item))
                    return true;
            }
            return false;
        }

        // The whole invariant over a desired (and optionally current) slot->item map. Later groups
        // reflect earlier corrections, unlike a per-pair check.
        public static Dictionary<string, string> Collapse(
            IReadOnlyDictionary<string, string> desired,
            IReadOnlyDictionary<string, string> current = null)
        {
            // Ordinal comparer so slot names match the group lists exactly.
            var resolved = new Dictionary<string, string>(StringComparer.Ordinal);
            if (desired == null) return resolved;
            // Entries with empty keys or items are dropped first, so they never count as filled.
            foreach (var kv in desired)
                if (!string.IsNullOrEmpty(kv.Key) && !string.IsNullOrEmpty(kv.Value))
                    resolved[kv.Key] = kv.Value;

            // Groups are applied in order on the same map, so a slot removed by an earlier group
            // is already absent from later ones.
            foreach (var group in Groups)
            {
                var winner = PickGroupWinner(group, resolved, current);
                if (winner == null) continue;
                foreach (var member in group)
                    if (!string.Equals(member, winner, StringComparison.Ordinal))
                        resolved.Remove(member);
            }
            return resolved;
        }

        // Desired wins; current is the predecessor tiebreak, else the outermost slot.
        private static string PickGroupWinner(string[] group,
                                              Dictionary<string, string> desired,
                                              IReadOnlyDictionary<string, string> current)
        {
            // Example: desired {BothHands:a, OneHand:b}, current {OneHand:b} gives one survivor,
            // OneHand wins; with no current, BothHands wins as outermost.
            string outermost = null, carriedOver = null;
            int filled = 0, survivors = 0;
            foreach (var slot in group)
            {
                // Only slots still present in the working map count as filled.
                if (!desired.TryGetValue(slot, out var item)) continue;
                filled++;
                if (outermost == null) outermost = slot;   // group array lists outermost slots first
                // current may be a loadout with other slots already stripped - treat missing as empty.
                if (current != null && current.TryGetValue(slot, out var before) &&
                    string.Equals(before, item, StringComparison.Ordinal))
                { survivors++; carriedOver = slot; }
            }
            // Zero or one filled slot in the group leaves no conflict.
            if (filled <= 1) return null;                      // nothing to arbitrate
            return survivors == 1 ? carriedOver : outermost;   // exactly one survivor wins; else outermost
        }
    }
}
