using System;
using System.Collections.Generic;

namespace Syretec
{
    /// <summary>
    /// Slot to item-id mapping for a player's equipment.
    /// Empty/missing slots are represented by the key missing from
    /// <see cref="ItemIdsByPlacement"/>, never by a null/empty value.
    /// </summary>
    public class PlayerEquipment
    {
        /// <summary>
        /// Keys are enum literal names compared ordinally, so "head" and "Head" are different
        /// slots.
        /// </summary>
        private readonly Dictionary<string, string> itemIdsBySlot;

        public PlayerEquipment(Dictionary<string, string> itemIdsBySlot)
        {
            // A passed dictionary is stored as given rather than copied, so later changes by the
            // caller show through Count and TryGetItemFor.
            this.itemIdsBySlot = itemIdsBySlot ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Number of slots currently holding an item.
        /// </summary>
        public int Count => itemIdsBySlot.Count;

        /// <summary>
        /// Read-only view of every populated slot's raw id string, keyed by
        /// the slot's enum-literal name (<see cref="EquipPlacement"/> or
        /// <see cref="SkinPlacement"/>'s ToString()).
        /// </summary>
        public IReadOnlyDictionary<string, string> ItemIdsByPlacement => itemIdsBySlot;

        /// <summary>
        /// True if an item is present for the given slot.
        /// </summary>
        public bool TryGetItemFor(EquipPlacement placement, out string itemId)
        {
            return itemIdsBySlot.TryGetValue(placement.ToString(), out itemId);
        }

        public bool TryGetItemFor(SkinPlacement placement, out string itemId)
        {
            return itemIdsBySlot.TryGetValue(placement.ToString(), out itemId);
        }

        /// <summary>
        /// Resolves a slot by enum-literal name (<c>EquipPlacement.Head</c> /
        /// <c>SkinPlacement.Belly</c> / etc.), for callers iterating
        /// slot-name strings rather than enum values directly (e.g.
        /// <see cref="ItemIdsByPlacement"/>). False for a null name or a slot
        /// with no item.
        /// </summary>
        public bool TryGetItemFor(string slotName, out string itemId)
        {
            itemId = null;
            // The null check is needed because Dictionary.TryGetValue throws on a null key.
            return slotName != null && itemIdsBySlot.TryGetValue(slotName, out itemId);
        }

        /// <summary>
        /// True if <paramref name="slotName"/> is a recognized slot (any
        /// <see cref="EquipPlacement"/> literal or <see cref="SkinPlacement"/>
        /// literal), regardless of whether anything is actually equipped there.
        /// </summary>
        public static bool IsKnownSlot(string slotName)
        {
            // Enum.TryParse without ignoreCase is case-sensitive; it also accepts numeric strings
            // such as "0", which then stay as keys.
            return Enum.TryParse(slotName, out EquipPlacement _) || Enum.TryParse(slotName, out SkinPlacement _);
        }

        /// <summary>
        /// Parses a <c>Dictionary&lt;string, object&gt;</c> into a typed
        /// <see cref="PlayerEquipment"/>, dropping keys that don't
        /// correspond to a known <see cref="EquipPlacement"/> or
        /// <see cref="SkinPlacement"/> value and pairs whose value is not a
        /// non-empty string. Returns <see langword="null"/> for a null/empty
        /// input dictionary or when nothing is left.
        /// </summary>
        public static PlayerEquipment ParseFromDictionary(Dictionary<string, object> equipmentDict)
        {
            if (equipmentDict == null || equipmentDict.Count == 0)
            {
                return null;
            }

            var result = new Dictionary<string, string>(StringComparer.Ordinal);

            foreach (var kvp in equipmentDict)
            {
                if (!IsKnownSlot(kvp.Key))
                {
                    continue;
                }

                // Non-string values, such as numbers from JSON, are dropped rather than converted.
                if (kvp.Value is not string id || string.IsNullOrEmpty(id))
                {
                    continue;
                }

                result[kvp.Key] = id;
            }

            // A null result, not an empty instance, signals that nothing usable was found.
            return result.Count > 0 ? new PlayerEquipment(result) : null;
        }

        /// <summary>
        /// Same as <see cref="ParseFromDictionary"/> but for callers that already
        /// stored slot to id as <c>string</c> values rather than
        /// <c>object</c>-boxed strings.
        /// </summary>
        public static PlayerEquipment ParseFromStringDictionary(Dictionary<string, string> equipmentDict)
        {
            if (equipmentDict == null || equipmentDict.Count == 0)
            {
                return null;
            }

            var result = new Dictionary<string, string>(StringComparer.Ordinal);

            foreach (var kvp in equipmentDict)
            {
                if (!IsKnownSlot(kvp.Key))
                {
                    continue;
                }

                if (string.IsNullOrEmpty(kvp.Value))
                {
                    continue;
                }

                result[kvp.Key] = kvp.Value;
            }

            return result.Count > 0 ? new PlayerEquipment(result) : null;
        }

        /// <summary>
        /// True when both sides hold the same set of keys and every shared
        /// key's value is case-insensitively equal between the two sides.
        /// A null side counts as empty.
        /// </summary>
        public static bool SameAs(PlayerEquipment a, PlayerEquipment b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            // A null side matches any empty instance; for example, null and an equipment with
            // Count 0 compare equal.
            if (a == null || b == null)
            {
                return (a?.Count ?? 0) == (b?.Count ?? 0);
            }

            if (a.Count != b.Count)
            {
                return false;
            }

            foreach (var kvp in a.itemIdsBySlot)
            {
                // Slot keys must match exactly, while item ids are compared ignoring case.
                if (!b.itemIdsBySlot.TryGetValue(kvp.Key, out string otherId)
                    || !string.Equals(otherId, kvp.Value, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
