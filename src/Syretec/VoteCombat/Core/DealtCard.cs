using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core {
    /// <summary>
    /// A card dealt into one turn, with its actor, row, execution number, targets and vote
    /// threshold fixed at deal time; every change returns a new instance.
    /// </summary>
    public sealed class DealtCard {
        public DealtCard(string cardId,
                         VoteCardDefinition def,
                         string actorId,
                         int row,
                         int number,
                         IReadOnlyList<string> targetIds,
                         string sparedId,
                         int minVotes,
                         ActivationRule effectiveActivation = null) {
            CardId = cardId;
            Def = def;
            ActorId = actorId;
            Row = row;
            Number = number;
            // A null target list becomes empty, so callers can enumerate it without a null check.
            TargetIds = targetIds ?? Array.Empty<string>();
            SparedId = sparedId;
            MinVotes = minVotes;
            // Falls back to the definition's rule, then to ActivationRule.One when the definition
            // is null too, so EffectiveActivation is never null.
            EffectiveActivation = effectiveActivation ?? def?.Activation
                                  ?? ActivationRule.One;
        }

        /// <summary>
        /// Unique within the encounter. `mon_0_c2` (combat seed card) or
        /// `ply_<characterId>_hand_<i>` (player hand card).
        /// </summary>
        public string CardId { get; }

        public VoteCardDefinition Def { get; }
        public string ActorId { get; }
        public int Row { get; }
        public int Number { get; }
        public IReadOnlyList<string> TargetIds { get; }
        public string SparedId { get; }
        public int MinVotes { get; }

        /// <summary>
        /// The threshold actually carried by this card: the flat override for
        /// flat-threshold cards (dice never override), or the rule's fixed
        /// minimum for cards that have no Effect Die. Resolved at deal time;
        /// the generator still owns who is eligible.
        /// </summary>
        public ActivationRule EffectiveActivation { get; }

        public CombatSide Side => Def.Side;
        /// <summary>
        /// Reads the definition's rule, not EffectiveActivation, so a threshold override never
        /// turns a card into or out of Auto.
        /// </summary>
        public bool IsAuto => Def.Activation.Kind == ActivationRuleKind.Auto;

        /// <summary>
        /// Without a new rule the current EffectiveActivation is carried over, not reset to the
        /// definition's.
        /// </summary>
        public DealtCard WithMinVotes(int minVotes, ActivationRule effectiveActivation = null) {
            return new DealtCard(CardId, Def, ActorId, Row, Number, TargetIds,
                SparedId, minVotes, effectiveActivation ?? EffectiveActivation);
        }

        /// <summary>
        /// The player's dealt-card win: re-use that same dealt card as an ally
        /// heal (Design Doc §1.12.8). This swaps the actor and any player target
        /// id to the ally's deterministic combat id, while deliberately
        /// preserving the card Row and Number. Those fields are execution-order
        /// dice and must never be recalculated for a bolt-on.
        /// </summary>
        public DealtCard WithPlayerRekeyed(string oldId, string newId) {
            // When no field names oldId, the same instance is returned, so a caller can compare
            // references to see whether anything changed.
            bool changed = ActorId == oldId || SparedId == oldId;
            foreach (string target in TargetIds) changed |= target == oldId;
            if (!changed) return this;

            var targets = new List<string>(TargetIds.Count);
            // Every occurrence is replaced, so a card naming the player twice, e.g. as two
            // targets, ends with both rekeyed.
            foreach (string target in TargetIds) targets.Add(target == oldId ? newId : target);
            return new DealtCard(CardId, Def,
                ActorId == oldId ? newId : ActorId, Row, Number, targets,
                SparedId == oldId ? newId : SparedId, MinVotes, EffectiveActivation);
        }

        /// <summary>
        /// Partial-party absorption reuses a dealt member card for the next
        /// unused player row. Preserve its strength reading (actor, card,
        /// condition, pair target) but update the Design Doc §1.12.8 execution
        /// reading: card number becomes the targeted enemy's main-plate number.
        /// </summary>
        public DealtCard WithSlot(string cardId, int row, int number) {
            // Keeps the threshold and effective rule exactly; only the id, row and number move.
            return new DealtCard(cardId, Def, ActorId, row, number, TargetIds,
                SparedId, MinVotes, EffectiveActivation);
        }
    }
}
