using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// Turns the prepared encounter's enemies into concrete drawing indices for
    /// mounting: within each catalog, a seed-hashed offset, then consecutive
    /// indices mod the catalog's drawing count. Enemies beyond a catalog's drawing
    /// count get no drawing. Pure: any client given the same catalogs and the same
    /// encounter seed mounts identical pictures.
    /// </summary>
    public static class VoteCombatDrawingAssigner
    {
        /// <summary>
        /// Drawings for the enemy <paramref name="combatants"/> that allow one,
        /// ordered by slot then id. Other combatants are skipped; indices are
        /// catalog-local into <c>VoteCombatPlayerCatalog.DrawingsFor</c>.
        /// Deterministic under input order (Core <c>StableHash</c>, ordinal comparisons).
        /// </summary>
        public static IReadOnlyList<VoteCombatDrawingAssignment> Assign(
            IReadOnlyList<StageCombatant> combatants,
            Func<string, int> drawingCountOf,
            string encounterSeed)
        {
            var assignments = new List<VoteCombatDrawingAssignment>();
            if (combatants == null || drawingCountOf == null)
                return assignments;

            var enemies = new List<StageCombatant>();
            foreach (var combatant in combatants)
            {
                // Only enemies that allow drawings and have both an id and a catalog id get a
                // picture. All others are left out of the output.
                if (combatant != null &&
                    combatant.Side == CombatSide.Enemy &&
                    combatant.AllowQuestDrawing &&
                    !string.IsNullOrEmpty(combatant.Id) &&
                    !string.IsNullOrEmpty(combatant.CatalogId))
                {
                    enemies.Add(combatant);
                }
            }
            // Sorting by slot and then by ordinal id makes the result independent of input order.
            // This keeps every client consistent.
            enemies.Sort((left, right) =>
            {
                int bySlot = left.Slot.CompareTo(right.Slot);
                return bySlot != 0 ? bySlot : string.CompareOrdinal(left.Id, right.Id);
            });

            var taken = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var enemy in enemies)
            {
                // A negative drawing count is treated as zero, and catalogs with zero drawings are
                // skipped.
                int count = Math.Max(0, drawingCountOf(enemy.CatalogId));
                if (count == 0)
                    continue;

                int alreadyTaken = taken.TryGetValue(enemy.CatalogId, out int soFar) ? soFar : 0;
                // A catalog never gives out more drawings than it has, so every index in one
                // catalog is distinct.
                if (alreadyTaken >= count)
                    continue;

                // The seed and the catalog id are hashed together, so each catalog starts at its
                // own offset. A null seed hashes as empty.
                int offset = PositiveModulo(
                    StableHash.Of((encounterSeed ?? string.Empty) + ":" + enemy.CatalogId),
                    count);
                // Index example: an offset of 3 in a catalog of 4 gives 3, then 0, 1 and 2.
                assignments.Add(new VoteCombatDrawingAssignment(enemy.Id, enemy.CatalogId, (offset + alreadyTaken) % count));
                taken[enemy.CatalogId] = alreadyTaken + 1;
            }
            return assignments;
        }

        /// <summary>
        /// Modulo that stays non-negative for any <paramref name="value"/>,
        /// including negative hashes.
        /// </summary>
        static int PositiveModulo(int value, int modulus)
        {
            // The C# % operator keeps the sign of the dividend, so a negative hash gives a
            // negative remainder that has to be lifted into range.
            int remainder = value % modulus;
            return remainder < 0 ? remainder + modulus : remainder;
        }
    }

    /// <summary>One combatant's assigned drawing.</summary>
    public sealed class VoteCombatDrawingAssignment
    {
        public VoteCombatDrawingAssignment(string combatantId, string catalogId, int drawingIndex)
        {
            CombatantId = combatantId;
            CatalogId = catalogId;
            DrawingIndex = drawingIndex;
        }

        public string CombatantId { get; }

        public string CatalogId { get; }

        /// <summary>Catalog-local index into <c>VoteCombatPlayerCatalog.DrawingsFor(CatalogId)</c>.</summary>
        public int DrawingIndex { get; }
    }
}
