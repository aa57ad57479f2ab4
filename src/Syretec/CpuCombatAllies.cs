using System;
using System.Collections.Generic;

namespace Syretec
{
    /// <summary>
    /// Decides who stands in for the CPU seats while the camera is on the combat grid.
    ///
    /// <para>
    /// The CPU seats fight beside the humans: one ally per seat the party is missing, never more.
    /// </para>
    ///
    /// <para>
    /// This is a pure decision, with no scene, no network and no clock, so it runs under a plain
    /// <c>[Test]</c>.
    /// </para>
    /// </summary>
    public static class CpuCombatAllies
    {
        /// <summary>
        /// How many are needed to fight on the players' side.
        /// </summary>
        public const int MinPartySide = 2;

        /// <summary>Companion id prefix for a stand-in that never had a seat.</summary>
        public const string StandInIdPrefix = "cpu_ally_";

        /// <summary>How many CPUs to send into the battle, given how many fight on the players' side.</summary>
        public static int Needed(int partySide)
        {
            // With nobody on the players' side no CPU joins at all.
            if (partySide <= 0) return 0;
            // Tops the side up to MinPartySide. Example: 1 fighter needs 1 CPU, 2 or more need 0.
            return Math.Max(0, MinPartySide - partySide);
        }

        /// <summary>How many CPUs to send beside one human against <paramref name="enemies"/>: none
        /// without a human or without a foe, else what a party side of one needs.</summary>
        public static int Needed(CombatantModel human, IReadOnlyCollection<object> enemies)
        {
            if (human == null || enemies == null || enemies.Count == 0) return 0;
            return Needed(1);
        }

        /// <summary>
        /// The CPUs to fight alongside the human, promoting the seated ones first.
        ///
        /// <para>
        /// A CPU that already holds a seat fights as the player it is. Only when there are fewer
        /// seated CPUs than needed are stand-ins invented, carrying names the players have not taken.
        /// </para>
        ///
        /// <para>
        /// Characters are spread without repeats wherever the catalogue allows it: the party's picks and
        /// every CPU's are shared out so no two allies fight as the same character until the catalogue
        /// runs out of people to be.
        /// </para>
        /// </summary>
        /// <param name="seatedCpus">The room's CPU seats, in room order.</param>
        /// <param name="party">The humans already on an icon, MC first.</param>
        public static List<Ally> Pick(
            int count,
            IReadOnlyList<Player> seatedCpus,
            IEnumerable<Player> party,
            IReadOnlyList<string> namePool,
            int nameStart)
        {
            var allies = new List<Ally>();
            if (count <= 0) return allies;

            // Every character already in play, so a companion never doubles up on one of the populated seats.
            var taken = new HashSet<CharacterId>();
            var takenNames = new HashSet<string>(StringComparer.Ordinal);
            if (party != null)
            {
                foreach (var member in party)
                {
                    if (member == null) continue;
                    taken.Add(member.Character);
                    if (member.Name != null) takenNames.Add(member.Name);
                }
            }

            if (seatedCpus != null)
            {
                foreach (var cpu in seatedCpus)
                {
                    if (cpu == null) continue;

                    var character = CpuPlayers.CharacterFor(cpu.Character, taken);
                    taken.Add(character);
                    if (cpu.Name != null) takenNames.Add(cpu.Name);
                    // Seated CPUs fill the list first, in room order.
                    if (allies.Count < count) allies.Add(new Ally(cpu.Id, cpu.Name, character));
                }
            }

            for (var n = 1; allies.Count < count; n++)
            {
                var name = CpuPlayers.NameFor(namePool, takenNames, nameStart);
                var character = CpuPlayers.CharacterFor(CharacterId.None, taken);
                takenNames.Add(name);
                taken.Add(character);
                allies.Add(new Ally(StandInIdPrefix + n, name, character));
            }

            return allies;
        }

        /// <summary>One CPU seat's body in the battle, carried as the human's companion.</summary>
        public sealed class Ally
        {
            public Ally(string companionId, string name, CharacterId character)
            {
                CompanionId = companionId;
                Name = name;
                Character = character;
            }

            /// <summary>The seat's CPU id, or a stand-in's synthetic one.</summary>
            public string CompanionId { get; }

            public string Name { get; }

            /// <summary>The character fought as, so no two allies walk on as the same one.</summary>
            public CharacterId Character { get; }

            /// <summary>Their grid body, the same building the recruit path uses.</summary>
            public CombatantModel CreateModel() => CompanionPartyManager.CreateModel(CompanionId, Character, Name);
        }
    }
}
