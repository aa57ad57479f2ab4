using System.Collections.Generic;
using Syretec.VoteCombat.Wire;

namespace MelsaVik.FirebaseRest.Fakes
{
    /// <summary>
    /// Test helpers for the vote-combat node at <c>games/&lt;room&gt;/voteCombat</c>, the
    /// ballot branch <c>games/&lt;room&gt;/submissions/voteCombat/&lt;playerId&gt;</c> and the
    /// per-player game data, read and written through the shared wire types.
    /// </summary>
    public static class VoteCombatWire
    {
        public static string RootPath(string room) => "games/" + room + "/voteCombat";
        public static string ChildPath(string room, string child) => RootPath(room) + "/" + child;
        public static string BallotPath(string room, string playerId) =>
            "games/" + room + "/submissions/voteCombat/" + playerId;

        /// <summary>Write an unlocked ballot straight into the fake database.</summary>
        public static void WriteBallot(
            FakeFirebaseBackend backend, string room, string playerId, int turn,
            params (string card, int value)[] votes)
        {
            WriteBallot(backend, room, playerId, turn, locked: false, votes);
        }

        /// <summary>Write a ballot straight into the fake database, optionally locked.</summary>
        public static void WriteBallot(
            FakeFirebaseBackend backend, string room, string playerId, int turn,
            bool locked, params (string card, int value)[] votes)
        {
            var map = new Dictionary<string, int>();
            if (votes != null)
            {
                foreach (var (card, v) in votes)
                {
                    // Null or empty card ids are dropped, and a repeated card keeps its last
                    // value.
                    if (!string.IsNullOrEmpty(card)) map[card] = v;
                }
            }
            backend.Db.Put(BallotPath(room, playerId), new BallotWire(turn, map, locked).ToDictionary());
        }

        /// <summary>Write a ballot with no votes map.</summary>
        public static void ClearBallot(FakeFirebaseBackend backend, string room, string playerId, int turn)
        {
            backend.Db.Put(BallotPath(room, playerId), new BallotWire(turn, null, locked: false).ToDictionary());
        }

        /// <summary>Remove the player's ballot row.</summary>
        public static void DeleteBallot(FakeFirebaseBackend backend, string room, string playerId)
        {
            backend.Db.Delete(BallotPath(room, playerId));
        }

        /// <summary>
        /// Subtree snapshot of <c>games/&lt;room&gt;/voteCombat</c>, or null when the node is
        /// absent.
        /// </summary>
        public static Dictionary<string, object> Node(FakeFirebaseBackend backend, string room)
        {
            return backend.Db.GetDict(RootPath(room));
        }

        /// <summary>The server <c>turn</c>, or null when absent or not a number.</summary>
        public static int? Turn(FakeFirebaseBackend backend, string room)
        {
            object raw = backend.Db.Get(ChildPath(room, "turn"));
            return VoteCombatWireValues.AsNullableInt(raw);
        }

        /// <summary>The server <c>voting</c> flag, or null when the key is absent.</summary>
        public static bool? Voting(FakeFirebaseBackend backend, string room)
        {
            object raw = backend.Db.Get(ChildPath(room, "voting"));
            // A present value that does not read as a bool maps to false, unlike an absent key,
            // which gives null.
            return raw == null ? (bool?)null : raw.AsBool(false);
        }

        /// <summary>Every server voter entry through <c>VoterWire.ParseMap</c>.</summary>
        public static Dictionary<string, VoterWire> Voters(FakeFirebaseBackend backend, string room)
        {
            object raw = backend.Db.Get(ChildPath(room, "voters"));
            return VoterWire.ParseMap(raw);
        }

        /// <summary>One server voter through <c>VoterWire.Parse</c>.</summary>
        public static VoterWire Voter(FakeFirebaseBackend backend, string room, string playerId)
        {
            object raw = backend.Db.Get(ChildPath(room, "voters") + "/" + playerId);
            return VoterWire.Parse(playerId, raw);
        }

        /// <summary>Every server card entry through <c>CardWire.ParseMap</c>.</summary>
        public static Dictionary<string, CardWire> Cards(FakeFirebaseBackend backend, string room)
        {
            object raw = backend.Db.Get(ChildPath(room, "cards"));
            return CardWire.ParseMap(raw);
        }

        /// <summary>One server card through <c>CardWire.Parse</c>.</summary>
        public static CardWire Card(FakeFirebaseBackend backend, string room, string cardId)
        {
            object raw = backend.Db.Get(ChildPath(room, "cards") + "/" + cardId);
            return CardWire.Parse(cardId, raw);
        }

        /// <summary>The voter ids of the filled slots of the given card; empty when absent.</summary>
        public static List<string> FilledBy(
            FakeFirebaseBackend backend, string room, string cardId)
        {
            var filledBy = new List<string>();
            CardWire card = Card(backend, room, cardId);
            if (card == null) return filledBy;
            foreach (CardSlotWire slot in card.Slots)
            {
                if (slot.State == CardSlotState.Filled) filledBy.Add(slot.Voter);
            }
            return filledBy;
        }

        /// <summary>One server ballot through <c>BallotWire.Parse</c>.</summary>
        public static BallotWire Ballot(FakeFirebaseBackend backend, string room, string playerId)
        {
            object raw = backend.Db.Get(BallotPath(room, playerId));
            return BallotWire.Parse(raw);
        }

        /// <summary>True when some ballot row exists under the room's voteCombat submissions.</summary>
        public static bool AnyBallots(FakeFirebaseBackend backend, string room)
        {
            // Relies on empty parents being pruned, so deleting the last ballot makes this false.
            return backend.Db.Exists("games/" + room + "/submissions/voteCombat");
        }

        /// <summary>The whole per-player game data node snapshot, or null.</summary>
        public static Dictionary<string, object> PlayerGameDataSnapshot(
            FakeFirebaseBackend backend, string room, string playerId)
        {
            return backend.Db.GetDict("games/" + room + "/playerGameData/" + playerId);
        }
    }
}
