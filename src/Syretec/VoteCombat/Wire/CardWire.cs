/*
 * Converts one vote-combat card between an immutable object and the string-keyed dictionary shape
 * used on the wire, in both directions. Outbound, ToDictionary builds one record, and ToMap
 * gathers records under their card ids, skipping ids that IsValidCardId rejects. Inbound, ParseMap
 * hands each key and value to Parse, which rebuilds slots through CardSlotWire.Parse and the
 * shared coercion helpers. Both directions go through the same constructor, so an empty def or
 * dice becomes null however a card is built.
 */
using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Wire
{
    /// <summary>
    /// Wire contract for `voteCombat/cards/{cardId}`.
    ///
    /// <para>
    /// <see cref="CardId"/> is durable and is the map key.
    /// </para>
    /// </summary>
    public sealed class CardWire : IEquatable<CardWire>
    {
        /// <summary>
        /// Characters a <see cref="CardId"/> may not contain.
        /// </summary>
        public const string ForbiddenKeyChars = ".#$[]/";

        /// <summary>
        /// Empty def and dice are folded to null, so "" and null compare equal and are both left
        /// off the wire; null name and text become empty. The card id is stored as given and not
        /// checked here.
        /// </summary>
        public CardWire(
            string cardId,
            CombatSide side,
            int row,
            string name,
            string text,
            bool auto = false,
            IReadOnlyList<CardSlotWire> slots = null,
            string defId = null,
            int? magnitude = null,
            string dice = null)
        {
            CardId = cardId;
            Side = side;
            Row = row;
            Name = name ?? string.Empty;
            Text = text ?? string.Empty;
            Auto = auto;
            DefId = string.IsNullOrEmpty(defId) ? null : defId;
            Magnitude = magnitude;
            Dice = string.IsNullOrEmpty(dice) ? null : dice;
            // The slots are copied into a fresh list with null entries dropped, so Slots never
            // holds null and a null argument gives an empty list.
            var list = new List<CardSlotWire>();
            if (slots != null)
            {
                foreach (var s in slots)
                {
                    if (s != null)
                    {
                        list.Add(s);
                    }
                }
            }
            Slots = list;
        }

        /// <summary>
        /// Durable card id, also the wire map key. Must not be all digits; see
        /// <see cref="IsValidCardId"/>.
        /// </summary>
        public string CardId { get; }

        /// <summary>Side that owns this instance.</summary>
        public CombatSide Side { get; }

        /// <summary>Board row.</summary>
        public int Row { get; }

        /// <summary>Card name. Never null; may be empty.</summary>
        public string Name { get; }

        /// <summary>Card text. Never null; may be empty.</summary>
        public string Text { get; }

        /// <summary>
        /// Catalog definition id. Null when there is none.
        /// </summary>
        public string DefId { get; }

        /// <summary>The card's magnitude. Null when the card has none.</summary>
        public int? Magnitude { get; }

        /// <summary>The card's dice. Null when there are none.</summary>
        public string Dice { get; }

        /// <summary>Written to the wire only when true.</summary>
        public bool Auto { get; }

        /// <summary>Slots, in order, without null entries.</summary>
        public IReadOnlyList<CardSlotWire> Slots { get; }

        /// <summary>
        /// True when a card id may be used as a wire map key: not empty, no forbidden or control
        /// characters, and not all digits.
        /// </summary>
        public static bool IsValidCardId(string cardId)
        {
            if (string.IsNullOrEmpty(cardId))
            {
                return false;
            }
            // numeric stays true only while every character is a digit. Example: "42" passes the
            // character checks but returns false, "c42" returns true, and "c.42" returns false at
            // the dot.
            var numeric = true;
            foreach (var c in cardId)
            {
                if (ForbiddenKeyChars.IndexOf(c) >= 0 || char.IsControl(c))
                {
                    return false;
                }
                if (!char.IsDigit(c))
                {
                    numeric = false;
                }
            }
            return !numeric;
        }

        /// <summary>
        /// Side, row, name and text are always written. Def, magnitude and dice are written only
        /// when non-null, auto only when true, and slots only when at least one exists, as a list
        /// of each slot's own dictionary. A card with none of the optional values, Auto false and
        /// no slots gives exactly four keys. The id is not in the record because it is the map key.
        /// </summary>
        public Dictionary<string, object> ToDictionary()
        {
            var d = new Dictionary<string, object>
            {
                { VoteCombatWireKeys.CardSide, VoteCombatWireEnums.SideToWire(Side) },
                { VoteCombatWireKeys.CardRow, Row },
                { VoteCombatWireKeys.CardName, Name },
                { VoteCombatWireKeys.CardText, Text },
            };
            VoteCombatWireValues.PutIfNotNull(d, VoteCombatWireKeys.CardDef, DefId);
            VoteCombatWireValues.PutIfNotNull(d, VoteCombatWireKeys.CardMagnitude, Magnitude);
            VoteCombatWireValues.PutIfNotNull(d, VoteCombatWireKeys.CardDice, Dice);
            VoteCombatWireValues.PutIfTrue(d, VoteCombatWireKeys.CardAuto, Auto);
            if (Slots.Count > 0)
            {
                var list = new List<object>(Slots.Count);
                foreach (var s in Slots)
                {
                    list.Add(s.ToDictionary());
                }
                d[VoteCombatWireKeys.CardSlots] = list;
            }
            return d;
        }

        /// <summary>
        /// Null cards and cards whose id fails IsValidCardId are skipped; a null sequence gives an
        /// empty map. When two cards share an id, the later one overwrites the earlier entry.
        /// </summary>
        public static Dictionary<string, object> ToMap(IEnumerable<CardWire> cards)
        {
            var map = new Dictionary<string, object>();
            if (cards == null)
            {
                return map;
            }
            foreach (var card in cards)
            {
                if (card != null && IsValidCardId(card.CardId))
                {
                    map[card.CardId] = card.ToDictionary();
                }
            }
            return map;
        }

        /// <summary>
        /// Parses a cards/&lt;cardId&gt; value. <see cref="CardId"/> comes from the map key.
        /// An unknown side falls back to the default side.
        /// </summary>
        public static CardWire Parse(string cardId, object raw)
        {
            // A value that is not a string-keyed dictionary, or an empty key, yields null, and
            // ParseMap uses that null to drop the entry. Slots come through AsDictList, so either
            // a list or an index-keyed map is read.
            var d = raw as Dictionary<string, object>;
            if (d == null || string.IsNullOrEmpty(cardId))
            {
                return null;
            }
            var slots = new List<CardSlotWire>();
            foreach (var entry in VoteCombatWireValues.AsDictList(d.GetValueOrDefault(VoteCombatWireKeys.CardSlots)))
            {
                var slot = CardSlotWire.Parse(entry);
                if (slot != null)
                {
                    slots.Add(slot);
                }
            }
            // SideFromWire returns null for an unrecognised string, and GetValueOrDefault then
            // supplies default(CombatSide). Magnitude goes through AsNullableInt, so a non-integer
            // string, a map or a list leaves it null.
            var side = VoteCombatWireEnums.SideFromWire(d.GetString(VoteCombatWireKeys.CardSide));
            return new CardWire(
                cardId,
                side.GetValueOrDefault(),
                d.GetInt(VoteCombatWireKeys.CardRow),
                d.GetString(VoteCombatWireKeys.CardName),
                d.GetString(VoteCombatWireKeys.CardText),
                d.GetBool(VoteCombatWireKeys.CardAuto),
                slots,
                d.GetString(VoteCombatWireKeys.CardDef),
                VoteCombatWireValues.AsNullableInt(d.GetValueOrDefault(VoteCombatWireKeys.CardMagnitude)),
                d.GetString(VoteCombatWireKeys.CardDice));
        }

        /// <summary>Parses the whole voteCombat/cards map. Entries that <see cref="Parse"/> rejects are dropped.</summary>
        public static Dictionary<string, CardWire> ParseMap(object raw)
        {
            var map = new Dictionary<string, CardWire>();
            var dict = raw as Dictionary<string, object>;
            if (dict == null)
            {
                return map;
            }
            foreach (var kv in dict)
            {
                var card = Parse(kv.Key, kv.Value);
                if (card != null)
                {
                    map[kv.Key] = card;
                }
            }
            return map;
        }

        /// <summary>
        /// Every field is compared with ordinal string comparison, then the slots are compared
        /// pairwise in order, so the same slots in a different order are not equal.
        /// </summary>
        public bool Equals(CardWire other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            if (other == null || !string.Equals(CardId, other.CardId, StringComparison.Ordinal)
                || Side != other.Side || Row != other.Row
                || !string.Equals(Name, other.Name, StringComparison.Ordinal)
                || !string.Equals(Text, other.Text, StringComparison.Ordinal)
                || !string.Equals(DefId, other.DefId, StringComparison.Ordinal)
                || Magnitude != other.Magnitude
                || !string.Equals(Dice, other.Dice, StringComparison.Ordinal)
                || Auto != other.Auto || Slots.Count != other.Slots.Count)
            {
                return false;
            }
            for (var i = 0; i < Slots.Count; i++)
            {
                if (!Slots[i].Equals(other.Slots[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public override bool Equals(object obj) { return Equals(obj as CardWire); }

        /// <summary>
        /// Combines the fields that Equals checks, multiplying by 397 and XOR-ing each one in. The
        /// arithmetic is unchecked, so overflow wraps instead of throwing. A null Magnitude hashes
        /// to 0, and Name and Text need no null check because the constructor never leaves them
        /// null.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hash = CardId != null ? StringComparer.Ordinal.GetHashCode(CardId) : 0;
                hash = (hash * 397) ^ (int)Side;
                hash = (hash * 397) ^ Row;
                hash = (hash * 397) ^ StringComparer.Ordinal.GetHashCode(Name);
                hash = (hash * 397) ^ StringComparer.Ordinal.GetHashCode(Text);
                hash = (hash * 397) ^ (DefId != null ? StringComparer.Ordinal.GetHashCode(DefId) : 0);
                hash = (hash * 397) ^ Magnitude.GetHashCode();
                hash = (hash * 397) ^ (Dice != null ? StringComparer.Ordinal.GetHashCode(Dice) : 0);
                hash = (hash * 397) ^ (Auto ? 1 : 0);
                foreach (var slot in Slots)
                {
                    hash = (hash * 397) ^ slot.GetHashCode();
                }
                return hash;
            }
        }

        /// <summary>
        /// Diagnostic text, not the wire format. Example: id "c1", Enemy, row 2, def "d", name "N"
        /// and Auto true give c1 enemy#2 d "N" auto, followed by the slots joined by commas inside
        /// square brackets.
        /// </summary>
        public override string ToString()
        {
            return $"{CardId} {VoteCombatWireEnums.SideToWire(Side)}#{Row} {DefId} \"{Name}\"{(Auto ? " auto" : string.Empty)} [{string.Join(",", Slots)}]";
        }
    }
}
