using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Client mirror of the entitlement set. This class never talks to the network itself.
    /// <para>Freebie packs (<see cref="AlwaysOwned"/>) are always owned.</para>
    /// <para><b>Cache:</b> the last applied set is persisted on the device via the
    /// swappable <see cref="IPackEntitlementStore"/> together with the uid it belongs to
    /// (default <see cref="PlayerPrefsPackEntitlementStore"/>). <see cref="LoadPersisted"/>
    /// restores it, but only while the cached uid matches the requested uid.</para>
    /// </summary>
    public static class PackEntitlements
    {
        /// <summary>Freebie packs, always owned.</summary>
        public static readonly IReadOnlyList<string> AlwaysOwned = new[]
        {
            "RenraVo",
            "LionsLabyrinth",
            "CreatorContent",
        };

        private static readonly HashSet<string> Applied = new HashSet<string>(StringComparer.Ordinal);

        private static IPackEntitlementStore store;
        private static string appliedUid;

        /// <summary>Raised after the applied set changes (apply / persisted-load / clear).</summary>
        public static event Action OnChanged;

        /// <summary>
        /// Created lazily so tests can inject a store through SetForTests before first use.
        /// </summary>
        private static IPackEntitlementStore Store =>
            store ?? (store = new PlayerPrefsPackEntitlementStore());

        /// <summary>The uid the applied entitlement set belongs to; null when nothing is applied.</summary>
        public static string AppliedUid => appliedUid;

        /// <summary>
        /// A fresh array is built on every read; freebies come first and duplicates in Applied are
        /// removed.
        /// </summary>
        public static IReadOnlyCollection<string> Owned =>
            AlwaysOwned.Concat(Applied).Distinct(StringComparer.Ordinal).ToArray();

        /// <summary>
        /// True for the freebie set and any pack in the applied set; false for a null or empty id.
        /// </summary>
        public static bool IsOwned(string packId)
        {
            if (string.IsNullOrEmpty(packId))
            {
                return false;
            }

            return AlwaysOwned.Contains(packId) || Applied.Contains(packId);
        }

        public static void Apply(string uid, IEnumerable<string> packs)
        {
            // Apply replaces the set rather than merging, so packs missing from the new list are
            // revoked.
            Applied.Clear();

            foreach (var pack in packs ?? Enumerable.Empty<string>())
            {
                if (!string.IsNullOrEmpty(pack))
                {
                    Applied.Add(pack);
                }
            }

            appliedUid = uid;
            // Persisted under the given uid, including null, which is saved as an empty string and
            // never reloads.
            Store.Save(uid, Applied.ToArray());
            OnChanged?.Invoke();
        }

        /// <summary>
        /// Restores the cached set for <paramref name="uid"/> from the persisted store. Clears
        /// the applied set first, so a device cache for a different uid — or no uid at all —
        /// never leaks across users.
        /// </summary>
        public static void LoadPersisted(string uid)
        {
            Applied.Clear();
            // Reset before loading, so a miss leaves nothing applied and AppliedUid null.
            appliedUid = null;

            var stored = string.IsNullOrEmpty(uid) ? null : Store.Load(uid);

            if (stored != null)
            {
                appliedUid = uid;

                foreach (var pack in stored)
                {
                    if (!string.IsNullOrEmpty(pack))
                    {
                        Applied.Add(pack);
                    }
                }
            }

            // Raised even when nothing was restored, because the previous set was cleared.
            OnChanged?.Invoke();
        }

        /// <summary>Drops the applied set and the persisted cache (sign-out / user switch).</summary>
        public static void Clear()
        {
            Applied.Clear();
            appliedUid = null;
            // Removes the device cache too, so a later LoadPersisted for the same uid returns
            // nothing.
            Store.Clear();
            OnChanged?.Invoke();
        }

        /// <summary>Test seam: swap the device store and seed an applied set in one step.</summary>
        public static void SetForTests(
            IPackEntitlementStore testStore,
            IEnumerable<string> packs = null)
        {
            store = testStore;
            Applied.Clear();
            appliedUid = null;

            // Does not persist and does not raise OnChanged.
            foreach (var pack in packs ?? Enumerable.Empty<string>())
            {
                if (!string.IsNullOrEmpty(pack))
                {
                    Applied.Add(pack);
                }
            }
        }

        /// <summary>
        /// Runs before scene load so static state and subscribers do not survive between play
        /// sessions when domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            store = null;
            Applied.Clear();
            appliedUid = null;
            OnChanged = null;
        }
    }
}
