using System;

namespace Syretec
{
    /// <summary>
    /// The party's shared karma pool for the run.
    ///
    /// One running total that starts at zero once per run. Every consumer
    /// reads the same number.
    /// </summary>
    /// <remarks>
    /// Kept a plain Unity-free class so the logic can be covered by unit tests.
    /// </remarks>
    public class PartyKarma
    {
        /// <summary>
        /// Current party karma.
        /// </summary>
        public int Karma { get; private set; }

        /// <summary>
        /// Fires after <see cref="Add"/> changes the karma value. The new absolute
        /// karma is passed so listeners can read the latest value without polling.
        /// </summary>
        public event Action<int> OnChanged;

        /// <summary>
        /// Applies a karma delta. Positive grants karma, negative deducts it.
        /// Zero is a no-op and does not notify.
        /// </summary>
        public void Add(int amount)
        {
            if (amount == 0) return;
            // Karma may go negative; nothing clamps it.
            Karma += amount;
            OnChanged?.Invoke(Karma);
        }

        /// <summary>
        /// Returns karma to zero for a fresh run.
        /// </summary>
        public void ResetRun()
        {
            // Does not raise OnChanged, so listeners must refresh themselves on a new run.
            Karma = 0;
        }

        /// <summary>
        /// Restores karma from a save without notifying.
        /// </summary>
        public void RestoreRun(int karma) => Karma = karma;
    }
}
