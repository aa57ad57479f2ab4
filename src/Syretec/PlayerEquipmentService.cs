/*
 * Keeps, for each character id, a map from equipment slot to equipped item id, and keeps the stats
 * service's stat modifiers, equipment statuses and gear-granted skill proficiencies in step with
 * that map. Player ids are turned into character ids by scanning the livePlayers delegate on
 * demand. EnsureInitialized, SetInitialLoadout, TryEquip and TryUnequip change the map, then call
 * SyncEquippedPassives and PublishFor. PublishFor hands the loadout to ApplyToPlayer and to either
 * the network communicator or the quest publisher, then raises LoadoutChanged. Per-run guards are
 * cleared by ResetRun: runInitialized is keyed by character, while modifiersApplied and
 * equipmentGrantedSkills are keyed by player.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Syretec
{
    public class PlayerEquipmentService
    {
        /// <summary>
        /// Required. Every stat modifier, status and skill proficiency change made here goes
        /// through it, keyed by player id.
        /// </summary>
        private readonly StatsService stats;
        /// <summary>
        /// May be null. Ownership checks then drop out: equips are not gated on holding the item,
        /// defaults are not added to inventory, and UnequipIfUnowned treats every item as unowned.
        /// </summary>
        private readonly PlayerInventoryService inventory;
        /// <summary>
        /// Enumerated again on every CharacterIdFor call. It is the only source of the
        /// player-to-character mapping.
        /// </summary>
        private readonly Func<IEnumerable<(string playerId, string characterId)>> livePlayers;
        /// <summary>
        /// Null until ConfigureSession. PublishFor uses its presence to choose between the network
        /// path and the quest publisher.
        /// </summary>
        private IGridCommunicator communicator;

        /// <summary>
        /// Character id → (slot name → item id), with ordinal comparison on both levels. Keying by
        /// character means a player id change does not move a loadout.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> equippedByCharacter = new( StringComparer.Ordinal );
        /// <summary>
        /// Character ids whose defaults and starting kit were already seeded this run.
        /// RestoreCharacter also adds to it, so a resumed loadout is not overwritten by defaults.
        /// </summary>
        private readonly HashSet<string> runInitialized = new( StringComparer.Ordinal );
        /// <summary>
        /// Player ids whose whole equipped map has already gone through ApplyModifiers this run.
        /// </summary>
        private readonly HashSet<string> modifiersApplied = new( StringComparer.Ordinal );

        // Skills granted to a player by equipped GrantSkillProficiency pieces, kept apart from
        // the character's own proficiencies so unequipping revokes only what the gear granted.
        // Runtime only: not persisted. Player → skills granted this run.
        private readonly Dictionary<string, HashSet<string>> equipmentGrantedSkills = new( StringComparer.Ordinal );

        /// <summary>
        /// Only stats and livePlayers are mandatory. A null inventory is accepted and weakens the
        /// ownership checks described on the inventory field.
        /// </summary>
        public PlayerEquipmentService( StatsService stats, PlayerInventoryService inventory,
            Func<IEnumerable<(string playerId, string characterId)>> livePlayers )
        {
            this.stats = stats ?? throw new ArgumentNullException( nameof(stats) );
            this.inventory = inventory;
            this.livePlayers = livePlayers ?? throw new ArgumentNullException( nameof(livePlayers) );
        }

        /// <summary>
        /// Receives null when the character has no map, or when no entry is in a slot
        /// PlayerEquipment recognizes.
        /// </summary>
        public Action<string, PlayerEquipment> ApplyToPlayer { get; set; }

        // Called the first time a player's equipment is initialized in a run. Returns
        // extra starting items that are added to the player's inventory (not equipped).
        public Func<string, IReadOnlyList<ItemEntry>> StartingKitProvider { get; set; }

        /// <summary>
        /// Raised with (playerId, characterId) as the last step of every PublishFor call that gets
        /// past its argument checks.
        /// </summary>
        public event Action<string, string> LoadoutChanged;

        /// <summary>
        /// Raised only by UnequipIfUnowned, after TryUnequip has already removed the item and
        /// published the change.
        /// </summary>
        public event Action<string, string> SlotVacatedByHost;

        /// <summary>
        /// A status whose source starts with this prefix is treated as owned by equipment.
        /// SyncEquippedPassives removes any such status that no equipped slot still backs.
        /// </summary>
        public const string StatusSourcePrefix = "equipment:";

        // The modifier/ailment provenance key for one equipped slot.
        public static string SourceId( string placement, string itemId )
        {
            // For example, slot "Hat" with item "cap" gives "Hat:cap". The same item in two slots
            // therefore gets two distinct keys, so each slot's modifiers can be removed on their
            // own.
            return placement + ":" + itemId;
        }

        // The equipment-ailment provenance key for one slot.
        public static string StatusSourceId( string placement, string itemId )
        {
            // With the example above, the result is "equipment:Hat:cap". Stat modifiers use the
            // plain SourceId and statuses use this prefixed form, so the two never share a key.
            return StatusSourcePrefix + SourceId( placement, itemId );
        }

        public static bool IsEquipmentStatusSource( string sourceId )
        {
            // A null source returns false. The prefix match is ordinal, so case and culture do not
            // affect it.
            return sourceId != null
                   && sourceId.StartsWith( StatusSourcePrefix, StringComparison.Ordinal );
        }

        // The equipment-derived slice of a body's statuses.
        public static List<StatusEffect> EquipmentStatuses( IEnumerable<StatusEffect> statuses )
        {
            // Never returns null. A null sequence yields an empty list, and null entries are
            // skipped.
            var result = new List<StatusEffect>();
            if( statuses == null )
            {
                return result;
            }

            foreach( var status in statuses )
            {
                if( status != null && IsEquipmentStatusSource( status.SourceId ) )
                {
                    result.Add( status );
                }
            }

            return result;
        }

        // Item-side equipability predicate: equipable = has placement.
        public static bool IsEquippable( Item item )
        {
            // Only the wearable placement counts here. Board skins, which carry only
            // skinPlacement, are accepted separately by SetInitialLoadout.
            return item != null && item.placement.HasValue;
        }

        /// <summary>
        /// Fills each equippable default item whose slot is empty and whose exclusion group
        /// is not already filled. Returns the item ids actually folded in; unresolvable or
        /// non-equippable defaults are skipped.
        /// </summary>
        public static List<string> EquipDefaults( Dictionary<string, string> equipped,
            IEnumerable<string> defaultItems, Func<string, Item> itemLookup )
        {
            // The caller's map is filled in place. The returned list only reports which defaults
            // were added.
            var folded = new List<string>();
            if( equipped == null || defaultItems == null )
            {
                return folded;
            }

            // The order of defaultItems decides conflicts. The first default for a slot or slot
            // group wins, and later ones that collide are skipped.
            foreach( var defaultItemId in defaultItems )
            {
                var defaultItem = itemLookup( defaultItemId );
                if( !IsEquippable( defaultItem ) )
                {
                    continue;
                }

                // The slot key is the enum name of the item's placement, which is the same key
                // format TryEquip uses.
                var placement = defaultItem.placement.Value.ToString();
                if( equipped.ContainsKey( placement )
                    || EquipSlotRules.ConflictIsFilled( equipped, placement ) )
                {
                    continue;
                }

                equipped[placement] = defaultItemId;
                folded.Add( defaultItemId );
            }

            return folded;
        }

        /// <summary>
        /// True as soon as one non-null effect is a StatBuff. An item with no effects list returns
        /// false.
        /// </summary>
        public static bool HasStatBuff( Item item )
        {
            if( item?.effects == null )
            {
                return false;
            }

            foreach( var effect in item.effects )
            {
                if( effect != null && effect.effect == EventEffectKind.StatBuff )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when any non-null effect's kind is in WhileEquippedKinds. StatBuff is in that set,
        /// so stat-buff gear also counts as run state.
        /// </summary>
        public static bool HasGameplayEffect( Item item )
        {
            if( item?.effects == null )
            {
                return false;
            }

            foreach( var effect in item.effects )
            {
                if( effect != null && WhileEquippedKinds.Contains( effect.effect ) )
                {
                    return true;
                }
            }

            return false;
        }

        // Sums the amount of every equipped effect of the given kind on the player's character.
        public int EquippedEffectTotal( string playerId, EventEffectKind kind )
        {
            // An unknown player, or a character with no map, gives 0. Items missing from the
            // catalog add nothing.
            var characterId = CharacterIdFor( playerId );
            if( characterId == null
                || !equippedByCharacter.TryGetValue( characterId, out var equipped ) )
            {
                return 0;
            }

            var total = 0;
            foreach( var entry in equipped )
            {
                var item = ItemCatalog.Get( entry.Value );
                if( item?.effects == null )
                {
                    continue;
                }

                foreach( var effect in item.effects )
                {
                    if( effect != null && effect.effect == kind )
                    {
                        // Amounts are summed as given, so negative amounts subtract. For example,
                        // pieces with amounts 2, 3 and -1 of the kind give 4.
                        total += effect.amount;
                    }
                }
            }

            return total;
        }

        /// <summary>
        /// Once a non-null communicator is set, the quest publisher is no longer used, even while
        /// the communicator is disconnected.
        /// </summary>
        public void ConfigureSession( IGridCommunicator communicator )
        {
            this.communicator = communicator;
        }

        /// <summary>
        /// Used by PublishFor only while no communicator is configured.
        /// </summary>
        private Action<string, Dictionary<string, object>> questPublish;

        public void ConfigureQuestPublisher( Action<string, Dictionary<string, object>> publish )
        {
            questPublish = publish;
        }

        // Called on each new run: equipped pieces carrying a while-equipped effect are
        // dropped, and the per-run bookkeeping (defaults seeded, modifiers applied,
        // gear-granted skills) resets.
        public void ResetRun()
        {
            // The maps themselves are kept, so pieces without a while-equipped effect carry over
            // into the next run. Stat modifiers are not removed here; ApplyItemModifiers removes
            // by source before adding, so a later reapply replaces them rather than stacking.
            foreach( var equipped in equippedByCharacter.Values )
            {
                // Slots are collected first because removing from a Dictionary while enumerating
                // it throws.
                var gameplayOnlySlots = new List<string>();
                foreach( var entry in equipped )
                {
                    if( HasGameplayEffect( ItemCatalog.Get( entry.Value ) ) )
                    {
                        gameplayOnlySlots.Add( entry.Key );
                    }
                }

                foreach( var slot in gameplayOnlySlots )
                {
                    equipped.Remove( slot );
                }
            }

            // With this guard cleared, the next EnsureInitialized seeds defaults and the starting
            // kit again for every character.
            runInitialized.Clear();
            modifiersApplied.Clear();
            equipmentGrantedSkills.Clear();
        }

        // Exposed for the resume-snapshot persist path (and tests): the character's
        // equipped map, or null when they have none.
        public IReadOnlyDictionary<string, string> EquippedFor( string characterId )
        {
            // Returns the live map rather than a copy, so later equips show through it. Use
            // SnapshotFor when a detached copy is needed.
            if( string.IsNullOrEmpty( characterId ) || !equippedByCharacter.TryGetValue( characterId, out var equipped ) )
            {
                return null;
            }

            return equipped;
        }

        public IReadOnlyDictionary<string, string> EquippedForPlayer( string playerId )
        {
            // Null when the player is not currently in livePlayers.
            return EquippedFor( CharacterIdFor( playerId ) );
        }

        // Seeds a player's equipment: once per character per run, equippable default
        // items are added to inventory and auto-equipped into free slots, and the
        // starting-kit provider's items are added to inventory (not equipped). Then
        // exclusive slots collapse, modifiers apply, passives sync and it publishes.
        public void EnsureInitialized( string playerId, string characterId )
        {
            if( string.IsNullOrEmpty( playerId ) || string.IsNullOrEmpty( characterId ) )
            {
                return;
            }

            // The map is created lazily, so a character's first initialization has an empty map to
            // fill.
            if( !equippedByCharacter.TryGetValue( characterId, out var equipped ) )
            {
                equipped = new Dictionary<string, string>( StringComparer.Ordinal );
                equippedByCharacter[characterId] = equipped;
            }

            // HashSet.Add returns false when the id is already present. The seeding block
            // therefore runs once per character until ResetRun, and not at all after
            // RestoreCharacter.
            if( runInitialized.Add( characterId ) )
            {
                var baseStats = CombatantCatalog.GetBaseStats( characterId, true );
                if( baseStats?.defaultItems != null )
                {
                    // Equippable defaults the player does not yet hold go into their inventory.
                    foreach( var itemId in baseStats.defaultItems )
                    {
                        var defaultItem = ItemCatalog.Get( itemId );
                        // Only equippable defaults are added, and only when the player holds none
                        // yet. This keeps repeated runs from stacking copies.
                        if( IsEquippable( defaultItem ) && inventory != null
                                                        && !inventory.Has( playerId, itemId, 1 ) )
                        {
                            inventory.Add( playerId, itemId, 1, true );
                        }
                    }

                    // Defaults are folded into the map whether or not the inventory add above
                    // happened, for example when inventory is null.
                    var folded = EquipDefaults( equipped, baseStats.defaultItems,
                        ItemCatalog.Get );
                    if( folded.Count > 0 )
                    {
                        Debug.Log( $"[PlayerEquipmentService] Auto-equipped default equipment for {characterId}: {string.Join( ", ", folded )}" );
                    }
                }

                // The provider is keyed by player id, not character id.
                var startingKit = StartingKitProvider?.Invoke( playerId );
                if( startingKit != null )
                {
                    foreach( var entry in startingKit )
                    {
                        if( !string.IsNullOrEmpty( entry?.itemKey ) )
                        {
                            // Quantity is clamped up, so an entry with qty 0 or -3 adds 1. Entries
                            // with no item key are skipped.
                            inventory?.Add( playerId, entry.itemKey, Math.Max( 1, entry.qty ), true );
                        }
                    }
                }
            }

            // Runs on every call, not only when seeding. A restored or defaulted map that fills
            // two slots of one group is trimmed before its modifiers are applied.
            CollapseExclusiveSlots( playerId, characterId, equipped );

            // Guarded per player by modifiersApplied, so repeated EnsureInitialized calls do not
            // reapply modifiers. Passives are still resynced and the loadout republished each
            // time.
            ApplyModifiers( playerId, characterId );
            SyncEquippedPassives( playerId, characterId );
            PublishFor( playerId, characterId );
        }

        public void EnsureAllInitialized()
        {
            foreach( var (playerId, characterId) in livePlayers() )
            {
                // Covers every player livePlayers currently yields, in its order.
                EnsureInitialized( playerId, characterId );
            }
        }

        // Seeds a player's equipped state from a starting loadout. The previous loadout's
        // modifiers come off, exclusive slots collapse, and each equippable (or skin) item is
        // equipped; an item with a while-equipped effect is only equipped when the player
        // holds it. The new modifiers are applied and published.
        public void SetInitialLoadout( string playerId, string characterId, IReadOnlyDictionary<string, string> loadout )
        {
            if( string.IsNullOrEmpty( playerId ) || string.IsNullOrEmpty( characterId ) || loadout == null )
            {
                return;
            }

            // Modifiers are removed from the player for each old slot. When the character has no
            // map yet, previous stays null and is passed as null to Collapse.
            if( equippedByCharacter.TryGetValue( characterId, out var previous ) )
            {
                foreach( var entry in previous )
                {
                    stats.RemoveModifiersBySource( playerId, SourceId( entry.Key, entry.Value ) );
                }
            }

            var collapsedLoadout = EquipSlotRules.Collapse( loadout, previous );
            // The map is replaced wholesale, so any slot missing from the loadout ends up empty.
            var equipped = new Dictionary<string, string>( StringComparer.Ordinal );
            equippedByCharacter[characterId] = equipped;

            foreach( var entry in collapsedLoadout )
            {
                // Entries with a blank slot or item id are skipped.
                if( string.IsNullOrEmpty( entry.Key ) || string.IsNullOrEmpty( entry.Value ) )
                {
                    continue;
                }

                var item = ItemCatalog.Get( entry.Value );
                // placement for wearables, skinPlacement for board skins
                if( !IsEquippable( item ) && ( item?.skinPlacement == null ) )
                {
                    continue;
                }

                // Only items with a while-equipped effect must be owned. Cosmetic or skin items
                // equip without an ownership check, and a null inventory skips the check entirely.
                if( HasGameplayEffect( item ) && inventory != null && !inventory.Has( playerId, entry.Value, 1 ) )
                {
                    continue;
                }

                // The loadout's own key is stored as the slot and also used in the modifier source
                // id.
                equipped[entry.Key] = entry.Value;
                ApplyItemModifiers( playerId, entry.Key, item );
            }

            SyncEquippedPassives( playerId, characterId );
            PublishFor( playerId, characterId );
        }

        // Player-driven equip. Returns true when the item ends up equipped.
        public bool TryEquip( string playerId, string characterId, string itemId )
        {
            if( string.IsNullOrEmpty( playerId ) || string.IsNullOrEmpty( characterId ) )
            {
                return false;
            }

            var item = ItemCatalog.Get( itemId );
            if( !IsEquippable( item ) )
            {
                return false;
            }

            // With a null inventory, any catalog item with a placement can be equipped.
            if( inventory != null && !inventory.Has( playerId, itemId, 1 ) )
            {
                return false;
            }

            if( !equippedByCharacter.TryGetValue( characterId, out var equipped ) )
            {
                equipped = new Dictionary<string, string>( StringComparer.Ordinal );
                equippedByCharacter[characterId] = equipped;
            }

            // The slot comes from the item's placement, so callers cannot choose the slot.
            var body = item.placement.Value.ToString();
            if( equipped.TryGetValue( body, out var previous ) )
            {
                // Re-equipping the item already in the slot returns true early, with no resync and
                // no publish.
                if( previous == itemId )
                {
                    return true;
                }

                // The old item's modifiers come off here. Its entry is then overwritten when the
                // new item is stored below.
                stats.RemoveModifiersBySource( playerId, SourceId( body, previous ) );
            }

            // exclusion-group invariant: taking a slot vacates its counterparts
            foreach( var displaced in EquipSlotRules.SlotsExcludedBy( body ) )
            {
                // Displaced items only leave the map and lose their modifiers. Nothing is added to
                // or removed from inventory here.
                if( equipped.TryGetValue( displaced, out var displacedId ) )
                {
                    equipped.Remove( displaced );
                    stats.RemoveModifiersBySource( playerId, SourceId( displaced, displacedId ) );
                }
            }

            equipped[body] = itemId;
            ApplyItemModifiers( playerId, body, item );
            SyncEquippedPassives( playerId, characterId );
            PublishFor( playerId, characterId );
            return true;
        }

        /// <summary>
        /// Returns false when the slot is empty or the character has no map. The item is not
        /// returned to inventory here; it only stops being equipped.
        /// </summary>
        public bool TryUnequip( string playerId, string characterId, string placement )
        {
            if( string.IsNullOrEmpty( playerId ) || string.IsNullOrEmpty( characterId ) || string.IsNullOrEmpty( placement ) )
            {
                return false;
            }

            if( !equippedByCharacter.TryGetValue( characterId, out var equipped ) ||
                !equipped.TryGetValue( placement, out var itemId ) )
            {
                return false;
            }

            equipped.Remove( placement );
            stats.RemoveModifiersBySource( playerId, SourceId( placement, itemId ) );
            SyncEquippedPassives( playerId, characterId );
            PublishFor( playerId, characterId );
            return true;
        }

        // Unequips an item the player no longer holds in inventory and raises
        // SlotVacatedByHost when a slot was cleared.
        public bool UnequipIfUnowned( string playerId, string itemId )
        {
            if( string.IsNullOrEmpty( playerId ) || string.IsNullOrEmpty( itemId ) )
            {
                return false;
            }

            // An item the player still holds is left equipped. With a null inventory every item
            // counts as unowned.
            if( inventory != null && inventory.Has( playerId, itemId, 1 ) )
            {
                return false;
            }

            var characterId = CharacterIdFor( playerId );
            if( string.IsNullOrEmpty( characterId )
                || !equippedByCharacter.TryGetValue( characterId, out var equipped ) )
            {
                return false;
            }

            string placement = null;
            // The first slot holding the item is cleared. If the same item fills two slots, one
            // call clears only one of them.
            foreach( var entry in equipped )
            {
                if( entry.Value == itemId )
                {
                    placement = entry.Key;
                    break;
                }
            }

            if( placement == null )
            {
                return false;
            }

            // TryUnequip has already resynced passives and published by the time SlotVacatedByHost
            // fires.
            if( !TryUnequip( playerId, characterId, placement ) )
            {
                return false;
            }

            SlotVacatedByHost?.Invoke( playerId, characterId );
            return true;
        }

        /// <summary>
        /// Linear scan on every call. The first matching player id wins, and an id not present
        /// yields null.
        /// </summary>
        private string CharacterIdFor( string playerId )
        {
            if( string.IsNullOrEmpty( playerId ) )
            {
                return null;
            }

            foreach( var (id, characterId) in livePlayers() )
            {
                if( id == playerId )
                {
                    return characterId;
                }
            }

            return null;
        }

        // The modifiersApplied guard means a player destroy/respawn never applies the
        // same gear twice.
        public void ApplyModifiers( string playerId, string characterId )
        {
            // HashSet.Add marks the player before the map lookup, so the guard is consumed even
            // when no map exists yet.
            if( string.IsNullOrEmpty( playerId ) || !modifiersApplied.Add( playerId ) )
            {
                return;
            }

            if( !equippedByCharacter.TryGetValue( characterId, out var equipped ) )
            {
                return;
            }

            foreach( var entry in equipped )
            {
                // Items missing from the catalog are skipped, and their slots stay in the map.
                var item = ItemCatalog.Get( entry.Value );
                if( item != null )
                {
                    ApplyItemModifiers( playerId, entry.Key, item );
                }
            }
        }

        // Re-keys the per-player bookkeeping when a player's id changes. Equipped loadouts
        // are keyed by character id, so only the per-player modifier/skill-grant guards move.
        public void Rekey( string oldPlayerId, string newPlayerId )
        {
            if( string.IsNullOrEmpty( oldPlayerId ) || string.IsNullOrEmpty( newPlayerId ) )
            {
                return;
            }

            // HashSet.Remove returns true only when the old id was present, so a player who was
            // never applied is not marked under the new id.
            if( modifiersApplied.Remove( oldPlayerId ) )
            {
                modifiersApplied.Add( newPlayerId );
            }

            // The same set object moves to the new id. Stat modifiers and proficiencies already
            // held by the stats service are not touched here.
            if( equipmentGrantedSkills.TryGetValue( oldPlayerId, out var granted ) )
            {
                equipmentGrantedSkills.Remove( oldPlayerId );
                equipmentGrantedSkills[newPlayerId] = granted;
            }
        }

        // The skills one player currently holds from equipped GrantSkillProficiency
        // pieces. May be empty (never null).
        public IReadOnlyCollection<string> EquipmentGrantedSkills( string playerId )
        {
            if( string.IsNullOrEmpty( playerId ) || !equipmentGrantedSkills.TryGetValue( playerId, out var granted ) )
            {
                // An empty result when nothing is tracked. Otherwise the live set is returned, so
                // it changes with later syncs.
                return Array.Empty<string>();
            }

            return granted;
        }

        /// <summary>
        /// Skills the player has now picked as their own are dropped from the gear-granted record
        /// before the resync. The revoke pass then leaves them alone, and the grant pass does not
        /// reclaim them because the player already holds them. Unequipping the gear later therefore
        /// keeps those skills.
        /// </summary>
        public void OnProficiencyPicksReplaced( string playerId, string characterId, IReadOnlyCollection<string> pickedSkills )
        {
            if( string.IsNullOrEmpty( playerId ) || string.IsNullOrEmpty( characterId ) )
            {
                return;
            }

            if( pickedSkills != null && pickedSkills.Count > 0
                && equipmentGrantedSkills.TryGetValue( playerId, out var granted ) )
            {
                foreach( var skill in pickedSkills )
                {
                    granted.Remove( skill );
                }
            }

            SyncEquippedPassives( playerId, characterId );
        }

        // Wire shape of an equipped map: {placement: itemId}, or null when empty.
        public static Dictionary<string, object> ToWireNode( IReadOnlyDictionary<string, string> equipped )
        {
            // An empty map returns null rather than an empty object, so wire consumers see no node
            // at all.
            if( equipped == null || equipped.Count == 0 )
            {
                return null;
            }

            var node = new Dictionary<string, object>( equipped.Count );
            foreach( var entry in equipped )
            {
                node[entry.Key] = entry.Value;
            }

            return node;
        }

        public void PublishFor( string playerId, string characterId )
        {
            if( string.IsNullOrEmpty( playerId ) || string.IsNullOrEmpty( characterId ) )
            {
                return;
            }

            // The map may stay null for a character never initialized. Each consumer below
            // converts that to its own empty form.
            equippedByCharacter.TryGetValue( characterId, out var equipped );

            ApplyToPlayer?.Invoke( playerId, ToPlayerEquipment( equipped ) );

            // With no communicator, the quest publisher gets the wire node. With a communicator, a
            // copy is sent only while it is connected; when it is disconnected, nothing goes out
            // on either path, but LoadoutChanged still fires.
            if( communicator == null )
            {
                questPublish?.Invoke( playerId, ToWireNode( equipped ) );
            }
            else if( communicator.IsConnected )
            {
                // A copy is sent, so the receiver never holds the live map.
                communicator.PublishPlayerEquipment( playerId, equipped != null ? new Dictionary<string, string>( equipped ) : null );
            }

            LoadoutChanged?.Invoke( playerId, characterId );
        }

        public Dictionary<string, string> SnapshotFor( string characterId )
        {
            if( string.IsNullOrEmpty( characterId ) || !equippedByCharacter.TryGetValue( characterId, out var equipped ) )
            {
                return null;
            }

            // A detached copy: changing it does not affect the service.
            return new Dictionary<string, string>( equipped );
        }

        // Resume seeding: overrides a character's equipped map wholesale and marks
        // the run baseline already applied, so the next EnsureInitialized does not
        // re-auto-equip the defaults.
        public void RestoreCharacter( string characterId, IReadOnlyDictionary<string, string> equipped )
        {
            if( string.IsNullOrEmpty( characterId ) || equipped == null )
            {
                return;
            }

            // A fresh map is built so the caller's dictionary is not aliased. Entries with a blank
            // slot or item are dropped.
            var restored = new Dictionary<string, string>( StringComparer.Ordinal );
            foreach( var entry in equipped )
            {
                if( !string.IsNullOrEmpty( entry.Key ) && !string.IsNullOrEmpty( entry.Value ) )
                {
                    restored[entry.Key] = entry.Value;
                }
            }

            equippedByCharacter[characterId] = restored;
            // Nothing is applied or published here. The next EnsureInitialized collapses slots,
            // applies modifiers, syncs passives and publishes.
            runInitialized.Add( characterId );
        }

        // When one character's map holds two slots in the same slot group, the slot
        // EquipSlotRules.Collapse drops vacates: its modifiers come off and the item
        // stays in the player's inventory.
        private void CollapseExclusiveSlots( string playerId, string characterId,
            Dictionary<string, string> equipped )
        {
            // A map with fewer than two entries cannot hold a conflicting pair.
            if( equipped == null || equipped.Count < 2 )
            {
                return;
            }

            // Collapse returns the kept subset. An equal count means nothing was dropped and the
            // map is left as is.
            var kept = EquipSlotRules.Collapse( equipped, null );
            if( kept.Count == equipped.Count )
            {
                return;
            }

            // Dropped slots are collected first so the map is not modified while it is being
            // enumerated.
            var displaced = new List<string>();
            foreach( var entry in equipped )
            {
                if( !kept.ContainsKey( entry.Key ) )
                {
                    displaced.Add( entry.Key );
                }
            }

            foreach( var placement in displaced )
            {
                var itemId = equipped[placement];
                stats.RemoveModifiersBySource( playerId, SourceId( placement, itemId ) );
                Debug.Log( $"[PlayerEquipmentService] Unequipped {itemId} from {placement} for {characterId}: a character can only fill one slot of that group (it stays in their inventory)." );
                equipped.Remove( placement );
            }
        }

        #region helper

        /// <summary>
        /// Modifiers for this slot are removed first, so reapplying the same slot replaces its
        /// modifiers instead of stacking them. The source id uses item.id rather than the map
        /// value.
        /// </summary>
        private void ApplyItemModifiers( string playerId, string placement, Item item )
        {
            if( item?.effects == null )
            {
                return;
            }

            var sourceId = SourceId( placement, item.id );
            stats.RemoveModifiersBySource( playerId, sourceId );

            foreach( var effect in item.effects )
            {
                // Only StatBuff effects with a non-zero amount become modifiers. For example, an
                // item with buffs of +2 and 0 adds a single +2 modifier.
                if( effect != null && effect.effect == EventEffectKind.StatBuff && effect.amount != 0 )
                {
                    stats.AddModifier( playerId, ModifierScope.Equipment, effect.stat, effect.amount, sourceId );
                }
            }
        }

        // Cumulative recompute of this player's equipment-derived statuses and skill grants
        // from the whole equipped map: ApplyStatus effects contribute statuses,
        // GrantSkillProficiency effects contribute proficiencies.
        private void SyncEquippedPassives( string playerId, string characterId )
        {
            // With no stats body for the player, statuses and the skill-grant record are both left
            // untouched.
            var player = stats.Get( playerId );
            if( player == null )
            {
                return;
            }

            // One entry per ailment type, mapped to the status source of the slot that supplies
            // it.
            var ailments = new Dictionary<StatusAilmentType, string>();
            var granted = new HashSet<string>( StringComparer.Ordinal );
            if( equippedByCharacter.TryGetValue( characterId, out var equipped ) && equipped.Count > 0 )
            {
                // Ordinal slot order keeps the first-wins status source deterministic.
                var placements = new List<string>( equipped.Keys );
                placements.Sort( StringComparer.Ordinal );
                foreach( var placement in placements )
                {
                    var item = ItemCatalog.Get( equipped[placement] );
                    if( item?.effects == null )
                    {
                        continue;
                    }

                    foreach( var effect in item.effects )
                    {
                        if( effect == null )
                        {
                            continue;
                        }

                        if( effect.effect == EventEffectKind.ApplyStatus
                            && effect.statusType != StatusAilmentType.None )
                        {
                            // First wins in sorted slot order. If slots "Body" and "Hat" both
                            // apply the same ailment, "Body" supplies the source because it sorts
                            // first ordinally.
                            if( !ailments.ContainsKey( effect.statusType ) )
                            {
                                ailments[effect.statusType] = StatusSourceId( placement, item.id );
                            }
                        }
                        else if( effect.effect == EventEffectKind.GrantSkillProficiency
                                 && !string.IsNullOrEmpty( effect.skill )
                                 && Enum.TryParse<Skill>( effect.skill, out _ ) )
                        {
                            granted.Add( effect.skill );
                        }
                    }
                }
            }

            // The values are copied before iterating because RemoveStatus may change the
            // collection. Statuses whose source lacks the equipment prefix are never removed here.
            foreach( var status in new List<StatusEffect>( player.StatusEffects.Values ) )
            {
                if( status != null && IsEquipmentStatusSource( status.SourceId ) && !ailments.ContainsKey( status.Type ) )
                {
                    stats.RemoveStatus( playerId, status.Type );
                }
            }

            foreach( var entry in ailments )
            {
                var current = player.GetStatus( entry.Key );
                // A status of this type that has another source, whether a non-equipment source or
                // another slot, is added again with this slot's source.
                if( current == null || current.SourceId != entry.Value )
                {
                    stats.AddStatus( playerId, new StatusEffect( entry.Key, -1, entry.Value ) );
                }
            }

            // The set stored for the player is updated in place, so revoking here also updates
            // equipmentGrantedSkills.
            equipmentGrantedSkills.TryGetValue( playerId, out var previous );
            if( previous != null && previous.Count > 0 )
            {
                var revoked = new List<string>();
                foreach( var skill in previous )
                {
                    if( !granted.Contains( skill ) )
                    {
                        revoked.Add( skill );
                    }
                }

                foreach( var skill in revoked )
                {
                    stats.RevokeSkillProficiency( playerId, skill );
                    previous.Remove( skill );
                }
            }

            // Skills the character already holds on its own are not claimed by the gear.
            foreach( var skill in granted )
            {
                // The && is evaluated before the ||. The gear claims a skill when the player lacks
                // it, or when the gear claimed it earlier. A skill the character already holds on
                // its own is not claimed, so unequipping will not revoke it.
                if( !player.HasSkillProficiency( skill ) || previous != null && previous.Contains( skill ) )
                {
                    if( previous == null )
                    {
                        previous = new HashSet<string>( StringComparer.Ordinal );
                        equipmentGrantedSkills[playerId] = previous;
                    }

                    // Skills the gear already claimed are granted again on every sync.
                    stats.GrantSkillProficiency( playerId, skill );
                    previous.Add( skill );
                }
            }
        }

        /// <summary>
        /// Only slots PlayerEquipment recognizes, holding a non-blank item, are passed on. If none
        /// qualify, the result is null instead of an empty loadout.
        /// </summary>
        private static PlayerEquipment ToPlayerEquipment( IReadOnlyDictionary<string, string> equipped )
        {
            if( equipped == null || equipped.Count == 0 )
            {
                return null;
            }

            var slots = new Dictionary<string, string>( StringComparer.Ordinal );
            foreach( var entry in equipped )
            {
                if( PlayerEquipment.IsKnownSlot( entry.Key ) && !string.IsNullOrEmpty( entry.Value ) )
                {
                    slots[entry.Key] = entry.Value;
                }
            }

            return slots.Count > 0 ? new PlayerEquipment( slots ) : null;
        }

        #endregion

        // The while-equipped effect kinds: an equipped piece carrying any of these is run state.
        internal static readonly HashSet<EventEffectKind> WhileEquippedKinds = new HashSet<EventEffectKind>
        {
            EventEffectKind.StatBuff,
            EventEffectKind.ApplyStatus,
            EventEffectKind.GrantSkillProficiency,
            EventEffectKind.InterceptSpeech,
            EventEffectKind.RunBonus,
            EventEffectKind.OpportunityDefense,
            EventEffectKind.CombatVotes,
            EventEffectKind.JumpHeightMultiplier
        };
    }
}
