using System;
using UnityEngine;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// One player colour the UI kit is configured with, keyed by the published ghost colour name:
    /// the ring a live seat of that colour wears, and the ring of its ghost.
    /// </summary>
    [Serializable]
    public sealed class VoteCombatSlotColor
    {
        [SerializeField] private string ghostColor;
        [SerializeField] private Color slotRing = Color.white;
        [SerializeField] private Color ghostRing = Color.white;

        /// <summary>Canonical ghost colour name, e.g. "Red".</summary>
        public string GhostColor => ghostColor;

        public Color SlotRing => slotRing;

        public Color GhostRing => ghostRing;
    }
}
