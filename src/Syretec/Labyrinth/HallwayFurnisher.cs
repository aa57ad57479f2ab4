/*
 * Turns a hallway's interior rectangle into gameplay furnishings chosen from a seed key: at most
 * one hidden trap, at most one hidden or locked chest, a few loot barrels or crates, at most one
 * bookcase and a cluster of explosive barrels. BuildFurnishings builds one candidate-cell list
 * from the interior minus reserved cells. Each category takes its cells out of that list in a
 * fixed order, so no two objects share a cell. Each category is gated by its own salted roll
 * against a percent constant. The chest and the containers draw their loot from one Random seeded
 * from the same key, and template-based objects come from the caller's InstantiateTemplate
 * delegate, where a null return drops that object.
 */
using System;
using System.Collections.Generic;
namespace Syretec.Labyrinth
{
    public static class HallwayFurnisher
    {
        public const bool Enabled = true;
        /// <summary>
        /// Prefix of ids for template-built containers and barrels, e.g. furnish_crate_4_7 for a
        /// crate at (4,7); the trap, chest and bookcase ids spell the same prefix out by hand and
        /// append the section id instead.
        /// </summary>
        public const string FurnishIdPrefix = "furnish_";

        /// <summary>
        /// Percent gates compared against a roll out of 100. The trap roll stands alone, but the
        /// locked-chest roll is only made when the hidden-chest roll fails, so a hallway never gets
        /// both chest kinds.
        /// </summary>
        public const int TrapChancePercent = 40;
        public const int HiddenChestChancePercent = 15;
        public const int LockedChestChancePercent = 10;

        // Loot containers and scatter decoration are independent of the rows above — several may
        // share a single hallway.
        public const int LootContainerChancePercent = 30;
        public const int BookcaseChancePercent = 20;
        public const int ExplosiveBarrelChancePercent = 25;

        /// <summary>
        /// Inclusive count ranges: when the category fires, 1 plus a roll over a span of 3 gives 1,
        /// 2 or 3 objects.
        /// </summary>
        public const int MinLootContainers = 1;
        public const int MaxLootContainers = 3;
        public const int MinExplosiveBarrels = 1;
        public const int MaxExplosiveBarrels = 3;

        public const int TrapPerceptionRadius = 1;
        public const int SpikeTrapPerceptionDc = 12;
        /// <summary>
        /// Spike damage is base plus per-tier times tier, so tier 2 gives 6 + 3 * 2 = 12.
        /// </summary>
        public const int SpikeTrapBaseDamage = 6;
        public const int SpikeTrapDamagePerTier = 3;
        public const int PoisonDartPerceptionDc = 14;
        public const int PoisonDartDamage = 3;
        public const int PoisonDartPoisonTurns = 2;
        public const int TeleportTrapPerceptionDc = 14;

        public const int HiddenChestPerceptionDc = 14;
        /// <summary>
        /// Hidden chests get a perception radius of 2, against 1 for every trap kind.
        /// </summary>
        public const int HiddenChestPerceptionRadius = 2;
        public const int LockpickBaseDc = 10;
        /// <summary>
        /// Lockpick DC is 10 + 2 * tier, so tier 3 gives 16.
        /// </summary>
        public const int LockpickDcPerTier = 2;

        public const double ContainerGoldChance = 0.5;
        public const int ContainerGoldMin = 2;
        /// <summary>
        /// Gold quantity is ContainerGoldMin + Random.Next(ContainerGoldSpread), so 2 to 6
        /// inclusive.
        /// </summary>
        public const int ContainerGoldSpread = 5;

        public const string ChestPrefab = "Shared/Chest";
        public const string SpikeTrapPrefab = "Shared/SpikeTrap";
        public const string TeleportTrapPrefab = "Shared/Portal";

        public const string BarrelTemplateKey = "barrel";
        public const string CrateTemplateKey = "crate";
        public const string BookshelfTemplateKey = "bookshelf";
        public const string ExplosiveBarrelTemplateKey = "explosiveBarrel";

        /// <summary>
        /// Instantiates one object from a template key — barrels, crates, bookshelves, explosive
        /// barrels.
        /// </summary>
        public delegate RoomObject InstantiateTemplate(string key, string id, int[] pos);

        /// <summary>
        /// Indexed by a seeded roll, so reordering or adding entries changes which trap an existing
        /// seed produces.
        /// </summary>
        static readonly string[] TrapArchetypes = { "spike", "poisonDart", "teleport" };

        /// <summary>
        /// Indexed by seeded sampling, so reordering or adding titles changes which books existing
        /// seeds put on a shelf.
        /// </summary>
        static readonly string[] BookPool =
        {
            "BookLabyrinthHistory",
            "BookShelvingManual",
            "BookBeastsBelow",
            "BookCartographersLament",
            "BookBramsLedger",
            "BookPotionsPrimer",
            "BookSongOfTheFirstLion"
        };

        /// <summary>
        /// Rolls every category in a fixed order against one shared candidate list. That order
        /// decides which category gets a contested cell and how many values each consumer draws
        /// from lootRng, so moving steps around changes the output for existing seeds. A null
        /// delegate returns an empty result, even though the trap and chest do not use it.
        /// </summary>
        public static HallwayFurnishings BuildFurnishings(
            string seedKey,
            string sectionId,
            IReadOnlyList<string> teleportTargetSectionIds,
            int tier,
            int interiorOriginX,
            int interiorOriginY,
            int interiorWidth,
            int interiorHeight,
            ICollection<(int X, int Y)> reservedCells,
            InstantiateTemplate instantiateTemplate)
        {
            var result = new HallwayFurnishings();

            // Without the template delegate nothing is furnished.
            if (instantiateTemplate == null)
            {
                return result;
            }

            // Free interior cells in column-major order; every later pick removes from this list,
            // which keeps objects from stacking.
            var candidates = BuildCandidateCells(
                interiorOriginX, interiorOriginY, interiorWidth, interiorHeight, reservedCells);
            // One loot stream for the chest and the containers. The chest, when built, draws
            // first, so container loot in the same hallway differs depending on whether a chest
            // exists.
            var lootRng = new Random(StableStringHash.Hash(seedKey + ":furnishLoot"));

            // The chance roll comes before the cell pick; with no free cell left the trap is
            // skipped without error.
            if (GridDeterministicSelection.Index(100, seedKey, "furnishTrap") < TrapChancePercent
                && TryTakeCell(candidates, seedKey, "furnishTrapCell", out var trapCell))
            {
                result.WalkableObjects.Add(
                    BuildTrap(seedKey, sectionId, trapCell, tier, teleportTargetSectionIds));
            }

            var hiddenChest = GridDeterministicSelection.Index(100, seedKey, "furnishHiddenChest")
                              < HiddenChestChancePercent;
            var lockedChest = !hiddenChest
                              && GridDeterministicSelection.Index(100, seedKey, "furnishLockedChest")
                              < LockedChestChancePercent;
            // A chest cell is only taken when one of the two chest kinds was rolled, leaving the
            // cell to later categories otherwise.
            if ((hiddenChest || lockedChest)
                && TryTakeCell(candidates, seedKey, "furnishChestCell", out var chestCell))
            {
                // Chests go to the blocking list, while the trap goes to the walkable list because
                // its effects fire when a stepper walks onto it.
                result.BlockingObjects.Add(
                    new FurnishedBlocker(BuildChest(sectionId, chestCell, hiddenChest, tier, lootRng)));
            }

            if (GridDeterministicSelection.Index(100, seedKey, "furnishLootContainers")
                < LootContainerChancePercent)
            {
                // With min 1 and max 3 the span is 3, so containerCount is 1 + Index(3), between 1
                // and 3.
                int containerSpan = MaxLootContainers - MinLootContainers + 1;
                int containerCount = MinLootContainers
                                     + GridDeterministicSelection.Index(
                                         containerSpan, seedKey, "furnishLootContainerCount");
                foreach (var containerCell in GridDeterministicSelection.Sample(
                             candidates, containerCount, seedKey, "furnishLootContainerCells"))
                {
                    // Removed before building, so a template that returns null still leaves this
                    // cell used and later categories never land on it.
                    candidates.Remove(containerCell);
                    var container = BuildLootContainer(
                        seedKey, containerCell, tier, lootRng, instantiateTemplate);
                    if (container != null)
                    {
                        result.BlockingObjects.Add(container);
                    }
                }
            }

            if (GridDeterministicSelection.Index(100, seedKey, "furnishBookcase") < BookcaseChancePercent
                && TryTakeCell(candidates, seedKey, "furnishBookcaseCell", out var bookcaseCell))
            {
                // A null from the template skips the bookcase; its cell was already taken by
                // TryTakeCell.
                var bookcase = BuildBookcase(seedKey, sectionId, bookcaseCell, instantiateTemplate);
                if (bookcase != null)
                {
                    result.BlockingObjects.Add(new FurnishedBlocker(bookcase));
                }
            }

            if (GridDeterministicSelection.Index(100, seedKey, "furnishExplosiveBarrels")
                < ExplosiveBarrelChancePercent)
            {
                // Same inclusive range arithmetic as the containers: 1 + Index(3) gives 1 to 3
                // barrels.
                int barrelSpan = MaxExplosiveBarrels - MinExplosiveBarrels + 1;
                int barrelCount = MinExplosiveBarrels
                                  + GridDeterministicSelection.Index(
                                      barrelSpan, seedKey, "furnishExplosiveBarrelCount");
                // TakeCluster can return fewer cells than barrelCount when free neighbours run
                // out, so a hallway may get fewer barrels than rolled.
                foreach (var barrelCell in TakeCluster(
                             candidates, barrelCount, seedKey,
                             "furnishExplosiveBarrelSeed", "furnishExplosiveBarrelGrowth"))
                {
                    var barrel = instantiateTemplate(
                        ExplosiveBarrelTemplateKey,
                        $"{FurnishIdPrefix}{ExplosiveBarrelTemplateKey}_{barrelCell.X}_{barrelCell.Y}",
                        new[] { barrelCell.X, barrelCell.Y });
                    if (barrel != null)
                    {
                        // Explosive barrels go to HazardObjects as plain RoomObjects, unlike the
                        // containers and bookcase, which are wrapped in FurnishedBlocker.
                        result.HazardObjects.Add(barrel);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The kind comes from its own salt and does not depend on the cell, so a seed yields the
        /// same kind wherever the trap lands. The id uses the section id, which matches the one
        /// trap per hallway.
        /// </summary>
        static RoomObject BuildTrap(
            string seedKey,
            string sectionId,
            (int X, int Y) cell,
            int tier,
            IReadOnlyList<string> teleportTargetSectionIds)
        {
            int archetypeIndex = GridDeterministicSelection.Index(
                TrapArchetypes.Length, seedKey, "furnishTrapKind");
            string archetype = TrapArchetypes[archetypeIndex];

            // No neighbouring room means no destination to teleport to — degrade rather than build a
            // trap whose destination cannot load.
            if (archetype == "teleport"
                && (teleportTargetSectionIds == null || teleportTargetSectionIds.Count == 0))
            {
                archetype = "spike";
            }

            var trap = new RoomObject
            {
                id = "furnish_trap_" + sectionId,
                type = "trap",
                pos = new[] { cell.X, cell.Y },
                hidden = true,
                perceptionRadius = TrapPerceptionRadius
            };

            switch (archetype)
            {
                // Flat damage plus poison on the first step, then Despawn removes the trap, so the
                // dart fires once. It shares the spike prefab but has a higher reveal DC.
                case "poisonDart":
                    trap.prefab = SpikeTrapPrefab;
                    trap.revealCheck = MakeRevealCheck(PoisonDartPerceptionDc);
                    trap.onStep = new List<EventEffect>
                    {
                        new EventEffect
                        {
                            effect = EventEffectKind.Damage,
                            amount = PoisonDartDamage,
                            target = EventEffectTarget.Stepper,
                            once = false
                        },
                        new EventEffect
                        {
                            effect = EventEffectKind.ApplyStatus,
                            statusType = StatusAilmentType.Poisoned,
                            statusDuration = PoisonDartPoisonTurns,
                            target = EventEffectTarget.Stepper,
                            once = false
                        },
                        new EventEffect { effect = EventEffectKind.Despawn }
                    };
                    break;
                case "teleport":
                    // The list has at least one entry here, because the check above turned a null
                    // or empty list into a spike trap.
                    int destinationIndex = GridDeterministicSelection.Index(
                        teleportTargetSectionIds.Count, seedKey, "furnishTrapTeleportTarget");
                    trap.prefab = TeleportTrapPrefab;
                    trap.revealCheck = MakeRevealCheck(TeleportTrapPerceptionDc);
                    trap.onStep = new List<EventEffect>
                    {
                        new EventEffect
                        {
                            effect = EventEffectKind.TeleportParty,
                            targetSectionId = teleportTargetSectionIds[destinationIndex],
                            once = false
                        },
                        new EventEffect { effect = EventEffectKind.Despawn }
                    };
                    break;
                // Spikes carry no Despawn effect, so the trap stays and deals tier-scaled damage
                // on every step.
                default: // "spike"
                    trap.prefab = SpikeTrapPrefab;
                    trap.revealCheck = MakeRevealCheck(SpikeTrapPerceptionDc);
                    trap.onStep = new List<EventEffect>
                    {
                        new EventEffect
                        {
                            effect = EventEffectKind.Damage,
                            amount = SpikeTrapBaseDamage + SpikeTrapDamagePerTier * tier,
                            target = EventEffectTarget.Stepper,
                            once = false
                        }
                    };
                    break;
            }

            return trap;
        }

        /// <summary>
        /// Loot is rolled at once from the shared lootRng. A hidden chest gets a plain open action,
        /// while a locked chest gets a manual Lockpicking check at 10 + 2 * tier instead.
        /// </summary>
        static RoomObject BuildChest(
            string sectionId, (int X, int Y) cell, bool hiddenVariant, int tier, Random lootRng)
        {
            var chest = new RoomObject
            {
                id = "furnish_chest_" + sectionId,
                type = "container",
                prefab = ChestPrefab,
                pos = new[] { cell.X, cell.Y },
                facing = "S",
                opensOnUnlock = true,
                items = LabyrinthLootTable.RollChestLoot(lootRng, tier),
                actions = new List<RoomObjectAction>()
            };

            if (hiddenVariant)
            {
                chest.hidden = true;
                chest.revealCheck = MakeRevealCheck(HiddenChestPerceptionDc);
                chest.perceptionRadius = HiddenChestPerceptionRadius;

                chest.actions.Add(new RoomObjectAction { id = "open", focus = false });
            }
            else
            {
                chest.locked = true;
                chest.actions.Add(new RoomObjectAction
                {
                    id = "lockpick",
                    focus = false,
                    skillCheck = new SkillCheckData
                    {
                        skill = Skill.Lockpicking.ToString(),
                        difficultyClass = LockpickBaseDc + LockpickDcPerTier * tier,
                        manual = true
                    }
                });
            }

            TreasureChests.MakeSmashable(chest);
            return chest;
        }

        /// <summary>
        /// A barrel or crate instantiated from its template, holding either a little gold or one
        /// bonus item.
        /// </summary>
        static FurnishedBlocker BuildLootContainer(
            string seedKey,
            (int X, int Y) cell,
            int tier,
            Random lootRng,
            InstantiateTemplate instantiateTemplate)
        {
            // The kind roll is salted with the cell coordinates, so each container picks barrel
            // (0) or crate (1) on its own.
            string templateKey = GridDeterministicSelection.Index(
                                     2, seedKey, "furnishLootContainerKind", cell.X, cell.Y) == 0
                ? BarrelTemplateKey
                : CrateTemplateKey;
            string id = $"{FurnishIdPrefix}{templateKey}_{cell.X}_{cell.Y}";
            var container = instantiateTemplate(templateKey, id, new[] { cell.X, cell.Y });
            if (container == null)
            {
                return null;
            }

            // A draw from lootRng below 0.5 gives 2 to 6 gold, otherwise one bonus item. Both
            // branches draw more values from lootRng, so later containers see a stream shifted by
            // this choice.
            container.items = lootRng.NextDouble() < ContainerGoldChance
                ? new List<ItemEntry>
                  {
                      new ItemEntry
                      {
                          itemKey = "Gold",
                          qty = ContainerGoldMin + lootRng.Next(ContainerGoldSpread)
                      }
                  }
                : LabyrinthLootTable.RollBonusItems(lootRng, tier, 1);
            return new FurnishedBlocker(container);
        }

        static RoomObject BuildBookcase(
            string seedKey, string sectionId, (int X, int Y) cell, InstantiateTemplate instantiateTemplate)
        {
            var bookcase = instantiateTemplate(
                BookshelfTemplateKey, "furnish_bookcase_" + sectionId, new[] { cell.X, cell.Y });
            if (bookcase == null)
            {
                return null;
            }

            // 1 + Index(2) gives one or two books, sampled from BookPool with their own salt and
            // not tied to the cell.
            int bookCount = 1 + GridDeterministicSelection.Index(2, seedKey, "furnishBookCount");
            var items = new List<ItemEntry>();
            foreach (string book in GridDeterministicSelection.Sample(
                         BookPool, bookCount, seedKey, "furnishBooks"))
            {
                items.Add(new ItemEntry { itemKey = book, qty = 1 });
            }

            bookcase.items = items;
            return bookcase;
        }

        /// <summary>
        /// Every reveal check in this class uses the Perception skill name; only the DC differs per
        /// object kind.
        /// </summary>
        static RevealCheck MakeRevealCheck(int difficultyClass)
        {
            return new RevealCheck
            {
                skill = Skill.Perception.ToString(),
                difficultyClass = difficultyClass
            };
        }

        /// <summary>
        /// Removes one cell from <paramref name="candidates"/> via the shared deterministic pick.
        /// Returns false when nothing is left to remove.
        /// </summary>
        static bool TryTakeCell(List<(int X, int Y)> candidates, string seedKey, string salt,
            out (int X, int Y) cell)
        {
            if (candidates.Count == 0)
            {
                cell = default;
                return false;
            }

            // Keyed by seed, salt and current count. Earlier takes shrink the list, so the same
            // salt can land on a different cell when an earlier category changes.
            int index = GridDeterministicSelection.Index(candidates.Count, seedKey, salt);
            cell = candidates[index];
            candidates.RemoveAt(index);
            return true;
        }

        /// <summary>
        /// Grows a cluster of <paramref name="count"/> cells: a seed picked from
        /// <paramref name="candidates"/>, then repeatedly a free cell Chebyshev-adjacent (the 8
        /// surrounding cells, not just the 4 straight-line ones) to a cell already in the cluster,
        /// picked via GridDeterministicSelection.Index. Stops early when no free neighbour remains,
        /// which can leave the cluster smaller than requested.
        /// </summary>
        internal static List<(int X, int Y)> TakeCluster(List<(int X, int Y)> candidates, int count,
            string seedKey, string seedSalt, string growthSalt)
        {
            var cluster = new List<(int X, int Y)>();
            // A zero or negative count returns an empty cluster without consuming a seed cell.
            if (count <= 0 || !TryTakeCell(candidates, seedKey, seedSalt, out var seed))
            {
                return cluster;
            }

            cluster.Add(seed);
            while (cluster.Count < count)
            {
                // Rebuilt each round by scanning every candidate against every member. With (3,4)
                // in the cluster, (4,5) qualifies since max(1,1) = 1, while (5,4) does not since
                // its distance is 2.
                var frontier = new List<(int X, int Y)>();
                foreach (var candidate in candidates)
                {
                    foreach (var member in cluster)
                    {
                        if (Math.Max(Math.Abs(candidate.X - member.X), Math.Abs(candidate.Y - member.Y)) == 1)
                        {
                            frontier.Add(candidate);
                            break;
                        }
                    }
                }

                if (frontier.Count == 0)
                {
                    break;
                }

                // Salting with cluster.Count gives each growth step a different draw instead of
                // repeating one index.
                int index = GridDeterministicSelection.Index(frontier.Count, seedKey, growthSalt,
                    cluster.Count, 0);
                var picked = frontier[index];
                candidates.Remove(picked);
                cluster.Add(picked);
            }

            return cluster;
        }

        /// <summary>
        /// x is the outer loop, so cells are listed column by column, and TryTakeCell picks by
        /// index into that order; changing the loop order changes which cells existing seeds
        /// select. A null reservedCells keeps every cell, and a zero or negative width or height
        /// gives an empty list.
        /// </summary>
        static List<(int X, int Y)> BuildCandidateCells(
            int originX,
            int originY,
            int width,
            int height,
            ICollection<(int X, int Y)> reservedCells)
        {
            var cells = new List<(int X, int Y)>();
            for (int x = originX; x < originX + width; x++)
            {
                for (int y = originY; y < originY + height; y++)
                {
                    if (reservedCells == null || !reservedCells.Contains((x, y)))
                    {
                        cells.Add((x, y));
                    }
                }
            }
            return cells;
        }
    }
}
