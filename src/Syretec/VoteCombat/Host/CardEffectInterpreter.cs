using System.Collections;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;
using UnityEngine;

namespace Syretec.VoteCombat.Host
{
    /// <summary>
    /// Carries out one <see cref="CardEffectSpec"/> of a card that landed: resolves who it lands on
    /// from its <see cref="CardEffectSpec.To"/> route and applies the change through the sink.
    /// Combatant changes (damage, kill, heal, revive, status, stat, proficiency) happen here; the
    /// end-combat result is read by the engine from the card itself when the card is recorded.
    /// </summary>
    internal static class CardEffectInterpreter
    {
        public static IEnumerator Apply(
            CardEffectSpec effect,
            CardEffectRuntimeContext context,
            CombatEffectSink sink,
            ActionTimelineEvaluator evaluator)
        {
            if (effect == null || context == null || sink == null) yield break;
            CardEffectSink card = sink as CardEffectSink;
            int amount = Amount(effect, context, card);
            IReadOnlyList<string> to = Recipients(effect.To, context, card);
            string source = context.PartyActorId ?? context.ActorId;

            switch (effect.Effect)
            {
                case EventEffectKind.Damage:
                    foreach (string id in to) sink.ApplyDamage(id, amount);
                    break;
                case EventEffectKind.Kill:
                    foreach (string id in to) sink.ApplyKill(id);
                    break;
                case EventEffectKind.Heal:
                    // Healing only reaches the living; a revive names the fallen on purpose.
                    foreach (string id in to)
                    {
                        if (card?.ModelOf(id) is { IsAlive: false }) continue;
                        sink.ApplyHeal(id, amount);
                    }
                    break;
                case EventEffectKind.Revive:
                    // A revive always leaves at least 1 hp; the sink clears the injuries of a downed
                    // target before the heal lands.
                    foreach (string id in to)
                    {
                        if (card?.ModelOf(id) is { IsAlive: true }) continue;
                        sink.ApplyHeal(id, Mathf.Max(1, amount));
                    }
                    break;
                case EventEffectKind.ApplyStatus:
                    if (effect.StatusType.HasValue && effect.StatusType.Value != StatusAilmentType.None)
                        foreach (string id in to)
                            sink.ApplyStatus(id, effect.StatusType.Value, effect.StatusDuration, source);
                    break;
                case EventEffectKind.StatBuff:
                    if (effect.Stat.HasValue)
                        foreach (string id in to) sink.ApplyStatDelta(id, effect.Stat.Value, amount);
                    break;
                default:
                    // Economy, rename and end-combat kinds are not combatant changes.
                    break;
            }
            yield break;
        }

        /// <summary>
        /// The effect's dice when it lists any (summed from the card's effect rolls of the same die
        /// types, in order), else the sink's potency, else the authored amount.
        /// </summary>
        private static int Amount(CardEffectSpec effect, CardEffectRuntimeContext context, CardEffectSink card)
        {
            if (effect.Dice.Count == 0) return card?.Potency ?? effect.Amount;
            var used = new HashSet<int>();
            int sum = 0;
            foreach (DiceSpec spec in effect.Dice)
            {
                int want = spec.Count;
                for (int i = 0; i < context.EffectRolls.Count && want > 0; i++)
                {
                    DiceRoll roll = context.EffectRolls[i];
                    if (roll == null || roll.Type != spec.Type || !used.Add(i)) continue;
                    sum += roll.Value;
                    want--;
                }
            }
            return sum;
        }

        private static IReadOnlyList<string> Recipients(
            EffectRecipient route, CardEffectRuntimeContext context, CardEffectSink card)
        {
            var ids = new List<string>();
            void Add(IEnumerable<string> source)
            {
                foreach (string id in source)
                    if (!string.IsNullOrEmpty(id) && !ids.Contains(id)) ids.Add(id);
            }
            switch (route)
            {
                case EffectRecipient.Target:
                    Add(context.TargetIds);
                    break;
                case EffectRecipient.Voters:
                    Add(context.VoterIds);
                    break;
                case EffectRecipient.Actor:
                    Add(new[] { context.ActorId });
                    break;
                case EffectRecipient.Allies:
                    if (card != null) Add(card.LiveSide(false));
                    break;
                case EffectRecipient.Opponents:
                    if (card != null) Add(card.LiveSide(true));
                    break;
                case EffectRecipient.DeadAllies:
                    if (card != null) Add(card.DeadAlliesOf(context.ActorId));
                    break;
                case EffectRecipient.PoorestAlly:
                    // Purses are not in reach of a combatant sink; the first living ally stands in.
                    if (card != null)
                        foreach (string id in card.LiveSide(false)) { Add(new[] { id }); break; }
                    break;
                case EffectRecipient.Everyone:
                    if (card != null)
                    {
                        Add(card.LiveSide(false));
                        Add(card.LiveSide(true));
                    }
                    break;
                // The loot pile is not a combatant.
            }
            return ids;
        }
    }
}
