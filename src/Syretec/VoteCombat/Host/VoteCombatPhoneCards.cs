/*
 * Turns the host's view state into the card list sent to phones. Each dealt card gets a display
 * name and a plain-text description rendered from segments composed against the card's tally. It
 * also gets an optional leading number taken from the first segment, and one slot per vote circle.
 * The boss predicate is built once per Build call from the state's combatants and shared by every
 * card in that call. Auto cards always carry an empty slot list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Data;
using Syretec.VoteCombat.UI;
using Syretec.VoteCombat.Wire;

namespace Syretec.VoteCombat.Host
{
    public sealed class VoteCombatPhoneCards
    {
        private readonly IVoteCombatText text;
        private readonly VoteCardViewBuilder builder;

        public VoteCombatPhoneCards(IVoteCombatText text)
        {
            this.text = text ?? throw new ArgumentNullException(nameof(text));
            builder = new VoteCardViewBuilder(text, null);
        }

        public IReadOnlyList<CardWire> Build(VoteCombatHostViewState state)
        {
            List<CardWire> cards = new List<CardWire>();
            // A null state or an empty hand yields an empty list, never null, so callers can
            // enumerate the result directly.
            if (state == null || state.Cards.Count == 0)
            {
                return cards;
            }
            Func<string, bool> isBoss = DescriptionContext.BossesAmong(state.Combatants);
            foreach (DealtCard card in state.Cards)
            {
                // Cards without a definition, or whose id fails CardWire.IsValidCardId, are
                // dropped silently, so the result can be shorter than state.Cards.
                if (card?.Def == null || !CardWire.IsValidCardId(card.CardId))
                {
                    continue;
                }
                cards.Add(BuildCard(state, card, isBoss));
            }
            return cards;
        }

        public CardWire Build(VoteCombatHostViewState state, DealtCard card)
        {
            // Unlike the list overload, this one throws for a missing card or definition instead
            // of skipping it, while a null state is replaced by VoteCombatHostViewState.Empty.
            if (card?.Def == null)
            {
                throw new ArgumentNullException(nameof(card));
            }
            state = state ?? VoteCombatHostViewState.Empty;
            return BuildCard(state, card, DescriptionContext.BossesAmong(state.Combatants));
        }

        private CardWire BuildCard(VoteCombatHostViewState state, DealtCard card, Func<string, bool> isBoss)
        {
            VoteCardDefinition def = card.Def;
            CardTally tally = state.TallyOf(card.CardId);
            // Companion cards are named from the builder using the state; all other cards use the
            // text source keyed by definition id.
            string name = VoteCardViewBuilder.IsCompanionCard(def) ? builder.CompanionName(state, card) : text.CardName(def.Id);
            string sparedName = string.IsNullOrEmpty(card.SparedId) ? null : state.DisplayNameOf(card.SparedId);
            DescriptionContext context = new DescriptionContext(null, sparedName, state.DamageBonus, isBoss);
            IReadOnlyList<DescriptionSegment> segments = VoteCardDescription.Compose(card, tally, context);
            // Companion cards get no text override, so their description comes only from the
            // composed segments.
            string overridden = VoteCardViewBuilder.IsCompanionCard(def) ? null : text.CardText(def.Id);
            string description = VoteCardDescriptionRenderer.RenderPlain(segments, card.Side, text, overridden);
            (int? number, string numberText) = FirstLineNumber(segments);

            List<CardSlotWire> slots = new List<CardSlotWire>();
            if (!card.IsAuto)
            {
                // The circle-state out value is discarded, and circles that SlotOf maps to null
                // are left out of the slot list.
                foreach (VoteCircleViewModel circle in VoteCardViewBuilder.BuildCircles(state, card, tally, out _))
                {
                    CardSlotWire slot = SlotOf(circle, def);
                    if (slot != null)
                    {
                        slots.Add(slot);
                    }
                }
            }
            return new CardWire(card.CardId, card.Side, card.Row, name, description, card.IsAuto, slots, def.Id, number, numberText);
        }

        /// <summary>
        /// Reads only the first segment, preferring its "dice" parameter over "amount". For
        /// example, "3" gives (3, null), a non-integer such as "X+1" gives (null, "X+1"), and a
        /// missing value or "?" gives (null, null). At most one of the two results is non-null.
        /// </summary>
        public static (int? Number, string NumberText) FirstLineNumber(IReadOnlyList<DescriptionSegment> segments)
        {
            DescriptionSegment first = segments != null && segments.Count > 0 ? segments[0] : null;
            string raw = first?.Param("dice") ?? first?.Param("amount");
            if (string.IsNullOrEmpty(raw) || raw == "?")
            {
                return (null, null);
            }
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                return (null, raw);
            }
            return (value, null);
        }

        /// <summary>
        /// Empty required, optional and character circles map to open, optional and reserved slots.
        /// A reserved slot is tagged with the character the definition requires, or null if there
        /// is none. Every filled state, including ghost-filled, becomes a filled slot with the
        /// circle's voter id. Any other state falls back to open, and a null circle gives null.
        /// </summary>
        public static CardSlotWire SlotOf(VoteCircleViewModel circle, VoteCardDefinition def)
        {
            if (circle == null)
            {
                return null;
            }
            switch (circle.State)
            {
                case VoteCircleState.RequiredEmpty:
                    return CardSlotWire.Open();
                case VoteCircleState.OptionalEmpty:
                    return CardSlotWire.Optional();
                case VoteCircleState.CharacterSlotEmpty:
                    return CardSlotWire.Reserved(def?.RequiresCharacter?.ToString());
                case VoteCircleState.RequiredFilled:
                case VoteCircleState.OptionalFilled:
                case VoteCircleState.CharacterSlotFilled:
                case VoteCircleState.GhostFilled:
                    return CardSlotWire.Filled(circle.VoterId);
                default:
                    return CardSlotWire.Open();
            }
        }
    }
}
