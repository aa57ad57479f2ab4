using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelsaVik.FirebaseRest
{
    /// <summary>
    /// Dice-roll sync over the room tree. The host arms phones through diceRollers/players/{uid}
    /// (remapped by RoomService into shared/), each entry holding the dice to roll
    /// ({"D20": 2}), whether the roll UI is focused, and an optional context tag. Phones answer
    /// under submissions/rolls/{uid}, which RoomService already parses into
    /// <see cref="RoomService.Rolls"/>; submissions are read from there.
    /// </summary>
    public sealed class FirebaseDiceRollCommunicator : IDiceRollCommunicator
    {
        private const string RollersPath = "diceRollers";
        private const string RollerPlayersPath = RollersPath + "/players";
        private const string RollsSubmissionType = "rolls";
        private const string RollsSubmissionPath = "submissions/" + RollsSubmissionType;

        private readonly RoomService roomService;
        private bool disposed;

        public FirebaseDiceRollCommunicator(RoomService roomService)
        {
            this.roomService = roomService ?? throw new ArgumentNullException(nameof(roomService));
        }

        /// <summary>
        /// Replaces the whole roller setup and clears earlier roll submissions in one write, so a
        /// new roll window never reads a throw from the last one.
        /// </summary>
        public Task PublishRollerSetup(Dictionary<string, PlayerRollSpec> rollSpecsByPlayer, bool focused = false, string context = null)
        {
            if (disposed) return Task.CompletedTask;
            var players = new Dictionary<string, object>();
            if (rollSpecsByPlayer != null)
            {
                foreach (var kv in rollSpecsByPlayer)
                {
                    if (string.IsNullOrEmpty(kv.Key) || kv.Value == null) continue;
                    players[kv.Key] = RollerEntry(kv.Value, focused, context);
                }
            }

            return roomService.ApplyPatch(new Dictionary<string, object>
            {
                [RollsSubmissionPath] = null,
                [RollersPath] = players.Count > 0
                    ? new Dictionary<string, object> { ["players"] = players }
                    : null,
            });
        }

        /// <summary>Arms one more roller (a late joiner) without touching the others.</summary>
        public Task AddRoller(string playerId, PlayerRollSpec rollSpec, bool focused = false, string context = null)
        {
            if (disposed || string.IsNullOrEmpty(playerId) || rollSpec == null) return Task.CompletedTask;
            return roomService.SetValue(RollerPlayersPath + "/" + playerId, RollerEntry(rollSpec, focused, context));
        }

        /// <summary>Disarms a roller and drops whatever it had submitted.</summary>
        public Task RemoveRoller(string playerId)
        {
            if (disposed || string.IsNullOrEmpty(playerId)) return Task.CompletedTask;
            return roomService.ApplyPatch(new Dictionary<string, object>
            {
                [RollerPlayersPath + "/" + playerId] = null,
                [RollsSubmissionPath + "/" + playerId] = null,
            });
        }

        /// <summary>Removes the roller setup and all roll submissions.</summary>
        public Task ClearRollerData()
        {
            return roomService.ApplyPatch(new Dictionary<string, object>
            {
                [RollersPath] = null,
                [RollsSubmissionPath] = null,
            });
        }

        public bool TryGetPlayerRollSubmission(string playerId, out float velocityX, out float velocityY, out float velocityZ, out float xOffsetNormalized)
        {
            velocityX = velocityY = velocityZ = xOffsetNormalized = 0f;
            if (!TryGetEntries(playerId, out var entries)) return false;

            // The first submitted throw (ordinal die-id order) is the player's single roll.
            RollSubmissionEntry entry = entries[0];
            velocityX = entry.Velocity.x;
            velocityY = entry.Velocity.y;
            velocityZ = entry.Velocity.z;
            xOffsetNormalized = entry.XOffsetNormalized;
            return true;
        }

        public int GetPlayerRollSubmissions(string playerId, List<PlayerRollState> outRolls)
        {
            if (outRolls == null || !TryGetEntries(playerId, out var entries)) return 0;
            for (int i = 0; i < entries.Count; i++) outRolls.Add(entries[i].ToPlayerRollState());
            return entries.Count;
        }

        public void Dispose()
        {
            // The room data is owned by the phase, which clears it explicitly; disposing only
            // stops this communicator from arming anyone afterwards.
            disposed = true;
        }

        private bool TryGetEntries(string playerId, out IReadOnlyList<RollSubmissionEntry> entries)
        {
            entries = null;
            if (string.IsNullOrEmpty(playerId)) return false;
            var rolls = roomService.Rolls;
            return rolls != null && rolls.TryGetValue(playerId, out entries) && entries != null && entries.Count > 0;
        }

        private static Dictionary<string, object> RollerEntry(PlayerRollSpec spec, bool focused, string context)
        {
            var dice = new Dictionary<string, object>();
            foreach (var kv in spec.ToFirebasePayload()) dice[kv.Key] = kv.Value;

            var entry = new Dictionary<string, object>
            {
                ["dice"] = dice,
                ["totalDice"] = spec.TotalDice,
                ["focused"] = focused,
            };
            if (!string.IsNullOrEmpty(context)) entry["context"] = context;
            return entry;
        }
    }
}
