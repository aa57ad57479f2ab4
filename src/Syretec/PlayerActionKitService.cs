using System;
using System.Collections.Generic;

namespace Syretec
{
    /// <summary>
    /// Composes the action-id kits offered in the pip-buy shop: for a player entity (<see cref="ComposeKit"/>) and
    /// for a catalog party ally (<see cref="ComposeCatalogKit(CharacterId, IEnumerable{string}, IReadOnlyDictionary{string, string})"/>).
    /// Weapon attacks come from equipped weapons, falling back to the unarmed strike.
    /// </summary>
    public class PlayerActionKitService
    {
        private readonly Func<string, IReadOnlyList<string>> ownedActionsFor;
        private readonly Func<string, string> characterIdFor;
        private readonly Func<string, IReadOnlyDictionary<string, string>> equippedFor;
        private readonly Func<string, Item> itemLookup;
        private readonly Func<IReadOnlyList<string>> universalActionIds;
        private readonly Func<string, ActionDefinition> actionLookup;
        private readonly string unarmedActionId;

        public PlayerActionKitService(
            Func<string, IReadOnlyList<string>> ownedActionsFor,
            Func<string, string> characterIdFor,
            Func<string, IReadOnlyDictionary<string, string>> equippedFor,
            Func<string, Item> itemLookup = null,
            Func<IReadOnlyList<string>> universalActionIds = null,
            Func<string, ActionDefinition> actionLookup = null,
            string unarmedActionId = null)
        {
            // The first three lookups are required. The others default to the global catalogs and
            // the "UnarmedStrike" id.
            this.ownedActionsFor = ownedActionsFor ?? throw new ArgumentNullException(nameof(ownedActionsFor));
            this.characterIdFor = characterIdFor ?? throw new ArgumentNullException(nameof(characterIdFor));
            this.equippedFor = equippedFor ?? throw new ArgumentNullException(nameof(equippedFor));
            this.itemLookup = itemLookup ?? ItemCatalog.Get;
            this.universalActionIds = universalActionIds ?? (() => ActionCatalog.UniversalActionIds);
            this.actionLookup = actionLookup ?? ActionCatalog.Get;
            this.unarmedActionId = string.IsNullOrEmpty(unarmedActionId) ? "UnarmedStrike" : unarmedActionId;
        }

        /// <summary>
        /// Full kit list for a player entity: the attacks of its equipped weapons (or the unarmed strike), then the
        /// universal actions, then its owned actions, without duplicates or empty ids.
        /// Null when there's nothing to compose for this entity.
        /// </summary>
        public List<string> ComposeKit(string entityId)
        {
            if (string.IsNullOrEmpty(entityId))
                return null;

            IReadOnlyList<string> owned = ownedActionsFor(entityId);
            string characterId = characterIdFor(entityId);
            // An entity with neither owned actions nor a character id gets null, not an empty kit.
            if (owned == null && string.IsNullOrEmpty(characterId))
                return null;

            List<string> ids = new List<string>();
            // Ordinal comparison, so ids that differ only in case count as distinct.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // Weapon attacks come first. With no character id, the list falls back to the unarmed
            // strike alone.
            foreach (string id in WeaponAttackIds(string.IsNullOrEmpty(characterId) ? null : equippedFor(characterId), itemLookup, actionLookup, unarmedActionId))
            {
                if (seen.Add(id))
                    ids.Add(id);
            }

            IReadOnlyList<string> universal = universalActionIds();
            if (universal != null)
            {
                foreach (string id in universal)
                {
                    // Empty ids are skipped here. Weapon ids are already filtered by the action
                    // lookup.
                    if (!string.IsNullOrEmpty(id) && seen.Add(id))
                        ids.Add(id);
                }
            }

            if (owned != null)
            {
                foreach (string id in owned)
                {
                    if (!string.IsNullOrEmpty(id) && seen.Add(id))
                        ids.Add(id);
                }
            }

            return ids;
        }

        /// <summary>
        /// Full action-id kit for a <b>catalog (non-roster) party ally</b>. When the entry has no starting deck, the
        /// attacks of its default equipment (applied over <paramref name="equipped"/>) come first; then every id of
        /// <paramref name="catalogPool"/> that isn't one of those attacks. Universal actions are not included.
        /// </summary>
        public static List<string> ComposeCatalogKit(CharacterId characterId, IEnumerable<string> catalogPool, IReadOnlyDictionary<string, string> equipped = null)
        {
            // characterId.ToString() is used as the catalog key.
            return ComposeCatalogKit(CombatantCatalog.GetBaseStats(characterId.ToString(), true), catalogPool, equipped, ItemCatalog.Get, ActionCatalog.Get, "UnarmedStrike");
        }

        public static List<string> ComposeCatalogKit(CombatantCatalogEntry entry, IEnumerable<string> catalogPool, IReadOnlyDictionary<string, string> equipped, Func<string, Item> itemLookup, Func<string, ActionDefinition> actionLookup, string unarmedActionId)
        {
            List<string> buyables = new List<string>();

            // Weapon attacks are added only for entries without a starting deck. Entries with a
            // deck get the pool alone.
            if (entry != null && entry.GetStartingDeck().Count == 0)
            {
                // Defaults are applied to a copy, so the caller's equipment is never changed.
                Dictionary<string, string> simulatedEquipment = new Dictionary<string, string>(StringComparer.Ordinal);
                if (equipped != null)
                    foreach (KeyValuePair<string, string> kvp in equipped)
                        simulatedEquipment[kvp.Key] = kvp.Value;

                PlayerEquipmentService.EquipDefaults(simulatedEquipment, entry.defaultItems, itemLookup);
                buyables = WeaponAttackIds(simulatedEquipment, itemLookup, actionLookup, unarmedActionId);
            }

            List<string> ids = new List<string>(buyables);
            if (catalogPool != null)
                foreach (string id in catalogPool)
                    if (!buyables.Contains(id))
                        ids.Add(id);
            return ids;
        }

        private static List<string> WeaponAttackIds(IReadOnlyDictionary<string, string> equipped, Func<string, Item> itemLookup, Func<string, ActionDefinition> actionLookup, string unarmedActionId)
        {
            List<string> ids = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            if (equipped != null)
                foreach (KeyValuePair<string, string> entry in equipped)
                {
                    Item item = itemLookup(entry.Value);
                    // A weapon whose action id is missing from the action lookup adds nothing, so
                    // it can fall back to unarmed.
                    if (item == null || !item.IsWeapon || actionLookup(item.weaponActionId) == null)
                        continue;
                    if (seen.Add(item.weaponActionId))
                        ids.Add(item.weaponActionId);
                }

            // The unarmed strike is added only when no weapon gave an attack.
            if (ids.Count == 0 && !string.IsNullOrEmpty(unarmedActionId))
                ids.Add(unarmedActionId);
            return ids;
        }
    }
}
