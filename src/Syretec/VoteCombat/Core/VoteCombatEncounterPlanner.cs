/*
 * Plan checks the request and catalog, picks the balance row for the party size and builds an
 * ordered slot list. It then takes slots from the front while it turns each flavour entry into a
 * draft. In a non-exact roster, any slots left over become reinforcements chosen from one family,
 * with a per-tier cursor spreading the picks along its ladder. Drafts are then numbered, and each
 * gets its tier's HP scaled by the row's multiplier, a rolled purse and the tier's XP. One random
 * source feeds both the family and reinforcement picks and the purse rolls, so the order of these
 * steps fixes which draw each one uses.
 */
using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    /// <summary>
    /// Rolls one encounter's enemy party. Flavour enemies from the request fill the balance row's
    /// tier slots highest first; a boss takes two slots when the party is large enough and is
    /// otherwise downgraded to its minion family's top rung. Slots left over are filled with
    /// reinforcements from the party's dominant family.
    /// </summary>
    public static class VoteCombatEncounterPlanner
    {
        /// <summary>The smallest party that fights a full boss; below it a boss is downgraded to a minion.</summary>
        public const int BossMinPartySize = 3;

        /// <summary>The number of tier slots a full boss takes.</summary>
        public const int BossSlotCost = 2;

        /// <summary>
        /// Entity ids append a one-based position and name keys append the catalog id, e.g. the
        /// third draft using catalog id Other gets enemy_3 and enemy.Other.
        /// </summary>
        public const string EntityIdPrefix = "enemy_";
        public const string NameKeyPrefix = "enemy.";

        public static EncounterPlan Plan(
            EncounterRequest request,
            IEnemyCatalog catalog,
            IReadOnlyList<BalanceRow> rows,
            IReadOnlyList<TierDefinition> tiers,
            IReadOnlyList<EnemyFamilyDefinition> families,
            IRandomSource rng = null)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (catalog == null)
            {
                throw new ArgumentNullException(nameof(catalog));
            }

            // A source is created only when the caller passes none, so a caller can inject one
            // while the default replays from the request seed.
            rng = rng ?? new SeededRandomSource(request.Seed);
            var row = VoteCombatBalanceTable.For(rows, request.PartySize);
            // Exact mode needs at least one flavour entry; otherwise the row's own slots are used.
            var exactRoster = request.ExactRoster && request.Flavor.Count > 0;
            // In exact mode there is one slot per flavour entry, capped at the largest enemy count
            // any row fields; e.g. 7 flavours with a cap of 5 yield 5 slots, and the trailing
            // flavours go unused.
            var slots = exactRoster
                ? ExactSlots(row, Math.Min(request.Flavor.Count, MaxExactRoster(rows)))
                : SlotsHighestFirst(row);
            // Flavour ids outside the catalog's whitelist are replaced by the Other archetype.
            var whitelist = new HashSet<string>(catalog.WhitelistIds ?? Array.Empty<string>(), StringComparer.Ordinal);
            var drafts = new List<Draft>();

            foreach (var flavor in request.Flavor)
            {
                // Flavour entries beyond the slot supply are ignored.
                if (slots.Count == 0)
                {
                    break;
                }

                // Null entries are skipped without using a slot.
                if (flavor == null)
                {
                    continue;
                }

                var archetype = ResolveFlavor(flavor.CatalogId, whitelist, catalog);
                // The membership lookup comes first, and the archetype's family name is the
                // fallback.
                var family = VoteCombatEnemyFamilies.FamilyOf(families, archetype.CatalogId)
                    ?? VoteCombatEnemyFamilies.FindByName(families, archetype.Family);

                if (VoteCombatEnemyFamilies.IsBoss(family))
                {
                    var minionFamily = VoteCombatEnemyFamilies.MinionFamilyOf(families, family, archetype.CatalogId);
                    // This groups as exact, or both the size check and the slot check. In exact
                    // mode a boss takes one slot; otherwise it takes the two front slots, e.g.
                    // party 3 with slots T3, T2, T1 gives the boss T3 and T2.
                    if (exactRoster || request.PartySize >= BossMinPartySize && slots.Count >= BossSlotCost)
                    {
                        slots.RemoveRange(0, exactRoster ? 1 : BossSlotCost);
                        // The draft's tier is Boss whatever slots it used, and it carries the
                        // minion family when one is mapped, so reinforcements can come from the
                        // boss's minions.
                        drafts.Add(new Draft(archetype, EnemyTier.Boss, minionFamily ?? family, flavor.Name, flavor.QuestCharacterId, false));
                    }
                    else
                    {
                        // Too small a party for a boss: it fights as its minion family's top rung.
                        var visual = ResolveDowngradedVisual(minionFamily, catalog) ?? archetype;
                        // The downgraded boss takes the front slot's tier rather than Boss; if its
                        // minion family has no catalogued T3 member, it keeps the boss archetype.
                        var slotTier = slots[0];
                        slots.RemoveAt(0);
                        drafts.Add(new Draft(visual, slotTier, minionFamily ?? family, flavor.Name, flavor.QuestCharacterId, false));
                    }
                }
                else
                {
                    // Ordinary flavours take the front slot, so in non-exact mode earlier flavours
                    // get the higher tiers.
                    var slotTier = slots[0];
                    slots.RemoveAt(0);
                    drafts.Add(new Draft(archetype, slotTier, family, flavor.Name, flavor.QuestCharacterId, false));
                }
            }

            // Exact mode never adds reinforcements, so any slots left there stay unused.
            if (slots.Count > 0 && !exactRoster)
            {
                var dominant = DominantFamily(drafts, families, rng);
                // Shared by every reinforcement pick in this plan and keyed by the slot's tier.
                var ladderCursor = new Dictionary<EnemyTier, int>();
                foreach (var slotTier in slots)
                {
                    var reinforcement = PickReinforcement(dominant, slotTier, families, catalog, rng, ladderCursor);
                    drafts.Add(new Draft(reinforcement, slotTier, dominant, null, null, true));
                }
            }

            var enemies = new List<PlannedEnemy>(drafts.Count);
            // Numbering follows draft order: flavour drafts first, then reinforcements.
            for (var i = 0; i < drafts.Count; i++)
            {
                var draft = drafts[i];
                // Throws ArgumentException when the tier table has no entry for the draft's tier,
                // Boss included.
                var tierDefinition = VoteCombatTierTable.For(tiers, draft.Tier);
                // Blank display names and quest ids become null, and each purse roll takes its
                // draw from the same source as the reinforcement picks.
                enemies.Add(new PlannedEnemy(
                    EntityIdPrefix + (i + 1).ToString(),
                    draft.Archetype.CatalogId,
                    draft.Archetype.CharacterId,
                    string.IsNullOrWhiteSpace(draft.DisplayName) ? null : draft.DisplayName,
                    NameKeyPrefix + draft.Archetype.CatalogId,
                    string.IsNullOrWhiteSpace(draft.QuestCharacterId) ? null : draft.QuestCharacterId,
                    draft.Tier,
                    VoteCombatTierTable.ScaledHp(tierDefinition, row.HpMult),
                    VoteCombatTierTable.RollPurse(tierDefinition, rng),
                    tierDefinition.Xp,
                    draft.Family?.Name,
                    draft.IsReinforcement));
            }

            // When matchups are not allowed, the chance is forced to 0.
            return new EncounterPlan(
                row.PartySize,
                enemies,
                row.DamageBonus,
                row.PlayerHand,
                row.EnemyHand,
                request.AllowMatchup ? row.MatchupChance : 0,
                request.AllowMatchup);
        }

        /// <summary>The largest enemy count any balance row fields — the cap on an exact roster.</summary>
        public static int MaxExactRoster(IReadOnlyList<BalanceRow> rows)
        {
            // Null rows are skipped, and an empty or all-null list gives 0, which leaves an exact
            // roster with no slots at all.
            var max = 0;
            foreach (var row in rows)
            {
                if (row != null && row.EnemyCount > max)
                {
                    max = row.EnemyCount;
                }
            }

            return max;
        }

        /// <summary>The row's slots, highest first, padded with the lowest slot or cut to <paramref name="count"/>.</summary>
        internal static List<EnemyTier> ExactSlots(BalanceRow row, int count)
        {
            var slots = SlotsHighestFirst(row);
            // Padding repeats the lowest tier, or T1 when the row has no slots; e.g. slots T3, T1
            // with a count of 4 become T3, T1, T1, T1, and with a count of 1 just T3.
            var fill = slots.Count > 0 ? slots[slots.Count - 1] : EnemyTier.T1;
            while (slots.Count < count)
            {
                slots.Add(fill);
            }

            if (slots.Count > count)
            {
                slots.RemoveRange(count, slots.Count - count);
            }

            return slots;
        }

        /// <summary>The row's tier slots, sorted highest tier first; equal tiers keep their order.</summary>
        internal static List<EnemyTier> SlotsHighestFirst(BalanceRow row)
        {
            // Copies the row's slots so the caller can remove from them without changing the row.
            var slots = new List<EnemyTier>(row.TierSlots);
            for (var i = 1; i < slots.Count; i++)
            {
                var current = slots[i];
                var j = i - 1;
                // Insertion sort by descending enum value; the strict comparison stops at equal
                // tiers, which keeps the sort stable.
                while (j >= 0 && slots[j] < current)
                {
                    slots[j + 1] = slots[j];
                    j--;
                }

                slots[j + 1] = current;
            }

            return slots;
        }

        private static EnemyArchetype ResolveFlavor(string catalogId, HashSet<string> whitelist, IEnemyCatalog catalog)
        {
            // An id is used as given only if it is non-empty, whitelisted and present in the
            // catalog with a non-null entry.
            if (!string.IsNullOrEmpty(catalogId)
                && whitelist.Contains(catalogId)
                && catalog.TryGet(catalogId, out var archetype)
                && archetype != null)
            {
                return archetype;
            }

            return OtherArchetype(catalog);
        }

        private static EnemyArchetype OtherArchetype(IEnemyCatalog catalog)
        {
            // When the catalog lacks Other, each call builds a new archetype from the Other id,
            // CharacterId.Ghost and "undead".
            if (catalog.TryGet(VoteCombatEnemyFamilies.OtherCatalogId, out var archetype) && archetype != null)
            {
                return archetype;
            }

            return new EnemyArchetype(VoteCombatEnemyFamilies.OtherCatalogId, CharacterId.Ghost, "undead");
        }

        private static EnemyArchetype ResolveDowngradedVisual(EnemyFamilyDefinition minionFamily, IEnemyCatalog catalog)
        {
            // Takes the first catalogued id on the minion family's T3 ladder; a null family gives
            // an empty ladder and so null.
            foreach (var catalogId in VoteCombatEnemyFamilies.LadderFor(minionFamily, EnemyTier.T3))
            {
                if (!string.IsNullOrEmpty(catalogId) && catalog.TryGet(catalogId, out var archetype) && archetype != null)
                {
                    return archetype;
                }
            }

            return null;
        }

        /// <summary>
        /// The family most drafts already belong to (first one wins a tie); failing that, a random
        /// family with any ladder, or null when there is none.
        /// </summary>
        private static EnemyFamilyDefinition DominantFamily(List<Draft> drafts, IReadOnlyList<EnemyFamilyDefinition> families, IRandomSource rng)
        {
            var counts = new List<KeyValuePair<EnemyFamilyDefinition, int>>();
            foreach (var draft in drafts)
            {
                // Drafts with no family, or with a family that has no ladders, do not count toward
                // dominance.
                if (!VoteCombatEnemyFamilies.HasAnyLadder(draft.Family))
                {
                    continue;
                }

                // Families are matched by reference, so two definition objects with the same name
                // count separately.
                var index = counts.FindIndex(pair => ReferenceEquals(pair.Key, draft.Family));
                if (index < 0)
                {
                    counts.Add(new KeyValuePair<EnemyFamilyDefinition, int>(draft.Family, 1));
                }
                else
                {
                    counts[index] = new KeyValuePair<EnemyFamilyDefinition, int>(draft.Family, counts[index].Value + 1);
                }
            }

            EnemyFamilyDefinition dominant = null;
            var best = 0;
            foreach (var pair in counts)
            {
                // The strict comparison keeps the first family to reach the top count when there
                // is a tie.
                if (pair.Value > best)
                {
                    dominant = pair.Key;
                    best = pair.Value;
                }
            }

            if (dominant != null)
            {
                return dominant;
            }

            var withLadder = new List<EnemyFamilyDefinition>();
            foreach (var family in families)
            {
                if (VoteCombatEnemyFamilies.HasAnyLadder(family))
                {
                    withLadder.Add(family);
                }
            }

            // A null result leads each reinforcement's ladder lookup to come up empty, so every
            // reinforcement becomes the Other archetype.
            if (withLadder.Count == 0)
            {
                return null;
            }

            return withLadder[rng.Next(withLadder.Count)];
        }

        /// <summary>
        /// The next reinforcement from the family's ladder for <paramref name="tier"/>, stepping down a
        /// tier while a ladder is empty and falling back to all members. Each tier walks its ladder
        /// from a random start, one rung further per pick.
        /// </summary>
        private static EnemyArchetype PickReinforcement(
            EnemyFamilyDefinition family,
            EnemyTier tier,
            IReadOnlyList<EnemyFamilyDefinition> families,
            IEnemyCatalog catalog,
            IRandomSource rng,
            Dictionary<EnemyTier, int> ladderCursor)
        {
            var ladder = VoteCombatEnemyFamilies.LadderFor(family, tier);
            // Tries each lower tier value down to 1 until a ladder has entries; LadderFor sends
            // every value other than T1 and T2 to the T3 ladder.
            for (var lower = (int)tier - 1; ladder.Count == 0 && lower >= 1; lower--)
            {
                ladder = VoteCombatEnemyFamilies.LadderFor(family, (EnemyTier)lower);
            }

            // With no ladder at all, any member of the family may serve.
            if (ladder.Count == 0 && family != null)
            {
                ladder = family.Members;
            }

            if (ladder.Count > 0)
            {
                // The first pick for a tier starts at a random rung, and later picks continue from
                // the saved cursor.
                if (!ladderCursor.TryGetValue(tier, out var start))
                {
                    start = rng.Next(ladder.Count);
                }

                for (var offset = 0; offset < ladder.Count; offset++)
                {
                    // Wraps around the ladder and skips ids missing from the catalog; e.g. a
                    // three-rung ladder that starts at 2 tries rungs 2, 0 and 1, and a hit on rung
                    // 2 sets the cursor to 0.
                    var catalogId = ladder[(start + offset) % ladder.Count];
                    if (!string.IsNullOrEmpty(catalogId) && catalog.TryGet(catalogId, out var archetype) && archetype != null)
                    {
                        ladderCursor[tier] = (start + offset + 1) % ladder.Count;
                        return archetype;
                    }
                }
            }

            // Reached when no ladder entry resolves or when the family is null.
            return OtherArchetype(catalog);
        }

        /// <summary>
        /// Holds one enemy's choices before its id, HP and purse are assigned.
        /// </summary>
        private sealed class Draft
        {
            public Draft(EnemyArchetype archetype, EnemyTier tier, EnemyFamilyDefinition family, string displayName, string questCharacterId, bool isReinforcement)
            {
                Archetype = archetype;
                Tier = tier;
                Family = family;
                DisplayName = displayName;
                QuestCharacterId = questCharacterId;
                IsReinforcement = isReinforcement;
            }

            public EnemyArchetype Archetype { get; }
            public EnemyTier Tier { get; }
            public EnemyFamilyDefinition Family { get; }
            public string DisplayName { get; }
            public string QuestCharacterId { get; }
            public bool IsReinforcement { get; }
        }
    }
}
