using System.Collections.Generic;

namespace Syretec
{
    /// <summary>
    /// The in-between layer between the authoritative grid's instant tile hop and the presenter's
    /// watch on a body actually reaching it.
    ///
    /// A tile hop is logically instant - GridEntity.MoveToCell sets X/Y before the body has travelled a
    /// single centimetre - but an actor's own world walk can last far longer than the stride: a
    /// follower trailing its anchor arrives well after the anchor has already vacated its tile, so a
    /// command sent the moment the step is taken would find the follower still mid-walk.
    ///
    /// This type is the fix's missing vocabulary: "the authority took the step, and the body is still
    /// arriving - hold before you send again". It knows nothing about the walk itself or about
    /// Unity at all, so a blocked-departure test can drive it with plain ticks.
    ///
    /// Keyed by entity id, NOT grid position: two bodies can be in flight at once, and a step is an
    /// attempt to leave spot A not a name for A - the authoritative state is already at the arrival
    /// the step named.
    /// </summary>
    internal sealed class GridStepArrivalClock
    {
        /// <summary>
        /// One body reaching what the authority already decided: EntityId is on (X, Y) as of now.
        /// FiresCellEvents is false for an arrival whose cell events must not fire; the body
        /// still walks and still lands.
        /// </summary>
        internal readonly struct Arrival
        {
            public Arrival(string entityId, int x, int y, bool firesCellEvents)
            {
                EntityId = entityId;
                X = x;
                Y = y;
                FiresCellEvents = firesCellEvents;
            }

            public string EntityId { get; }
            public int X { get; }
            public int Y { get; }
            public bool FiresCellEvents { get; }
        }

        private struct Entry
        {
            public Arrival Arrival;
            public float RemainingSeconds;
        }

        // The size of this map IS "how many walks are in flight".
        public int Count => inFlight.Count;

        private readonly Dictionary<string, Entry> inFlight = new Dictionary<string, Entry>();

        // Scratch buffer reused across Tick()s - the tick runs every frame, so it must not allocate.
        private readonly List<string> keyScratch = new List<string>();

        public bool IsInFlight(string entityId)
        {
            return !string.IsNullOrEmpty(entityId) && inFlight.ContainsKey(entityId);
        }

        /// <summary>
        /// <paramref name="entityId"/> is leaving its current spot to reach (<paramref name="x"/>,
        /// <paramref name="y"/>), which takes <paramref name="seconds"/> of the body's own walk.
        /// A <paramref name="seconds"/> of zero or less lands on the very next Tick(). A step
        /// already in flight for the same id is replaced.
        /// </summary>
        public void Begin(string entityId, int x, int y, float seconds, bool firesCellEvents)
        {
            // A negative or zero duration lands on the next Tick.
            inFlight[entityId] = new Entry
            {
                Arrival = new Arrival(entityId, x, y, firesCellEvents),
                RemainingSeconds = seconds,
            };
        }

        /// <summary>
        /// Ticks every in-flight body's remaining time down by <paramref name="deltaTime"/> and
        /// hands back, through <paramref name="landed"/>, every body that just got there - REMOVING
        /// each from the clock BEFORE returning, so whoever drains the batch never sees a landed
        /// body still counted as in flight.
        /// </summary>
        public void Tick(float deltaTime, List<Arrival> landed)
        {
            if (inFlight.Count == 0)
            {
                return;
            }

            keyScratch.Clear();
            // Keys are copied first because entries are written back or removed while iterating.
            keyScratch.AddRange(inFlight.Keys);
            foreach (var key in keyScratch)
            {
                var entry = inFlight[key];
                entry.RemainingSeconds -= deltaTime;
                // A body with exactly zero seconds left counts as landed.
                if (entry.RemainingSeconds > 0f)
                {
                    // Entry is a struct, so the decremented copy must be stored back.
                    inFlight[key] = entry;
                    continue;
                }

                inFlight.Remove(key);
                // Landed arrivals are appended without clearing the caller's list.
                landed.Add(entry.Arrival);
            }
        }

        /// <summary>
        /// Lands <paramref name="entityId"/>'s in-flight step immediately, outside normal time.
        /// False when no step is in flight.
        /// </summary>
        public bool TryLandNow(string entityId, out Arrival arrival)
        {
            if (!inFlight.TryGetValue(entityId, out var entry))
            {
                arrival = default;
                return false;
            }

            inFlight.Remove(entityId);
            arrival = entry.Arrival;
            return true;
        }

        /// <summary>
        /// Drops one body's in-flight step without landing it (a body destroyed mid-walk).
        /// </summary>
        public void Remove(string entityId)
        {
            inFlight.Remove(entityId);
        }

        /// <summary>
        /// Moves one body's in-flight step to a new id, so it lands under the id that callers
        /// look up. No-op when the old id is not in flight.
        /// </summary>
        public void Rekey(string oldEntityId, string newEntityId)
        {
            if (!inFlight.TryGetValue(oldEntityId, out var entry))
            {
                return;
            }

            inFlight.Remove(oldEntityId);
            var arrival = entry.Arrival;
            // Arrival is immutable, so a new one is built with the new id and the same cell and
            // event flag.
            entry.Arrival = new Arrival(newEntityId, arrival.X, arrival.Y, arrival.FiresCellEvents);
            inFlight[newEntityId] = entry;
        }

        /// <summary>
        /// Drops every in-flight arrival without landing it.
        /// </summary>
        public void Clear()
        {
            inFlight.Clear();
        }
    }
}
