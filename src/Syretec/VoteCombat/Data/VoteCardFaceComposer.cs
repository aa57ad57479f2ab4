/*
 * Builds the picture-card face for a dealt vote card from the same description segments that
 * VoteCardDescription.Compose yields. Each known segment key becomes a face line with an icon, a
 * tone, a verb, a unit and a scope key; rider segments attach a note to the line before them
 * instead. A per-call FaceState holds the card-level facts that choose the wording: whether the
 * card is actor-led, the voter scope and the pre-picked target key. It also collects the built
 * lines in segment order. Compose then reorders, pads, folds and counts those lines, filters the
 * portrait ids, and derives the arrow tint and two display flags for the returned VoteCardFace.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Data
{
    /// <summary>
    /// The composer seam for the spirit-enemy action-card face (S1-7 decisions 1 and 2).
    /// The face adds ONLY chrome -- an icon per clause, the SUBJECT accent, the combat-log
    /// color verbs and the abstract AoE scope words -- around the card description, so the
    /// two can never disagree: the same <see cref="VoteCardDescription.Compose"/> output feeds
    /// <see cref="VoteCardDescription.Render"/> (the list face) and this builder (the card
    /// face). A card with no actor keeps the imperative clauses ("Deal 5 damage to a
    /// random enemy."); an actor-led card reads as its actor acting:
    /// "Wolf: Bites you for 7." and "<b>Wolf:</b> Attacks for 7".
    /// Autoload-free: the card catalog is read through
    /// <see cref="CatalogVoteCardActionFacts"/>, which needs none.
    /// </summary>
    public static class VoteCardFaceComposer
    {
        /// <summary>The number of target portraits a group card shows before the overflow pip.</summary>
        public const int MaxGroupPortraits = 2;

        /// <summary>
        /// Convenience entry that reads action facts from the catalog singleton and uses an empty
        /// description context.
        /// </summary>
        public static VoteCardFace Compose(DealtCard dealt, CardTally tallyOrNull)
        {
            return Compose(dealt, tallyOrNull, CatalogVoteCardActionFacts.Instance);
        }

        /// <summary>
        /// Lets a caller supply its own action facts. Within this class, a null facts source makes
        /// every action lookup return null, so action lines fall back to the plain cast or use
        /// form.
        /// </summary>
        public static VoteCardFace Compose(DealtCard dealt, CardTally tallyOrNull, IVoteCardActionFacts actionFacts)
        {
            return Compose(dealt, tallyOrNull, actionFacts, DescriptionContext.None);
        }

        /// <summary>
        /// The full pipeline runs in a fixed order. It gathers segment lines, swaps a leading
        /// caption, guarantees at least one line, folds adjacent duplicates, collects portrait ids,
        /// then picks the tint and flags.
        /// </summary>
        public static VoteCardFace Compose(
            DealtCard dealt,
            CardTally tallyOrNull,
            IVoteCardActionFacts actionFacts,
            DescriptionContext context)
        {
            // A null card throws ArgumentNullException, and a card with a null Def throws
            // ArgumentException. A null context is treated as DescriptionContext.None rather than
            // rejected.
            if (dealt == null)
            {
                throw new ArgumentNullException(nameof(dealt));
            }

            var def = dealt.Def ?? throw new ArgumentException("the dealt card has no definition", nameof(dealt));
            context = context ?? DescriptionContext.None;
            // The state must exist before any segment is read, because verb person, voter scope
            // and pre-pick suppression all depend on the card definition.
            var state = new FaceState(def, actionFacts);
            // The face composes from the very same segments the prose renderer reads, keeping
            // the damage bonus and boss check but without a roll or target-name override.
            var lookaheadContext = new DescriptionContext(
                null, null, context.DamageBonus, context.IsBoss);
            // Null segments are skipped. Segments whose UiKey matches no case in AddSegment
            // contribute nothing.
            foreach (var segment in VoteCardDescription.Compose(dealt, tallyOrNull, lookaheadContext, actionFacts))
            {
                if (segment != null)
                {
                    AddSegment(state, segment);
                }
            }

            // This is the state's own list, so the swap and the fallback line below change
            // state.Lines in place.
            var lines = state.Lines;
            // Pull a leading caption up behind its effect line, so the two read as one outcome:
            // "Poisons you - 2 Poison" alongside the damage clause rather than a caption
            // stranded above it.
            if (lines.Count >= 2 && IsActionOrigin(lines[0].Origin) && lines[1].Origin == "voteCombat.desc.damageTo")
            {
                // Only the first two entries trade places. For example, [action caption, damageTo,
                // heal] becomes [damageTo, action caption, heal], and any later lines keep their
                // order.
                var caption = lines[0];
                lines[0] = lines[1];
                lines[1] = caption;
            }
            // A card whose segments were all unknown or all riders ends up with no lines. The
            // Sparkle "nothing" line keeps lines[0] and folded[0] valid for the tint and flag code
            // below.
            if (lines.Count == 0)
            {
                // The origin matches the "nothing" segment key and the recipient is null, so this
                // line behaves like one built from a real "nothing" segment.
                lines.Add(new BuiltLine(
                    "voteCombat.desc.nothing",
                    Plain(VoteCardFaceIcon.Sparkle, VoteCardFaceTone.Neutral, "voteCombat.face.verb.nothing", null),
                    null,
                    false));
            }

            // A repeated verb+amount line reads once with a count badge ("x3"); the
            // distinct targets behind it stay in the portrait strip.
            var folded = new List<VoteCardFaceLine>(lines.Count);
            // The counts list runs parallel to folded: counts[i] is how many consecutive built
            // lines were merged into folded[i].
            var counts = new List<int>(lines.Count);
            foreach (var built in lines)
            {
                // Origin, recipient and the take-from flag are attached to the face line before
                // comparison, so SameLine sees the final line.
                var line = built.Line.WithRecipient(built.Origin, built.Recipient, built.TakesFromTarget);
                var last = folded.Count - 1;
                // Only neighbours fold. A sequence A, A, B, A yields A with a count of 2, then B,
                // then A with a count of 1.
                if (last >= 0 && SameLine(folded[last], line))
                {
                    counts[last]++;
                }
                else
                {
                    folded.Add(line);
                    counts.Add(1);
                }
            }

            for (var i = 0; i < folded.Count; i++)
            {
                // A line that appeared once gets no count note. Because SameLine refuses lines
                // that already carry a note, a folded line had no note, and the times note never
                // replaces a rider.
                if (counts[i] > 1)
                {
                    // With three identical "Deal 5 damage" lines in a row, the single kept line
                    // gets the times note with value "3".
                    folded[i] = folded[i].WithNote("voteCombat.face.note.times", Number(counts[i]));
                }
            }

            // Portrait ids come from the dealt target ids, except on Self-rule cards, which show
            // none.
            var targets = new List<string>();
            var selfSpared = false;
            if (def.Target != CardTargetRule.Self)
            {
                foreach (var id in dealt.TargetIds)
                {
                    // Empty or null ids are dropped rather than shown as blank portraits.
                    if (string.IsNullOrEmpty(id))
                    {
                        continue;
                    }
                    // On an actor-led card, the actor's own id is kept out of the portraits,
                    // compared ordinally. Dropping it is recorded in selfSpared, which later
                    // blocks the last flag.
                    if (state.ActorLed && string.Equals(id, dealt.ActorId, StringComparison.Ordinal))
                    {
                        selfSpared = true;
                        continue;
                    }
                    targets.Add(id);
                }
            }

            // A card draws its arrows when it has targets or its caption names who it aims at:
            // an ally-aimed heal, ward or buff draws them just as a zap does (S14-11).
            var tint = targets.Count > 0 || AimsAtItsCaption(lines[0])
                ? ArrowFor(folded[0], def.Kind)
                : VoteCardFaceArrow.None;
            // The tint uses folded[0]'s tone; a count note does not change that tone. The sixth
            // argument is true only when an arrow is drawn and the first line, after the swap,
            // takes from its target. The last is true when there are portraits, the actor was not
            // removed, and either the rule is a single pick or at most two portraits remain. For
            // example, an all-enemies card with three ids gives false and one with two ids gives
            // true; the bound of 2 equals MaxGroupPortraits.
            return new VoteCardFace(
                folded,
                dealt.ActorId,
                targets,
                dealt.SparedId,
                tint,
                tint != VoteCardFaceArrow.None && lines[0].TakesFromTarget,
                targets.Count > 0 && !selfSpared && (IsSinglePick(def.Target) || targets.Count <= 2));
        }

        /// <summary>
        /// True when a caption already names WHO the card is aimed at -- "Poisons you",
        /// "Stuns a random enemy" -- rather than the actor itself or the voters.
        /// </summary>
        private static bool AimsAtItsCaption(BuiltLine line)
        {
            // A line built with a null scope, such as one aimed at a pre-picked target, never
            // counts here. Neither does a line whose recipient is the actor, the caster, the voter
            // or each voter.
            return line.Line.ScopeKey != null && line.Recipient != null && !IsActorOrVoters(line.Recipient);
        }

        private static bool IsActorOrVoters(string targetKey)
        {
            // The self keys are Itself, TheVoter and TheCaster; EachVoter is added here as the
            // voters' group.
            return IsSelfTarget(targetKey) || targetKey == VoteCardTargetKeys.EachVoter;
        }

        /// <summary>
        /// The edge-arrow pair for a card, keyed off its PRIMARY effect (decision 1) rather
        /// than its kind, so an attack with a bonus rider that heals or buffs its aimed
        /// target draws purple; gold primary uses the yellow arrows; no primary -> the kind's arrows.
        /// </summary>
        public static VoteCardFaceArrow ArrowFor(VoteCardFaceLine primary, CardKind kind)
        {
            // A null primary line counts as Neutral and so drops to the kind fallback. Stat damage
            // shares red with plain damage, and heals share purple with statuses.
            switch (primary?.Tone ?? VoteCardFaceTone.Neutral)
            {
                case VoteCardFaceTone.Damage:
                case VoteCardFaceTone.Stat:
                    return VoteCardFaceArrow.Red;
                case VoteCardFaceTone.Gold:
                    return VoteCardFaceArrow.Yellow;
                case VoteCardFaceTone.Heal:
                case VoteCardFaceTone.Status:
                    return VoteCardFaceArrow.Purple;
                default:
                    // Neutral and any other tone defer to the card kind.
                    return ArrowFor(kind);
            }
        }

        /// <summary>The kind fallback, for a card whose composed description has no primary effect line.</summary>
        public static VoteCardFaceArrow ArrowFor(CardKind kind)
        {
            // Every kind except Attack and Loot, for example Companion, draws purple.
            switch (kind)
            {
                case CardKind.Attack:
                    return VoteCardFaceArrow.Red;
                case CardKind.Loot:
                    return VoteCardFaceArrow.Yellow;
                default:
                    return VoteCardFaceArrow.Purple;
            }
        }

        /// <summary>
        /// A card is actor-led when it belongs to the enemy side or is a companion card; a null
        /// card is not. Actor-led cards read in the third person throughout FaceState.Verb.
        /// </summary>
        public static bool IsActorLed(VoteCardDefinition card)
        {
            return card != null && (card.Side == CombatSide.Enemy || card.Kind == CardKind.Companion);
        }

        /// <summary>
        /// The pre-declared single-target rules -- the only ones the vote window may
        /// reassign (S1-7 decision 4).
        /// </summary>
        public static bool IsSinglePick(CardTargetRule rule)
        {
            // All ten pre-declared single-target rules are listed. Random, area and self rules are
            // absent, so FaceState asks VoteCardTargetKeys.ForTargetRule for a pre-pick key only
            // for these.
            return rule == CardTargetRule.SingleEnemy || rule == CardTargetRule.LowestHpEnemy
                || rule == CardTargetRule.HighestHpEnemy || rule == CardTargetRule.StrongestEnemy
                || rule == CardTargetRule.RichestEnemy || rule == CardTargetRule.SingleAlly
                || rule == CardTargetRule.LowestHpAlly || rule == CardTargetRule.PoorestAlly
                || rule == CardTargetRule.DeadAlly || rule == CardTargetRule.RichestDeadAlly;
        }

        /// <summary>
        /// A null status or one not listed, such as Buddy, Immobile or Protected-free cases like
        /// None, gets the Sparkle icon. The four protective statuses share the Shield icon.
        /// </summary>
        public static VoteCardFaceIcon IconForStatus(StatusAilmentType? status)
        {
            switch (status)
            {
                case StatusAilmentType.Stunned:
                    return VoteCardFaceIcon.Stun;
                case StatusAilmentType.Poisoned:
                    return VoteCardFaceIcon.Poison;
                case StatusAilmentType.Weakened:
                    return VoteCardFaceIcon.Weak;
                case StatusAilmentType.Strengthened:
                    return VoteCardFaceIcon.Strong;
                case StatusAilmentType.Shielded:
                case StatusAilmentType.Invincible:
                case StatusAilmentType.Protecting:
                case StatusAilmentType.Protected:
                    return VoteCardFaceIcon.Shield;
                case StatusAilmentType.Fragile:
                    return VoteCardFaceIcon.Skull;
                default:
                    return VoteCardFaceIcon.Sparkle;
            }
        }

        /// <summary>
        /// Any stat not listed falls to the Heart icon. UnitForStat falls to the hp unit for the
        /// same stats, so icon and unit stay paired.
        /// </summary>
        public static VoteCardFaceIcon IconForStat(CharacterStat stat)
        {
            switch (stat)
            {
                case CharacterStat.Strength:
                    return VoteCardFaceIcon.Strength;
                case CharacterStat.Wisdom:
                    return VoteCardFaceIcon.Wisdom;
                case CharacterStat.Speed:
                    return VoteCardFaceIcon.Speed;
                case CharacterStat.Charisma:
                    return VoteCardFaceIcon.Charm;
                default:
                    return VoteCardFaceIcon.Heart;
            }
        }

        /// <summary>
        /// The same four stats map to their own unit keys, and everything else reads as hp,
        /// matching IconForStat's Heart default.
        /// </summary>
        public static string UnitForStat(CharacterStat stat)
        {
            switch (stat)
            {
                case CharacterStat.Strength:
                    return "voteCombat.face.unit.strength";
                case CharacterStat.Wisdom:
                    return "voteCombat.face.unit.wisdom";
                case CharacterStat.Speed:
                    return "voteCombat.face.unit.speed";
                case CharacterStat.Charisma:
                    return "voteCombat.face.unit.charisma";
                default:
                    return "voteCombat.face.unit.hp";
            }
        }

        /// <summary>
        /// The abstract per-target scope word of the face area grid (S1-7 decision 2):
        /// AoE reads as area + many, narration ("a random enemy") reads as area - many, and
        /// the single-target designations of action lines read as area only.
        /// </summary>
        public static string ScopeForTarget(string targetKey)
        {
            // A null key also reaches the default case and yields null. So does a concrete engine
            // id or a pre-pick key, which leaves the line with no scope word.
            switch (targetKey)
            {
                case VoteCardTargetKeys.AllEnemies:
                    return "voteCombat.face.scope.allEnemies";
                case VoteCardTargetKeys.AllPlayers:
                    return "voteCombat.face.scope.allPlayers";
                case VoteCardTargetKeys.AllAllies:
                    return "voteCombat.face.scope.allAllies";
                case VoteCardTargetKeys.AllEnemiesButOne:
                    return "voteCombat.face.scope.allEnemiesButOne";
                case VoteCardTargetKeys.AllPlayersButOne:
                    return "voteCombat.face.scope.allPlayersButOne";
                case VoteCardTargetKeys.DeadAllies:
                    return "voteCombat.face.scope.deadAllies";
                case VoteCardTargetKeys.DeadEnemies:
                    return "voteCombat.face.scope.deadEnemies";
                case VoteCardTargetKeys.Everyone:
                    return "voteCombat.face.scope.everyone";
                case VoteCardTargetKeys.EachVoter:
                    return "voteCombat.face.scope.eachVoter";
                case VoteCardTargetKeys.TheVoter:
                    return "voteCombat.face.scope.theVoter";
                case VoteCardTargetKeys.TheCaster:
                    return "voteCombat.face.scope.theCaster";
                case VoteCardTargetKeys.Itself:
                    return "voteCombat.face.scope.itself";
                case VoteCardTargetKeys.RandomEnemy:
                    return "voteCombat.face.scope.randomEnemy";
                case VoteCardTargetKeys.RandomAlly:
                    return "voteCombat.face.scope.randomAlly";
                case VoteCardTargetKeys.RandomPlayer:
                    return "voteCombat.face.scope.randomPlayer";
                case VoteCardTargetKeys.ThePile:
                    return "voteCombat.face.scope.toPile";
                case VoteCardTargetKeys.ThePoorestAlly:
                    return "voteCombat.face.scope.toPoorestAlly";
                case VoteCardTargetKeys.ThePoorestEnemy:
                    return "voteCombat.face.scope.toPoorestEnemy";
                default:
                    return null; // the resolved single target already names itself
            }
        }

        /// <summary>
        /// Each case either records a new line through state.Add, with the segment key as origin
        /// and the raw target as recipient, or appends a note to the previous line. A rider
        /// arriving before any line is therefore dropped.
        /// </summary>
        private static void AddSegment(FaceState state, DescriptionSegment segment)
        {
            // The target parameter may be null; every Scope call then yields null.
            var target = segment.Param(DescriptionSegmentKeys.Target);
            switch (segment.UiKey)
            {
                case "voteCombat.desc.damageTo":
                    // The amount becomes the value. DamageVerb switches to the "take damage"
                    // wording when the target is the actor, the caster or the voter.
                    state.Add(segment, Numbered(VoteCardFaceIcon.Sword, segment.Param(DescriptionSegmentKeys.Amount),
                        VoteCardFaceTone.Damage, "voteCombat.face.unit.dmg",
                        state.DamageVerb(target), state.Scope(target)));
                    break;
                case "voteCombat.desc.diceDamage":
                    // The dice expression is shown in the value slot where damageTo shows a
                    // number, with the same damage unit and verb.
                    state.Add(segment, Numbered(VoteCardFaceIcon.Dice, segment.Param(DescriptionSegmentKeys.Dice),
                        VoteCardFaceTone.Damage, "voteCombat.face.unit.dmg",
                        state.DamageVerb(target), state.Scope(target)));
                    break;
                case "voteCombat.desc.statDamage":
                {
                    // The stat is resolved in this order: the segment's StatColorStat, then the
                    // parsed Stat parameter, then Strength. A Stat parameter of "Wisdom" with no
                    // StatColorStat gives the Wisdom icon and unit, and an unparseable one gives
                    // Strength.
                    var stat = segment.StatColorStat ?? ParseStat(segment.Param(DescriptionSegmentKeys.Stat))
                        ?? CharacterStat.Strength;
                    // A self-aimed stat hit keeps the "take damage" verb but the stat's unit. Any
                    // other target uses the deal-stat verbs.
                    state.Add(segment, new VoteCardFaceLine(
                        IconForStat(stat), segment.Param(DescriptionSegmentKeys.Amount), VoteCardFaceTone.Stat,
                        IsSelfTarget(target) ? state.DamageVerb(target) : state.Verb(
                            "voteCombat.face.verb.dealStat", "voteCombat.face.verb.attacksForStat"),
                        UnitForStat(stat), state.Scope(target), stat: stat));
                    break;
                }
                case "voteCombat.desc.goldOfVoter":
                    // Voter gold is shown as a damage-toned coin line with an extra note, so it
                    // folds only with another line of the same kind.
                    state.Add(segment, Numbered(VoteCardFaceIcon.Coin, segment.Param(DescriptionSegmentKeys.Amount),
                        VoteCardFaceTone.Damage, "voteCombat.face.unit.dmg",
                        state.Verb("voteCombat.face.verb.deal", "voteCombat.face.verb.attacksFor"),
                        state.Scope(target)).WithNote("voteCombat.face.note.voterGold"));
                    break;
                case "voteCombat.desc.perVoter":
                    // The per-voter, per-blocker and roll riders add no line of their own; each
                    // tags the line just before it. Tagging also stops that line from folding,
                    // since SameLine rejects noted lines.
                    state.NoteOnLast("voteCombat.face.note.perVoter", segment.Param(DescriptionSegmentKeys.Amount));
                    break;
                case "voteCombat.desc.perBlocker":
                    state.NoteOnLast("voteCombat.face.note.perBlocker", segment.Param(DescriptionSegmentKeys.Amount));
                    break;
                case "voteCombat.desc.perBlockerStat":
                    state.NoteOnLast("voteCombat.face.note.perBlockerStat", segment.Param(DescriptionSegmentKeys.Stat));
                    break;
                case "voteCombat.desc.maxRollKills":
                    state.NoteOnLast("voteCombat.face.note.maxRollKills", segment.Param(DescriptionSegmentKeys.Roll));
                    break;
                case "voteCombat.desc.minRollKillsVoters":
                    // Unlike the other roll riders, this one makes its own line, with a fixed
                    // each-voter scope, and carries its roll on the note.
                    state.Add(segment, Plain(VoteCardFaceIcon.Skull, VoteCardFaceTone.Damage,
                            "voteCombat.face.verb.die", "voteCombat.face.scope.eachVoter")
                        .WithNote("voteCombat.face.note.minRollKills", segment.Param(DescriptionSegmentKeys.Roll)));
                    break;
                case "voteCombat.desc.maxRollBoss":
                    state.NoteOnLast("voteCombat.face.note.maxRollBoss", segment.Param(DescriptionSegmentKeys.Roll));
                    break;
                case "voteCombat.desc.heal":
                    state.Add(segment, Gain(VoteCardFaceIcon.Heart, segment.Param(DescriptionSegmentKeys.Amount),
                        VoteCardFaceTone.Heal, "voteCombat.face.unit.hp",
                        state.Verb("voteCombat.face.verb.heal", "voteCombat.face.verb.heals"), state.Scope(target)));
                    break;
                case "voteCombat.desc.healSelfEach":
                    // The scope is fixed to each voter whatever the target parameter says, but the
                    // recorded recipient is still that parameter.
                    state.Add(segment, Gain(VoteCardFaceIcon.Heart, segment.Param(DescriptionSegmentKeys.Amount),
                        VoteCardFaceTone.Heal, "voteCombat.face.unit.hp",
                        state.Verb("voteCombat.face.verb.heal", "voteCombat.face.verb.heals"),
                        "voteCombat.face.scope.eachVoter"));
                    break;
                case "voteCombat.desc.revive":
                    state.Add(segment, Gain(VoteCardFaceIcon.Heart, segment.Param(DescriptionSegmentKeys.Amount),
                        VoteCardFaceTone.Heal, "voteCombat.face.unit.hp",
                        state.Verb("voteCombat.face.verb.revive", "voteCombat.face.verb.revives"),
                        state.Scope(target)));
                    break;
                case "voteCombat.desc.action":
                case "voteCombat.desc.actionOnly":
                    // Only the scoped form gets a scope word. The "only" form passes null, so it
                    // never counts as aiming through its caption.
                    state.Add(segment, ActionLine(state, segment.Param(DescriptionSegmentKeys.Action),
                        segment.UiKey == "voteCombat.desc.action" ? state.Scope(target) : null));
                    break;
                case "voteCombat.desc.actionStunsPlayer":
                    // This builds the scoped action line as above and adds the no-vote note on
                    // top.
                    state.Add(segment, ActionLine(state, segment.Param(DescriptionSegmentKeys.Action), state.Scope(target))
                        .WithNote("voteCombat.face.note.noVote"));
                    break;
                case "voteCombat.desc.useAction":
                case "voteCombat.desc.useActionOnly":
                    // The same split as the action cases: only the plain use key keeps a scope.
                    state.Add(segment, UsedActionLine(state, segment.Param(DescriptionSegmentKeys.Action),
                        segment.UiKey == "voteCombat.desc.useAction" ? state.Scope(target) : null));
                    break;
                case "voteCombat.desc.stun":
                case "voteCombat.desc.stunOneTurn":
                    // Both stun keys share this path; the turn count comes from the segment's
                    // Turns parameter in either case.
                    state.Add(segment, StatusLine(state, StatusAilmentType.Stunned,
                        segment.Param(DescriptionSegmentKeys.Turns),
                        state.Verb("voteCombat.face.verb.stun", "voteCombat.face.verb.stuns"), state.Scope(target)));
                    break;
                case "voteCombat.desc.status":
                case "voteCombat.desc.statusOneTurn":
                {
                    // A missing, unparseable or None status becomes null. That gives a Sparkle
                    // icon, the generic inflict verb and no meaning note.
                    var status = ParseStatus(segment.Param(DescriptionSegmentKeys.Status));
                    state.Add(segment, StatusLine(state, status, segment.Param(DescriptionSegmentKeys.Turns),
                        StatusVerb(state, status), state.Scope(target)));
                    break;
                }
                case "voteCombat.desc.poison":
                case "voteCombat.desc.poisonOneTurn":
                case "voteCombat.desc.weaken":
                case "voteCombat.desc.weakenOneTurn":
                case "voteCombat.desc.strengthen":
                case "voteCombat.desc.strengthenOneTurn":
                case "voteCombat.desc.mark":
                case "voteCombat.desc.markOneTurn":
                case "voteCombat.desc.shield":
                case "voteCombat.desc.shieldOneTurn":
                case "voteCombat.desc.untouchable":
                case "voteCombat.desc.untouchableOneTurn":
                case "voteCombat.desc.guard":
                case "voteCombat.desc.guardOneTurn":
                case "voteCombat.desc.root":
                case "voteCombat.desc.rootOneTurn":
                {
                    // The key decides the status. Root keys reach StatusOfVerbKey's default and
                    // map to Immobile.
                    var status = StatusOfVerbKey(segment.UiKey);
                    state.Add(segment, StatusLine(state, status, segment.Param(DescriptionSegmentKeys.Turns),
                        StatusVerb(state, status), state.Scope(target)));
                    break;
                }
                case "voteCombat.desc.stunPlayer":
                    // This vote-stun line has no turn value. The Stunned status is still attached
                    // for comparison, and the no-vote note is added.
                    state.Add(segment, Plain(VoteCardFaceIcon.Stun, VoteCardFaceTone.Status,
                            state.Verb("voteCombat.face.verb.stunVote", "voteCombat.face.verb.stunsVote"),
                            state.Scope(target), StatusAilmentType.Stunned)
                        .WithNote("voteCombat.face.note.noVote"));
                    break;
                case "voteCombat.desc.fragile":
                    state.Add(segment, Plain(VoteCardFaceIcon.Skull, VoteCardFaceTone.Status,
                        "voteCombat.face.verb.fragile", "voteCombat.face.scope.eachVoter",
                        StatusAilmentType.Fragile));
                    break;
                case "voteCombat.desc.gold":
                {
                    // Gold aimed at the pile reads as "add to pile"; any other target reads as a
                    // gain.
                    var verb = target == VoteCardTargetKeys.ThePile
                        ? state.Verb("voteCombat.face.verb.addToPile", "voteCombat.face.verb.addsToPile")
                        : state.Verb("voteCombat.face.verb.gain", "voteCombat.face.verb.gains");
                    var value = segment.Param(DescriptionSegmentKeys.Amount);
                    // The unit follows the raw amount string. Only exactly "1" is singular, so
                    // null or "01" reads as plural.
                    state.Add(segment, Gain(VoteCardFaceIcon.Coin, value, VoteCardFaceTone.Gold,
                        CoinUnit(value), verb, state.Scope(target)));
                    break;
                }
                case "voteCombat.desc.goldToPile":
                {
                    var value = segment.Param(DescriptionSegmentKeys.Amount);
                    state.Add(segment, Gain(VoteCardFaceIcon.Coin, value, VoteCardFaceTone.Gold, CoinUnit(value),
                        state.Verb("voteCombat.face.verb.addToPile", "voteCombat.face.verb.addsToPile"),
                        "voteCombat.face.scope.toPile"));
                    break;
                }
                case "voteCombat.desc.lootPile":
                {
                    var value = segment.Param(DescriptionSegmentKeys.Amount);
                    state.Add(segment, Gain(VoteCardFaceIcon.Coin, value, VoteCardFaceTone.Gold, CoinUnit(value),
                        state.Verb("voteCombat.face.verb.grab", "voteCombat.face.verb.grabs"),
                        "voteCombat.face.scope.fromPile"));
                    break;
                }
                case "voteCombat.desc.lootPileAll":
                    state.Add(segment, Plain(VoteCardFaceIcon.Chest, VoteCardFaceTone.Gold,
                        state.Verb("voteCombat.face.verb.takePile", "voteCombat.face.verb.takesPile"),
                        state.Scope(target)));
                    break;
                case "voteCombat.desc.plunder":
                    state.Add(segment, Plain(VoteCardFaceIcon.Chest, VoteCardFaceTone.Gold,
                        "voteCombat.face.verb.plunder", null));
                    break;
                case "voteCombat.desc.stealFrom":
                {
                    var value = segment.Param(DescriptionSegmentKeys.Amount);
                    // Numbered rather than Gain is used, so no plus marker is shown. The scope
                    // comes from SourceScope, and the take-from flag set here later drives
                    // VoteCardFace's take-from argument when this is the first line.
                    state.Add(segment, Numbered(VoteCardFaceIcon.Coin, value, VoteCardFaceTone.Gold,
                            CoinUnit(value), state.Verb("voteCombat.face.verb.steal", "voteCombat.face.verb.steals"),
                            state.SourceScope(target)),
                        state.TakesFrom(target));
                    break;
                }
                case "voteCombat.desc.stealAllFrom":
                    state.Add(segment, Plain(VoteCardFaceIcon.Coin, VoteCardFaceTone.Gold,
                            state.Verb("voteCombat.face.verb.stealAll", "voteCombat.face.verb.stealsAll"),
                            state.SourceScope(target)),
                        state.TakesFrom(target));
                    break;
                case "voteCombat.desc.eachVoterGives":
                {
                    var value = segment.Param(DescriptionSegmentKeys.Amount);
                    // The chip-in verb key is fixed, with no imperative or third-person choice,
                    // unlike most lines.
                    state.Add(segment, Numbered(VoteCardFaceIcon.Coin, value, VoteCardFaceTone.Gold, CoinUnit(value),
                        "voteCombat.face.verb.chipIn", state.Scope(target)));
                    break;
                }
                case "voteCombat.desc.purseToPile":
                    // The purse line's scope comes from the card: a single-voter card says "the
                    // voter", any other says "each voter".
                    state.Add(segment, Plain(VoteCardFaceIcon.Coin, VoteCardFaceTone.Gold,
                        "voteCombat.face.verb.dropPurse", state.VoterScope));
                    break;
                case "voteCombat.desc.kill":
                    state.Add(segment, Plain(VoteCardFaceIcon.Skull, VoteCardFaceTone.Damage,
                        state.Verb("voteCombat.face.verb.kill", "voteCombat.face.verb.kills"), state.Scope(target)));
                    break;
                case "voteCombat.desc.killBoss":
                    // A boss kill shows as a numbered damage hit plus the boss-no-kill note rather
                    // than as a plain kill line.
                    state.Add(segment, Numbered(VoteCardFaceIcon.Skull, segment.Param(DescriptionSegmentKeys.Amount),
                            VoteCardFaceTone.Damage, "voteCombat.face.unit.dmg",
                            state.DamageVerb(target), state.Scope(target))
                        .WithNote("voteCombat.face.note.bossNoKill"));
                    break;
                case "voteCombat.desc.selfSacrifice":
                    state.Add(segment, Plain(VoteCardFaceIcon.Skull, VoteCardFaceTone.Damage,
                        "voteCombat.face.verb.sacrifice", "voteCombat.face.scope.eachVoter"));
                    break;
                case "voteCombat.desc.lootBody":
                    // Looting a body counts as taking from the target only when the target is this
                    // card's pre-picked slot.
                    state.Add(segment, Plain(VoteCardFaceIcon.Chest, VoteCardFaceTone.Gold,
                        state.Verb("voteCombat.face.verb.lootBody", "voteCombat.face.verb.lootsBody"), state.Scope(target)),
                        state.IsPrePick(target));
                    break;
                case "voteCombat.desc.rename":
                    state.Add(segment, Plain(VoteCardFaceIcon.Charm, VoteCardFaceTone.Status,
                            state.Verb("voteCombat.face.verb.rename", "voteCombat.face.verb.renames"), state.Scope(target))
                        .WithNote("voteCombat.face.note.newName", segment.Param(DescriptionSegmentKeys.NewName)));
                    break;
                case "voteCombat.desc.flee":
                    // Flee lines carry no scope word; the recorded recipient is still the raw
                    // target parameter.
                    state.Add(segment, Plain(VoteCardFaceIcon.Run, VoteCardFaceTone.Neutral, "voteCombat.face.verb.flee", null));
                    break;
                case "voteCombat.desc.enemiesFlee":
                    state.Add(segment, Plain(VoteCardFaceIcon.Run, VoteCardFaceTone.Neutral,
                        "voteCombat.face.verb.enemiesFlee", null));
                    break;
                case "voteCombat.desc.nothing":
                    state.Add(segment, Plain(VoteCardFaceIcon.Sparkle, VoteCardFaceTone.Neutral,
                        "voteCombat.face.verb.nothing", null));
                    break;
                default:
                    // Unrecognised segment keys are ignored, so new description clauses are
                    // invisible on the face until a case is added here.
                    break;
            }
        }

        /// <summary>
        /// When the action fact names a status, the line shows that status's icon, its duration as
        /// the value, a turn unit, the cast-for verb and the status meaning note. For example, a
        /// poison fact with duration 3 gives the Poison icon, value "3", the plural turn unit and
        /// the poisoned note with value "2". Without a fact or a status, the line is a Star-icon
        /// cast line with no value.
        /// </summary>
        private static VoteCardFaceLine ActionLine(FaceState state, string actionId, string scope)
        {
            var fact = state.Fact(actionId);
            if (fact != null && fact.Status.HasValue)
            {
                var turns = Number(fact.StatusDuration);
                var line = new VoteCardFaceLine(
                    IconForStatus(fact.Status), turns, VoteCardFaceTone.Status,
                    state.Verb("voteCombat.face.verb.castFor", "voteCombat.face.verb.castsFor"),
                    TurnUnit(turns), scope, actionId: actionId, status: fact.Status);
                var note = MeaningNote(fact.Status, out var noteValue);
                return note == null ? line : line.WithNote(note, noteValue);
            }

            return new VoteCardFaceLine(
                VoteCardFaceIcon.Star, null, VoteCardFaceTone.Neutral,
                state.Verb("voteCombat.face.verb.cast", "voteCombat.face.verb.casts"), null, scope, actionId: actionId);
        }

        /// <summary>
        /// Heals is checked before Damages, so a fact that does both shows the Heart icon and Heal
        /// tone. A missing fact leaves Sparkle and Neutral.
        /// </summary>
        private static VoteCardFaceLine UsedActionLine(FaceState state, string actionId, string scope)
        {
            var fact = state.Fact(actionId);
            var icon = VoteCardFaceIcon.Sparkle;
            var tone = VoteCardFaceTone.Neutral;
            if (fact != null && fact.Heals)
            {
                icon = VoteCardFaceIcon.Heart;
                tone = VoteCardFaceTone.Heal;
            }
            else if (fact != null && fact.Damages)
            {
                icon = VoteCardFaceIcon.Sword;
                tone = VoteCardFaceTone.Damage;
            }

            return new VoteCardFaceLine(
                icon, null, tone,
                state.Verb("voteCombat.face.verb.use", "voteCombat.face.verb.uses"), null, scope, actionId: actionId);
        }

        /// <summary>
        /// Only these three origins count as a caption for the swap in Compose. The unscoped "only"
        /// variants never move.
        /// </summary>
        private static bool IsActionOrigin(string origin)
        {
            return origin == "voteCombat.desc.action" || origin == "voteCombat.desc.useAction"
                || origin == "voteCombat.desc.actionStunsPlayer";
        }

        /// <summary>
        /// These are the keys that mean the card's own side member: itself, the voter or the
        /// caster.
        /// </summary>
        private static bool IsSelfTarget(string targetKey)
        {
            return targetKey == VoteCardTargetKeys.Itself || targetKey == VoteCardTargetKeys.TheVoter
                || targetKey == VoteCardTargetKeys.TheCaster;
        }

        /// <summary>
        /// The mark keys map to Buddy. Any key not listed maps to Immobile; from AddSegment's case
        /// list, that is reached only by the root keys.
        /// </summary>
        private static StatusAilmentType StatusOfVerbKey(string descKey)
        {
            switch (descKey)
            {
                case "voteCombat.desc.poison":
                case "voteCombat.desc.poisonOneTurn":
                    return StatusAilmentType.Poisoned;
                case "voteCombat.desc.weaken":
                case "voteCombat.desc.weakenOneTurn":
                    return StatusAilmentType.Weakened;
                case "voteCombat.desc.strengthen":
                case "voteCombat.desc.strengthenOneTurn":
                    return StatusAilmentType.Strengthened;
                case "voteCombat.desc.mark":
                case "voteCombat.desc.markOneTurn":
                    return StatusAilmentType.Buddy;
                case "voteCombat.desc.shield":
                case "voteCombat.desc.shieldOneTurn":
                    return StatusAilmentType.Shielded;
                case "voteCombat.desc.untouchable":
                case "voteCombat.desc.untouchableOneTurn":
                    return StatusAilmentType.Invincible;
                case "voteCombat.desc.guard":
                case "voteCombat.desc.guardOneTurn":
                    return StatusAilmentType.Protecting;
                default:
                    return StatusAilmentType.Immobile;
            }
        }

        /// <summary>
        /// Stunned and null are not listed here and take the generic inflict verbs. Explicit stun
        /// segments get their own verbs in AddSegment instead.
        /// </summary>
        private static string StatusVerb(FaceState state, StatusAilmentType? status)
        {
            switch (status)
            {
                case StatusAilmentType.Poisoned:
                    return state.Verb("voteCombat.face.verb.poison", "voteCombat.face.verb.poisons");
                case StatusAilmentType.Weakened:
                    return state.Verb("voteCombat.face.verb.weaken", "voteCombat.face.verb.weakens");
                case StatusAilmentType.Strengthened:
                    return state.Verb("voteCombat.face.verb.strengthen", "voteCombat.face.verb.strengthens");
                case StatusAilmentType.Buddy:
                    return state.Verb("voteCombat.face.verb.mark", "voteCombat.face.verb.marks");
                case StatusAilmentType.Shielded:
                    return state.Verb("voteCombat.face.verb.shield", "voteCombat.face.verb.shields");
                case StatusAilmentType.Protecting:
                    return state.Verb("voteCombat.face.verb.guard", "voteCombat.face.verb.guards");
                case StatusAilmentType.Invincible:
                    return state.Verb("voteCombat.face.verb.untouchable", "voteCombat.face.verb.goesUntouchable");
                case StatusAilmentType.Immobile:
                    return state.Verb("voteCombat.face.verb.root", "voteCombat.face.verb.roots");
                default:
                    return state.Verb("voteCombat.face.verb.inflict", "voteCombat.face.verb.inflicts");
            }
        }

        /// <summary>
        /// Any note on either line blocks folding. Otherwise every shown field must match,
        /// including the action id, the target key and the take-from flag, so lines with the same
        /// words but different recipients stay separate.
        /// </summary>
        private static bool SameLine(VoteCardFaceLine a, VoteCardFaceLine b)
        {
            return a.NoteKey == null && b.NoteKey == null
                && a.Icon == b.Icon && a.Value == b.Value && a.Tone == b.Tone
                && a.VerbKey == b.VerbKey && a.UnitKey == b.UnitKey && a.ScopeKey == b.ScopeKey
                && a.Plus == b.Plus && a.Stat == b.Stat && a.Status == b.Status
                && a.ActionId == b.ActionId && a.TargetKey == b.TargetKey && a.TakesFromTarget == b.TakesFromTarget;
        }

        private static VoteCardFaceLine StatusLine(
            FaceState state, StatusAilmentType? status, string turns, string verb, string scope)
        {
            // The turn count may be null. TurnUnit then picks the plural unit, and the value slot
            // stays empty.
            var line = new VoteCardFaceLine(
                IconForStatus(status), turns, VoteCardFaceTone.Status, verb,
                TurnUnit(turns), scope, status: status);
            // Statuses without a meaning note return the bare line; the others get the note key
            // and its value from MeaningNote.
            return MeaningNote(status, out var value) == null ? line : line.WithNote(MeaningNote(status, out value), value);
        }

        /// <summary>
        /// The trailing meaning line a status gets on the face -- the decision-2 rider
        /// mechanics, whose turn payoff is a damage clause the status never names. Returns
        /// the note key (with its number out through <paramref name="value"/> where the
        /// mechanic takes one); null for the ailments that need no rider.
        /// </summary>
        public static string MeaningNote(StatusAilmentType? status, out string value)
        {
            // The value stays null for every status except Poisoned. Statuses not listed, such as
            // Fragile, Immobile or Protected, get no rider at all.
            value = null;
            switch (status)
            {
                case StatusAilmentType.Stunned:
                    return "voteCombat.face.note.skipsCard";
                case StatusAilmentType.Weakened:
                    return "voteCombat.face.note.weakened";
                case StatusAilmentType.Strengthened:
                    return "voteCombat.face.note.strengthened";
                case StatusAilmentType.Shielded:
                    return "voteCombat.face.note.shielded";
                case StatusAilmentType.Invincible:
                    return "voteCombat.face.note.untouchable";
                case StatusAilmentType.Buddy:
                    return "voteCombat.face.note.marked";
                case StatusAilmentType.Protecting:
                    return "voteCombat.face.note.guarded";
                case StatusAilmentType.Poisoned:
                    // Only poison carries a number: the constant below, written with invariant
                    // digits, currently "2".
                    value = PoisonNoteValue.ToString(CultureInfo.InvariantCulture);
                    return "voteCombat.face.note.poisoned";
                default:
                    return null;
            }
        }

        // The flat per-stack poison damage, spoken on the poison status's meaning note.
        private const int PoisonNoteValue = 2;

        /// <summary>
        /// A numbered line shows its value without the plus marker; Gain below differs only by
        /// setting plus.
        /// </summary>
        private static VoteCardFaceLine Numbered(
            VoteCardFaceIcon icon, string value, VoteCardFaceTone tone, string unit, string verb, string scope)
        {
            return new VoteCardFaceLine(icon, value, tone, verb, unit, scope);
        }

        private static VoteCardFaceLine Gain(
            VoteCardFaceIcon icon, string value, VoteCardFaceTone tone, string unit, string verb, string scope)
        {
            return new VoteCardFaceLine(icon, value, tone, verb, unit, scope, plus: true);
        }

        /// <summary>
        /// A plain line has no value and no unit; only a status, when given, distinguishes it
        /// beyond icon, tone, verb and scope.
        /// </summary>
        private static VoteCardFaceLine Plain(VoteCardFaceIcon icon, VoteCardFaceTone tone, string verb, string scope,
            StatusAilmentType? status = null)
        {
            return new VoteCardFaceLine(icon, null, tone, verb, null, scope, status: status);
        }

        /// <summary>
        /// Singular only for the exact string "1"; "2", null and "" all pick the plural key.
        /// </summary>
        private static string CoinUnit(string value)
        {
            return value == "1" ? "voteCombat.face.unit.coin" : "voteCombat.face.unit.coins";
        }

        private static string TurnUnit(string value)
        {
            // The same exact-"1" rule as CoinUnit, applied to turn counts.
            return value == "1" ? "voteCombat.face.unit.turn" : "voteCombat.face.unit.turns";
        }

        private static string Number(int value)
        {
            // Invariant culture keeps the digits the same whatever the current thread culture.
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static CharacterStat? ParseStat(string value)
        {
            // Enum.TryParse here is case-sensitive and also accepts numeric strings. Null or empty
            // input returns null without parsing.
            return !string.IsNullOrEmpty(value) && Enum.TryParse(value, out CharacterStat stat)
                ? stat
                : (CharacterStat?)null;
        }

        private static StatusAilmentType? ParseStatus(string value)
        {
            // None is excluded, so a "None" parameter behaves like a missing status.
            return !string.IsNullOrEmpty(value) && Enum.TryParse(value, out StatusAilmentType status)
                && status != StatusAilmentType.None
                ? status
                : (StatusAilmentType?)null;
        }

        /// <summary>
        /// Pairs a face line with the segment key it came from, its raw target and its take-from
        /// flag until Compose folds them. Line is settable so NoteOnLast can swap in a noted copy.
        /// </summary>
        private sealed class BuiltLine
        {
            public BuiltLine(string origin, VoteCardFaceLine line, string recipient, bool takesFromTarget)
            {
                Origin = origin;
                Line = line;
                Recipient = recipient;
                TakesFromTarget = takesFromTarget;
            }

            public string Origin { get; }
            public VoteCardFaceLine Line { get; set; }

            /// <summary>The effect's declared target key or engine id; null for non-recipient lines.</summary>
            public string Recipient { get; }

            /// <summary>The targeted group loses this on the vote too ("steal from / steal all from").</summary>
            public bool TakesFromTarget { get; }
        }

        /// <summary>
        /// Created once per Compose call and never shared. It carries the card-level wording
        /// decisions and the growing list of built lines.
        /// </summary>
        private sealed class FaceState
        {
            /// <summary>
            /// This is the key that the card's single-pick rule resolves to; it is null for every
            /// other rule, which turns IsPrePick off.
            /// </summary>
            private readonly string prePickKey;

            public FaceState(VoteCardDefinition card, IVoteCardActionFacts actionFacts)
            {
                ActorLed = IsActorLed(card);
                ActionFacts = actionFacts;
                // Only single-pick rules get a pre-pick key, built from the rule, the card's side
                // and whether it is actor-led.
                prePickKey = IsSinglePick(card.Target)
                    ? VoteCardTargetKeys.ForTargetRule(card.Target, card.Side, ActorLed)
                    : null;
                VoterScope = card.SingleVoter ? "voteCombat.face.scope.theVoter" : "voteCombat.face.scope.eachVoter";
            }

            public bool ActorLed { get; }
            public string VoterScope { get; }
            public IVoteCardActionFacts ActionFacts { get; }
            public List<BuiltLine> Lines { get; } = new List<BuiltLine>();

            /// <summary>
            /// Actor-led cards read in the third person ("attacks for"); others read as imperatives
            /// ("deal").
            /// </summary>
            public string Verb(string imperative, string thirdPerson)
            {
                return ActorLed ? thirdPerson : imperative;
            }

            public string DamageVerb(string targetKey)
            {
                return IsSelfTarget(targetKey)
                    ? Verb("voteCombat.face.verb.takeDamage", "voteCombat.face.verb.takesDamage")
                    : Verb("voteCombat.face.verb.deal", "voteCombat.face.verb.attacksFor");
            }

            public VoteCardActionFact Fact(string actionId)
            {
                // An empty id or an absent facts source gives null, and every caller treats null
                // as "no known facts".
                return string.IsNullOrEmpty(actionId) || ActionFacts == null ? null : ActionFacts.Of(actionId);
            }

            /// <summary>
            /// True when the target is the pre-pick winner of this card's single-target
            /// rule: its name then sits in a portrait slot, and the prose after it reads
            /// "<b>{slot}</b> Is healed for 4".
            /// </summary>
            public bool IsPrePick(string targetKey)
            {
                // Both keys must be present and match ordinally; a null on either side is never a
                // pre-pick.
                return targetKey != null && prePickKey != null
                    && string.Equals(targetKey, prePickKey, StringComparison.Ordinal);
            }

            public string Scope(string targetKey)
            {
                // A pre-picked target is named by its portrait, so no scope word is added.
                if (IsPrePick(targetKey))
                {
                    return null;
                }
                // An actor-led card is the actor acting, so "itself" points at the
                // ACTOR -- "Wolf: Attacks for 7" -- and needs no scope word.
                if (ActorLed && targetKey == VoteCardTargetKeys.Itself)
                {
                    return null;
                }
                // Every other key goes through the shared lookup, and unknown keys yield null.
                return ScopeForTarget(targetKey);
            }

            /// <summary>
            /// True when an effect's target is its SOURCE -- already named by its slot --
            /// whereas <see cref="Scope"/>'s "a random enemy" / "yourself" reads right only
            /// as a gain.
            /// </summary>
            public bool TakesFrom(string targetKey)
            {
                // Taking counts as coming from the target for the pre-picked slot and for the
                // all-players and all-enemies groups; random or self targets do not count.
                return IsPrePick(targetKey)
                    || targetKey == VoteCardTargetKeys.AllPlayers || targetKey == VoteCardTargetKeys.AllEnemies;
            }

            public string SourceScope(string targetKey)
            {
                // The two group sources get "from" wording; every other key reads exactly as Scope
                // would give it.
                switch (targetKey)
                {
                    case VoteCardTargetKeys.AllPlayers:
                        return "voteCombat.face.scope.fromAllPlayers";
                    case VoteCardTargetKeys.AllEnemies:
                        return "voteCombat.face.scope.fromAllEnemies";
                    default:
                        return Scope(targetKey);
                }
            }

            public void Add(DescriptionSegment segment, VoteCardFaceLine line, bool takesFromTarget = false)
            {
                // The recipient is the segment's raw Target parameter, which may be null, a target
                // key or an engine id.
                Lines.Add(new BuiltLine(
                    segment.UiKey, line, segment.Param(DescriptionSegmentKeys.Target), takesFromTarget));
            }

            public void NoteOnLast(string noteKey, string noteValue)
            {
                // With no earlier line, the rider has nothing to attach to and is discarded.
                if (Lines.Count == 0)
                {
                    return;
                }
                var last = Lines[Lines.Count - 1];
                // BuiltLine is a reference type, so replacing its Line here changes the entry
                // already held in Lines.
                last.Line = last.Line.WithNote(noteKey, noteValue);
            }
        }
    }
}
