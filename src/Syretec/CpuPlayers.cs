/*
 * Identifies computer-controlled players by an id prefix and plans new seats for them. The lookups
 * (In, HumanCount, SeatedWith) classify registry entries by key alone. Plan fills ids cpu_1 to
 * cpu_3 in order, skipping ids already seated. It also keeps names and characters distinct from
 * everyone in the room, adding each new seat's choices to the sets it checks before planning the
 * next seat.
 */
using System;
using System.Collections.Generic;

namespace Syretec
{
    public static class CpuPlayers
    {
        public static readonly string[] NameKeys =
        {
            "cpuPlayers.name1",
            "cpuPlayers.name2",
            "cpuPlayers.name3",
            "cpuPlayers.name4",
            "cpuPlayers.name5",
            "cpuPlayers.name6",
            "cpuPlayers.name7",
            "cpuPlayers.name8",
        };

        /// <summary>
        /// Upper bound on the cpu id numbers Plan tries, so at most three cpu seats can exist under
        /// the cpu_1 to cpu_3 ids.
        /// </summary>
        public const int MaxCount = 3;
        public const int SoloStartCount = 2;
        public const string IdPrefix = "cpu_";

        /// <summary>
        /// Builds the registry key, e.g. IdFor(2) gives "cpu_2".
        /// </summary>
        public static string IdFor(int number)
        {
            return IdPrefix + number;
        }

        public static bool IsCpu(string playerId)
        {
            // The prefix match is ordinal and case-sensitive. Null or empty ids are humans, and
            // "cpu_" alone counts as cpu.
            return !string.IsNullOrEmpty(playerId)
                && playerId.StartsWith(IdPrefix, StringComparison.Ordinal);
        }

        public static bool IsCpu(Player player)
        {
            return IsCpu(player != null ? player.Id : null);
        }

        /// <summary>The cpu entries in a registry, in id order.</summary>
        public static List<Player> In(IReadOnlyDictionary<string, Player> roomPlayers)
        {
            var cpus = new List<Player>();
            if (roomPlayers == null) return cpus;
            foreach (var entry in roomPlayers)
            {
                // Classification uses the registry key, and null values are dropped.
                if (entry.Value != null && IsCpu(entry.Key)) cpus.Add(entry.Value);
            }
            // Sorts by each player's own Id rather than the key, ordinal, so cpu_1, cpu_2, cpu_3
            // come out in seat order.
            cpus.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
            return cpus;
        }

        public static int HumanCount(IReadOnlyDictionary<string, Player> roomPlayers)
        {
            if (roomPlayers == null) return 0;
            int humans = 0;
            foreach (var entry in roomPlayers)
            {
                // Every non-cpu key counts, including keys whose value is null.
                if (!IsCpu(entry.Key)) humans++;
            }
            return humans;
        }

        /// <summary>
        /// Folds seated cpu entries over the start-time party.
        /// Registry values replace party values with the same id.  With no cpu
        /// seated the party is returned unchanged.
        /// </summary>
        public static IReadOnlyDictionary<string, Player> SeatedWith(
            IReadOnlyDictionary<string, Player> party,
            IReadOnlyDictionary<string, Player> roomPlayers)
        {
            var cpus = In(roomPlayers);
            // Hands back the caller's own party instance, not a copy, when no cpu is seated.
            if (cpus.Count == 0) return party;
            var folded = new Dictionary<string, Player>(StringComparer.Ordinal);
            if (party != null)
            {
                foreach (var entry in party) folded[entry.Key] = entry.Value;
            }
            // Cpu entries are keyed by the player's Id and overwrite any party entry with that id.
            foreach (var cpu in cpus) folded[cpu.Id] = cpu;
            return folded;
        }

        /// <summary>
        /// Seats the host may add, in seat order.  Names avoid anything already
        /// held, characters avoid every character in the room.
        /// </summary>
        public static List<Seat> Plan(
            int count,
            IReadOnlyDictionary<string, Player> roomPlayers,
            Func<ICollection<string>, string> nameFor)
        {
            var seats = new List<Seat>();
            var worn = new HashSet<CharacterId>();
            var taken = new HashSet<string>(StringComparer.Ordinal);
            // Gathers every character and name already present, so new seats never reuse them
            // unless the pools run out.
            if (roomPlayers != null)
            {
                foreach (var player in roomPlayers.Values)
                {
                    if (player == null) continue;
                    worn.Add(player.Character);
                    taken.Add(player.Name);
                }
            }

            // Stops after MaxCount ids or once count seats are planned. With cpu_1 seated and
            // count 2, the result is cpu_2 and cpu_3. A count of zero or less yields an empty
            // list.
            for (int number = 1; number <= MaxCount && seats.Count < count; number++)
            {
                string id = IdFor(number);
                if (roomPlayers != null && roomPlayers.ContainsKey(id)) continue;

                // Passing None asks CharacterFor for a fresh pick rather than keeping one.
                var seat = new Seat(id, nameFor(taken), CharacterFor(CharacterId.None, worn));
                // Recorded immediately so the next seat in this loop avoids the same name and
                // character.
                taken.Add(seat.Name);
                worn.Add(seat.Character);
                seats.Add(seat);
            }
            return seats;
        }

        /// <summary>First free name at or after <paramref name="start"/>, wrapping.</summary>
        public static string NameFor(IReadOnlyList<string> pool, ICollection<string> taken, int start)
        {
            if (pool == null || pool.Count == 0) throw new ArgumentException("at least one name", nameof(pool));
            // Normalises start into the range 0 to Count-1, negatives included: start -1 with 8
            // names gives 7.
            int first = ((start % pool.Count) + pool.Count) % pool.Count;
            for (int offset = 0; offset < pool.Count; offset++)
            {
                string candidate = pool[(first + offset) % pool.Count];
                if (taken == null || !taken.Contains(candidate)) return candidate;
            }
            // Every name is taken, so the first candidate is reused as a duplicate.
            return pool[first];
        }

        /// <summary>
        /// The current pick while it is offered and nobody is wearing it; otherwise
        /// the last unworn offered character; otherwise the last one offered.
        /// </summary>
        public static CharacterId CharacterFor(CharacterId current, ICollection<CharacterId> worn)
        {
            var offered = PlayerCharacterRegistry.Offered;
            // With nothing offered, the current pick is kept, or the first registered character is
            // used when there is none.
            if (offered.Length == 0)
            {
                return current == CharacterId.None
                    ? PlayerCharacterRegistry.PlayerCharacters[0]
                    : current;
            }
            if (Array.IndexOf(offered, current) >= 0 && !worn.Contains(current)) return current;
            // Scans from the end, so with offered [A, B, C] and C worn, the result is B.
            for (int i = offered.Length - 1; i >= 0; i--)
            {
                if (!worn.Contains(offered[i])) return offered[i];
            }
            // All offered characters are worn, so the last one is shared.
            return offered[offered.Length - 1];
        }

        /// <summary>
        /// Immutable id, name and character triple produced by Plan.
        /// </summary>
        public sealed class Seat
        {
            public Seat(string id, string name, CharacterId character)
            {
                Id = id;
                Name = name;
                Character = character;
            }

            public string Id { get; }
            public string Name { get; }
            public CharacterId Character { get; }
        }
    }
}
