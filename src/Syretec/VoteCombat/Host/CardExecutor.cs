/*
 * Runs a committed execution plan as a coroutine, playing each card on the session's stage and
 * recording each outcome with the engine. Run walks the plan's entries. An inactive entry only
 * updates the execution table, except that a blocked enemy card gets its own beat. An active entry
 * goes through ExecuteEntry: Prepare fixes the actor, voters and targets, the dice are rolled and
 * the magnitude derived, and an impact callback is handed to the stage. Impact applies the action,
 * the effects and any roll-triggered kills, and PayoutCues turns the card context's payouts into
 * floats and sounds. All shared state sits on the session (CurrentPlan, ExecutingCardId,
 * CurrentCard, the Execution table), and Stop is checked between steps so an abort or a decided
 * outcome ends the run early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Stage;
using Syretec.VoteCombat.UI;

namespace Syretec.VoteCombat.Host
{
    /// <summary>
    /// Plays a committed plan's cards one at a time: callout, dice, animation,
    /// magnitude, effects, payout.
    /// </summary>
    internal sealed class CardExecutor
    {
        /// <summary>
        /// The session that owns every piece of state this class reads or writes: engine, stage,
        /// view, roster, mutator, dice and the execution table.
        /// </summary>
        private readonly VoteCombatSession s;

        /// <summary>
        /// A payout at or above this plays the jackpot cues.
        /// </summary>
        public const int JackpotGold = 1_000_000;

        public CardExecutor(VoteCombatSession session)
        {
            // A null session is rejected at construction, so every later member can dereference s
            // without checking it.
            s = session ?? throw new ArgumentNullException(nameof(session));
        }

        /// <summary>
        /// Play a committed plan's cards in order.
        /// </summary>
        public IEnumerator Run(ExecutionPlan plan, Func<bool> aborted)
        {
            // A null abort callback becomes one that never aborts, so Stop can call it without a
            // null check.
            aborted = aborted ?? (() => false);
            if (plan == null)
            {
                yield break;
            }
            // Set before the loop so the session exposes the plan while its cards play. It is not
            // cleared here when the run ends.
            s.CurrentPlan = plan;

            // Tracks whether any beat has played yet. The pause before a beat is skipped for the
            // first one, so the run never opens with dead time.
            bool anyBeat = false;
            foreach (ExecutionEntry entry in plan.Entries)
            {
                if (Stop(aborted))
                {
                    break;
                }

                // Null entries and entries without a card are skipped without touching the table
                // or the pacing.
                DealtCard card = entry?.Card;
                if (card == null)
                {
                    continue;
                }

                // An inactive entry never executes. Its table row comes from the entry itself
                // through ForEntry.
                if (!entry.Active)
                {
                    CardExecutionView dropped = CardExecutionView.ForEntry(entry);
                    // Stored under the card id so the table shows the dropped or blocked state
                    // before any beat for it plays.
                    s.Execution[card.CardId] = dropped;

                    // Only a blocked enemy card gets a beat of its own.
                    if (!dropped.IsDropped && card.Side == CombatSide.Enemy
                        && entry.Tally != null && entry.Tally.Blocked)
                    {
                        // The 0.4 pause is scaled by the session speed and plays only when an
                        // earlier beat exists, the same gap used before an executed card.
                        if (anyBeat)
                        {
                            yield return s.Wait(VoteCombatPacing.Scaled(0.4f, s.Speed));
                        }

                        yield return PlayBlocked(entry);
                        anyBeat = true;
                    }

                    continue;
                }

                if (anyBeat)
                {
                    yield return s.Wait(VoteCombatPacing.Scaled(0.4f, s.Speed));
                }

                // Set before ExecuteEntry runs, so the next entry pauses even if this card stops
                // partway through.
                anyBeat = true;
                yield return ExecuteEntry(entry, aborted);
                // Stop is checked again after the card so an abort or a combat outcome it caused
                // skips the 0.6 pause and every later entry.
                if (Stop(aborted))
                {
                    break;
                }

                // The 0.6 pause after each fully played card is longer than the 0.4 gap before
                // one. Both are scaled by s.Speed.
                yield return s.Wait(VoteCombatPacing.Scaled(0.6f, s.Speed));
            }

            // Cleared on every way out of the loop (finished, aborted or decided) so no card stays
            // highlighted as executing.
            s.ExecutingCardId = null;
            s.Render();
        }

        private bool Stop(Func<bool> aborted)
        {
            // True when the caller's callback, the session's abort or abandon-waits flag, or a
            // settled engine outcome says to stop. Any one of the four ends the run.
            return aborted() || s.Aborted || s.AbandonWaits || s.Engine.Outcome != null;
        }

        /// <summary>
        /// An enemy card the party blocked. It never played, so it gets a beat of
        /// its own instead.
        /// </summary>
        private IEnumerator PlayBlocked(ExecutionEntry entry)
        {
            DealtCard card = entry.Card;
            // Every voter is kept, dead ones included, because the blocked beat credits all who
            // backed the block and not just the survivors.
            List<string> blockers = VotersInArrivalOrder(entry, aliveOnly: false);

            // Terminal when every voter the gate counts backed the block.
            bool terminal = IsWholePartyBlock(s.Engine.Turn, blockers);

            // The actor id is mapped through CurrentId, so the beat points at whoever holds that
            // actor id now. The line text comes from the localisation key.
            yield return s.Stage.PlayBlocked(new BlockedBeat(
                card.CardId,
                s.CurrentId(card.ActorId),
                blockers,
                terminal,
                s.T("voteCombat.host.blocked")));
            s.Render();
        }

        /// <summary>The whole card, from its opening line to its last beat.</summary>
        private IEnumerator ExecuteEntry(ExecutionEntry entry, Func<bool> aborted)
        {
            // Runs the card in stages: mark it executing, show the callout, flush pending beats,
            // prepare, roll and show dice, resolve the magnitude, hand the impact to the stage,
            // then record the outcome. An early stop after the callout or the flush returns
            // without recording any outcome.
            DealtCard card = entry.Card;
            string cardId = card.CardId;

            // The number is shown once the card starts executing.
            int number = entry.Number;
            // The row switches to Executing with its plan number before the callout, so the table
            // shows the number as soon as the card starts.
            s.ExecutingCardId = cardId;
            s.Execution[cardId] = new CardExecutionView(cardId, CardExecutionState.Executing, number);
            s.Render();

            // The callout plays before Prepare, so a card that then fizzles or is skipped still
            // gets its callout first.
            yield return s.View.ShowCallout(VoteCombatCallout.Card(cardId, card.Side));
            if (Stop(aborted))
            {
                yield break;
            }

            // The session is synced and its queued beats are played before Prepare, so Prepare
            // reads alive, stunned and target state as it stands after those beats.
            s.Sync(false);
            yield return s.PlayPendingBeats();
            if (Stop(aborted))
            {
                yield break;
            }

            // Prepare either fixes actor, voters and aim or sets one of two flags. Fizzled is
            // checked first and each flag leads to its own short path.
            CardRun run = Prepare(entry);
            if (run.Fizzled)
            {
                yield return Fizzle(run);
                yield break;
            }

            // Only enemy cards reach this branch. Prepare sets StunnedActor only on the enemy path
            // and only after the actor is known to be alive.
            if (run.StunnedActor)
            {
                yield return SkipStunned(run);
                yield break;
            }

            VoteCardDefinition def = card.Def;

            // Both the magnitude dice and the effects' dice are rolled and shown.
            List<DiceRoll> magnitudeRolls = RollPool(
                CardMagnitudeCalculator.DiceToRoll(def));
            // Effect dice are rolled here in effect order, before the action runs. The same list
            // goes to every effect in Impact, so all effects see the rolls shown to the player.
            List<DiceRoll> effectRolls = new List<DiceRoll>();
            foreach (CardEffectSpec effect in def.Effects)
            {
                if (effect != null && effect.Dice.Count > 0)
                {
                    effectRolls.AddRange(RollPool(effect.Dice));
                }
            }

            List<DiceRoll> rolls = new List<DiceRoll>(magnitudeRolls);
            rolls.AddRange(effectRolls);
            if (rolls.Count > 0)
            {
                // The headline is the magnitude when there is one - it is the number a
                // card is read by.
                int headline = Sum(magnitudeRolls.Count > 0 ? magnitudeRolls : effectRolls);
                yield return s.Stage.ShowDice(new DiceShowRequest(
                    cardId,
                    run.ActorId,
                    rolls,
                    headline.ToString(CultureInfo.InvariantCulture)));
            }

            // Only the magnitude dice feed the calculator. For example, magnitude dice showing 3
            // and 5 give faces [3, 5] and a headline of "8". With no magnitude dice, the headline
            // is the sum of the effect dice instead.
            List<int> faces = new List<int>();
            foreach (DiceRoll roll in magnitudeRolls)
            {
                faces.Add(roll.Value);
            }

            // A card with no magnitude source is treated as Authored.
            MagnitudeSource source = def.Magnitude ?? MagnitudeSource.Authored;
            // An Authored source with no Flat value yields no magnitude. Any other kind, or
            // Authored with a Flat value, does. The resolution is still computed either way, since
            // Impact reads its kill flags.
            bool hasMagnitude = source.Kind != MagnitudeSourceKind.Authored || source.Flat != null;
            MagnitudeResolution resolution = CardMagnitudeCalculator.ResolveDetailed(
                def, VoterSnapshots(run), run.PrimaryVoterId, faces);
            // Null when the card has no magnitude. That null later stops the action from running
            // and blocks the min-roll kill.
            int? magnitude = hasMagnitude ? (int?)resolution.Value : null;
            // The setup's damage bonus is added only to a resolved magnitude on a card the
            // calculator says takes it. For example, 8 with a bonus of 2 becomes 10.
            if (magnitude.HasValue && CardMagnitudeCalculator.TakesDamageBonus(def))
            {
                magnitude = magnitude.Value + s.Setup.DamageBonus;
            }

            // A card without an ActionId, or one whose id the lookup does not resolve, has no
            // action. When a magnitude exists, the authored action is rebuilt with that magnitude
            // applied to source.AppliesTo.
            ActionDefinition action = null;
            if (!string.IsNullOrEmpty(def.ActionId))
            {
                ActionDefinition authored = s.Deps.ActionLookup(def.ActionId);
                if (authored != null)
                {
                    action = magnitude.HasValue
                        ? ActionDefinitionSynthesizer.WithMagnitude(authored, magnitude.Value, source.AppliesTo)
                        : authored;
                }
            }

            // Voters are passed only for party cards. Enemy cards get null. The context is shared
            // with every effect sink and later supplies the payouts.
            CardContext context = new CardContext(
                cardId, run.ActorId, run.IsPartyCard ? run.Voters : null);
            s.CurrentCard = context;

            // Every voter other than the actor is listed as an assist caster. For an enemy card
            // the voter list is empty, so there are none.
            List<string> assistCasters = new List<string>();
            foreach (string voter in run.Voters)
            {
                if (voter != run.ActorId)
                {
                    assistCasters.Add(voter);
                }
            }

            // Only an aiming card's targets are shown.
            IReadOnlyList<string> displayedTargets = run.AimTargets
                ? CurrentTargets(run)
                : Array.Empty<string>();
            // The caster slot gets the actor for party cards and null for enemy cards. AffectedIds
            // drops anyone already among the displayed targets.
            CardPlayRequest request = new CardPlayRequest(
                cardId,
                def.Kind,
                card.Side,
                run.ActorId,
                run.IsPartyCard ? run.ActorId : null,
                assistCasters,
                displayedTargets,
                def.ActionId,
                AffectedIds(run, displayedTargets),
                def.Id);

            // Set only when the stage invokes the impact callback. If the stage never calls it,
            // the card is treated as fizzled below.
            bool ran = false;
            Func<IEnumerator> impact = () =>
            {
                ran = true;
                return Impact(run, action, magnitude, resolution, effectRolls, context);
            };

            // StillValid lets the stage fizzle a card whose actor or targets are gone
            // before the impact.
            yield return s.Stage.PlayCard(request, impact, () => StillValid(run), s.PlayPendingBeats);
            // Synced after the stage returns so the session reflects whatever the impact changed
            // before the fizzle line or the pending beats play.
            s.Sync(false);

            // The outcome rests only on whether the impact ran, not on what the action or effects
            // did.
            CardOutcome outcome = ran ? CardOutcome.Resolved : CardOutcome.Fizzled;
            if (!ran)
            {
                yield return s.Stage.PlayFizzle(cardId, run.ActorId, s.T("voteCombat.host.fizzled"));
            }

            // Lines the card queued play after it.
            yield return s.PlayPendingBeats();

            // After the beats, so the payout cues land with the outcome the beats
            // just announced.
            if (ran)
            {
                PayoutCues(context.Payouts);
            }

            // Recorded for resolved and fizzled alike.
            s.Engine.RecordExecuted(cardId, outcome);
            // CurrentCard is cleared once the payouts have been read, so the next card starts
            // without a card context.
            s.CurrentCard = null;
            s.Execution[cardId] = CardExecutionView.ForOutcome(cardId, number, outcome);
            s.Render();
        }

        /// <summary>
        /// The effect chain for a card that lands: action, effects, kills.
        /// </summary>
        private IEnumerator Impact(
            CardRun run,
            ActionDefinition action,
            int? magnitude,
            MagnitudeResolution roll,
            List<DiceRoll> effectRolls,
            CardContext context)
        {
            // The action runs only when both an action and a magnitude exist. An authored action
            // on a card with no magnitude is never applied here.
            if (action != null && magnitude.HasValue)
            {
                yield return s.Evaluator.ApplyAction(action, run.ActorId, run.PrimaryVoterId);
            }

            // The targets are read once, after the action, so every effect of this card uses the
            // same list, which already reflects anyone the action killed.
            VoteCardDefinition def = run.Entry.Card.Def;
            IReadOnlyList<string> targetIds = CurrentTargets(run);
            foreach (CardEffectSpec effect in def.Effects)
            {
                if (effect == null)
                {
                    continue;
                }

                // A fresh sink per effect, carrying that effect's potency. The side resolver is
                // handed the card's side, so allies and opponents are judged from the card's side.
                CombatEffectSink rider = new CardEffectSink(
                    s.Mutator,
                    s.Roster.ModelOf,
                    context,
                    (opponents) => s.LiveSide(run.ActorId, opponents, run.Entry.Card.Side),
                    () => s.Roster.Models,
                    effect.Potency);
                yield return CardEffectInterpreter.Apply(
                    effect,
                    new CardEffectRuntimeContext(
                        run.ActorId,
                        run.IsPartyCard ? run.ActorId : null,
                        run.Voters,
                        targetIds,
                        run.PrimaryVoterId,
                        effectRolls),
                    rider,
                    new ActionTimelineEvaluator(s.Mutator, s.Roster.ModelOf, s.Deps.ActionLookup));
            }

            // The max-roll kill needs both the definition's support and the resolution's flag. It
            // runs after every effect, on the target list read before them.
            if (def.ImplementsMaxRollKill() && roll.KillOnMaxRoll)
            {
                ApplyMaxRollKill(run, targetIds);
            }

            // The min-roll kill applies only to a card with no action but with a magnitude above
            // zero. For example, a magnitude of 0 never kills the voters.
            if (action == null && magnitude.HasValue && def.FacesProduceAKill() && roll.KillVotersOnMinRoll
                && (!magnitude.HasValue || magnitude.Value > 0))
            {
                ApplyMinRollKill(run);
            }
        }

        /// <summary>
        /// Kill every target but the caster.
        /// </summary>
        private void ApplyMaxRollKill(CardRun run, IReadOnlyList<string> targets)
        {
            // The actor is dropped from the targets even when a card's targets include it, so the
            // max-roll kill never kills its own caster.
            List<string> enemies = new List<string>();
            foreach (string id in targets)
            {
                if (id != run.ActorId)
                {
                    enemies.Add(id);
                }
            }

            KillThroughTheMutator(run, enemies);
        }

        /// <summary>
        /// Kill the card's voters.
        /// </summary>
        private void ApplyMinRollKill(CardRun run)
        {
            KillThroughTheMutator(run, run.Voters);
        }

        private void KillThroughTheMutator(CardRun run, IReadOnlyList<string> ids)
        {
            // One sink, attributed to the actor, serves every kill in this call.
            CombatEffectSink sink = new CombatEffectSink(
                s.Mutator,
                s.Roster.ModelOf,
                sourceId: run.ActorId);
            foreach (string id in ids)
            {
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }

                CombatantModel model = s.Roster.ModelOf(id);
                // Combatants with no model, already at 0 hp or below, or holding Invincible are
                // passed over. Only living, non-invincible combatants are killed.
                if (model == null || model.hp <= 0 || model.HasStatus(StatusAilmentType.Invincible))
                {
                    continue;
                }

                sink.ApplyKill(id);
            }
        }

        /// <summary>
        /// Whether every voter the gate counts is among the blockers.
        /// </summary>
        internal static bool IsWholePartyBlock(
            Core.TurnState turn,
            System.Collections.Generic.IReadOnlyList<string> blockerIds)
        {
            // No turn, no blocker list or an empty one means no whole-party block, even if every
            // seat is exempt.
            if (turn == null || blockerIds == null || blockerIds.Count == 0)
            {
                return false;
            }

            // Ordinal set of blockers, so each seat check is a direct lookup.
            var blockers = new System.Collections.Generic.HashSet<string>(
                blockerIds, System.StringComparer.Ordinal);
            foreach (var pair in turn.Seats)
            {
                // Seats the eligibility policy exempts from the gate are ignored. For example,
                // seats A, B and an exempt C blocked by A and B count as a whole-party block.
                if (Core.VoterEligibilityPolicy.IsExemptFromGate(pair.Value, turn))
                {
                    continue;
                }

                if (!blockers.Contains(pair.Key))
                {
                    return false;
                }
            }

            // Every non-exempt seat was among the blockers. This is also true when all seats are
            // exempt and at least one blocker exists.
            return true;
        }

        /// <summary>
        /// The card fizzled before it played. The engine is told, and the card is
        /// not left as "waiting" in the table.
        /// </summary>
        private IEnumerator Fizzle(CardRun run)
        {
            DealtCard card = run.Entry.Card;
            // Recorded before the fizzle beat, so the engine holds the outcome even if the stage
            // wait is abandoned.
            s.Engine.RecordExecuted(card.CardId, CardOutcome.Fizzled);
            yield return s.Stage.PlayFizzle(card.CardId, run.ActorId, s.T("voteCombat.host.fizzled"));
            // The row moves from Executing to Fizzled with its plan number, so the card is not
            // left showing as executing.
            s.Execution[card.CardId] = CardExecutionView.ForOutcome(card.CardId, run.Entry.Number, CardOutcome.Fizzled);
            s.Render();
        }

        /// <summary>
        /// The card's caster is stunned: the card is skipped.
        /// </summary>
        private IEnumerator SkipStunned(CardRun run)
        {
            DealtCard card = run.Entry.Card;

            // The stun is spent on the skipped card.
            s.Mutator.RemoveStatus(run.ActorId, StatusAilmentType.Stunned);

            // Recorded as Skipped rather than Fizzled. The stun is removed from the actor before
            // the engine is told.
            s.Engine.RecordExecuted(card.CardId, CardOutcome.Skipped);
            yield return s.Stage.PlayFizzle(card.CardId, run.ActorId, s.T("voteCombat.host.skipped"));
            s.Execution[card.CardId] = CardExecutionView.ForOutcome(card.CardId, run.Entry.Number, CardOutcome.Skipped);
            s.Render();
        }

        // ------------------------------------------------------------------
        // Resolution
        // ------------------------------------------------------------------

        /// <summary>
        /// Fix the run's actor, its voters and its aim, or mark it fizzled.
        /// </summary>
        private CardRun Prepare(ExecutionEntry entry)
        {
            DealtCard card = entry.Card;
            VoteCardDefinition def = card.Def;
            // The run starts with an empty voter list, no actor and no flags. Each early return
            // below leaves the remaining fields at those defaults.
            CardRun run = new CardRun(entry);

            // Only non-auto party cards are voted. Enemy cards and auto party cards take the
            // card's own actor and have no voters.
            run.IsPartyCard = card.Side == CombatSide.Party && !card.IsAuto;
            if (run.IsPartyCard)
            {
                // Dead voters are dropped here, so the actor, primary voter and any Voters-rule
                // targets all come from survivors.
                run.Voters = VotersInArrivalOrder(entry, aliveOnly: true);

                // A character-gated card fizzles when no living voter wears that character.
                string required = RequiredCharacterVoter(card, run.Voters);
                // A character-gated card with no living voter in that character fizzles before any
                // actor is picked.
                if (def.RequiresCharacter.HasValue && required == null)
                {
                    run.Fizzled = true;
                    return run;
                }

                // The picker receives the living voters, the required voter, the tally's current
                // primary voter and the stun test. A null result means no actor, and the card
                // fizzles.
                run.ActorId = VoteCombatRepresentative.Pick(
                    run.Voters, required, s.CurrentId(entry.Tally?.PrimaryVoterId), IsStunned);
                if (run.ActorId == null)
                {
                    run.Fizzled = true;
                    return run;
                }

                // The primary is the tally's primary voter when they are among the
                // voters, else the actor.
                string leaderId = s.CurrentId(entry.Tally?.PrimaryVoterId);
                // For example, with voters [A, B] and tally primary B, the primary is B. If B died
                // and was dropped from the voters, the primary falls back to the actor.
                run.PrimaryVoterId = leaderId != null && run.Voters.Contains(leaderId)
                    ? leaderId
                    : run.ActorId;
            }
            else
            {
                // The enemy path checks death before stun, so a dead, stunned actor fizzles and
                // its stun is not consumed.
                run.Voters = new List<string>();
                run.ActorId = s.CurrentId(card.ActorId);
                if (!s.IsAlive(run.ActorId))
                {
                    run.Fizzled = true;
                    return run;
                }

                // On the party path stun goes to the picker. On this path a stunned enemy actor
                // marks the run as skipped before any target rule is looked at.
                if (IsStunned(run.ActorId))
                {
                    run.StunnedActor = true;
                    return run;
                }
            }

            // None, Self and Voters need no picked targets and are not aimed. Every other rule
            // needs picked targets and shows them as aimed.
            switch (def.Target)
            {
                case CardTargetRule.None:
                case CardTargetRule.Self:
                case CardTargetRule.Voters:
                    run.TargetsRequired = false;
                    run.AimTargets = false;
                    break;

                default:
                    run.TargetsRequired = true;
                    run.AimTargets = true;
                    break;
            }

            // A targeted card whose chosen targets are already gone fizzles.
            if (run.TargetsRequired && CurrentTargets(run).Count == 0)
            {
                // A card whose required targets are all gone fizzles here. StillValid repeats this
                // check later for targets lost during the card.
                run.Fizzled = true;
            }

            return run;
        }

        /// <summary>
        /// The living combatants the card's effects name besides the actor and the
        /// shown targets.
        /// </summary>
        private IReadOnlyList<string> AffectedIds(CardRun run, IReadOnlyList<string> targetIds)
        {
            VoteCardDefinition def = run.Entry.Card.Def;
            if (def.Effects.Count == 0)
            {
                return Array.Empty<string>();
            }

            // Collects ids in first-seen order. Add skips empty ids, the actor, ids already
            // collected, the displayed targets and the dead.
            List<string> affected = new List<string>();
            void Add(IEnumerable<string> ids)
            {
                foreach (string id in ids)
                {
                    if (string.IsNullOrEmpty(id) || id == run.ActorId || affected.Contains(id) || targetIds.Contains(id))
                    {
                        continue;
                    }

                    if (s.IsAlive(id))
                    {
                        affected.Add(id);
                    }
                }
            }

            // Both the From and the To side of each effect.
            foreach (CardEffectSpec effect in def.Effects)
            {
                if (effect == null)
                {
                    continue;
                }

                // Each effect's From and To sides are both expanded. Recipient kinds not listed in
                // the switch add no one.
                foreach (EffectRecipient route in new[] { effect.From, effect.To })
                {
                    switch (route)
                    {
                        case EffectRecipient.Target:
                            Add(targetIds);
                            break;
                        case EffectRecipient.Voters:
                            Add(run.Voters);
                            break;
                        case EffectRecipient.Allies:
                            Add(s.LiveSide(run.ActorId, opponents: false, run.Entry.Card.Side));
                            break;
                        case EffectRecipient.Opponents:
                            Add(s.LiveSide(run.ActorId, opponents: true, run.Entry.Card.Side));
                            break;
                        case EffectRecipient.Everyone:
                            Add(s.LiveSide(run.ActorId, opponents: false, run.Entry.Card.Side));
                            Add(s.LiveSide(run.ActorId, opponents: true, run.Entry.Card.Side));
                            break;
                    }
                }
            }

            return affected;
        }

        /// <summary>
        /// Whether the actor can still cast and anything still exists to be affected.
        /// </summary>
        private bool StillValid(CardRun run)
        {
            // A dead actor makes the card invalid whatever its targets.
            if (!s.IsAlive(run.ActorId))
            {
                return false;
            }

            // A card that names targets must keep at least one to be worth playing.
            return !run.TargetsRequired || CurrentTargets(run).Count > 0;
        }

        /// <summary>
        /// Who this card's effects name, right now. The model says who is alive and
        /// what the card admits.
        /// </summary>
        private IReadOnlyList<string> CurrentTargets(CardRun run)
        {
            DealtCard card = run.Entry.Card;
            // Recomputed on every call from current state, so the same run can give different
            // lists before and after the impact.
            switch (card.Def.Target)
            {
                case CardTargetRule.None:
                    return Array.Empty<string>();

                case CardTargetRule.Self:
                    // Self yields the actor alone, or nothing when there is no actor.
                    return string.IsNullOrEmpty(run.ActorId)
                        ? Array.Empty<string>() : new[] { run.ActorId };

                case CardTargetRule.Voters:
                {
                    // Only the voters still alive now, in arrival order.
                    List<string> live = new List<string>();
                    foreach (string voter in run.Voters)
                    {
                        if (s.IsAlive(voter))
                        {
                            live.Add(voter);
                        }
                    }

                    return live;
                }

                case CardTargetRule.DeadAlly:
                case CardTargetRule.DeadEnemy:
                {
                    // The dead-target rules keep picked targets that have a snapshot and are dead.
                    // A target revived before the card plays drops out.
                    List<string> dead = new List<string>();
                    foreach (string id in PickedTargets(card))
                    {
                        CombatantSnapshot snapshot = s.SnapshotOf(id);
                        if (snapshot != null && !snapshot.IsAlive)
                        {
                            dead.Add(id);
                        }
                    }

                    return dead;
                }

                default:
                {
                    // All other rules keep picked targets that are alive and that the card's
                    // definition admits. Unknown ids, with no snapshot, are dropped.
                    List<string> kept = new List<string>();
                    foreach (string id in PickedTargets(card))
                    {
                        CombatantSnapshot snapshot = s.SnapshotOf(id);
                        if (snapshot != null && snapshot.IsAlive && card.Def.Admits(snapshot))
                        {
                            kept.Add(id);
                        }
                    }

                    return kept;
                }
            }
        }

        /// <summary>The committed targets resolved to the combatants wearing them today.</summary>
        private List<string> PickedTargets(DealtCard card)
        {
            // Each committed id is mapped through CurrentId, so the targets follow whoever holds
            // that id now. Order and count match TargetIds.
            List<string> picked = new List<string>(card.TargetIds.Count);
            foreach (string id in card.TargetIds)
            {
                picked.Add(s.CurrentId(id));
            }

            return picked;
        }

        /// <summary>Whether a combatant is stunned, read off their model.</summary>
        private bool IsStunned(string id)
        {
            // A combatant with no model counts as not stunned.
            CombatantModel model = s.Roster.ModelOf(id);
            return model != null && model.HasStatus(StatusAilmentType.Stunned);
        }

        /// <summary>
        /// The card's voters, in the order they raised their hands.
        /// </summary>
        private List<string> VotersInArrivalOrder(ExecutionEntry entry, bool aliveOnly)
        {
            // An empty or missing tally gives an empty list right away. Only voters with a
            // positive total from VotesOf can appear.
            List<string> ordered = new List<string>();
            Dictionary<string, int> votes = VotesOf(entry.Tally);
            if (votes.Count == 0)
            {
                return ordered;
            }

            // The engine's arrival order first, while a turn is live.
            TurnState turn = s.Engine.Turn;
            // With a live turn, the engine's arrival order for this card comes first. Ids it gives
            // that are not among the voters, and repeats, are skipped.
            if (turn != null)
            {
                foreach (string voter in turn.ArrivalOrder(entry.Card.CardId))
                {
                    if (votes.ContainsKey(voter) && !ordered.Contains(voter))
                    {
                        ordered.Add(voter);
                    }
                }
            }

            // Any voter it did not order follows.
            foreach (KeyValuePair<string, int> pair in votes)
            {
                // The remaining voters follow in the dictionary's own enumeration order, so the
                // list holds every voter exactly once.
                if (!ordered.Contains(pair.Key))
                {
                    ordered.Add(pair.Key);
                }
            }

            if (!aliveOnly)
            {
                return ordered;
            }

            // Filtering last keeps arrival order among the survivors.
            return ordered.FindAll((pid) => s.IsAlive(pid));
        }

        /// <summary>
        /// The tally's voters, keyed by the voter as they are today. Keys that now
        /// resolve to the same voter have their votes added.
        /// </summary>
        private Dictionary<string, int> VotesOf(CardTally tally)
        {
            // Ordinal keys, so ids that differ only in case stay separate voters.
            Dictionary<string, int> votes = new Dictionary<string, int>(StringComparer.Ordinal);
            if (tally?.Voters == null)
            {
                return votes;
            }

            foreach (KeyValuePair<string, int> pair in tally.Voters)
            {
                // Entries with a vote count of zero or less, or an empty key, are dropped.
                if (pair.Value <= 0 || string.IsNullOrEmpty(pair.Key))
                {
                    continue;
                }

                string voter = s.CurrentId(pair.Key);
                // Votes from keys that now map to one id are summed. For example, old ids X with 2
                // votes and Y with 1 both mapping to Z give Z 3 votes.
                votes.TryGetValue(voter, out int previous);
                votes[voter] = previous + pair.Value;
            }

            return votes;
        }

        /// <summary>
        /// The voter wearing a card's required character, when any of them still is.
        ///
        /// While a turn is live the engine's seats decide; otherwise the character
        /// is read off the voter's snapshot.
        /// </summary>
        private string RequiredCharacterVoter(DealtCard card, IReadOnlyList<string> aliveVoters)
        {
            if (!card.Def.RequiresCharacter.HasValue)
            {
                return null;
            }

            // Returns the first matching living voter in the given order, and null when none
            // matches or the card has no requirement.
            TurnState turn = s.Engine.Turn;
            foreach (string voter in aliveVoters)
            {
                if (turn != null
                    && turn.TryGetSeat(voter, out VoterSeat seat)
                    && TurnState.IsRequiredCharacter(card, seat))
                {
                    return voter;
                }

                // With no turn, a voter's snapshot character id is compared ordinally with the
                // enum name of the required character.
                if (turn == null
                    && string.Equals(
                        s.SnapshotOf(voter)?.CharacterId,
                        card.Def.RequiresCharacter.Value.ToString(),
                        StringComparison.Ordinal))
                {
                    return voter;
                }
            }

            return null;
        }

        /// <summary>One snapshot per vote, for the magnitude calculator.</summary>
        private IReadOnlyList<CombatantSnapshot> VoterSnapshots(CardRun run)
        {
            // A missing tally gives an empty list, so the calculator sees no voters.
            List<CombatantSnapshot> voters = new List<CombatantSnapshot>();
            if (run.Entry.Tally == null)
            {
                return voters;
            }

            Dictionary<string, int> votes = VotesOf(run.Entry.Tally);
            // Party cards use the prepared living voters. Other cards take every tallied voter,
            // dead ones included.
            foreach (string voter in run.IsPartyCard ? run.Voters : VotersInArrivalOrder(run.Entry, aliveOnly: false))
            {
                if (votes.TryGetValue(voter, out int count))
                {
                    // A voter with no snapshot is stood in by a seat-only snapshot, and the same
                    // snapshot is added once per vote. For example, 3 votes give three entries.
                    CombatantSnapshot snapshot = s.SnapshotOf(voter) ?? CombatantSnapshot.SeatOnly(voter);
                    for (int i = 0; i < count; i++)
                    {
                        voters.Add(snapshot);
                    }
                }
            }

            return voters;
        }

        // ------------------------------------------------------------------
        // Dice
        //
        // The host rolls the dice; the stage only shows the faces.
        // ------------------------------------------------------------------

        private List<DiceRoll> RollPool(IReadOnlyList<DiceSpec> pool)
        {
            // A null pool gives no rolls. Each spec is rolled Count times through the session's
            // dice, so a count of zero or less adds nothing.
            List<DiceRoll> rolls = new List<DiceRoll>();
            if (pool == null)
            {
                return rolls;
            }

            foreach (DiceSpec spec in pool)
            {
                for (int i = 0; i < spec.Count; i++)
                {
                    rolls.Add(new DiceRoll(spec.Type, s.Dice.Roll(spec.Type)));
                }
            }

            return rolls;
        }

        private static int Sum(IReadOnlyList<DiceRoll> rolls)
        {
            // The plain sum of the faces. An empty list gives 0.
            int total = 0;
            foreach (DiceRoll roll in rolls)
            {
                total += roll.Value;
            }

            return total;
        }

        /// <summary>
        /// Per-card working state built by Prepare and read by ExecuteEntry, Impact, StillValid and
        /// the target helpers. It lives only for one card.
        /// </summary>
        private sealed class CardRun
        {
            public CardRun(ExecutionEntry entry)
            {
                Entry = entry;
            }

            public ExecutionEntry Entry { get; }
            public bool IsPartyCard { get; set; }
            public string ActorId { get; set; }
            public string PrimaryVoterId { get; set; }
            public List<string> Voters { get; set; } = new List<string>();
            public bool TargetsRequired { get; set; }
            public bool AimTargets { get; set; }
            public bool Fizzled { get; set; }
            public bool StunnedActor { get; set; }
        }
        /// <summary>Gold floats and sound cues for the card's payouts to human players.</summary>
        private void PayoutCues(IReadOnlyList<CardPayout> payouts)
        {
            // Human recipients in first-seen order. Their count sets how many coin cues play.
            var speakers = new List<string>();
            bool jackpot = false;
            foreach (CardPayout payout in payouts)
            {
                string id = payout.RecipientId;
                int gold = payout.Gold;

                // The loot grab shows for any recipient of gold from the pile, human or not, and
                // before the human check.
                if (payout.FromPile && gold > 0)
                {
                    s.Stage.ShowLootGrab(id, gold);
                }

                // Null recipients and anyone whose snapshot is missing or not human get no float
                // and no coin cue.
                if (id == null || s.SnapshotOf(id)?.IsHuman != true)
                {
                    continue;
                }

                // A human paid twice is counted once toward the coin cues but gets one gold float
                // per payout.
                if (!speakers.Contains(id))
                {
                    speakers.Add(id);
                }

                if (gold > 0)
                {
                    s.Stage.ShowFloat(
                        id, "+" + gold.ToString(CultureInfo.InvariantCulture), StageFloatStyle.Gold);
                }

                if (gold >= JackpotGold)
                {
                    jackpot = true;
                }
            }

            if (speakers.Count == 0)
            {
                return;
            }

            // One coin cue per human recipient, capped at five. For example, seven recipients give
            // five LootCoin cues followed by one LootTinkle.
            int copies = Math.Min(speakers.Count, 5);
            for (int i = 0; i < copies; i++)
            {
                s.Cue(VoteCombatSfxCue.LootCoin);
            }

            // The tinkle and the jackpot cues play only when at least one human was paid. The
            // jackpot pair plays once, however many payouts reached JackpotGold.
            s.Cue(VoteCombatSfxCue.LootTinkle);
            if (jackpot)
            {
                s.Cue(VoteCombatSfxCue.JackpotReward);
                s.Cue(VoteCombatSfxCue.JackpotOpen);
            }
        }
    }
}
