using System;
using UnityEngine;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Single seal icon slot used by <see cref="RoaringSealAcquiredPopup"/>. This slot routes a
    /// <see cref="RoaringSealSlotVisual"/> to per-instance reaction strings
    /// (<see cref="ResponseStateEmpty"/>, <see cref="ResponseStateGained"/>,
    /// <see cref="ResponseActionJustGained"/>) on its inner
    /// <see cref="ResponseEventsHandler"/> so each slot owns its own state.
    /// </summary>
    public class RoaringSealAcquiredSlot : MonoBehaviour
    {
        public const string ResponseStateEmpty = "state.empty";
        public const string ResponseStateGained = "state.gained";
        public const string ResponseActionJustGained = "action.justgained";

        [Header("Refs (assigned in prefab)")]
        [SerializeField] private ResponseEventsHandler responseHandler;

        internal ResponseEventsHandler ResponseHandler => responseHandler;
        internal string LastActivatedResponse { get; private set; }

        /// <summary>
        /// Any value outside the known cases falls back to the Empty state.
        /// </summary>
        public void Apply(RoaringSealSlotVisual visual)
        {
            switch (visual)
            {
                case RoaringSealSlotVisual.Gained:
                    ActivateResponse(ResponseStateGained);
                    break;
                case RoaringSealSlotVisual.JustGained:
                    ActivateResponse(ResponseActionJustGained);
                    break;
                case RoaringSealSlotVisual.Empty:
                default:
                    ActivateResponse(ResponseStateEmpty);
                    break;
            }
        }

        private bool ActivateResponse(string responseName)
        {
            // The name is recorded before the handler check, so it is kept even when no handler is
            // assigned.
            if (string.IsNullOrEmpty(responseName)) return false;
            LastActivatedResponse = responseName;
            if (responseHandler == null) return false;
            return responseHandler.ActivateResponse(responseName);
        }
    }
}
