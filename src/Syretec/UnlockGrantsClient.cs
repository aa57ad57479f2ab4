namespace Syretec
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Newtonsoft.Json;

    /// <summary>
    /// One unlock aimed at one player. Sent over the wire.
    /// </summary>
    public sealed class UnlockGrant
    {
        public UnlockGrant(string playerId, string itemId)
        {
            PlayerId = playerId;
            ItemId = itemId;
        }

        [JsonProperty("playerId")]
        public string PlayerId { get; }
        [JsonProperty("itemId")]
        public string ItemId { get; }
    }

    /// <summary>
    /// A grant the function refused, with its reason, so a refusal shows somebody why and
    /// can simply be rolled again.
    /// </summary>
    public sealed class SkippedUnlockGrant
    {
        [JsonProperty("playerId")]
        public string PlayerId;
        [JsonProperty("itemId")]
        public string ItemId;
        [JsonProperty("reason")]
        public string Reason;
    }

    /// <summary>
    /// What grantRoomUnlocks settled for. Status says how the call settled, not whether
    /// any grant landed – ask Granted/Skipped for that.
    /// </summary>
    public sealed class GrantRoomUnlocksResult
    {
        /// <summary>Some or all of the grants landed.</summary>
        public const string StatusGranted = "granted";
        /// <summary>An identical earlier request settled first and this call mirrors its
        /// outcome. Send a new grantId for a genuinely new roll.</summary>
        public const string StatusDuplicate = "duplicate";
        /// <summary>The rate cap is spent; nothing was attempted or refused.</summary>
        public const string StatusRateLimited = "rateLimited";

        [JsonProperty("status")]
        public string Status;

        /// <summary>True when the grants stand – granted, or a duplicate mirroring an outcome
        /// that did grant. A rate-limited call granted nothing.</summary>
        public bool Succeeded => Status == StatusGranted || Status == StatusDuplicate;

        [JsonProperty("granted")]
        public List<UnlockGrant> Granted = new List<UnlockGrant>();
        [JsonProperty("skipped")]
        public List<SkippedUnlockGrant> Skipped = new List<SkippedUnlockGrant>();
    }

    /// <summary>
    /// What completeDemoRun settled for: the prize draw's outcome for this room's run id.
    /// </summary>
    public sealed class DemoRunResult
    {
        public const string OutcomePrize = "prize";
        public const string OutcomeEloil = "eloil";

        /// <summary>The kind of prize a ticket redeems – the only kind there is.</summary>
        public const string PrizeSteamKey = "steamKey";

        [JsonProperty("outcome")]
        public string Outcome;

        /// <summary>True when the outcome is a prize ticket.</summary>
        public bool IsPrize => Outcome == OutcomePrize;

        /// <summary>The kind of prize ticketId redeems; null for eloil.</summary>
        [JsonProperty("prize")]
        public string Prize;
        [JsonProperty("ticketId")]
        public string TicketId;
        /// <summary>The one-time redeem code; null for eloil.</summary>
        [JsonProperty("claimCode")]
        public string ClaimCode;

        /// <summary>Who settled together, as echoed back by the function.</summary>
        [JsonProperty("playerIds")]
        public List<string> PlayerIds = new List<string>();
    }

    /// <summary>
    /// Client side of the grantRoomUnlocks cloud function: quest rewards and unlock-shop
    /// purchases land on player identities through one place – the function is the only
    /// code that counts anywhere.
    /// </summary>
    public sealed class UnlockGrantsClient
    {
        /// <summary>The cloud function's export name.</summary>
        public const string GrantRoomUnlocksFunction = "grantRoomUnlocks";

        /// <summary>The prize draw's function.</summary>
        public const string CompleteDemoRunFunction = "completeDemoRun";

        /// <summary>The most grants one call may carry.</summary>
        public const int MaxGrantsPerCall = 16;

        private readonly IFunctionsCommunicator functions;

        public UnlockGrantsClient(IFunctionsCommunicator functions)
        {
            // Fails at construction so a missing communicator never surfaces later as a null call
            // mid-grant.
            this.functions = functions ?? throw new ArgumentNullException(nameof(functions));
        }

        /// <summary>A grant id for a new request: unique per grant. No dashes, so it survives
        /// key escaping untouched.</summary>
        public static string NewId()
        {
            // The "N" format gives 32 hex digits with no dashes or braces.
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// The human players of the room's party; ordinal-ordered so the recipient list is
        /// stable across clients. PartyOf decides who the party is.
        /// </summary>
        public static List<string> HumanRecipients(IReadOnlyDictionary<string, Player> roomPlayers)
        {
            var party = PlayerRosterManager.PartyOf(roomPlayers);
            // With no party there are no recipients; an empty list, never null.
            if (party == null) return new List<string>();

            // Empty ids are dropped, and the ordinal sort keeps every client building the same
            // list regardless of culture.
            return party.Keys
                .Where(id => !string.IsNullOrEmpty(id))
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Sends one request through the cloud function. Throws on transport failure and
        /// whatever the function throws.
        /// </summary>
        /// <param name="roomCode">The room the grants are for.</param>
        /// <param name="grantId">One id per grant, e.g. UnlockGrantsClient.NewId(). Reusing
        /// an id is the duplicate path, not a new grant.</param>
        /// <param name="source">"questReward" or "unlockShop".</param>
        /// <param name="grants">Who gets what; at most <see cref="MaxGrantsPerCall"/> entries,
        /// all distinct (player, item) pairs.</param>
        public async Task<GrantRoomUnlocksResult> GrantRoomUnlocksAsync(
            string roomCode,
            string grantId,
            string source,
            IReadOnlyList<UnlockGrant> grants)
        {
            if (string.IsNullOrEmpty(roomCode))
                throw new ArgumentException("a room code", nameof(roomCode));
            if (string.IsNullOrEmpty(grantId))
                throw new ArgumentException("a grant id", nameof(grantId));
            // Only the two sources the function accepts get through; the shop passes its own node
            // key, so the two must stay in step.
            if (source != "questReward" && source != UnlockShop.NodeKey)
                throw new ArgumentException($"unknown grant source '{source}'", nameof(source));
            // An empty list is allowed through; only null is refused here.
            if (grants == null) throw new ArgumentNullException(nameof(grants));

            // The grants are sent as plain dictionaries whose keys match the JsonProperty names of
            // UnlockGrant, so the request and the reply use the same field names.
            var args = new Dictionary<string, object>
            {
                { "roomCode", roomCode },
                { "grantId", grantId },
                { "source", source },
                {
                    "grants",
                    grants.Select(g => new Dictionary<string, object>
                    {
                        { "playerId", g.PlayerId },
                        { "itemId", g.ItemId },
                    }).ToList<object>()
                },
            };

            // A null or unexpected reply is handed straight back; callers check Status and Skipped
            // themselves.
            return await functions.CallFunction<GrantRoomUnlocksResult>(GrantRoomUnlocksFunction, args);
        }

        /// <summary>
        /// Settles <paramref name="roomCode"/>'s run of the demo draw for
        /// <paramref name="runId"/>.
        /// </summary>
        public async Task<DemoRunResult> CompleteDemoRunAsync(string roomCode, string runId)
        {
            if (string.IsNullOrEmpty(roomCode))
                throw new ArgumentException("a room code", nameof(roomCode));
            if (string.IsNullOrEmpty(runId))
                throw new ArgumentException("a run id", nameof(runId));

            var args = new Dictionary<string, object>
            {
                { "roomCode", roomCode },
                { "runId", runId },
            };

            return await functions.CallFunction<DemoRunResult>(CompleteDemoRunFunction, args);
        }
    }
}
