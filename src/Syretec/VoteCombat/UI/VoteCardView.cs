/*
 * Turns the room's host view state into the view models the vote-combat board draws. BuildBoard
 * walks the dealt cards, leaves out null and dropped ones, builds each through BuildCard, then
 * sorts each side by row and card id. BuildCard puts together the tally, circle row, badge,
 * overlay, composed face, rendered rich text, pictogram and sentence for one card. Most helpers
 * are static and only read the state they are given. The builder's one mutable part is a cache of
 * the boss query, tied to the last state object BuildCard saw.
 */
using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Data;

namespace Syretec.VoteCombat.UI
{
    /// <summary>Projects the room's <see cref="VoteCombatHostViewState"/> into the card-view
    /// models the board renders from.</summary>
    /// <remarks>
    /// The builder works out the row order, the vote circles, the badge and the overlay once, so
    /// every room member sees a card in the same state. Cards with a scripted capacity draw that
    /// many circles. Other cards draw up to the number of eligible votes.
    /// </remarks>
    public sealed class VoteCardViewBuilder
    {
        /// <summary>
        /// Source of card, character and action names and the banner strings; the constructor
        /// throws if it is null.
        /// </summary>
        private readonly IVoteCombatText text;
        /// <summary>
        /// Ink colours passed to the face renderer; a null argument falls back to
        /// VoteCombatInkPalette.Default.
        /// </summary>
        private readonly VoteCombatInkPalette palette;
        /// <summary>
        /// One-entry cache: the last state object passed to BossesOf, and the boss query built from
        /// its combatants.
        /// </summary>
        private VoteCombatHostViewState bossesState;
        private Func<string, bool> bosses;

        public VoteCardViewBuilder(IVoteCombatText text, VoteCombatInkPalette palette = null)
        {
            this.text = text ?? throw new ArgumentNullException(nameof(text));
            this.palette = palette ?? VoteCombatInkPalette.Default;
        }

        /// <summary>The whole two-row board, player cards first. Each row is sorted by row,
        /// then by card id. Dropped cards do not appear.</summary>
        public VoteCombatBoardViewModel BuildBoard(VoteCombatHostViewState state)
        {
            // A null state is treated as Empty, so the board comes out with no cards and no ghosts
            // instead of throwing.
            state ??= VoteCombatHostViewState.Empty;
            var player = new List<VoteCardViewModel>();
            var enemy = new List<VoteCardViewModel>();
            foreach (DealtCard card in state.Cards)
            {
                // Cards without a definition are skipped here because BuildCard reads def.Id
                // without a null check. Dropped cards only count as dropped during Executing or
                // Outcome.
                if (card is null || card.Def is null || IsDropped(state, card)) continue;
                var model = BuildCard(state, card);
                (card.Side == CombatSide.Enemy ? enemy : player).Add(model);
            }
            // Sorts by row ascending, then by ordinal card id. For example (row 2,"b"), (row
            // 1,"z"), (row 1,"a") sorts to (1,"a"), (1,"z"), (2,"b").
            Comparison<VoteCardViewModel> calm = static (a, b) =>
            {
                int order = a.Row.CompareTo(b.Row);
                return order != 0 ? order : string.CompareOrdinal(a.CardId, b.CardId);
            };
            player.Sort(calm);
            enemy.Sort(calm);

            // The flag is set if at least one non-null seat has the Ghost role; the ghost legend
            // is formatted only then and is empty otherwise.
            bool ghosts = false;
            foreach (var seat in state.Seats)
            {
                if (seat is not null && seat.Role == VoterRole.Ghost) ghosts = true;
            }
            return new VoteCombatBoardViewModel(
                state.Turn, state.Phase, player, enemy,
                state.VotedCount, state.VoterTotal,
                hasGhosts: ghosts,
                executingCardId: state.ExecutingCardId,
                attackBannerText: text.Format("voteCombat.host.voteToAttack"),
                blockBannerText: text.Format("voteCombat.host.voteToBlock"),
                ghostLegendText: ghosts ? text.Format("voteCombat.host.ghostLegend") : string.Empty);
        }

        public VoteCardViewModel BuildCard(VoteCombatHostViewState state, DealtCard card)
        {
            // A null card throws, but a null state is accepted and replaced with Empty.
            if (card == null) throw new ArgumentNullException(nameof(card));
            state ??= VoteCombatHostViewState.Empty;
            // The tally can be null; the code below reads it with ?. so a missing tally acts as
            // zero votes, not met and not blocked.
            CardTally tally = state.TallyOf(card.CardId);
            VoteCardDefinition def = card.Def;
            IReadOnlyList<VoteCircleViewModel> circles = BuildCircles(state, card, tally, out int overflow);
            VoteCardBadgeKind badge = BadgeOf(state, card, tally, out int? number);
            // A header portrait is looked up only when the card has an actor id.
            string portrait = string.IsNullOrEmpty(card.ActorId) ? null : PortraitFor(state, card.ActorId);
            string sparedName = string.IsNullOrEmpty(card.SparedId) ? null : state.DisplayNameOf(card.SparedId);
            // One context is shared by the face composer and the secondary description, so both
            // see the same spared name, damage bonus and boss query.
            var descriptionContext = new DescriptionContext(
                sparedName: sparedName,
                damageBonus: state.DamageBonus,
                isBoss: BossesOf(state));
            VoteCardFace face = VoteCardFaceComposer.Compose(
                card,
                tally,
                CatalogVoteCardActionFacts.Instance,
                descriptionContext);
            IReadOnlyList<DescriptionSegment> secondary = VoteCardDescription.Compose(card, tally, descriptionContext);
            bool companion = IsCompanionCard(def);
            // Count only target circles that the renderer will actually draw.
            bool hasTargetPortrait = false;
            if (face.ShowTargetPortraits)
            {
                foreach (string targetId in face.TargetIds)
                    hasTargetPortrait |= !string.IsNullOrEmpty(targetId);
            }
            // The count passed on is 1 when at least one target id is non-empty and the face shows
            // target portraits, otherwise 0; TargetArtOf only checks whether it is above zero.
            VoteCardTargetArt targetArt = TargetArtOf(face, hasTargetPortrait ? 1 : 0);
            // Only the RichText of the render result is kept; the layout and numeric arguments are
            // fixed for every card.
            string faceRichText = VoteCardFaceRenderer.Render(face, card.Side, text, palette, targetArt,
                VoteCardFaceLayout.Stacked, 190, 82, null, null, 180).RichText;
            VoteCardPictogram pictogram = VoteCardPictogramComposer.Compose(state, card, face, text);
            // The representative portrait comes from the tally's primary voter, so it is null
            // whenever the tally is null or has no primary voter.
            string representativePortrait = string.IsNullOrEmpty(tally?.PrimaryVoterId)
                ? null : PortraitFor(state, tally.PrimaryVoterId);
            VoteCardSentence sentence = VoteCardSentenceComposer.Compose(
                state, card, face, secondary, text);
            // Met is true only for friendly cards, and an auto card counts as met whatever its
            // tally says. Blocked is true only for enemy cards. Companion cards take their name
            // from CompanionName, all others from text.CardName.
            return new VoteCardViewModel(
                cardId: card.CardId,
                defId: def.Id,
                side: card.Side,
                kind: def.Kind,
                isAuto: card.IsAuto,
                row: card.Row,
                slotNumber: card.Number,
                name: companion ? CompanionName(state, card) : text.CardName(def.Id),
                headerPortraitKey: portrait,
                circles: circles,
                voteCount: tally?.Count ?? 0,
                requiredVotes: RequiredVotesOf(state, card),
                capacity: CapacityOf(state, card),
                met: card.Side == CombatSide.Friendly && (card.IsAuto || (tally?.Met ?? false)),
                blocked: card.Side == CombatSide.Enemy && (tally?.Blocked ?? false),
                overlay: OverlayOf(state, card, tally),
                badge: badge,
                badgeNumber: number,
                actorId: card.ActorId,
                representativeVoterId: tally?.PrimaryVoterId,
                face: face,
                faceRichText: faceRichText,
                pictogram: pictogram,
                representativePortraitKey: representativePortrait,
                sentence: sentence);
        }

        /// <summary>Which art channel the face may use. Drawn target portraits take precedence;
        /// otherwise a face with a pile scope or a loot verb shows the loot pile.</summary>
        public static VoteCardTargetArt TargetArtOf(VoteCardFace face, int shownPortraits)
        {
            // A null face or a face without a primary line gets no art.
            if (face == null) return VoteCardTargetArt.None;
            // If portraits are requested but none would be drawn, the method goes on to the
            // loot-pile check instead of returning Portraits.
            if (face.ShowTargetPortraits && shownPortraits > 0)
                return VoteCardTargetArt.Portraits;
            VoteCardFaceLine primary = face.Primary;
            if (primary == null) return VoteCardTargetArt.None;
            // String == in C# compares ordinally, so these keys must match exactly, including
            // case.
            bool pileScope = primary.ScopeKey == "voteCombat.face.scope.fromPile"
                || primary.ScopeKey == "voteCombat.face.scope.toPile";
            bool lootAction = primary.VerbKey == "voteCombat.face.verb.takePile"
                || primary.VerbKey == "voteCombat.face.verb.takesPile"
                || primary.VerbKey == "voteCombat.face.verb.plunder";
            // For example, a primary line with the plunder verb and any scope gets LootPile; a
            // line with neither a pile scope nor a loot verb gets None.
            return pileScope || lootAction ? VoteCardTargetArt.LootPile : VoteCardTargetArt.None;
        }

        /// <summary>The boss query shared by the secondary text and the sentence. It is rebuilt
        /// once per distinct state object.</summary>
        private Func<string, bool> BossesOf(VoteCombatHostViewState state)
        {
            // The check is by reference, so a new state object rebuilds the query, while changing
            // the same object in place keeps the query built earlier.
            if (!ReferenceEquals(state, bossesState))
            {
                bossesState = state;
                bosses = DescriptionContext.BossesAmong(state.Combatants);
            }
            return bosses;
        }

        /// <summary>A companion is any card of the companion kind, or one whose definition id
        /// carries the companion prefix.</summary>
        public static bool IsCompanionCard(VoteCardDefinition def)
        {
            // A null definition is never a companion. A null Id only counts when Kind is
            // Companion.
            if (def is null) return false;
            return def.Kind == CardKind.Companion ||
                (def.Id?.StartsWith("companion:", StringComparison.Ordinal) ?? false);
        }

        /// <summary>The name for a companion card: the room's display name when it carries one,
        /// otherwise the character's name, otherwise the action's name.</summary>
        public string CompanionName(VoteCombatHostViewState state, DealtCard card)
        {
            // A null card gives an empty name; a null state is replaced with Empty.
            if (card == null) return string.Empty;
            state ??= VoteCombatHostViewState.Empty;
            string companionId = card.ActorId;
            string defId = card.Def?.Id;
            // With no actor id, the id is taken from the definition id after the prefix. For
            // example "companion:x" gives "x".
            if (string.IsNullOrEmpty(companionId) && defId is not null &&
                defId.StartsWith("companion:", StringComparison.Ordinal))
            {
                companionId = defId["companion:".Length..];
            }
            // A display name is used only when it is not blank and differs from the id itself, so
            // a name map that just echoes the id falls through to the character name.
            if (!string.IsNullOrEmpty(companionId) &&
                state.DisplayNames.TryGetValue(companionId, out string displayName) &&
                !string.IsNullOrWhiteSpace(displayName) &&
                !string.Equals(displayName, companionId, StringComparison.Ordinal))
            {
                return displayName;
            }
            // The character comes from the seat first, then the combatant snapshot. When neither
            // gives one, the action name is the last fallback, and null results become empty
            // strings.
            string character = string.IsNullOrEmpty(companionId) ? null : CharacterOf(state, companionId);
            if (!string.IsNullOrEmpty(character))
                return text.CharacterName(character) ?? string.Empty;
            return text.ActionName(card.Def?.ActionId) ?? string.Empty;
        }

        public static int RequiredVotesOf(VoteCombatHostViewState state, DealtCard card)
        {
            // Auto cards need no votes. Otherwise a per-card value in the state overrides the
            // card's own MinVotes, and both are clamped to zero or more.
            if (card == null || card.IsAuto) return 0;
            if (state != null && state.MinVotesByCard.TryGetValue(card.CardId, out int required))
            {
                return Math.Max(0, required);
            }
            return Math.Max(0, card.MinVotes);
        }

        /// <summary>The scripted capacity for a card, else its required votes.</summary>
        public static int CapacityOf(VoteCombatHostViewState state, DealtCard card)
        {
            // Auto cards have no capacity. Without a scripted capacity, a card's capacity equals
            // its required votes, so it draws only its threshold circles.
            if (card == null || card.IsAuto) return 0;
            if (state != null && state.CapacityByCard.TryGetValue(card.CardId, out int capacity))
            {
                return Math.Max(0, capacity);
            }
            return RequiredVotesOf(state, card);
        }

        /// <summary>The circle row: the targeted character's slot first when the card asks for one,
        /// then live voters, then ghost voters, then empty positions.</summary>
        public static IReadOnlyList<VoteCircleViewModel> BuildCircles(
            VoteCombatHostViewState state, DealtCard card, CardTally tally, out int overflow)
        {
            // Overflow counts votes that got no circle.
            overflow = 0;
            state ??= VoteCombatHostViewState.Empty;
            int capacity = CapacityOf(state, card);
            // With no capacity, nothing is drawn and every vote in the tally is reported as
            // overflow.
            if (capacity <= 0) { overflow = tally?.Count ?? 0; return Array.Empty<VoteCircleViewModel>(); }
            // Required is clamped to capacity, so the threshold always falls inside the ring.
            int required = Math.Min(capacity, RequiredVotesOf(state, card));
            int circleCount = DrawnCircleCount(state, card, capacity, required, tally?.Count ?? 0);
            var circles = new List<VoteCircleViewModel>(circleCount);
            // The required character comes from RequiresCharacter's string form; it is null when
            // the card asks for none, and then no slot is drawn.
            string chosenCharacter = card.Def?.RequiresCharacter?.ToString();
            string chosenPlayer = null;
            var liveVoters = new List<string>();
            var ghostVoters = new List<string>();
            if (tally != null)
            {
                // Each voter becomes one entry per vote, so a voter with 3 votes adds three
                // entries. Empty ids and counts of zero or less are skipped.
                foreach (KeyValuePair<string, int> slot in tally.Voters)
                {
                    if (string.IsNullOrEmpty(slot.Key) || slot.Value <= 0) continue;
                    bool ghost = IsGhostVoter(state, slot.Key);
                    for (int i = 0; i < slot.Value; i++)
                    {
                        // Only the first vote of a live voter whose character matches fills the
                        // character slot; that voter's other votes go to the live list. Ghost
                        // votes never fill the slot. Which voter wins depends on the tally's
                        // enumeration order.
                        if (chosenCharacter != null && chosenPlayer == null && !ghost &&
                            string.Equals(CharacterOf(state, slot.Key), chosenCharacter, StringComparison.Ordinal))
                        {
                            chosenPlayer = slot.Key;
                            continue;
                        }
                        (ghost ? ghostVoters : liveVoters).Add(slot.Key);
                    }
                }
            }

            int cursor = 0;
            if (chosenCharacter != null)
            {
                // A matched voter gets a filled slot with their own portrait and colour.
                if (chosenPlayer != null)
                {
                    circles.Add(new VoteCircleViewModel(0, VoteCircleState.CharacterSlotFilled, false, chosenPlayer,
                        PortraitFor(state, chosenPlayer), VoteCircleRingKind.Slot, state.GhostColorOf(chosenPlayer)));
                }
                else
                {
                    // An empty slot shows the character's portrait, with a player ring in that
                    // player's ghost colour when a seat or human combatant holds the character.
                    // Otherwise it gets a plain ink ring.
                    string matchingPlayer = PlayerWithCharacter(state, chosenCharacter);
                    string playerColour = matchingPlayer is null ? null : state.GhostColorOf(matchingPlayer);
                    circles.Add(new VoteCircleViewModel(
                        0, VoteCircleState.CharacterSlotEmpty, false, null,
                        VoteCombatPortraitKey.Character(chosenCharacter),
                        playerColour is null ? VoteCircleRingKind.Ink : VoteCircleRingKind.Player, playerColour));
                }
                // The slot takes position 0, so it counts toward both the threshold and the drawn
                // positions of the voters that follow.
                cursor = 1;
            }

            // Live voters take positions before ghosts; each Place call returns the next free
            // position.
            cursor = Place(state, circles, liveVoters, ghost: false, circleCount, required, cursor, ref overflow);
            cursor = Place(state, circles, ghostVoters, ghost: true, circleCount, required, cursor, ref overflow);
            // Positions below required draw as Empty, those at or past it as Notch. For example, 5
            // positions, required 3 and one live voter give: 0 filled, 1 and 2 Empty, 3 and 4
            // Notch.
            for (; cursor < circleCount; cursor++)
            {
                bool below = cursor >= required;
                circles.Add(new VoteCircleViewModel(cursor, below ? VoteCircleState.Notch : VoteCircleState.Empty,
                    below, null, null, VoteCircleRingKind.Ink, null));
            }
            return circles;
        }

        /// <summary>How many circle positions one card draws for the current participation
        /// facts: at least the required votes, at most the capacity.</summary>
        public static int DrawnCircleCount(
            VoteCombatHostViewState state, DealtCard card, int capacity, int required, int acceptedVotes)
        {
            // No capacity means no circles. When no seats are known, the full capacity is drawn.
            if (capacity <= 0) return 0;
            if (state == null || state.Seats.Count == 0) return capacity;
            int eligible = 0;
            foreach (VoterSeat seat in state.Seats)
            {
                if (seat == null) continue;
                // Friendly cards count only alive seats; enemy cards count alive and ghost seats.
                // Negative vote allowances count as zero.
                bool counted = card.Side == CombatSide.Friendly
                    ? seat.Role == VoterRole.Alive
                    : seat.Role == VoterRole.Alive || seat.Role == VoterRole.Ghost;
                if (counted) eligible += Math.Max(0, seat.VotesAllowed);
            }
            // For example, with capacity 6, required 2, accepted 1 and eligible 4, liveTarget is 4
            // and the result is max(2, min(6,4)) = 4. With eligible 10, the result is capped at 6.
            int liveTarget = Math.Max(Math.Max(required, acceptedVotes), eligible);
            return Math.Max(Math.Min(required, capacity), Math.Min(capacity, liveTarget));
        }

        /// <summary>True when the card's execution record marks it dropped during Executing or
        /// Outcome; such a card leaves the rows.</summary>
        public static bool IsDropped(VoteCombatHostViewState state, DealtCard card)
        {
            // Outside Executing and Outcome no card counts as dropped, whatever its execution
            // record says.
            if (state == null || card == null || !IsExecutingPhase(state.Phase)) return false;
            CardExecutionView execution = state.ExecutionOf(card.CardId);
            return execution != null && execution.IsDropped;
        }

        public static VoteCardOverlayState OverlayOf(VoteCombatHostViewState state, DealtCard card, CardTally tally)
        {
            state ??= VoteCombatHostViewState.Empty;
            // A null card shows Open.
            if (card == null) return VoteCardOverlayState.Open;
            // The card currently executing shows Executing in every phase, ahead of any execution
            // record.
            if (state.ExecutingCardId != null &&
                string.Equals(state.ExecutingCardId, card.CardId, StringComparison.Ordinal))
            {
                return VoteCardOverlayState.Executing;
            }
            CardExecutionView execution = state.ExecutionOf(card.CardId);
            // Execution records are used only during Executing and Outcome. A record state not
            // matched by the cases below falls through to the vote-based result.
            if (IsExecutingPhase(state.Phase) && execution != null)
            {
                switch (execution.State)
                {
                    case CardExecutionState.Executing: return VoteCardOverlayState.Executing;
                    case CardExecutionState.Done: return VoteCardOverlayState.Executed;
                    case CardExecutionState.Fizzled: return VoteCardOverlayState.Fizzled;
                    // A skipped enemy card that was blocked shows Blocked, so the viewer can tell
                    // a block from a plain skip.
                    case CardExecutionState.Skipped: return card.Side == CombatSide.Enemy && tally?.Blocked == true
                        ? VoteCardOverlayState.Blocked : VoteCardOverlayState.Skipped;
                    case CardExecutionState.Dropped: return VoteCardOverlayState.Skipped;
                }
            }
            // Without a decisive record, auto cards show Activated, friendly cards show Activated
            // once met, and enemy cards show Blocked once blocked; all others show Open.
            if (card.IsAuto) return VoteCardOverlayState.Activated;
            if (card.Side == CombatSide.Friendly) return tally?.Met == true ? VoteCardOverlayState.Activated : VoteCardOverlayState.Open;
            return tally?.Blocked == true ? VoteCardOverlayState.Blocked : VoteCardOverlayState.Open;
        }

        /// <summary>During Executing and Outcome the badge follows the execution record: a skipped
        /// or dropped card shows nothing, a fizzled card shows the fizzled badge, the rest show their
        /// number. Otherwise a card shows its execution number when it has one.</summary>
        public static VoteCardBadgeKind BadgeOf(VoteCombatHostViewState state, DealtCard card,
            CardTally tally, out int? number)
        {
            // The number stays null on every path that returns Hidden.
            number = null;
            state ??= VoteCombatHostViewState.Empty;
            if (card == null) return VoteCardBadgeKind.Hidden;
            CardExecutionView execution = state.ExecutionOf(card.CardId);
            if (IsExecutingPhase(state.Phase) && execution != null)
            {
                // Skipped or dropped cards hide the badge even if they have a number.
                if (execution.State == CardExecutionState.Skipped || execution.IsDropped)
                    return VoteCardBadgeKind.Hidden;
                // The record's number comes first, then the state's number. Both can be missing,
                // so the kind can be Number with a null number.
                number = execution.Number ?? state.ExecutionNumberOf(card.CardId);
                return execution.State == CardExecutionState.Fizzled ? VoteCardBadgeKind.Fizzled : VoteCardBadgeKind.Number;
            }
            // Outside execution phases, a card shows a badge only when the state gives it an
            // execution number.
            number = state.ExecutionNumberOf(card.CardId);
            if (!number.HasValue) return VoteCardBadgeKind.Hidden;
            return VoteCardBadgeKind.Number;
        }

        /// <summary>Whether a voter is a ghost: taken from the voter's seat, or from the combatant
        /// snapshot (a dead human) when there is no seat. An unknown id is never a ghost.</summary>
        public static bool IsGhostVoter(VoteCombatHostViewState state, string voterId)
        {
            // A seat decides on its own; the combatant snapshot is used only when the voter has no
            // seat. A dead human snapshot counts as a ghost.
            if (state == null || voterId == null) return false;
            VoterSeat seat = SeatOf(state, voterId);
            if (seat != null) return seat.Role == VoterRole.Ghost;
            CombatantSnapshot snapshot = state.CombatantOf(voterId);
            return snapshot != null && snapshot.IsHuman && !snapshot.IsAlive;
        }

        /// <summary>The portrait a circle shows: the combatant's own key first, then the ghost key
        /// for a ghost, then its character, otherwise the empty placeholder.</summary>
        public static string PortraitFor(VoteCombatHostViewState state, string combatantId)
        {
            // The literal "empty" is the placeholder key, returned for a null state or id and when
            // nothing else applies.
            if (state == null || string.IsNullOrEmpty(combatantId)) return "empty";
            string explicitKey = state.PortraitKeyOf(combatantId);
            // An explicit key wins unless it is itself the placeholder.
            if (!string.IsNullOrEmpty(explicitKey) && explicitKey != "empty") return explicitKey;
            if (IsGhostVoter(state, combatantId))
                return VoteCombatPortraitKey.Ghost(state.GhostColorOf(combatantId));
            string character = CharacterOf(state, combatantId);
            if (!string.IsNullOrEmpty(character)) return VoteCombatPortraitKey.Character(character);
            return "empty";
        }

        /// <summary>Places a group's voters into free slots; voters past the ring's size are
        /// counted as overflow, never drawn.</summary>
        private static int Place(VoteCombatHostViewState state, List<VoteCircleViewModel> circles,
            List<string> voters, bool ghost, int capacity, int required, int cursor, ref int overflow)
        {
            // The capacity parameter receives the drawn circle count. Voters who reach that limit
            // are counted as overflow. For example, with 3 positions and the slot at 0, three live
            // voters fill positions 1 and 2 and one becomes overflow.
            foreach (string voter in voters)
            {
                if (cursor >= capacity) { overflow++; continue; }
                bool below = cursor >= required;
                // Ghost voters always draw as GhostFilled, but their below flag still follows the
                // threshold.
                var circleState = ghost ? VoteCircleState.GhostFilled
                    : below ? VoteCircleState.BelowThreshold : VoteCircleState.Filled;
                circles.Add(new VoteCircleViewModel(
                    cursor, circleState, below, voter, PortraitFor(state, voter),
                    ghost ? VoteCircleRingKind.Ghost : VoteCircleRingKind.Player, state.GhostColorOf(voter)));
                cursor++;
            }
            return cursor;
        }

        /// <summary>
        /// Executing and Outcome are treated alike for drops, overlays and badges.
        /// </summary>
        private static bool IsExecutingPhase(VoteCombatPhase phase)
        {
            return phase == VoteCombatPhase.Executing || phase == VoteCombatPhase.Outcome;
        }

        private static VoterSeat SeatOf(VoteCombatHostViewState state, string playerId)
        {
            // Linear scan that returns the first seat whose player id matches ordinally, or null.
            foreach (VoterSeat seat in state.Seats)
            {
                if (seat != null && string.Equals(seat.PlayerId, playerId, StringComparison.Ordinal))
                    return seat;
            }
            return null;
        }

        /// <summary>
        /// A seat's non-empty character id takes precedence over the combatant snapshot; null when
        /// neither has one.
        /// </summary>
        private static string CharacterOf(VoteCombatHostViewState state, string combatantId)
        {
            VoterSeat seat = SeatOf(state, combatantId);
            if (seat != null && !string.IsNullOrEmpty(seat.CharacterId)) return seat.CharacterId;
            return state.CombatantOf(combatantId)?.CharacterId;
        }

        /// <summary>
        /// Seats are searched before human combatants, and the first ordinal match wins, so with a
        /// seat and a combatant on the same character the seat's player is returned.
        /// </summary>
        private static string PlayerWithCharacter(VoteCombatHostViewState state, string characterId)
        {
            foreach (VoterSeat seat in state.Seats)
            {
                if (seat != null && string.Equals(seat.CharacterId, characterId, StringComparison.Ordinal))
                    return seat.PlayerId;
            }
            foreach (CombatantSnapshot combatant in state.Combatants)
            {
                if (combatant is { IsHuman: true } &&
                    string.Equals(combatant.CharacterId, characterId, StringComparison.Ordinal))
                {
                    return combatant.Id;
                }
            }
            return null;
        }
    }

    /// <summary>One card's presentation, derived from the room state and its tally.</summary>
    public sealed class VoteCardViewModel
    {
        /// <summary>
        /// The constructor turns a null name, circle list or face text into empty values; the other
        /// references are stored as given and may be null.
        /// </summary>
        public VoteCardViewModel(
            string cardId,
            string defId,
            CombatSide side,
            CardKind kind,
            bool isAuto,
            int row,
            int slotNumber,
            string name,
            string headerPortraitKey,
            IReadOnlyList<VoteCircleViewModel> circles,
            int voteCount,
            int requiredVotes,
            int capacity,
            bool met,
            bool blocked,
            VoteCardOverlayState overlay,
            VoteCardBadgeKind badge,
            int? badgeNumber,
            string actorId,
            string representativeVoterId,
            VoteCardFace face = null,
            string faceRichText = null,
            VoteCardPictogram pictogram = null,
            string representativePortraitKey = null,
            VoteCardSentence sentence = null)
        {
            CardId = cardId;
            DefId = defId;
            Side = side;
            Kind = kind;
            IsAuto = isAuto;
            Row = row;
            SlotNumber = slotNumber;
            Name = name ?? string.Empty;
            HeaderPortraitKey = headerPortraitKey;
            Circles = circles ?? Array.Empty<VoteCircleViewModel>();
            VoteCount = voteCount;
            RequiredVotes = requiredVotes;
            Capacity = capacity;
            Met = met;
            Blocked = blocked;
            Overlay = overlay;
            Badge = badge;
            BadgeNumber = badgeNumber;
            ActorId = actorId;
            RepresentativeVoterId = representativeVoterId;
            Face = face;
            FaceRichText = faceRichText ?? string.Empty;
            Pictogram = pictogram;
            RepresentativePortraitKey = representativePortraitKey;
            Sentence = sentence;
        }

        /// <summary>The portrait key of the card's current representative voter, or null.</summary>
        public string RepresentativePortraitKey { get; }

        public string CardId { get; }
        public string DefId { get; }
        public CombatSide Side { get; }
        public CardKind Kind { get; }
        public bool IsAuto { get; }
        /// <summary>
        /// The board sorts each side by this row, then by CardId.
        /// </summary>
        public int Row { get; }
        public int SlotNumber { get; }
        public string Name { get; }

        /// <summary>The portrait key of the card's actor, or null.</summary>
        public string HeaderPortraitKey { get; }

        /// <summary>The visible vote circles.</summary>
        public IReadOnlyList<VoteCircleViewModel> Circles { get; }

        /// <summary>The number of votes on the card.</summary>
        public int VoteCount { get; }
        /// <summary>
        /// Zero for auto cards; otherwise clamped to zero or more.
        /// </summary>
        public int RequiredVotes { get; }

        /// <summary>The card's vote capacity.</summary>
        public int Capacity { get; }
        /// <summary>
        /// Only friendly cards can be met.
        /// </summary>
        public bool Met { get; }
        /// <summary>
        /// Only enemy cards can be blocked.
        /// </summary>
        public bool Blocked { get; }
        public VoteCardOverlayState Overlay { get; }
        public VoteCardBadgeKind Badge { get; }
        /// <summary>
        /// Can be null even when Badge is Number during Executing or Outcome.
        /// </summary>
        public int? BadgeNumber { get; }
        public string ActorId { get; }
        /// <summary>
        /// The tally's primary voter id, or null when the card has no tally.
        /// </summary>
        public string RepresentativeVoterId { get; }

        /// <summary>The composed card face.</summary>
        public VoteCardFace Face { get; }

        /// <summary>Rich text rendering of the face.</summary>
        public string FaceRichText { get; }

        /// <summary>The card's pictogram.</summary>
        public VoteCardPictogram Pictogram { get; }

        /// <summary>The card's activation sentence.</summary>
        public VoteCardSentence Sentence { get; }
    }
}
