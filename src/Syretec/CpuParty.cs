using System;
using System.Collections.Generic;
using MelsaVik.FirebaseRest;

namespace Syretec
{
    public sealed class CpuPartyDeps
    {
        public Func<bool> Offered = () => true;
        public Func<bool> InLobby = () => true;
        public Func<int> CompanionCount = () => 0;
        public IPlayerRemovalHandler Removal;
        /// <summary>
        /// By default a localized name is picked from a random starting key, skipping names already
        /// taken.
        /// </summary>
        public Func<ICollection<string>, string> NameFor = taken => CpuPlayers.NameFor(
            Array.ConvertAll(CpuPlayers.NameKeys, key => Localization.T(key)),
            taken,
            UnityEngine.Random.Range(0, CpuPlayers.NameKeys.Length));
        public Func<Dictionary<string, object>, System.Threading.Tasks.Task> Write;
        public Func<int> SeatedCount;

        public static CpuPartyDeps ForGame(GameManager game, SubmissionResolver resolver) => new()
        {
            Offered = () => !game.IsDlcPack && !game.IsGridRunActive && game.PlayerGm?.IsActive != true
                         && PlayerRosterManager.FindGameMasterId(game.RoomService?.Players) == null,
            InLobby = () => game.currentState == GameState.Lobby,
            CompanionCount = () => game.Companions.Count,
            Removal = game.PlayerRosterManager,
            Write = resolver.WriteRosterPatch,
            SeatedCount = resolver.SeatedCount,
        };
    }

    /// <summary>
    /// CPU players: NPCs that seat in the lobby like any other player and act
    /// through the existing action menu and mini-game answers.
    ///
    /// <para>
    /// Added and removed by roster patches. The client that adds the CPUs names
    /// them and rolls their characters, so the pick is made once and shared.
    /// <see cref="CpuAnswerDealer"/> deals the CPU answers.
    /// </para>
    /// </summary>
    public sealed class CpuParty
    {
        private readonly RoomService roomService;
        private readonly CpuPartyDeps deps;

        public CpuParty(RoomService roomService, CpuPartyDeps deps, CpuAnswerDeps answers)
        {
            this.roomService = roomService ?? throw new ArgumentNullException(nameof(roomService));
            this.deps = deps ?? throw new ArgumentNullException(nameof(deps));
            Answers = new CpuAnswerDealer(roomService, answers);

            this.roomService.PlayersChanged += DressCpus;
        }

        public CpuAnswerDealer Answers { get; }

        /// <summary>Unsubscribes the character-dressing sweep from the room's player map.</summary>
        public void Stop() => roomService.PlayersChanged -= DressCpus;

        public bool HasCpus => CpuPlayers.In(roomService.Players).Count > 0;

        public bool CanAdd => Addable > 0;

        private int Addable
        {
            get
            {
                if (!deps.Offered() || !roomService.IsConnected || !roomService.IsSharedLoaded) return 0;

                var players = roomService.Players;
                // Without a resolver count, every entry in the player map counts as seated.
                var seated = deps.SeatedCount?.Invoke() ?? players.Count;
                // The room holds at most 3 CPUs at a time.
                var room = 3 - CpuPlayers.In(players).Count;
                var seats = (roomService.Shared.MaxPlayers ?? int.MaxValue) - seated;
                var party = 8 - (seated + deps.CompanionCount());
                // The smallest of CPU room, free seats and free party seats wins, never below 0.
                // Example: 1 CPU, 4 seated of 5 max, 2 companions gives min(2, 1, 2) = 1.
                return Math.Max(0, Math.Min(room, Math.Min(seats, party)));
            }
        }

        /// <summary>Asks one CPU to step into the lobby. False means no CPU could be seated.</summary>
        public bool TryAdd() => SeatCpus(1) == 1;

        /// <summary>
        /// Tops the room up to two CPUs when a run is about to start with only
        /// one human in it. A run with more humans is left alone.
        /// </summary>
        public bool SeatForSoloStart(string playerId)
        {
            var players = roomService.Players;
            if (!deps.InLobby() || string.IsNullOrEmpty(playerId) || !players.ContainsKey(playerId)) return false;
            if (CpuPlayers.HumanCount(players) != 1) return false;

            var cpus = CpuPlayers.In(players).Count;
            // Tops up to two CPUs; returns true if any CPU is present afterward, even if none were
            // added now.
            return cpus + SeatCpus(2 - cpus) > 0;
        }

        /// <summary>Seats up to <paramref name="count"/> CPUs in one write and returns how many were seated.</summary>
        private int SeatCpus(int count)
        {
            // Capped by Addable, so asking for more never overfills room, seats or party.
            var wanted = Math.Min(count, Addable);
            if (wanted <= 0) return 0;

            var patch = new Dictionary<string, object>();
            // The CPUs take their characters straight away, so every client sees the same picks.
            foreach (var seat in CpuPlayers.Plan(wanted, roomService.Players, deps.NameFor))
            {
                patch["players/" + seat.Id] = new Dictionary<string, object>
                {
                    { "playerId", seat.Id },
                    { "playerName", seat.Name },
                    { "characterId", seat.Character.ToString() },
                    { "score", 0 },
                    { "hasVoted", false },
                };
            }

            if (patch.Count > 0) Apply(patch);
            // Reports the number planned, not whether the async write succeeded.
            return patch.Count;
        }

        /// <summary>Removes a CPU seat. Any repeat dismissal is a no-op.</summary>
        public void Remove(string cpuId)
        {
            // Ids that aren't CPUs or aren't seated are ignored, which makes repeats harmless.
            if (!CpuPlayers.IsCpu(cpuId) || !roomService.Players.ContainsKey(cpuId)) return;

            var patch = new Dictionary<string, object>();
            deps.Removal.AppendRemovalPatch(cpuId, patch);
            Apply(patch);
            // Cleanup runs straight after the write is sent, without waiting for it.
            deps.Removal.RunCleanup(cpuId);
        }

        /// <summary>
        /// Gives every CPU seat a character no other seat holds, writing only the seats whose
        /// character changes. Runs on every change to the room's player map.
        /// </summary>
        private void DressCpus()
        {
            var players = roomService.Players;
            var seats = CpuPlayers.In(players);
            if (seats.Count == 0) return;

            // A seat keeps its character on every later pass unless another seat already holds it.
            var taken = new HashSet<CharacterId>();
            foreach (var entry in players)
            {
                // Human characters are reserved first, so a CPU always yields to a human on the
                // same character.
                if (entry.Value != null && !CpuPlayers.IsCpu(entry.Key)) taken.Add(entry.Value.Character);
            }

            Dictionary<string, object> patch = null;
            foreach (var seat in seats)
            {
                var character = CpuPlayers.CharacterFor(seat.Character, taken);
                taken.Add(character);
                // Unchanged seats are not written, so the resulting change event ends the sweep
                // instead of looping.
                if (character == seat.Character) continue;

                patch ??= new Dictionary<string, object>();
                patch["players/" + seat.Id + "/characterId"] = character.ToString();
            }
            if (patch != null) Apply(patch);
        }

        /// <summary>
        /// Fire-and-forget: callers don't wait, and a failed write is only logged, not retried.
        /// </summary>
        private async void Apply(Dictionary<string, object> patch)
        {
            try
            {
                await (deps.Write != null ? deps.Write(patch) : roomService.ApplyPatch(patch, WriteDelivery.BestEffort));
            }
            catch (Exception ex)
            {
                GameLogger.LogError("CpuParty", $"Failed to write the CPU seats: {ex.Message}");
            }
        }
    }
}
