namespace Syretec
{
    /// <summary>
    /// Where an acquired pack's uid lives once the local account table no longer holds it.
    /// </summary>
    public interface IPackEntitlementStore
    {
        /// <summary>
        /// Returns the pack uids held, or null when this store has none on record.
        /// </summary>
        string[] Load(string uid);

        /// <summary>
        /// Stores the packs under uid, replacing any earlier record.
        /// </summary>
        void Save(string uid, string[] packs);

        /// <summary>
        /// Removes every record, so Load returns null afterwards.
        /// </summary>
        void Clear();
    }
}
