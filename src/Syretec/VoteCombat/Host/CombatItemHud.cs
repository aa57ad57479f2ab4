using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.VoteCombat.Host
{
    /// <summary>
    /// The on-screen item tray of the default view: which combatant's items are offered and where
    /// the pointer is. It keeps state only; the view draws it.
    /// </summary>
    public sealed class CombatItemHud
    {
        private readonly Func<Vector3> pointer;
        private readonly List<string> items = new List<string>();

        /// <param name="pointer">Where the pointer is now, in screen pixels.</param>
        public CombatItemHud(Func<Vector3> pointer)
        {
            this.pointer = pointer;
        }

        public bool IsOpen { get; private set; }
        public string ReceiverId { get; private set; }
        public IReadOnlyList<string> Items => items;
        public Vector3 Pointer => pointer != null ? pointer() : Vector3.zero;

        public void Open(string receiverId, IEnumerable<string> itemIds)
        {
            ReceiverId = receiverId;
            items.Clear();
            if (itemIds != null)
            {
                foreach (var id in itemIds) if (!string.IsNullOrEmpty(id)) items.Add(id);
            }
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
            ReceiverId = null;
            items.Clear();
        }
    }
}
