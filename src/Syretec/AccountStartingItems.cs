using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVik;
using MelsaVik.FirebaseRest;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Syretec
{
    /// <summary>
    /// Pays each player the starting items of their declared account items, once per session:
    /// as part of the run's kit, at customization, or when a player who already passed a grant
    /// point declares a loadout later.
    /// </summary>
    public sealed class AccountStartingItems
    {
        private readonly AccountLoadouts loadouts;
        private readonly PlayerInventoryService inventory;
        private readonly System.Func<bool> gridFlowPack;
        private readonly System.Func<string, Item> itemLookup;

        /// <summary>Who has already been paid this session. Cleared by ResetSession.</summary>
        private readonly HashSet<string> granted = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Who has been at a grant point this session — whose late declaration is paid on arrival.</summary>
        private readonly HashSet<string> pastGrantPoint = new HashSet<string>(StringComparer.Ordinal);

        public AccountStartingItems(AccountLoadouts loadouts, PlayerInventoryService inventory,
            System.Func<bool> gridFlowPack, System.Func<string, Item> itemLookup = null)
        {
            this.loadouts = loadouts ?? throw new ArgumentNullException(nameof(loadouts));
            this.inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
            this.gridFlowPack = gridFlowPack ?? throw new ArgumentNullException(nameof(gridFlowPack));
            this.itemLookup = itemLookup ?? ItemCatalog.Get;
            // The subscription is never removed, so the loadouts keep this object alive.
            this.loadouts.Declared += OnDeclared;
        }

        /// <summary>The run's kit plus whatever the player's account items still owe them.</summary>
        public IReadOnlyList<ItemEntry> KitFor(string playerId, IReadOnlyList<ItemEntry> runKit)
        {
            // Marked before taking, so a loadout declared after this call is paid on arrival
            // through OnDeclared.
            PassGrantPoint(playerId);
            List<ItemEntry> owed = Take(playerId);
            if (owed.Count == 0) return runKit;
            // The run kit is returned as it is when nothing is owed. A new list is built only when
            // both sides have entries.
            if (runKit == null || runKit.Count == 0) return owed;

            var kit = new List<ItemEntry>(runKit);
            kit.AddRange(owed);
            return kit;
        }

        /// <summary>Pays the player's account items straight into the inventory, unless the grid-flow pack is on.</summary>
        public void GrantAtCustomization(string playerId)
        {
            // With the grid-flow pack on, the player is not marked as past a grant point here. A
            // later declaration then waits for KitFor instead.
            if (gridFlowPack()) return;
            PassGrantPoint(playerId);
            Pay(playerId);
        }

        /// <summary>Moves the session bookkeeping from an old player id to a new one.</summary>
        public void Rekey(string oldPlayerId, string newPlayerId)
        {
            if (string.IsNullOrEmpty(oldPlayerId) || string.IsNullOrEmpty(newPlayerId) || oldPlayerId == newPlayerId) return;
            // Each id is moved only if it was present, so a player who was never paid stays unpaid
            // under the new id.
            if (granted.Remove(oldPlayerId)) granted.Add(newPlayerId);
            if (pastGrantPoint.Remove(oldPlayerId)) pastGrantPoint.Add(newPlayerId);
        }

        /// <summary>Forgets that the player has been at a grant point; what they were paid stays paid.</summary>
        public void Forget(string playerId)
        {
            if (playerId != null) pastGrantPoint.Remove(playerId);
        }

        public void ResetSession()
        {
            granted.Clear();
            pastGrantPoint.Clear();
        }

        private void PassGrantPoint(string playerId)
        {
            if (!string.IsNullOrEmpty(playerId)) pastGrantPoint.Add(playerId);
        }

        private void OnDeclared(string playerId)
        {
            if (pastGrantPoint.Contains(playerId)) Pay(playerId);
        }

        private void Pay(string playerId)
        {
            foreach (ItemEntry entry in Take(playerId))
            {
                // Quantities below 1 are raised to 1, so an entry never grants nothing.
                inventory.Add(playerId, entry.itemKey, Math.Max(1, entry.qty), true);
            }
        }

        /// <summary>The starting items the player is still owed; marks them paid when there are any.</summary>
        private List<ItemEntry> Take(string playerId)
        {
            var owed = new List<ItemEntry>();
            // Once a player is in granted, every later call yields nothing until ResetSession.
            // This is what keeps payment to once per session.
            if (string.IsNullOrEmpty(playerId) || granted.Contains(playerId)) return owed;

            foreach (string itemKey in loadouts.Of(playerId).AccountItems)
            {
                // Unknown item keys and items without starting items are skipped.
                List<ItemEntry> startingItems = itemLookup(itemKey)?.startingItems;
                if (startingItems == null) continue;
                foreach (ItemEntry entry in startingItems)
                {
                    if (!string.IsNullOrEmpty(entry?.itemKey)) owed.Add(entry);
                }
            }

            // A player owed nothing is not marked. A later loadout with items can still be paid
            // this session.
            if (owed.Count > 0) granted.Add(playerId);
            return owed;
        }
    }
}
