/*
 * Builds an ordered list of localisation-key segments describing a vote card, each carrying named
 * string parameters. The public Compose overloads check their input and hand off to ComposeCore,
 * which creates one ComposeState per call. That object holds the card, its bonus-adjusted
 * magnitude, the target-key resolver and the growing segment list, plus two flags that later steps
 * read. The main line is composed first, then action-step riders (which only run once the main
 * line has described a magnitude), then each authored effect row, then trailing notes. Numbers use
 * the invariant culture, and an amount that cannot be previewed reads as a question mark.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Data
{
    /// <summary>
    /// Composes a vote card's description as localisable segments from its authored data:
    /// target, magnitude, action steps, statuses and effect rows. It never reads view state.
    /// </summary>
    public static class VoteCardDescription
    {
        /// <summary>
        /// Placeholder written wherever an amount depends on values not yet known: a missing
        /// preview, or a step whose power scales.
        /// </summary>
        public const string UnknownAmount = "?";
        /// <summary>
        /// Amount named by the max-roll and kill sentences when the single pre-picked target is a
        /// boss, in place of saying the target dies.
        /// </summary>
        public const int BossKillDamage = 15;

        public static System.Collections.Generic.IReadOnlyList<DescriptionSegment> Compose(
            VoteCardDefinition card,
            CardTally tallyOrNull,
            DescriptionContext context)
        {
            // Uses the shared catalog for action facts. Callers that need other facts use the
            // four-argument overload.
            return Compose(card, tallyOrNull, context, CatalogVoteCardActionFacts.Instance);
        }

        public static System.Collections.Generic.IReadOnlyList<DescriptionSegment> Compose(
            VoteCardDefinition card,
            CardTally tallyOrNull,
            DescriptionContext context,
            IVoteCardActionFacts actionFacts)
        {
            if (card == null)
                throw new ArgumentNullException(nameof(card));
            // A bare definition has no dealt targets, so the empty id list makes PrePickIsBoss
            // false and the boss wordings never appear on this path.
            return ComposeCore(card, Array.Empty<string>(), tallyOrNull, context, actionFacts);
        }

        public static System.Collections.Generic.IReadOnlyList<DescriptionSegment> Compose(
            DealtCard dealt,
            CardTally tallyOrNull,
            DescriptionContext context)
        {
            return Compose(dealt, tallyOrNull, context, CatalogVoteCardActionFacts.Instance);
        }

        public static System.Collections.Generic.IReadOnlyList<DescriptionSegment> Compose(
            DealtCard dealt,
            CardTally tallyOrNull,
            DescriptionContext context,
            IVoteCardActionFacts actionFacts)
        {
            if (dealt == null)
                throw new ArgumentNullException(nameof(dealt));
            // Both a null dealt card and a dealt card without a definition are rejected before
            // composing. The dealt target ids are passed along only so a pre-picked boss can be
            // detected.
            return ComposeCore(
                dealt.Def ?? throw new ArgumentException("the dealt card has no definition", nameof(dealt)),
                dealt.TargetIds,
                tallyOrNull,
                context,
                actionFacts);
        }

        public static bool TakesDamageBonus(VoteCardDefinition card)
        {
            // Exposed here so callers can ask about the bonus without referencing the calculator.
            // ComposeState uses the same test to decide whether the context's damage bonus
            // applies.
            return CardMagnitudeCalculator.TakesDamageBonus(card);
        }

        private static System.Collections.Generic.IReadOnlyList<DescriptionSegment> ComposeCore(
            VoteCardDefinition card,
            System.Collections.Generic.IReadOnlyList<string> targetIds,
            CardTally tallyOrNull,
            DescriptionContext context,
            IVoteCardActionFacts actionFacts)
        {
            // This must happen before ComposeState is built, because its constructor reads
            // DamageBonus and IsBoss from the context.
            context = context ?? DescriptionContext.None;
            var segments = new System.Collections.Generic.List<DescriptionSegment>();
            var state = new ComposeState(card, targetIds, tallyOrNull, context, segments, actionFacts);

            // The order matters: AddActionRiders only runs after AddMainLine has set
            // MagnitudeDescribed, and AddPerHeadRider calls made by effect rows later are skipped
            // if the main line already added the per-head line.
            AddMainLine(state);
            AddActionRiders(state);

            // After the main line, authored effects finish the card. Action side-effects and effect
            // rows compose as authored, not deduplicated.
            foreach (var effect in card.Effects)
                AddEffectLine(state, effect);

            // The fallback is checked before the trailing notes are added, so a card whose only
            // output would be those notes still opens with the "nothing" sentence.
            if (segments.Count == 0)
                segments.Add(Segment("voteCombat.desc.nothing"));

            // The spared note needs both the all-but-one target rule and a non-empty name from the
            // context. Otherwise it is left out rather than written with a blank name.
            if (card.Target == CardTargetRule.AllEnemiesButOne && !string.IsNullOrEmpty(context.SparedName))
                segments.Add(Segment(
                    "voteCombat.desc.spared",
                    ("name", context.SparedName)));

            if (card.RequiresCharacter.HasValue)
                segments.Add(Segment(
                    "voteCombat.desc.needsCharacter",
                    ("character", card.RequiresCharacter.Value.ToString())));

            // Only enemy-side cards show the blocking threshold, and only when the context
            // supplies a positive minimum. Null or zero adds nothing.
            if (card.Side == CombatSide.Enemy
                && context.MinVotes.HasValue
                && context.MinVotes.Value > 0)
                segments.Add(Segment(
                    "voteCombat.desc.blockedBy",
                    ("count", Number(context.MinVotes.Value))));

            return segments;
        }

        /// <summary>
        /// Writes dice in NdF form, where F comes from DiceFaces. Example: multiplier 2, pools of 2
        /// six-faced and 1 eight-faced, flat -3 gives "2×2d6+1d8-3". With multiplier 1, one pool of
        /// 3 four-faced and flat 0, the result is just "3d4".
        /// </summary>
        public static string DiceNotation(
            IReadOnlyList<DiceSpec> dice,
            int flat = 0,
            int multiplier = 1)
        {
            var text = new StringBuilder();
            // A multiplier of 1 is omitted. Any other value, including zero or negative, is
            // written in front of the dice.
            if (multiplier != 1)
                text.Append(Number(multiplier)).Append('×');
            var first = true;
            // A null dice list is treated as empty. The result can then be only the flat part or
            // an empty string.
            foreach (var pool in dice ?? Array.Empty<DiceSpec>())
            {
                if (!first)
                    text.Append('+');
                first = false;
                text.Append(Number(pool.Count)).Append('d').Append(Number(DiceFaces.Of(pool.Type)));
            }
            // The sign is written explicitly, so a negative flat reads "-2" rather than "+-2". A
            // zero flat adds nothing.
            if (flat > 0)
                text.Append('+').Append(Number(flat));
            else if (flat < 0)
                text.Append('-').Append(Number(-flat));
            return text.ToString();
        }

        private static void AddMainLine(ComposeState state)
        {
            var card = state.Card;
            var magnitude = state.Magnitude;
            // "Authored" means any non-Fixed kind, or Fixed with an explicit flat value (even
            // zero). Fixed with no flat counts as no magnitude.
            var magnitudeAuthored = magnitude.Kind != MagnitudeSourceKind.Fixed || magnitude.Flat.HasValue;
            // Stricter than magnitudeAuthored: only a Fixed flat above zero adds a damage row to
            // cards that are not attacks or heals. Example: Fixed with flat 0 is authored but not
            // fixedMagnitude.
            var fixedMagnitude = magnitude.Kind == MagnitudeSourceKind.Fixed && magnitude.Flat.GetValueOrDefault() > 0;
            // Resolves the card's target rule to a key, mapping "the voter" to the caster's self
            // key. If the rule yields no key, the sentence falls back to the self key.
            var singleTarget = state.Who(VoteCardTargetKeys.ForTargetRule(card.Target, card.Side, state.ActorLed)) ?? state.SelfKey;

            switch (card.Kind)
            {
                case CardKind.Attack:
                    // An attack or heal with no authored magnitude writes no main line.
                    // MagnitudeDescribed then stays false, so AddActionRiders also adds nothing.
                    if (magnitudeAuthored)
                    {
                        AddDamageFromMagnitude(state, magnitude, singleTarget);
                        return;
                    }
                    break;
                case CardKind.Heal:
                    if (magnitudeAuthored)
                    {
                        AddHealFromMagnitude(state, magnitude, singleTarget);
                        return;
                    }
                    break;
                default:
                    // Cards of other kinds describe their action. The target here is kept
                    // nullable, unlike singleTarget, because its absence picks the "only" wording.
                    if (card.ActionId != null)
                    {
                        var namedTarget = state.Who(VoteCardTargetKeys.ForTargetRule(card.Target, card.Side, state.ActorLed));
                        // A companion card with a named target never takes the status path below.
                        // It always reads through the action wording.
                        var companionOwnFact = card.Kind == CardKind.Companion && namedTarget != null;
                        var fact = state.ActionFacts?.Of(card.ActionId);
                        // AddStatusSteps sits last in the condition so it only writes segments
                        // once every other check has passed. If it finds no status to describe,
                        // the else branch writes the action sentence instead, and nothing was
                        // added by this check.
                        if (!companionOwnFact && namedTarget != null && fact != null
                            && fact.Status.HasValue && !StunsAPlayer(fact, card)
                            && AddStatusSteps(state, fact))
                        {
                            // A same-side status action names its recipient; no generic
                            // target is needed. Damage/magnitude still adds its own row.
                            if (fixedMagnitude)
                                AddDamageFromMagnitude(state, magnitude, singleTarget);
                            return;
                        }
                        else
                        {
                            // A present catalog fact without a status reads as using the action;
                            // otherwise the action keeps its own explicit wording.
                            var usesCatalogAction = fact != null && !fact.Status.HasValue;
                            // Example choices: with no named target, a catalog fact without a
                            // status gives useActionOnly and a missing fact gives actionOnly. With
                            // a target, a fact that stuns a player gives actionStunsPlayer.
                            // Otherwise the key depends on usesCatalogAction. StunsAPlayer returns
                            // false for a null fact.
                            var actionKey = namedTarget == null
                                ? usesCatalogAction ? "voteCombat.desc.useActionOnly" : "voteCombat.desc.actionOnly"
                                : StunsAPlayer(fact, card)
                                    ? "voteCombat.desc.actionStunsPlayer"
                                    : usesCatalogAction ? "voteCombat.desc.useAction" : "voteCombat.desc.action";
                            state.Segments.Add(namedTarget == null
                                ? Segment(actionKey, ("action", card.ActionId))
                                : Segment(actionKey, ("action", card.ActionId), ("target", namedTarget)));
                        }
                    }

                    // Reached also by cards with no action id, so a plain fixed amount is
                    // described for any kind that is not an attack or heal.
                    if (fixedMagnitude)
                        AddDamageFromMagnitude(state, magnitude, singleTarget);
                    break;
            }
        }

        /// <summary>
        /// Adds the card-level damage sentence for each magnitude kind, then marks the magnitude as
        /// described. That flag is set even for a kind with no case here, and it is what lets
        /// AddActionRiders proceed.
        /// </summary>
        private static void AddDamageFromMagnitude(ComposeState state, MagnitudeSource m, string target)
        {
            switch (m.Kind)
            {
                case MagnitudeSourceKind.Fixed:
                    state.Segments.Add(Segment(
                        "voteCombat.desc.damageTo",
                        ("amount", Number(m.Flat.GetValueOrDefault())),
                        ("target", target)));
                    break;
                case MagnitudeSourceKind.VoterStatSum:
                case MagnitudeSourceKind.SingleVoterStat:
                {
                    // A stat-based magnitude without a stat is written as Charisma. The same stat
                    // is also carried on the segment so the wording can refer to it.
                    var stat = m.Stat ?? CharacterStat.Charisma;
                    state.Segments.Add(Segment(
                        "voteCombat.desc.statDamage",
                        stat,
                        ("amount", state.Preview),
                        ("stat", stat.ToString()),
                        ("target", target)));
                    break;
                }
                case MagnitudeSourceKind.VoterCount:
                case MagnitudeSourceKind.BlockerCount:
                case MagnitudeSourceKind.BlockerStatSum:
                    state.Segments.Add(Segment(
                        "voteCombat.desc.damageTo",
                        ("amount", state.Preview),
                        ("target", target)));
                    // Count-based kinds state the total first, then a one-time explanation of how
                    // it is counted.
                    AddPerHeadRider(state, m);
                    break;
                case MagnitudeSourceKind.Dice:
                    state.Segments.Add(Segment(
                        "voteCombat.desc.diceDamage",
                        ("dice", DiceNotation(m.Dice, m.Flat.GetValueOrDefault(), m.Multiplier)),
                        ("target", target)));
                    if (m.KillOnMaxRoll)
                    {
                        // The kill threshold is the highest natural total of the dice pools, as
                        // reported by the calculator. It ignores flat, bonus and multiplier.
                        var max = Number(CardMagnitudeCalculator.NaturalMax(m.Dice));
                        // Against a pre-picked boss the sentence names the capped damage
                        // rather than a kill.
                        state.Segments.Add(state.PrePickIsBoss
                            ? Segment("voteCombat.desc.maxRollBoss",
                                ("amount", Number(BossKillDamage)), ("roll", max))
                            : Segment("voteCombat.desc.maxRollKills", ("roll", max)));
                    }
                    if (m.KillVotersOnMinRoll)
                        state.Segments.Add(Segment(
                            "voteCombat.desc.minRollKillsVoters",
                            ("roll", Number(CardMagnitudeCalculator.NaturalMin(m.Dice)))));
                    break;
                case MagnitudeSourceKind.GoldOfVoter:
                    state.Segments.Add(Segment(
                        "voteCombat.desc.goldOfVoter",
                        ("amount", state.Preview),
                        ("target", target)));
                    break;
            }
            // Set after the switch, so every kind counts as described, including kinds that added
            // no segment.
            state.MagnitudeDescribed = true;
        }

        /// <summary>
        /// Heals share one sentence builder with heal effect rows. The per-head rider only adds a
        /// line for count-based kinds.
        /// </summary>
        private static void AddHealFromMagnitude(ComposeState state, MagnitudeSource m, string target)
        {
            var amount = HealAmount(state, m);
            AddHealLine(state, amount, target);
            AddPerHeadRider(state, m);
            state.MagnitudeDescribed = true;
        }

        /// <summary>
        /// The "heal" verb alone — revive for a fallen ally, self-heal over
        /// each of the caster's voters. Shared by the card's own magnitude
        /// and a heal effect row, so the two read identically.
        /// </summary>
        private static void AddHealLine(ComposeState state, string amount, string target)
        {
            var card = state.Card;
            // The "each voter" key gets its own sentence without a target parameter. It is checked
            // before the revive rule, so it wins even on dead-ally cards.
            if (string.Equals(target, "voteCombat.target.eachVoter", StringComparison.Ordinal))
                state.Segments.Add(Segment("voteCombat.desc.healSelfEach", ("amount", amount)));
            else if (card.Target == CardTargetRule.DeadAlly
                     || card.Target == CardTargetRule.RichestDeadAlly)
                state.Segments.Add(Segment(
                    "voteCombat.desc.revive",
                    ("amount", amount),
                    ("target", target)));
            else
                state.Segments.Add(Segment(
                    "voteCombat.desc.heal",
                    ("amount", amount),
                    ("target", target)));
        }

        /// <summary>
        /// Fixed and dice amounts are written directly from the bonus-adjusted magnitude. Every
        /// other kind relies on the tally preview, which may be the placeholder.
        /// </summary>
        private static string HealAmount(ComposeState state, MagnitudeSource m)
        {
            if (m.Kind == MagnitudeSourceKind.Fixed)
                return Number(m.Flat.GetValueOrDefault());
            if (m.Kind == MagnitudeSourceKind.Dice)
                return DiceNotation(m.Dice, m.Flat.GetValueOrDefault(), m.Multiplier);
            return state.Preview;
        }

        /// <summary>
        /// Rider lines per authored action step: a magnitude-carrying step
        /// that did not claim the magnitude reads its own amount, on its own
        /// recipient; a step with its own statuses reads those too.
        /// </summary>
        private static void AddActionRiders(ComposeState state)
        {
            var card = state.Card;
            // Riders only add to a main line that already stated the magnitude. A card with no
            // action id, no fact source, or no described magnitude gets none.
            if (state.ActionFacts == null || !state.MagnitudeDescribed
                || string.IsNullOrEmpty(card.ActionId))
                return;
            // Other kinds already describe step statuses in AddMainLine. Without this check, a
            // status card with a fixed amount would list the same statuses twice.
            if (card.Kind != CardKind.Attack && card.Kind != CardKind.Heal)
                return;
            var fact = state.ActionFacts.Of(card.ActionId);
            if (fact == null || fact.Steps.Count == 0)
                return;

            var m = state.Magnitude;
            // With AllSteps, every extra magnitude step repeats the card's magnitude. Otherwise
            // each step uses its own power.
            var allSteps = m.AppliesTo == MagnitudeScope.AllSteps;
            // Index of the first non-null step that carries the magnitude, or -1 if none does.
            // Example: steps [A carries, B statuses only, C carries] give claimed = 0, so A and B
            // add only statuses and C adds its own damage or heal row followed by its statuses.
            var claimed = -1;
            for (var index = 0; index < fact.Steps.Count; index++)
            {
                if (fact.Steps[index] != null && fact.Steps[index].CarriesMagnitude)
                {
                    claimed = index;
                    break;
                }
            }
            for (var index = 0; index < fact.Steps.Count; index++)
            {
                var step = fact.Steps[index];
                if (step == null)
                    continue;
                var stepTarget = StepRecipient(state, step);
                // The card already named the magnitude for the first
                // magnitude-carrying step — the rider never names it twice.
                if (index != claimed && step.CarriesMagnitude)
                {
                    if (step.Heals)
                        AddRiderHeal(state, m, allSteps, step, stepTarget);
                    else
                        AddRiderDamage(state, m, allSteps, step, stepTarget);
                }
                // Statuses are added for every non-null step, including the claimed one, after any
                // rider amount for that step.
                AddStepStatuses(state, step, stepTarget);
            }
        }

        /// <summary>
        /// Describes every step's statuses on that step's own recipient;
        /// true when any status was described.
        /// </summary>
        private static bool AddStatusSteps(ComposeState state, VoteCardActionFact fact)
        {
            var described = false;
            foreach (var step in fact.Steps)
            {
                if (step == null)
                    continue;
                // The compound assignment keeps later steps running after one has already
                // described a status, so every step's statuses are listed.
                described |= AddStepStatuses(state, step, StepRecipient(state, step));
            }
            return described;
        }

        private static string StepRecipient(ComposeState state, VoteCardActionStepFact step)
        {
            // The step's target is resolved against the card's rule, side and actor-led flag, then
            // passed through Who so "the voter" becomes the caster's key.
            return state.Who(VoteCardTargetKeys.ForStepTarget(
                step.Target,
                state.Card.Target,
                state.Card.Side,
                state.ActorLed));
        }

        private static bool AddStepStatuses(ComposeState state, VoteCardActionStepFact step, string to)
        {
            var card = state.Card;
            // onPlayers decides whether a stun gets the player-side wording. toVoters only holds
            // when a self or untargeted step sits on a card that targets its voters.
            var onPlayers = VoteCardTargetKeys.IsPlayerSideStep(step.Target, card.Target, card.Side);
            var toVoters = (step.Target == TargetType.Self || step.Target == TargetType.None)
                           && card.Target == CardTargetRule.Voters;
            var described = false;
            foreach (var status in step.Statuses)
            {
                // Null entries are skipped and do not count toward the returned flag, so a step
                // whose statuses are all null reports false.
                if (status == null)
                    continue;
                AddStatusSegment(state, status.Status, status.Duration, to, onPlayers, toVoters);
                described = true;
            }
            return described;
        }

        private static void AddRiderDamage(
            ComposeState state,
            MagnitudeSource m,
            bool allSteps,
            VoteCardActionStepFact step,
            string target)
        {
            // Without AllSteps the step's own power is written, or the placeholder when the step
            // scales. Example: power 4 gives "4", and a scaling step gives "?".
            if (!allSteps)
            {
                state.Segments.Add(Segment(
                    "voteCombat.desc.damageTo",
                    ("amount", step.Scales ? UnknownAmount : Number(step.Power)),
                    ("target", target)));
                return;
            }
            // Mirrors AddDamageFromMagnitude but writes no per-head rider or roll notes, so those
            // appear at most once per card.
            switch (m.Kind)
            {
                case MagnitudeSourceKind.Fixed:
                    state.Segments.Add(Segment(
                        "voteCombat.desc.damageTo",
                        ("amount", Number(m.Flat.GetValueOrDefault())),
                        ("target", target)));
                    break;
                case MagnitudeSourceKind.VoterStatSum:
                case MagnitudeSourceKind.SingleVoterStat:
                {
                    var stat = m.Stat ?? CharacterStat.Charisma;
                    state.Segments.Add(Segment(
                        "voteCombat.desc.statDamage",
                        stat,
                        ("amount", state.Preview),
                        ("stat", stat.ToString()),
                        ("target", target)));
                    break;
                }
                case MagnitudeSourceKind.Dice:
                    state.Segments.Add(Segment(
                        "voteCombat.desc.diceDamage",
                        ("dice", DiceNotation(m.Dice, m.Flat.GetValueOrDefault(), m.Multiplier)),
                        ("target", target)));
                    break;
                default:
                    state.Segments.Add(Segment(
                        "voteCombat.desc.damageTo",
                        ("amount", state.Preview),
                        ("target", target)));
                    break;
            }
        }

        private static void AddRiderHeal(
            ComposeState state,
            MagnitudeSource m,
            bool allSteps,
            VoteCardActionStepFact step,
            string target)
        {
            // Same amount rule as AddRiderDamage: the card's heal amount under AllSteps, otherwise
            // the step's power or the placeholder. Unlike AddHealLine, it has no revive wording.
            var amount = allSteps ? HealAmount(state, m)
                : step.Scales ? UnknownAmount : Number(step.Power);
            if (string.Equals(target, "voteCombat.target.eachVoter", StringComparison.Ordinal))
                state.Segments.Add(Segment("voteCombat.desc.healSelfEach", ("amount", amount)));
            else
                state.Segments.Add(Segment(
                    "voteCombat.desc.heal",
                    ("amount", amount),
                    ("target", target)));
        }

        /// <summary>
        /// The flag makes the per-head explanation appear at most once per card, even when the main
        /// line and several effect rows all use the magnitude.
        /// </summary>
        private static void AddPerHeadRider(ComposeState state, MagnitudeSource m)
        {
            if (state.PerVoterDescribed)
                return;
            switch (m.Kind)
            {
                case MagnitudeSourceKind.VoterCount:
                    state.Segments.Add(Segment(
                        "voteCombat.desc.perVoter",
                        ("amount", Number(m.Multiplier))));
                    break;
                case MagnitudeSourceKind.BlockerCount:
                    state.Segments.Add(Segment(
                        "voteCombat.desc.perBlocker",
                        ("amount", Number(Math.Abs(m.Multiplier)))));
                    break;
                case MagnitudeSourceKind.BlockerStatSum:
                    state.Segments.Add(Segment(
                        "voteCombat.desc.perBlockerStat",
                        ("stat", (m.Stat ?? CharacterStat.Charisma).ToString())));
                    break;
                default:
                    // Other kinds add nothing and leave the flag unset, so a later count-based use
                    // can still add the line.
                    return;
            }
            state.PerVoterDescribed = true;
        }

        /// <summary>
        /// Adds one effect row. Each row resolves its own to and from recipients against the card's
        /// rule, so rows of the same card can name different targets. Kinds without a case add
        /// nothing.
        /// </summary>
        private static void AddEffectLine(ComposeState state, CardEffectSpec effect)
        {
            if (effect == null)
                return;
            var card = state.Card;
            var to = state.Who(VoteCardTargetKeys.ForRecipient(effect.To, card.Target, card.Side, state.ActorLed));
            var from = state.Who(VoteCardTargetKeys.ForRecipient(effect.From, card.Target, card.Side, state.ActorLed));

            switch (effect.Effect)
            {
                case EventEffectKind.Damage:
                    // Dice on an effect row are written without flat, multiplier or damage bonus.
                    // Only rows without dice use the amount or magnitude preview.
                    if (effect.Dice.Count > 0)
                        state.Segments.Add(Segment(
                            "voteCombat.desc.diceDamage",
                            ("dice", DiceNotation(effect.Dice)),
                            ("target", to)));
                    else
                    {
                        state.Segments.Add(Segment(
                            "voteCombat.desc.damageTo",
                            ("amount", EffectAmount(state, effect)),
                            ("target", to)));
                        if (effect.UseMagnitude)
                            AddPerHeadRider(state, state.Magnitude);
                    }
                    break;
                case EventEffectKind.Heal:
                    AddHealLine(state, effect.Dice.Count > 0
                        ? DiceNotation(effect.Dice)
                        : EffectAmount(state, effect), to);
                    if (effect.UseMagnitude)
                        AddPerHeadRider(state, state.Magnitude);
                    break;
                case EventEffectKind.ApplyStatus:
                    AddStatusLine(state, effect, to);
                    break;
                case EventEffectKind.Kill:
                    // A kill aimed at the voters of a player-side card reads as self-sacrifice. A
                    // kill on a pre-picked boss names the capped damage instead.
                    if (effect.To == EffectRecipient.Voters && card.Side == CombatSide.Player)
                        state.Segments.Add(Segment("voteCombat.desc.selfSacrifice"));
                    else if (effect.To == EffectRecipient.Target && state.PrePickIsBoss)
                        state.Segments.Add(Segment(
                            "voteCombat.desc.killBoss",
                            ("amount", Number(BossKillDamage)),
                            ("target", to)));
                    else
                        state.Segments.Add(Segment("voteCombat.desc.kill", ("target", to)));
                    break;
                case EventEffectKind.GiveGold:
                    // Gold sent to the loot pile always names the pile key, whatever the resolved
                    // recipient.
                    state.Segments.Add(effect.To == EffectRecipient.LootPile
                        ? Segment(
                            "voteCombat.desc.goldToPile",
                            ("amount", EffectAmount(state, effect)),
                            ("target", "voteCombat.target.thePile"))
                        : Segment(
                            "voteCombat.desc.gold",
                            ("amount", EffectAmount(state, effect)),
                            ("target", to)));
                    if (effect.UseMagnitude)
                        AddPerHeadRider(state, state.Magnitude);
                    break;
                case EventEffectKind.TakeFromLootPile:
                    // A positive amount takes that much. Otherwise the row means everything:
                    // player-side voters plunder, and any other recipient takes the whole pile.
                    if (effect.Amount > 0)
                        state.Segments.Add(Segment(
                            "voteCombat.desc.lootPile",
                            ("amount", Number(effect.Amount)),
                            ("target", to)));
                    else if (effect.To == EffectRecipient.Voters && card.Side == CombatSide.Player)
                        state.Segments.Add(Segment("voteCombat.desc.plunder"));
                    else
                        state.Segments.Add(Segment(
                            "voteCombat.desc.lootPileAll",
                            ("target", to)));
                    break;
                case EventEffectKind.StealGold:
                    AddStealLine(state, effect, from, to);
                    if (effect.UseMagnitude)
                        AddPerHeadRider(state, state.Magnitude);
                    break;
                case EventEffectKind.SpendGold:
                    // Spending uses the authored amount directly. Zero or less reads as the whole
                    // purse going to the pile.
                    state.Segments.Add(effect.Amount > 0
                        ? Segment(
                            "voteCombat.desc.gold",
                            ("amount", Number(effect.Amount)),
                            ("target", "voteCombat.target.thePile"))
                        : Segment("voteCombat.desc.purseToPile"));
                    break;
                case EventEffectKind.LootBody:
                    // Looting names the source recipient, not the destination.
                    state.Segments.Add(Segment(
                        "voteCombat.desc.lootBody",
                        ("target", from)));
                    break;
                case EventEffectKind.EndCombat:
                    state.Segments.Add(Segment(effect.Result == EndCombatResult.EnemiesFled
                        ? "voteCombat.desc.enemiesFlee" : "voteCombat.desc.flee"));
                    break;
                case EventEffectKind.Rename:
                    state.Segments.Add(Segment(
                        "voteCombat.desc.rename",
                        ("target", to),
                        ("newName", effect.NameKey)));
                    break;
            }
        }

        /// <summary>
        /// The status type defaults to the enum's zero value when unset. Voters as recipient alone
        /// selects the voter wording for Fragile.
        /// </summary>
        private static void AddStatusLine(ComposeState state, CardEffectSpec effect, string to)
        {
            var card = state.Card;
            AddStatusSegment(
                state,
                effect.StatusType.GetValueOrDefault(),
                effect.StatusDuration,
                to,
                VoteCardTargetKeys.IsPlayerSide(effect.To, card.Target, card.Side),
                effect.To == EffectRecipient.Voters);
        }

        private static void AddStatusSegment(
            ComposeState state,
            StatusAilmentType status,
            int duration,
            string to,
            bool onPlayers,
            bool toVoters)
        {
            // The checks run in priority order: a player-side stun and a Fragile status on voters
            // get their own sentences first. After that come the other stuns, poison, the verb
            // keys, and finally a generic sentence naming the status.
            if (status == StatusAilmentType.Stunned && onPlayers)
                state.Segments.Add(Segment("voteCombat.desc.stunPlayer", ("target", to)));
            else if (status == StatusAilmentType.Fragile && toVoters)
                state.Segments.Add(Segment("voteCombat.desc.fragile"));
            else if (status == StatusAilmentType.Stunned)
            {
                // A duration of exactly 1 picks the one-turn wording. Any other value, including
                // 0, uses the plural key with the duration as the turn count.
                var key = duration == 1
                    ? "voteCombat.desc.stunOneTurn"
                    : "voteCombat.desc.stun";
                state.Segments.Add(Segment(
                    key,
                    ("target", to),
                    ("turns", Number(duration))));
            }
            else if (status == StatusAilmentType.Poisoned)
            {
                // Poison is handled before TryStatusVerbKeys so its segment can also carry the
                // constant amount parameter of 2.
                var key = duration == 1
                    ? "voteCombat.desc.poisonOneTurn"
                    : "voteCombat.desc.poison";
                state.Segments.Add(Segment(
                    key,
                    ("target", to),
                    ("turns", Number(duration)),
                    ("amount", Number(2))));
            }
            else if (TryStatusVerbKeys(status, out var manyTurns, out var oneTurn))
                state.Segments.Add(Segment(
                    duration == 1 ? oneTurn : manyTurns,
                    ("target", to),
                    ("turns", Number(duration))));
            else
            {
                // Statuses without a verb key fall back to their enum name as the status
                // parameter. Example: a duration of 3 gives the plural status key with turns "3".
                var key = duration == 1
                    ? "voteCombat.desc.statusOneTurn"
                    : "voteCombat.desc.status";
                state.Segments.Add(Segment(
                    key,
                    ("status", status.ToString()),
                    ("target", to),
                    ("turns", Number(duration))));
            }
        }

        /// <summary>
        /// The per-status verb lines: each listed status gets its own sentence rather than
        /// the bare status name.
        /// </summary>
        public static bool TryStatusVerbKeys(
            StatusAilmentType status,
            out string manyTurns,
            out string oneTurn)
        {
            // Each supported status returns a plural key and a one-turn key. Unsupported statuses
            // return false with both outputs set to null.
            switch (status)
            {
                case StatusAilmentType.Poisoned:
                    manyTurns = "voteCombat.desc.poison";
                    oneTurn = "voteCombat.desc.poisonOneTurn";
                    return true;
                case StatusAilmentType.Weakened:
                    manyTurns = "voteCombat.desc.weaken";
                    oneTurn = "voteCombat.desc.weakenOneTurn";
                    return true;
                case StatusAilmentType.Strengthened:
                    manyTurns = "voteCombat.desc.strengthen";
                    oneTurn = "voteCombat.desc.strengthenOneTurn";
                    return true;
                case StatusAilmentType.Buddy:
                    manyTurns = "voteCombat.desc.mark";
                    oneTurn = "voteCombat.desc.markOneTurn";
                    return true;
                case StatusAilmentType.Shielded:
                    manyTurns = "voteCombat.desc.shield";
                    oneTurn = "voteCombat.desc.shieldOneTurn";
                    return true;
                case StatusAilmentType.Invincible:
                    manyTurns = "voteCombat.desc.untouchable";
                    oneTurn = "voteCombat.desc.untouchableOneTurn";
                    return true;
                case StatusAilmentType.Protecting:
                    manyTurns = "voteCombat.desc.guard";
                    oneTurn = "voteCombat.desc.guardOneTurn";
                    return true;
                case StatusAilmentType.Immobile:
                    manyTurns = "voteCombat.desc.root";
                    oneTurn = "voteCombat.desc.rootOneTurn";
                    return true;
                default:
                    manyTurns = null;
                    oneTurn = null;
                    return false;
            }
        }

        private static bool StunsAPlayer(VoteCardActionFact fact, VoteCardDefinition card)
        {
            // A fact without a stun status, or a null fact, never counts as stunning a player.
            if (fact?.Status != StatusAilmentType.Stunned) return false;
            // The first step that contains a Stunned status decides the answer from that step's
            // target. Later stun steps are not consulted.
            foreach (var step in fact.Steps)
            {
                if (step == null)
                    continue;
                foreach (var status in step.Statuses)
                {
                    if (status?.Status == StatusAilmentType.Stunned)
                        return VoteCardTargetKeys.IsPlayerSideStep(step.Target, card.Target, card.Side);
                }
            }
            // If no step lists a stun, the card's own target decides which side is stunned.
            return VoteCardTargetKeys.IsPlayerSide(EffectRecipient.Target, card.Target, card.Side);
        }

        private static void AddStealLine(ComposeState state, CardEffectSpec effect, string from, string to)
        {
            // The order matters: a pile destination wins over a voter source, which wins over an
            // explicit amount. Example: a row from voters to the pile uses the pile wording, and
            // the voter wording never appears.
            if (effect.To == EffectRecipient.LootPile)
            {
                // This pile branch writes effect.Amount directly, never the magnitude preview.
                state.Segments.Add(effect.Amount > 0
                    ? Segment(
                        "voteCombat.desc.gold",
                        ("amount", Number(effect.Amount)),
                        ("target", "voteCombat.target.thePile"))
                    : Segment("voteCombat.desc.purseToPile"));
            }
            else if (effect.From == EffectRecipient.Voters)
            {
                state.Segments.Add(Segment(
                    "voteCombat.desc.eachVoterGives",
                    ("amount", EffectAmount(state, effect)),
                    ("target", to)));
            }
            else if (effect.Amount > 0 || effect.UseMagnitude)
            {
                state.Segments.Add(Segment(
                    "voteCombat.desc.stealFrom",
                    ("amount", EffectAmount(state, effect)),
                    ("target", from)));
            }
            else
            {
                state.Segments.Add(Segment(
                    "voteCombat.desc.stealAllFrom",
                    ("target", from)));
            }
        }

        /// <summary>
        /// A row that uses the magnitude shows the tally preview, which may be the placeholder.
        /// Otherwise it shows its authored amount, even when that is zero.
        /// </summary>
        private static string EffectAmount(ComposeState state, CardEffectSpec effect)
        {
            if (!effect.UseMagnitude)
                return Number(effect.Amount);
            return state.Preview;
        }

        private static string Number(int value)
        {
            // The invariant culture keeps digits and the minus sign independent of the player's
            // locale, since the text is parsed into a sentence later.
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Build one segment with its named parameters.</summary>
        private static DescriptionSegment Segment(string key, params (string Name, string Value)[] parameters)
        {
            // Forwards with no stat, so only the stat-damage sentences carry a stat on their
            // segment.
            return Segment(key, null, parameters);
        }

        /// <summary>
        /// Build one segment that may name a stat inside its wording. <paramref name="statColorStat"/> carries
        /// that stat into the segment; every other caller yields a null stat.
        /// </summary>
        private static DescriptionSegment Segment(
            string key,
            CharacterStat? statColorStat,
            params (string Name, string Value)[] parameters)
        {
            // Names are compared ordinally. A repeated name keeps its last value, and a null value
            // becomes an empty string.
            var named = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (name, value) in parameters)
                named[name] = value ?? string.Empty;
            return new DescriptionSegment(key, named, statColorStat);
        }

        /// <summary>The card's effective magnitude — authored, plus any damage bonus it accepts.</summary>
        private static MagnitudeSource EffectiveMagnitude(VoteCardDefinition card, int bonus)
        {
            // A card without an authored magnitude uses the default source, so later code can read
            // Kind and Flat without null checks.
            var authored = card.Magnitude ?? MagnitudeSource.Authored;
            if (bonus == 0)
                return authored;
            // Only an authored flat amount or a dice roll carries the bonus.
            var acceptsFlat = (authored.Kind == MagnitudeSourceKind.Fixed && authored.Flat.HasValue)
                              || authored.Kind == MagnitudeSourceKind.Dice;
            if (!acceptsFlat)
                return authored;
            // The bonus adds to the flat part, treating a missing flat as 0. Example: Fixed flat 4
            // with bonus 2 becomes flat 6, and Dice with no flat and bonus 3 becomes flat 3. Kind
            // and every other field are kept.
            return new MagnitudeSource(
                authored.Kind,
                authored.Stat,
                authored.Dice,
                (authored.Flat ?? 0) + bonus,
                authored.Multiplier,
                authored.AppliesTo,
                authored.KillOnMaxRoll,
                authored.KillVotersOnMinRoll);
        }

        /// <summary>
        /// Per-call state shared by every helper. Most members are computed once in the
        /// constructor, while the two flags change as segments are added.
        /// </summary>
        private sealed class ComposeState
        {
            public ComposeState(
                VoteCardDefinition card,
                System.Collections.Generic.IReadOnlyList<string> targetIds,
                CardTally tally,
                DescriptionContext context,
                System.Collections.Generic.List<DescriptionSegment> segments,
                IVoteCardActionFacts actionFacts)
            {
                Card = card;
                Tally = tally;
                Segments = segments;
                ActionFacts = actionFacts;
                // ActorLed is set first because SelfKey and every target lookup depend on it.
                ActorLed = VoteCardFaceComposer.IsActorLed(card);
                SelfKey = VoteCardTargetKeys.SelfKeyFor(card, ActorLed);
                // A card that does not take the bonus gets 0, so EffectiveMagnitude returns its
                // authored magnitude and Preview adds nothing.
                Bonus = TakesDamageBonus(card) ? context.DamageBonus : 0;
                Magnitude = EffectiveMagnitude(card, Bonus);
                // IsBoss is passed as a predicate over target ids. A null predicate simply means
                // no boss is detected.
                PrePickIsBoss = PrePickedBoss(card, targetIds, context.IsBoss);
            }

            public VoteCardDefinition Card { get; }
            public IVoteCardActionFacts ActionFacts { get; }
            public bool ActorLed { get; }
            public string SelfKey { get; }
            public int Bonus { get; }
            public MagnitudeSource Magnitude { get; }
            public bool PrePickIsBoss { get; }
            public CardTally Tally { get; }
            public System.Collections.Generic.List<DescriptionSegment> Segments { get; }
            /// <summary>
            /// Set by the main line's magnitude writers and read by AddActionRiders to decide
            /// whether riders run at all.
            /// </summary>
            public bool MagnitudeDescribed { get; set; }
            /// <summary>
            /// Shared across the main line and all effect rows so the per-head explanation is
            /// written once.
            /// </summary>
            public bool PerVoterDescribed { get; set; }

            public string Preview
            {
                get
                {
                    // The kind is read from the authored magnitude, which has the same kind as the
                    // effective one because the bonus never changes Kind.
                    var value = Tally?.PreviewMagnitude;
                    var source = Card.Magnitude ?? MagnitudeSource.Authored;
                    // Only with no tally at all, blocker-based magnitudes are previewed against an
                    // empty set of combatants. Every other kind without a tally reads as the
                    // placeholder.
                    if (value == null && Tally == null
                        && (source.Kind == MagnitudeSourceKind.BlockerCount
                            || source.Kind == MagnitudeSourceKind.BlockerStatSum))
                        value = CardMagnitudeCalculator.Preview(
                            Card,
                            Array.Empty<CombatantSnapshot>(),
                            null);
                    // The damage bonus is added to whatever preview exists. Example: a preview of
                    // 7 with bonus 2 gives "9", and a null preview gives "?".
                    return value.HasValue
                        ? Number(value.Value + Bonus)
                        : UnknownAmount;
                }
            }

            /// <summary>
            /// Only the exact "the voter" key is replaced, by the caster's self key. Any other key,
            /// including null, passes through unchanged.
            /// </summary>
            public string Who(string targetKey)
            {
                return string.Equals(
                    targetKey,
                    "voteCombat.target.theVoter",
                    StringComparison.Ordinal)
                    ? SelfKey
                    : targetKey;
            }

            private static bool PrePickedBoss(
                VoteCardDefinition card,
                System.Collections.Generic.IReadOnlyList<string> targetIds,
                Func<string, bool> isBoss)
            {
                // Only single-pick target rules can have a pre-picked boss. Multi-target rules,
                // missing ids and a missing predicate all give false.
                if (isBoss == null || targetIds == null || !VoteCardFaceComposer.IsSinglePick(card.Target))
                    return false;
                // Empty ids are skipped before the predicate is called. One matching id is enough.
                foreach (var targetId in targetIds)
                    if (!string.IsNullOrEmpty(targetId) && isBoss(targetId))
                        return true;
                return false;
            }

        }
    }
}
