/*
 * Caches one user's pack list in two PlayerPrefs strings. Save writes the uid and the comma-joined
 * packs, then flushes to disk. Load returns the split list only when the stored uid equals the
 * requested one, and null otherwise. Clear deletes both keys and flushes.
 */
using System;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Device cache backed by <see cref="PlayerPrefs"/>: one string for the uid the packs
    /// belong to, one comma-separated list of granted packs.
    /// </summary>
    public sealed class PlayerPrefsPackEntitlementStore : IPackEntitlementStore
    {
        public const string UidKey = "entitlements.uid";
        public const string PacksKey = "entitlements.packs";

        private const char Separator = ',';

        public string[] Load(string uid)
        {
            // Because an empty uid is rejected here, a null uid saved as an empty string can never
            // be loaded back.
            if (string.IsNullOrEmpty(uid)
                || PlayerPrefs.GetString(UidKey, string.Empty) != uid)
            {
                return null;
            }

            // A saved empty pack array comes back as an empty array, not null, so a user with no
            // packs still counts as cached.
            return PlayerPrefs.GetString(PacksKey, string.Empty)
                .Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void Save(string uid, string[] packs)
        {
            PlayerPrefs.SetString(UidKey, uid ?? string.Empty);
            PlayerPrefs.SetString(PacksKey, string.Join(Separator.ToString(), packs ?? Array.Empty<string>()));
            PlayerPrefs.Save();
        }

        public void Clear()
        {
            PlayerPrefs.DeleteKey(UidKey);
            PlayerPrefs.DeleteKey(PacksKey);
            PlayerPrefs.Save();
        }
    }
}
