using System;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Hookable hand-off to the pack purchase flow.
    /// <para>The in-game purchase screen does not exist yet. A purchase request is recorded,
    /// a log line is emitted, and <see cref="OnPurchaseRequested"/> is raised so a purchase
    /// screen can subscribe.</para>
    /// </summary>
    public static class PackPurchaseFlow
    {
        /// <summary>Raised with the pack id for every purchase request.</summary>
        public static event Action<string> OnPurchaseRequested;

        /// <summary>The pack id most recently passed to <see cref="RequestPurchase"/>, or null.</summary>
        public static string LastRequestedPackId { get; private set; }

        /// <summary>Records the request, logs it, and raises <see cref="OnPurchaseRequested"/>.</summary>
        public static void RequestPurchase(string packId)
        {
            // A null or empty id is dropped silently, without recording, logging or raising the
            // event.
            if (string.IsNullOrEmpty(packId))
            {
                return;
            }

            // Recorded before the event so subscribers reading LastRequestedPackId see this
            // request.
            LastRequestedPackId = packId;

            Debug.Log($"[PackPurchaseFlow] Purchase requested for pack '{packId}' (purchase screen not implemented yet).");

            OnPurchaseRequested?.Invoke(packId);
        }

        /// <summary>Test seam: clears the last request and drops all subscribers.</summary>
        public static void ResetForTests()
        {
            LastRequestedPackId = null;
            OnPurchaseRequested = null;
        }

        /// <summary>
        /// Clears statics at subsystem registration so editor play sessions with domain reload
        /// disabled start fresh.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            ResetForTests();
        }
    }
}
