using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// What the stage knows about each combatant standing on it: the combatant, the seat it
    /// stands on, whether it stands as a ghost (and in which colour), whether its art is a drawing,
    /// whether its overhead bar is pinned, and the epoch of its current rig. Also holds each side's
    /// lineup of seats for the fight. A respawn gives a combatant a new epoch, so work planned
    /// against an older rig can tell it is stale.
    /// </summary>
    public sealed class VoteCombatRigRegistry
    {
        private sealed class Entry
        {
            public StageCombatant Combatant;
            public (int, int) Mark;
            public bool Ghost;
            public string GhostColor;
            public bool Drawn;
            public bool Pinned;
            public int Epoch;
        }

        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        private readonly List<string> order = new List<string>();
        private readonly Dictionary<string, (int, int)> lastKnown = new Dictionary<string, (int, int)>(StringComparer.Ordinal);
        private readonly Dictionary<CombatSide, IReadOnlyList<(int, int)>> lineups = new Dictionary<CombatSide, IReadOnlyList<(int, int)>>();
        private int nextEpoch;

        /// <summary>Registered combatant ids, in the order they were first put.</summary>
        public IReadOnlyList<string> Ids => order;

        public bool Has(string combatantId) => combatantId != null && entries.ContainsKey(combatantId);

        public StageCombatant CombatantOf(string combatantId) => Find(combatantId)?.Combatant;

        public (int X, int Z)? MarkOf(string combatantId) => Find(combatantId) is { } e ? e.Mark : ((int X, int Z)?)null;

        /// <summary>The seat the combatant stood on last, even after it left the stage.</summary>
        public (int, int)? LastKnownMarkOf(string combatantId)
        {
            if (combatantId != null && lastKnown.TryGetValue(combatantId, out var mark)) return mark;
            return null;
        }

        /// <summary>The epoch of the combatant's current rig; -1 when it has none.</summary>
        public int EpochOf(string combatantId) => Find(combatantId)?.Epoch ?? -1;

        public bool IsGhost(string combatantId) => Find(combatantId)?.Ghost ?? false;

        public string GhostColorOf(string combatantId) => Find(combatantId)?.GhostColor;

        public bool IsDrawn(string combatantId) => Find(combatantId)?.Drawn ?? false;

        public bool IsPinned(string combatantId) => Find(combatantId)?.Pinned ?? false;

        public void SetPinned(string combatantId, bool pinned)
        {
            Entry e = Find(combatantId);
            if (e != null) e.Pinned = pinned;
        }

        /// <summary>
        /// Records a freshly spawned rig under a new epoch. A living rig's bar starts pinned, a
        /// ghost's does not.
        /// </summary>
        public void Put(StageCombatant combatant, (int, int) mark, bool asGhost, string ghostColor, bool drawn)
        {
            if (combatant == null || string.IsNullOrEmpty(combatant.Id)) return;
            if (!entries.ContainsKey(combatant.Id)) order.Add(combatant.Id);
            entries[combatant.Id] = new Entry
            {
                Combatant = combatant,
                Mark = mark,
                Ghost = asGhost,
                GhostColor = asGhost ? ghostColor : null,
                Drawn = drawn,
                Pinned = !asGhost,
                Epoch = ++nextEpoch,
            };
            lastKnown[combatant.Id] = mark;
        }

        public void Remove(string combatantId)
        {
            if (combatantId == null || !entries.Remove(combatantId)) return;
            order.Remove(combatantId);
        }

        /// <summary>Forgets every rig; the lineups and last known seats stay.</summary>
        public void Clear()
        {
            entries.Clear();
            order.Clear();
        }

        public IReadOnlyList<(int, int)> LineupOf(CombatSide side) =>
            lineups.TryGetValue(side, out var seats) ? seats : Array.Empty<(int, int)>();

        public void SetLineup(CombatSide side, IReadOnlyList<(int, int)> seats)
        {
            lineups[side] = seats != null ? new List<(int, int)>(seats) : (IReadOnlyList<(int, int)>)Array.Empty<(int, int)>();
        }

        /// <summary>
        /// Seats taken on one side. A wide body also takes the seat beside it (next column).
        /// </summary>
        public List<(int, int)> OccupiedSeats(CombatSide side, Func<string, bool> isWideBody)
        {
            var seats = new List<(int, int)>();
            foreach (string id in order)
            {
                Entry e = entries[id];
                if (e.Combatant.Side != side) continue;
                if (!seats.Contains(e.Mark)) seats.Add(e.Mark);
                if (isWideBody != null && isWideBody(id))
                {
                    var beside = (e.Mark.Item1, e.Mark.Item2 + 1);
                    if (!seats.Contains(beside)) seats.Add(beside);
                }
            }
            return seats;
        }

        private Entry Find(string combatantId) =>
            combatantId != null && entries.TryGetValue(combatantId, out Entry e) ? e : null;
    }
}
