using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// Where things stand in the arena, in cell units. A seat (mark) is (X, Z): X the cells out
    /// from the arena's middle column (the party to the left, negative; the enemies to the right,
    /// positive), Z the cells back from the arena's middle row. Each side stands in lines: the
    /// front line nearest the middle, files spread front to back along Z.
    /// </summary>
    public static class VoteCombatArenaLayout
    {
        /// <summary>The arena is 25 cells wide; column 12 is its middle.</summary>
        public const int CenterColumn = 12;
        public const int DefaultHeight = 15;
        /// <summary>How far out the front line stands from the middle column.</summary>
        public const int FrontLineX = 3;
        /// <summary>How far apart two lines of one side stand.</summary>
        public const int LineSpacingX = 2;
        /// <summary>How many stand in one line.</summary>
        public const int PerLine = 4;
        /// <summary>The files a line fills, front to back.</summary>
        private static readonly int[] FileZ = { 0, 2, -2, 4 };

        /// <summary>+1 for the enemies' side (right), -1 for the party's (left).</summary>
        public static float SideSign(CombatSide side)
        {
            return side == CombatSide.Enemy ? 1f : -1f;
        }

        /// <summary>Which way a side's rigs face: each side looks across at the other.</summary>
        public static string FacingFor(CombatSide side)
        {
            return side == CombatSide.Enemy ? "W" : "E";
        }

        /// <summary>The middle row for an arena of <paramref name="arenaHeight"/> rows.</summary>
        public static int CenterYFor(int arenaHeight)
        {
            return Math.Max(1, arenaHeight) / 2;
        }

        /// <summary>The grid cell under a seat in an arena of the given height.</summary>
        public static (int, int) CellUnder((int X, int Z) mark, int arenaHeight)
        {
            int height = Math.Max(1, arenaHeight);
            int x = Math.Max(0, Math.Min(2 * CenterColumn, CenterColumn + mark.X));
            int z = Math.Max(0, Math.Min(height - 1, CenterYFor(height) + mark.Z));
            return (x, z);
        }

        /// <summary>A seat's offset from the arena's middle, in cells.</summary>
        public static (float X, float Z) SeatOffset((int X, int Z) seat)
        {
            return (seat.X, seat.Z);
        }

        /// <summary>The seat of a side's <paramref name="slot"/>th member: line by line out from
        /// the middle, each line filling its files front to back. <paramref name="count"/> is how
        /// many the side has; a lone fighter stands in the middle file.</summary>
        public static (int, int) MarkFor(CombatSide side, int slot, int count)
        {
            int index = Math.Max(0, slot);
            int line = index / PerLine;
            int file = index % PerLine;
            int x = (FrontLineX + line * LineSpacingX) * (int)SideSign(side);
            return (x, FileZ[file]);
        }

        /// <summary>Every seat of one side, by slot order. A species-sized body takes the seat
        /// beside its own as well, so the next member moves along.</summary>
        public static IReadOnlyList<(int, int)> Lineup(IReadOnlyList<StageCombatant> combatants, CombatSide side,
            Func<StageCombatant, bool> isSpeciesSized)
        {
            var members = new List<StageCombatant>();
            if (combatants != null)
            {
                foreach (var c in combatants)
                {
                    if (c != null && c.Side == side) members.Add(c);
                }
            }
            members.Sort((a, b) => a.Slot.CompareTo(b.Slot));
            var seats = new List<(int, int)>();
            var taken = new HashSet<(int, int)>();
            int next = 0;
            foreach (var member in members)
            {
                (int, int) seat;
                do { seat = MarkFor(side, next++, members.Count); } while (taken.Contains(seat));
                seats.Add(seat);
                taken.Add(seat);
                if (isSpeciesSized != null && isSpeciesSized(member)) taken.Add((seat.Item1, seat.Item2 + 1));
            }
            return seats;
        }

        /// <summary>Where a newcomer stands: its lineup seat if free, else the seat it last held,
        /// else the first free seat of its side.</summary>
        public static (int, int) SpawnMark(CombatSide side, int slot, IReadOnlyList<(int, int)> lineup,
            (int, int)? lastMark, IReadOnlyCollection<(int, int)> occupied, bool wide)
        {
            bool Free((int, int) seat) =>
                occupied == null || (!Contains(occupied, seat) && (!wide || !Contains(occupied, (seat.Item1, seat.Item2 + 1))));
            if (lineup != null && slot >= 0 && slot < lineup.Count && Free(lineup[slot])) return lineup[slot];
            if (lastMark.HasValue && Free(lastMark.Value)) return lastMark.Value;
            int count = (lineup?.Count ?? 0) + (occupied?.Count ?? 0) + 1;
            for (int i = 0; i < 4 * PerLine; i++)
            {
                var seat = MarkFor(side, i, count);
                if (Free(seat)) return seat;
            }
            return MarkFor(side, Math.Max(0, slot), count);
        }

        /// <summary>How many rows the arena needs for the combatants: the default, or more when
        /// a side's lines reach further back.</summary>
        public static int HeightFor(IReadOnlyList<StageCombatant> combatants, Func<StageCombatant, bool> isSpeciesSized)
        {
            int reach = 0;
            foreach (var side in new[] { CombatSide.Player, CombatSide.Enemy })
            {
                foreach (var seat in Lineup(combatants, side, isSpeciesSized))
                {
                    reach = Math.Max(reach, Math.Max(Math.Abs(seat.Item2), Math.Abs(seat.Item2 + 1)));
                }
            }
            return Math.Max(DefaultHeight, 2 * reach + 7);
        }

        /// <summary>The nearest Z any seat of either side stands at; null with nobody seated.</summary>
        public static float? LinesFrontZ(IReadOnlyList<(int, int)> party, IReadOnlyList<(int, int)> enemies)
        {
            float? front = null;
            foreach (var seat in Both(party, enemies))
            {
                if (front == null || seat.Item2 < front.Value) front = seat.Item2;
            }
            return front;
        }

        /// <summary>The furthest Z any seat of either side stands at; null with nobody seated.</summary>
        public static float? LinesBackZ(IReadOnlyList<(int, int)> party, IReadOnlyList<(int, int)> enemies)
        {
            float? back = null;
            foreach (var seat in Both(party, enemies))
            {
                if (back == null || seat.Item2 > back.Value) back = seat.Item2;
            }
            return back;
        }

        /// <summary>Where a side's striker steps to: just short of the middle, level with the
        /// front of the lines; a wide body stops further out.</summary>
        public static (float X, float Z) StrikeOffset(CombatSide side, bool wide, float? linesFrontZ)
        {
            float x = SideSign(side) * (wide ? 1.75f : 1.1f);
            return (x, linesFrontZ ?? 0f);
        }

        /// <summary>Where a runner from <paramref name="seat"/> ends up: <paramref name="distance"/>
        /// further out on its own side.</summary>
        public static (float, float) FleeOffset(CombatSide side, (int X, int Z) seat, float distance)
        {
            return (seat.X + SideSign(side) * Math.Max(0f, distance), seat.Z);
        }

        /// <summary>The dice's landing square between the lines, in front of them.</summary>
        public static (float, float, float, float) DiceRect(float? linesFrontZ)
        {
            float front = linesFrontZ ?? 0f;
            return (-1.5f, front - 3.5f, 1.5f, front - 0.5f);
        }

        /// <summary>Where the loot heap sits: in the middle column, behind the deepest body that
        /// stands nearest the middle.</summary>
        public static (float X, float Z) HeapOffset(IReadOnlyList<(int, int)> party, IReadOnlyList<(int, int)> enemies,
            Func<(int X, int Z), (float Width, float Height)> drawnBodyAt)
        {
            float? back = LinesBackZ(party, enemies);
            if (back == null) return (0f, 1f);
            float reach = 0f;
            foreach (var seat in Both(party, enemies))
            {
                if (Math.Abs(seat.Item1) != FrontLineX || seat.Item2 != back.Value) continue;
                var body = drawnBodyAt != null ? drawnBodyAt(seat) : EstimatedBody(seat);
                reach = Math.Max(reach, body.Width * 0.5f);
            }
            return (0f, back.Value + 1f + reach);
        }

        /// <summary>The drawn size of whoever would stand on an empty seat: a front-line seat
        /// takes a full body, a back seat a smaller one.</summary>
        public static (float Width, float Height) EstimatedBody((int X, int Z) seat)
        {
            return Math.Abs(seat.X) <= FrontLineX ? (0.45f, 1.65f) : (0.4f, 1.5f);
        }

        /// <summary>True when the character stands upright on its own footprint (not a flier and
        /// not a deep, low body).</summary>
        public static bool StandsTall(string characterId)
        {
            if (string.IsNullOrEmpty(characterId)
                || !Enum.TryParse(characterId, true, out Syretec.CharacterId id)) return true;
            var presence = CharacterGridPresence.For(id);
            return presence.Flies || presence.FootprintHeight >= presence.FootprintWidth;
        }

        /// <summary>The back edge of the arena floor, in cells back from the middle row.</summary>
        public static float BackFloorEdgeZ(int arenaHeight)
        {
            int height = Math.Max(1, arenaHeight);
            return height - CenterYFor(height) - 0.5f;
        }

        /// <summary>Where the backdrop's top tucks behind the floor, in cells back from the
        /// middle row.</summary>
        public static float BackdropTopZFor(int arenaHeight)
        {
            return BackFloorEdgeZ(arenaHeight) + 1f;
        }

        /// <summary>The winners' places in an arc behind the heap: <paramref name="count"/>
        /// offsets spread either side of the middle, clear of the heap's half-width.</summary>
        public static IReadOnlyList<(float, float)> VictoryArc(int count, float heapZ, float heapHalfWidth)
        {
            var arc = new List<(float, float)>();
            float spacing = 1.2f;
            for (int i = 0; i < Math.Max(0, count); i++)
            {
                int pair = i / 2;
                float sign = i % 2 == 0 ? -1f : 1f;
                float x = sign * (heapHalfWidth + 0.6f + pair * spacing);
                // The arc bends forward as it spreads out.
                float z = heapZ - 0.35f * pair;
                arc.Add((x, z));
            }
            return arc;
        }

        private static bool Contains(IReadOnlyCollection<(int, int)> seats, (int, int) seat)
        {
            foreach (var s in seats) if (s.Equals(seat)) return true;
            return false;
        }

        private static IEnumerable<(int, int)> Both(IReadOnlyList<(int, int)> party, IReadOnlyList<(int, int)> enemies)
        {
            if (party != null) foreach (var s in party) yield return s;
            if (enemies != null) foreach (var s in enemies) yield return s;
        }
    }
}
