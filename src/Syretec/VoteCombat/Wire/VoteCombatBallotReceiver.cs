using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Wire
{
    /// <summary>
    /// Host-side, transport-only receiver for
    /// <c>submissions/voteCombat/{playerId}</c>. It re-validates the turn, applies id
    /// aliases, and hands ballots to the sink.
    /// </summary>
    public sealed class VoteCombatBallotReceiver : IDisposable
    {
        private readonly RoomService room;
        private readonly IBallotSink sink;
        private readonly Func<string, bool> isKnownVoter;
        private readonly Func<long> clockTicks;
        private readonly Action<Dictionary<string, object>> handler;
        /// <summary>
        /// Maps an old player id to the id that replaced it. Values always point at the latest id,
        /// because RekeyCached rewrites earlier chains.
        /// </summary>
        private readonly Dictionary<string, string> aliases =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private Dictionary<string, object> latestSlice;
        private long lastArrival;
        private bool acceptingBallots = true;
        private bool disposed;

        public VoteCombatBallotReceiver(
            RoomService room,
            IBallotSink sink,
            Func<string, bool> isKnownVoter,
            Func<long> clockTicks = null)
        {
            this.room = room;
            this.sink = sink ?? throw new ArgumentNullException(nameof(sink));
            // With no predicate, every player id counts as a known voter.
            this.isKnownVoter = isKnownVoter ?? (_ => true);
            // Arrival stamps come from UTC ticks unless a clock is injected.
            this.clockTicks = clockTicks ?? (() => DateTime.UtcNow.Ticks);
            this.handler = OnSubmissions;
            this.room?.SubscribeSubmissions(VoteCombatWireKeys.Root, handler);
        }

        /// <summary>
        /// Kill switch: while false, no listener event pushes ballots into the sink (the
        /// cached slice is still tracked).
        /// </summary>
        public bool AcceptingBallots
        {
            get { return acceptingBallots; }
            set { acceptingBallots = value; }
        }

        /// <summary>Latest submission slice observed on a voteCombat listener event.</summary>
        public IReadOnlyDictionary<string, object> LatestSlice
        {
            get { return latestSlice; }
        }

        /// <summary>
        /// Re-runs routing against the cached slice.
        /// </summary>
        public void Reevaluate()
        {
            if (disposed)
            {
                return;
            }
            Route(latestSlice, retireAbsent: false);
        }

        /// <summary>
        /// Moves a ballot's identity from <paramref name="oldId"/> to <paramref name="newId"/> in the
        /// alias map, and re-routes the cached slice when it still holds the old id.
        /// </summary>
        public void RekeyCached(string oldId, string newId)
        {
            if (disposed || string.IsNullOrEmpty(oldId) || string.IsNullOrEmpty(newId) || oldId == newId)
            {
                return;
            }
            // Aliases that already pointed at oldId now point at newId, so a chain like a to b to
            // c resolves in one step.
            foreach (var key in new List<string>(aliases.Keys))
            {
                if (aliases[key] == oldId)
                {
                    aliases[key] = newId;
                }
            }
            // Dropping any alias keyed on newId keeps a cycle from forming between the two ids.
            aliases.Remove(newId);
            aliases[oldId] = newId;
            if (latestSlice != null && latestSlice.ContainsKey(oldId))
            {
                // The cached slice is copied before routing because ApplyAliases may hand back the
                // same dictionary it was given.
                Route(new Dictionary<string, object>(latestSlice, StringComparer.Ordinal), retireAbsent: false);
            }
        }

        /// <summary>Internal ingress: processes one already-delivered submissions map.</summary>
        internal void ProcessSlice(Dictionary<string, object> slice)
        {
            Route(slice, retireAbsent: true);
        }

        private void Route(Dictionary<string, object> slice, bool retireAbsent)
        {
            if (disposed)
            {
                return;
            }
            // The slice is cached before the kill switch is checked, so Reevaluate can route it
            // later once ballots are accepted again.
            var current = ApplyAliases(
                slice ?? new Dictionary<string, object>(),
                retireAbsent);
            latestSlice = current;
            if (!acceptingBallots)
            {
                return;
            }
            // Only ballots for the sink's current turn go through; ballots for stale or future
            // turns are ignored.
            var turn = sink.CurrentTurn;
            var present = new HashSet<string>();
            foreach (var kv in current)
            {
                var playerId = kv.Key;
                if (string.IsNullOrEmpty(playerId) || !isKnownVoter(playerId))
                {
                    continue;
                }
                var wire = BallotWire.Parse(kv.Value);
                if (wire == null || wire.Turn != turn || !wire.HasVotes)
                {
                    continue;
                }
                sink.Submit(playerId, wire.ToBallot(), NextArrival());
                present.Add(playerId);
            }
            // The list is copied before Withdraw is called because Withdraw may change the sink's
            // set. Unknown voters are never withdrawn.
            foreach (var withdrawn in new List<string>(sink.VotersWithBallots ?? Array.Empty<string>()))
            {
                if (!present.Contains(withdrawn) && isKnownVoter(withdrawn))
                {
                    sink.Withdraw(withdrawn);
                }
            }
        }

        // Moves values found under an aliased (old) id to its new id, unless the new id already
        // has one. An alias whose old id is absent from a delivered slice is retired.
        private Dictionary<string, object> ApplyAliases(
            Dictionary<string, object> slice,
            bool retireAbsent)
        {
            if (aliases.Count == 0)
            {
                return slice;
            }
            Dictionary<string, object> adjusted = null;
            foreach (var pair in new List<KeyValuePair<string, string>>(aliases))
            {
                // Only live listener deliveries retire aliases. Re-routing a cached slice keeps
                // aliases even when their old id is missing.
                if (!slice.TryGetValue(pair.Key, out var value))
                {
                    if (retireAbsent)
                    {
                        aliases.Remove(pair.Key);
                    }
                    continue;
                }
                if (adjusted == null)
                {
                    adjusted = new Dictionary<string, object>(slice, StringComparer.Ordinal);
                }
                adjusted.Remove(pair.Key);
                // When both ids hold a value, the new id's value wins and the old one is
                // discarded.
                if (!adjusted.ContainsKey(pair.Value))
                {
                    adjusted[pair.Value] = value;
                }
            }
            return adjusted ?? slice;
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            room?.UnsubscribeSubmissions(VoteCombatWireKeys.Root, handler);
        }

        private void OnSubmissions(Dictionary<string, object> slice)
        {
            Route(slice, retireAbsent: true);
        }

        private long NextArrival()
        {
            // Stamps strictly increase even if the clock stalls or steps back, for example 100,
            // 100, 99 gives 100, 101, 102.
            var now = clockTicks();
            if (now <= lastArrival)
            {
                now = lastArrival + 1;
            }
            lastArrival = now;
            return now;
        }
    }
}
