/*
 * Holds the fighters of one vote combat plus ghosts that join mid-fight, and answers lookups by id
 * with linear ordinal scans. Fighters are ordered humans first, then companions, then enemies.
 * Ghost colours for humans are fixed once at construction from player slot indices; late ghosts
 * take a colour when added. Entries are mutable: Rename and Rekey change them in place, so later
 * lookups, name maps and snapshots reflect the change. Snapshots read the live combatant models
 * each time they are built.
 */
using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Host
{
    internal sealed class VoteCombatRoster
    {
        private readonly List<Entry> fighters = new List<Entry>();
        private readonly List<LateGhost> lateGhosts = new List<LateGhost>();

        /// <summary>
        /// Runs three passes so ordering does not depend on input order. Humans get slots 0..h-1,
        /// companions continue from h, and enemies number from 0 on their own. The Find check skips
        /// duplicate ids and anything an earlier pass already added, so a combatant that is both
        /// human and companion is added once, as a human. Combatants that match none of the passes
        /// are left out. Example: [enemy A, human B, companion C, human D] gives B slot 0, D slot
        /// 1, C slot 2, A slot 0.
        /// </summary>
        public VoteCombatRoster(IReadOnlyList<VoteCombatCombatant> combatants, Func<string, int> slotIndexFallback)
        {
            int humanCount = 0, companionCount = 0, enemyCount = 0;
            List<string> humanIds = new List<string>();
            Dictionary<string, int> slotOf = new Dictionary<string, int>(StringComparer.Ordinal);
            if (combatants != null)
            {
                foreach (VoteCombatCombatant c in combatants)
                {
                    if (c?.Model == null || string.IsNullOrEmpty(c.Id) || Find(c.Id) != null || !c.IsHuman)
                    {
                        continue;
                    }
                    fighters.Add(new Entry(c, humanCount++));
                    humanIds.Add(c.Id);
                    // The colour slot prefers the combatant's own PlayerSlotIndex when it is zero
                    // or more, then the fallback callback, and otherwise -1.
                    slotOf[c.Id] = c.PlayerSlotIndex >= 0 ? c.PlayerSlotIndex : (slotIndexFallback != null ? slotIndexFallback(c.Id) : -1);
                }
                foreach (VoteCombatCombatant c in combatants)
                {
                    if (c?.Model == null || string.IsNullOrEmpty(c.Id) || Find(c.Id) != null || !c.IsCompanion)
                    {
                        continue;
                    }
                    fighters.Add(new Entry(c, humanCount + companionCount++));
                }
                foreach (VoteCombatCombatant c in combatants)
                {
                    if (c?.Model == null || string.IsNullOrEmpty(c.Id) || Find(c.Id) != null || c.Side != CombatSide.Enemy)
                    {
                        continue;
                    }
                    fighters.Add(new Entry(c, enemyCount++));
                }
            }
            Dictionary<string, string> colours = GhostColorResolver.AssignAll(humanIds, id => slotOf.TryGetValue(id, out int slot) ? slot : -1);
            foreach (Entry entry in fighters)
            {
                // Only humans receive a colour; companions and enemies keep a null GhostColor
                // until something sets it.
                if (entry.Source.IsHuman && colours.TryGetValue(entry.Id, out string colour))
                {
                    entry.GhostColor = colour;
                }
            }
        }

        /// <summary>
        /// Exposes the backing list itself, so callers see later Remove calls.
        /// </summary>
        public IReadOnlyList<Entry> Fighters { get { return fighters; } }
        public IReadOnlyList<LateGhost> LateGhosts { get { return lateGhosts; } }

        public Entry Find(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            foreach (Entry entry in fighters)
            {
                if (string.Equals(entry.Id, id, StringComparison.Ordinal))
                {
                    return entry;
                }
            }
            return null;
        }

        public LateGhost FindLateGhost(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            foreach (LateGhost ghost in lateGhosts)
            {
                if (string.Equals(ghost.Id, id, StringComparison.Ordinal))
                {
                    return ghost;
                }
            }
            return null;
        }

        public CombatantModel ModelOf(string id) { return Find(id)?.Model; }

        /// <summary>
        /// Builds a new list on every read, in fighter order.
        /// </summary>
        public IReadOnlyList<CombatantModel> Models
        {
            get
            {
                List<CombatantModel> models = new List<CombatantModel>(fighters.Count);
                foreach (Entry entry in fighters)
                {
                    models.Add(entry.Model);
                }
                return models;
            }
        }

        public Dictionary<string, CombatantModel> ModelsById()
        {
            Dictionary<string, CombatantModel> map = new Dictionary<string, CombatantModel>(StringComparer.Ordinal);
            foreach (Entry entry in fighters)
            {
                map[entry.Id] = entry.Model;
            }
            return map;
        }

        /// <summary>
        /// Yields lazily from the live list, so calling Remove while enumerating makes the List
        /// enumerator throw.
        /// </summary>
        public IEnumerable<Entry> Humans
        {
            get
            {
                foreach (Entry entry in fighters)
                {
                    if (entry.Source.IsHuman)
                    {
                        yield return entry;
                    }
                }
            }
        }

        /// <summary>
        /// A fighter's colour takes precedence; a late ghost is consulted only when no fighter has
        /// the id or the fighter has no colour.
        /// </summary>
        public string GhostColorOf(string id)
        {
            return Find(id)?.GhostColor ?? FindLateGhost(id)?.GhostColor;
        }

        /// <summary>
        /// Late ghosts are written after fighters, so if the two share an id the ghost's colour
        /// wins. Entries without a colour are omitted.
        /// </summary>
        public Dictionary<string, string> GhostColors()
        {
            Dictionary<string, string> colours = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (Entry entry in fighters)
            {
                if (entry.GhostColor != null)
                {
                    colours[entry.Id] = entry.GhostColor;
                }
            }
            foreach (LateGhost ghost in lateGhosts)
            {
                if (ghost.GhostColor != null)
                {
                    colours[ghost.Id] = ghost.GhostColor;
                }
            }
            return colours;
        }

        /// <summary>
        /// Same override order as GhostColors: on an id clash, the late ghost's name replaces the
        /// fighter's.
        /// </summary>
        public Dictionary<string, string> DisplayNames()
        {
            Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (Entry entry in fighters)
            {
                names[entry.Id] = entry.DisplayName;
            }
            foreach (LateGhost ghost in lateGhosts)
            {
                names[ghost.Id] = ghost.DisplayName;
            }
            return names;
        }

        /// <summary>
        /// Null or empty names are ignored, so a rename cannot be cleared back to the source name.
        /// Late ghosts cannot be renamed here.
        /// </summary>
        public void Rename(string id, string displayName)
        {
            Entry entry = Find(id);
            if (entry != null && !string.IsNullOrEmpty(displayName))
            {
                entry.Renamed = displayName;
            }
        }

        /// <summary>
        /// Returns one past the highest slot among player-side fighters and all late ghosts, or 0
        /// when there are none. Gaps are never reused. Example: player-side slots 0 and 2 plus a
        /// ghost at slot 3 give 4.
        /// </summary>
        public int NextPlayerSlot()
        {
            int next = 0;
            foreach (Entry entry in fighters)
            {
                if (entry.Source.Side == CombatSide.Player)
                {
                    next = Math.Max(next, entry.Slot + 1);
                }
            }
            foreach (LateGhost ghost in lateGhosts)
            {
                next = Math.Max(next, ghost.Slot + 1);
            }
            return next;
        }

        /// <summary>
        /// Returns null for an empty id or one already used by a fighter or late ghost. slotIndex
        /// only chooses the preferred colour. If that colour is missing or already held by anyone,
        /// the first unused colour is taken, with "Purple" as a last resort even if it is taken.
        /// The ghost's own Slot comes from NextPlayerSlot, and its display name falls back to the
        /// id.
        /// </summary>
        public LateGhost AddLateGhost(string id, string characterId, string displayName, int slotIndex)
        {
            if (string.IsNullOrEmpty(id) || Find(id) != null || FindLateGhost(id) != null)
            {
                return null;
            }
            HashSet<string> taken = new HashSet<string>(GhostColors().Values, StringComparer.Ordinal);
            string ghostColor = GhostColorResolver.ForSlotIndex(slotIndex);
            if (ghostColor == null || taken.Contains(ghostColor))
            {
                ghostColor = GhostColorResolver.FirstUnused(taken) ?? "Purple";
            }
            LateGhost created = new LateGhost(id, characterId, string.IsNullOrEmpty(displayName) ? id : displayName, ghostColor, NextPlayerSlot());
            lateGhosts.Add(created);
            return created;
        }

        /// <summary>
        /// Fighters are searched before late ghosts. The remaining entries keep their slot numbers,
        /// and NextPlayerSlot can drop if the highest slot was removed.
        /// </summary>
        public bool Remove(string id)
        {
            Entry entry = Find(id);
            if (entry != null)
            {
                fighters.Remove(entry);
                return true;
            }
            LateGhost ghost = FindLateGhost(id);
            return ghost != null && lateGhosts.Remove(ghost);
        }

        /// <summary>
        /// Refuses empty ids and a no-op rename. It changes the first fighter with oldId, or
        /// failing that the late ghost, and returns false when neither exists. The source
        /// combatant's own Id is left unchanged.
        /// </summary>
        public bool Rekey(string oldId, string newId)
        {
            if (string.IsNullOrEmpty(oldId) || string.IsNullOrEmpty(newId) || oldId == newId)
            {
                return false;
            }
            Entry entry = Find(oldId);
            if (entry != null)
            {
                entry.Id = newId;
                return true;
            }
            LateGhost ghost = FindLateGhost(oldId);
            if (ghost == null)
            {
                return false;
            }
            ghost.Id = newId;
            return true;
        }

        /// <summary>
        /// One snapshot per fighter in roster order; late ghosts have no model and are not
        /// included.
        /// </summary>
        public List<CombatantSnapshot> BuildSnapshots(ICombatEconomy economy, Func<string, int> lootableItemCount)
        {
            List<CombatantSnapshot> snapshots = new List<CombatantSnapshot>(fighters.Count);
            foreach (Entry entry in fighters)
            {
                snapshots.Add(SnapshotOf(entry, economy, lootableItemCount));
            }
            return snapshots;
        }

        /// <summary>
        /// Status pairs with a null effect or the None key are skipped, keeping the ailment list
        /// and the detail list in the same order. Gold is the purse for enemies and the wallet for
        /// humans. Companions, and everyone when no economy is given, get 0. isAlive uses the raw
        /// hp while the reported hp is clamped at 0. Item counts are queried only for humans and
        /// clamped at 0.
        /// </summary>
        public CombatantSnapshot SnapshotOf(Entry e, ICombatEconomy economy, Func<string, int> lootableItemCount)
        {
            CombatantModel m = e.Model;
            List<StatusSnapshot> statuses = new List<StatusSnapshot>();
            List<StatusAilmentType> ailments = new List<StatusAilmentType>();
            if (m.StatusEffects != null)
            {
                foreach (KeyValuePair<StatusAilmentType, StatusEffect> kvp in m.StatusEffects)
                {
                    if (kvp.Value == null || kvp.Key == StatusAilmentType.None)
                    {
                        continue;
                    }
                    statuses.Add(new StatusSnapshot(kvp.Key, kvp.Value.GetDuration()));
                    ailments.Add(kvp.Key);
                }
            }
            int gold = 0;
            if (economy != null)
            {
                if (e.Source.Side == CombatSide.Enemy)
                {
                    gold = economy.GetEnemyPurse(e.Id);
                }
                else if (e.Source.IsHuman)
                {
                    gold = economy.GetGold(e.Id);
                }
            }
            return new CombatantSnapshot(
                id: e.Id,
                side: e.Source.Side,
                isAlive: m.hp > 0,
                characterId: m.Character.ToString(),
                catalogId: e.Source.CatalogId,
                isCompanion: e.Source.IsCompanion,
                hp: Math.Max(0, m.hp),
                maxHp: m.maxHp,
                strength: m.strength,
                charisma: m.charisma,
                wisdom: m.wisdom,
                speed: m.baseSpeed,
                gold: gold,
                xpValue: e.Source.XpValue,
                tier: e.Source.Tier,
                statuses: ailments,
                itemCount: e.Source.IsHuman && lootableItemCount != null ? Math.Max(0, lootableItemCount(e.Id)) : 0,
                statusDetails: statuses);
        }

        /// <summary>
        /// Wraps one combatant. Id is a separate mutable copy so Rekey can change it, while Model
        /// always delegates to the source.
        /// </summary>
        internal sealed class Entry
        {
            public Entry(VoteCombatCombatant source, int slot)
            {
                Source = source;
                Id = source.Id;
                Slot = slot;
            }
            public VoteCombatCombatant Source { get; }
            public string Id { get; set; }
            public int Slot { get; }
            public string GhostColor { get; set; }
            public CombatantModel Model { get { return Source.Model; } }
            public string Renamed { get; set; }
            /// <summary>
            /// Precedence is a rename, then a non-empty source display name, then the model's name,
            /// then the id.
            /// </summary>
            public string DisplayName { get { return Renamed ?? (!string.IsNullOrEmpty(Source.DisplayName) ? Source.DisplayName : (Model?.Name ?? Id)); } }
        }

        /// <summary>
        /// A player who joined after construction, with no combatant model. Seated and Spawned are
        /// neither set nor read in this class.
        /// </summary>
        internal sealed class LateGhost
        {
            public LateGhost(string id, string characterId, string displayName, string ghostColor, int slot)
            {
                Id = id; CharacterId = characterId; DisplayName = displayName; GhostColor = ghostColor; Slot = slot;
            }
            public string Id { get; set; }
            public string CharacterId { get; }
            public string DisplayName { get; }
            public string GhostColor { get; }
            public int Slot { get; }
            public bool Seated { get; set; }
            public bool Spawned { get; set; }
        }
    }
}
