using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.VoteCombat.Host
{
    /// <summary>
    /// What the encounter is framed with before the controller exists: the screen frame and the
    /// table's member of the tableau.
    /// </summary>
    public static class VoteCombatPresentation
    {
        /// <summary>The screen rectangle the fight is composed in, in pixels.</summary>
        public static Rect Frame()
        {
            return new Rect(0f, 0f, Screen.width, Screen.height);
        }

        /// <summary>
        /// The table's side of the tableau: the seated humans by the shared grid order, each with
        /// their equipment, leaving out anyone still pending (customizing, unspawned, no stats).
        /// </summary>
        public static VoteCombatTableauMember TableauMember(IVoteCombatEncounterHost host)
        {
            if (host == null) throw new ArgumentNullException(nameof(host));
            var stats = host.Stats;
            Func<string, bool> awaiting = host.IsAwaitingCustomization;
            host.EnsureEquipmentInitialized();
            var sorted = PlayerGridOrder.Order(host.Players);
            var humans = new List<VoteCombatCombatant>();
            for (int slot = 0; slot < sorted.Count; slot++)
            {
                var player = sorted[slot];
                if (VoteCombatEncounterLifecycle.IsPendingJoiner(player, stats, awaiting)) continue;
                string name = string.IsNullOrWhiteSpace(player.Name) ? player.Id : player.Name.Trim();
                humans.Add(VoteCombatCombatant.Human(player, host.CastName(name), slot,
                    host.EquipmentOf(player.Id)));
            }
            return new VoteCombatTableauMember(humans, host.RoomCode, host.CombatEnvironments,
                host.EnvironmentId);
        }
    }
}
