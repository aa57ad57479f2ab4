using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    /// <summary>
    /// One card, as authored — or as generated. Missing magnitude, effects, activation,
    /// availability and pools fall back to their defaults.
    /// </summary>
    public sealed class VoteCardDefinition
    {
        public VoteCardDefinition(
            string id,
            CombatSide side,
            CardKind kind,
            string actionId,
            MagnitudeSource magnitude,
            IReadOnlyList<CardEffectSpec> effects,
            ActivationRule activation,
            int extraVotes,
            bool singleVoter,
            CharacterId? requiresCharacter,
            VoterRestriction voterRestriction,
            bool requiresMajorityAlive,
            bool oncePerCombat,
            bool oncePerQuest,
            CardTargetRule target,
            CardAvailability availability,
            int minTier,
            IReadOnlyList<string> pools,
            int targetGoldBelow = 0,
            bool funny = false,
            bool disabled = false)
        {
            Id = id;
            Side = side;
            Kind = kind;
            ActionId = actionId;
            // Null optional parts default here so rule code never null-checks them.
            Magnitude = magnitude ?? MagnitudeSource.Authored;
            Effects = effects ?? Array.Empty<CardEffectSpec>();
            Activation = activation ?? ActivationRule.One;
            ExtraVotes = extraVotes;
            SingleVoter = singleVoter;
            RequiresCharacter = requiresCharacter;
            VoterRestriction = voterRestriction;
            RequiresMajorityAlive = requiresMajorityAlive;
            OncePerCombat = oncePerCombat;
            OncePerQuest = oncePerQuest;
            Target = target;
            Availability = availability ?? CardAvailability.Always;
            MinTier = minTier;
            Pools = pools ?? Array.Empty<string>();
            // Zero or negative disables the gold gate in Admits.
            TargetGoldBelow = targetGoldBelow;
            Funny = funny;
            Disabled = disabled;
        }

        public string Id { get; }
        public CombatSide Side { get; }
        public CardKind Kind { get; }
        public string ActionId { get; }
        public MagnitudeSource Magnitude { get; }
        public IReadOnlyList<CardEffectSpec> Effects { get; }
        public ActivationRule Activation { get; }
        public int ExtraVotes { get; }
        // True when ONLY ONE player may vote on this card (first arrival claims it).
        public bool SingleVoter { get; }
        // The character whose vote this card waits for, if any.
        public CharacterId? RequiresCharacter { get; }
        public VoterRestriction VoterRestriction { get; }
        // True when a majority of the alive voters is required.
        public bool RequiresMajorityAlive { get; }
        // True when only ONE of this card may be played per combat / quest.
        public bool OncePerCombat { get; }
        public bool OncePerQuest { get; }
        // True when the card's votes need a target player: a target voter restriction, or any
        // rename effect aimed at a player.
        public bool TargetsPlayersOnly
        {
            get
            {
                // A Target restriction alone is enough; otherwise any player-aimed rename effect
                // makes the card need a target.
                if (VoterRestriction == VoterRestriction.Target) return true;
                foreach (CardEffectSpec e in Effects)
                    if (e != null && e.Effect == EventEffectKind.Rename && e.To == RenameTarget.Player)
                        return true;
                return false;
            }
        }
        public CardTargetRule Target { get; }
        // Targets must hold less gold than this — 0 = no threshold.
        public int TargetGoldBelow { get; }
        public CardAvailability Availability { get; }
        public int MinTier { get; }
        public IReadOnlyList<string> Pools { get; }
        public bool Funny { get; }
        public bool Disabled { get; }

        /// <summary>
        /// Gold-gated admission for a target: always true without a gold threshold; with one,
        /// the target must exist and hold less gold than it.
        /// </summary>
        public bool Admits(CombatantSnapshot target) =>
            TargetGoldBelow <= 0 || (target != null && target.Gold < TargetGoldBelow);
    }
}
