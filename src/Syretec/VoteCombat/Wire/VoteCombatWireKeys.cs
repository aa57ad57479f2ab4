using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.VoteCombat.Wire
{
    /// <summary>
    /// Wire names for the live <c>voteCombat</c> branch. Only these strings cross the wire.
    ///
    /// <para>
    /// Guests submit ballots through <c>submissions/voteCombat/{playerId}</c>.
    /// </para>
    ///
    /// <para>
    /// <b>One Map per card.</b> The durable card id is the map key, and the branch carries a
    /// <see cref="Voters"/> seat map.
    /// </para>
    /// </summary>
    public static class VoteCombatWireKeys
    {
        public const string Root = "voteCombat";
        public const string Turn = "turn";
        public const string Voting = "voting";
        public const string Voters = "voters";
        public const string VoterVotes = "votes";
        public const string VoterGhost = "ghost";
        public const string VoterLocked = "locked";

        /// <summary>
        /// Map of card id to card record (see <see cref="CardWire"/>).
        ///
        /// <para>
        /// Row and side live on each record — the map key carries only the id.
        /// </para>
        /// </summary>
        public const string Cards = "cards";
        public const string CardSide = "side";
        public const string CardRow = "row";
        public const string CardDef = "def";
        public const string CardName = "name";
        public const string CardText = "text";
        public const string CardMagnitude = "magnitude";
        public const string CardDice = "dice";
        public const string CardAuto = "auto";
        public const string CardSlots = "slots";

        public const string SlotState = "state";
        public const string SlotVoter = "voter";
        public const string SlotCharacter = "character";

        public const string SidePlayer = "player";
        public const string SideEnemy = "enemy";

        public const string SlotOpen = "open";
        public const string SlotOptional = "optional";
        public const string SlotReserved = "reserved";
        public const string SlotFilled = "filled";

        /// <summary>
        /// Ballot keys share spellings with voter and branch keys but belong to a different record.
        /// </summary>
        public const string BallotTurn = "turn";
        public const string BallotVotes = "votes";
        public const string BallotLocked = "locked";

        /// <summary>
        /// This lives outside Root, so replacing or deleting Root does not clear submissions; Clear
        /// names both paths.
        /// </summary>
        public static string SubmissionsPath
        {
            get { return "submissions/voteCombat"; }
        }

        public static string ChildPath(string child)
        {
            return Root + "/" + child;
        }

        /// <summary>
        /// The id is joined in as it is, so it must pass CardWire.IsValidCardId or it could form a
        /// different path.
        /// </summary>
        public static string CardPath(string cardId)
        {
            return ChildPath(Cards) + "/" + cardId;
        }

        public static string VoterPath(string playerId)
        {
            return ChildPath(Voters) + "/" + playerId;
        }
    }

    /// <summary>
    /// Value coercion shared by the wire parsers. Every parser in this package reads
    /// Dictionary/List children through here.
    /// </summary>
    public static class VoteCombatWireValues
    {
        /// <summary>
        /// Coerces a wire value to an int. Null, Dictionary and List values, and strings that
        /// are not integers, give null.
        /// </summary>
        public static int? AsNullableInt(object raw)
        {
            if (raw == null)
            {
                return null;
            }
            // Text that is not an integer under the invariant culture gives null instead of
            // reaching AsInt.
            if (raw is string asString && !int.TryParse(asString, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out _))
            {
                return null;
            }
            if (raw is Dictionary<string, object> || raw is List<object>)
            {
                return null;
            }
            return raw.AsInt();
        }

        /// <summary>
        /// Normalises a list-shaped child (<c>slots</c>) into a list of dictionaries. Accepts a
        /// List, or a map keyed by indices (taken in numeric key order); anything else, including
        /// <c>null</c>, gives an empty list.
        /// </summary>
        public static List<Dictionary<string, object>> AsDictList(object raw)
        {
            var list = new List<Dictionary<string, object>>();
            if (raw is List<object> rawList)
            {
                foreach (var inner in rawList)
                {
                    if (inner is Dictionary<string, object> dict)
                    {
                        list.Add(dict);
                    }
                }
            }
            else if (raw is Dictionary<string, object> rawDictionary)
            {
                foreach (var kv in SortedByNumericKey(rawDictionary))
                {
                    if (kv.Value is Dictionary<string, object> dict)
                    {
                        list.Add(dict);
                    }
                }
            }
            return list;
        }


        /// <summary>
        /// Keeps only the entries that coerce to an int. Unparseable values are dropped, not set to
        /// 0.
        /// </summary>
        public static Dictionary<string, int> AsIntMap(object raw)
        {
            var result = new Dictionary<string, int>();
            var dict = raw as Dictionary<string, object>;
            if (dict == null)
            {
                return result;
            }
            foreach (var kv in dict)
            {
                var value = AsNullableInt(kv.Value);
                if (value != null)
                {
                    result[kv.Key] = value.Value;
                }
            }
            return result;
        }

        /// <summary>
        /// Writes <paramref name="value"/> under <paramref name="key"/> only when it is not <c>null</c>;
        /// a written <c>null</c> deletes the key on the wire.
        /// </summary>
        public static void PutIfNotNull(Dictionary<string, object> dict, string key, object value)
        {
            if (value != null)
            {
                dict[key] = value;
            }
        }

        /// <summary>
        /// Like <see cref="PutIfNotNull"/>, but omit-when-false instead of omit-when-null — for the flags that
        /// default off (<c>cards.auto</c>, <c>voters.ghost</c>, <c>voters.locked</c>).
        /// </summary>
        public static void PutIfTrue(Dictionary<string, object> dict, string key, bool value)
        {
            if (value)
            {
                dict[key] = true;
            }
        }

        /// <summary>
        /// Numeric keys sort by value, so "10" comes after "2", and go before any non-numeric keys,
        /// which sort ordinally.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, object>> SortedByNumericKey(Dictionary<string, object> dict)
        {
            var list = new List<KeyValuePair<string, object>>(dict);
            list.Sort((a, b) =>
            {
                var aNumeric = int.TryParse(a.Key, out var aInt);
                var bNumeric = int.TryParse(b.Key, out var bInt);
                if (aNumeric && bNumeric)
                {
                    return aInt.CompareTo(bInt);
                }
                if (aNumeric)
                {
                    return -1;
                }
                if (bNumeric)
                {
                    return 1;
                }
                return string.CompareOrdinal(a.Key, b.Key);
            });
            return list;
        }
    }
}
