/*
 * Describes one card slot as a state plus an optional voter and character, with value equality and
 * a conversion to and from a string-keyed object map. The constructor folds empty strings to null,
 * so Equals, GetHashCode, ToString and ToDictionary all see a single form for an absent field;
 * each static factory fills only the field that fits its state.
 */
using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Wire
{
    public sealed class CardSlotWire : IEquatable<CardSlotWire>
    {
        public CardSlotWire(CardSlotState state, string voter = null, string character = null)
        {
            State = state;
            // Because of this folding, a slot built with voter "" equals one built with no voter
            // and hashes the same.
            Voter = string.IsNullOrEmpty(voter) ? null : voter;
            Character = string.IsNullOrEmpty(character) ? null : character;
        }

        public CardSlotState State { get; }
        public string Voter { get; }
        public string Character { get; }

        public static CardSlotWire Open() => new CardSlotWire(CardSlotState.Open);
        public static CardSlotWire Optional() => new CardSlotWire(CardSlotState.Optional);
        public static CardSlotWire Reserved(string character) => new CardSlotWire(CardSlotState.Reserved, character: character);
        public static CardSlotWire Filled(string voter) => new CardSlotWire(CardSlotState.Filled, voter: voter);

        public Dictionary<string, object> ToDictionary()
        {
            var result = new Dictionary<string, object>
            {
                ["state"] = VoteCombatWireEnums.SlotStateToWire(State),
            };
            VoteCombatWireValues.PutIfNotNull(result, "voter", Voter);
            VoteCombatWireValues.PutIfNotNull(result, "character", Character);
            return result;
        }

        public static CardSlotWire Parse(object raw)
        {
            if (!(raw is Dictionary<string, object> map))
                return null;
            // When SlotStateFromWire yields no state, the whole slot is rejected with null; voter
            // and character stay optional.
            CardSlotState? state = VoteCombatWireEnums.SlotStateFromWire(map.GetString("state", null));
            if (state == null)
                return null;
            return new CardSlotWire(state.Value, map.GetString("voter", null), map.GetString("character", null));
        }

        public bool Equals(CardSlotWire other)
        {
            if (ReferenceEquals(this, other))
                return true;
            return other != null
                   && State == other.State
                   && string.Equals(Voter, other.Voter, StringComparison.Ordinal)
                   && string.Equals(Character, other.Character, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) => Equals(obj as CardSlotWire);

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = (int)State;
                // Each step multiplies by 397 and XORs in the next field, so the same string held
                // in Character rather than Voter usually hashes differently; an absent field
                // contributes 0.
                hash = hash * 397 ^ (Voter != null ? StringComparer.Ordinal.GetHashCode(Voter) : 0);
                hash = hash * 397 ^ (Character != null ? StringComparer.Ordinal.GetHashCode(Character) : 0);
                return hash;
            }
        }

        public override string ToString()
        {
            // Appends each present field after a ':', e.g. a filled slot for voter "p1" gives the
            // state's wire text followed by ":p1".
            return VoteCombatWireEnums.SlotStateToWire(State)
                   + (Voter != null ? ":" + Voter : string.Empty)
                   + (Character != null ? ":" + Character : string.Empty);
        }
    }
}
