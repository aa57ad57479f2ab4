using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Host
{
    /// <summary>
    /// The table's side of a fight: the seated humans in grid order (pending joiners left out),
    /// led by the first of them, and the room facts the encounter is staged with.
    /// </summary>
    public sealed class VoteCombatTableauMember
    {
        public VoteCombatTableauMember(
            IReadOnlyList<VoteCombatCombatant> humans,
            string roomCode = null,
            IReadOnlyList<string> combatEnvironments = null,
            string environmentId = null)
        {
            var kept = new List<VoteCombatCombatant>();
            if (humans != null)
            {
                foreach (var human in humans)
                {
                    if (human != null && human.Model != null) kept.Add(human);
                }
            }
            Humans = kept;
            RoomCode = roomCode;
            CombatEnvironments = combatEnvironments ?? Array.Empty<string>();
            EnvironmentId = environmentId;
        }

        /// <summary>Every seated human, in grid order.</summary>
        public IReadOnlyList<VoteCombatCombatant> Humans { get; }

        /// <summary>The lead human's model (the first seat), or null when nobody is seated.</summary>
        public CombatantModel Model => Humans.Count > 0 ? Humans[0].Model : null;

        public string Id => Model?.Id;
        public string RoomCode { get; }
        public IReadOnlyList<string> CombatEnvironments { get; }
        public string EnvironmentId { get; }
    }

    /// <summary>
    /// Who stands on the stage for one encounter: the table's humans, the CPU allies beside them
    /// and the enemies, in that order.
    /// </summary>
    public sealed class VoteCombatTableau
    {
        public VoteCombatTableau(
            VoteCombatTableauMember player,
            IReadOnlyList<VoteCombatCombatant> allies,
            IReadOnlyList<VoteCombatCombatant> enemies)
        {
            Player = player ?? throw new ArgumentNullException(nameof(player));
            Allies = allies ?? Array.Empty<VoteCombatCombatant>();
            Enemies = enemies ?? Array.Empty<VoteCombatCombatant>();
            var all = new List<VoteCombatCombatant>(Player.Humans);
            foreach (var ally in Allies) if (ally != null) all.Add(ally);
            foreach (var enemy in Enemies) if (enemy != null) all.Add(enemy);
            Combatants = all;
        }

        public VoteCombatTableauMember Player { get; }
        public IReadOnlyList<VoteCombatCombatant> Allies { get; }
        public IReadOnlyList<VoteCombatCombatant> Enemies { get; }
        public IReadOnlyList<VoteCombatCombatant> Combatants { get; }

        /// <summary>The encounter id the stage and the wire see: the room code and the first
        /// enemy's entity id.</summary>
        public string EncounterId
        {
            get
            {
                string first = Enemies.Count > 0 ? Enemies[0]?.Id : null;
                return (Player.RoomCode ?? string.Empty) + ":" + (first ?? string.Empty);
            }
        }
    }
}
