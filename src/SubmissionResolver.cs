using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using MelsaVik.FirebaseRest;
using Syretec;
// SubmissionResolver turns the SHARED pending submissions
// (room.submissions.*) into authoritative game state — the one door
// into the combat pipeline.
//
// Round-starting submission types are routed through the roster gate
// (RosterGate) before any vote / lobby / characterSelection / intent
// processing reads the roster.
//
// Processes:
//   vote    → players/{p}/vote + hasVoted, or a vote reset when the vote
//             no longer stands
//   lobby   → startGame / skipIntro into players/{p}/*
//   answers → clears players/{p}/daggered
//   intents → {kind, data} envelopes dispatched by kind (economy, grid,
//             editors, music, game master, audience, addCpuPlayers)
// Per pid, entries are processed in sorted push-key order. The only
// "processed" marker is the fate removal: submissions/{type}/{pid}/{pushId}
// nulled by the SAME patch.

// Character selection submissions ride room.submissions.characterSelection
// (see RosterSubmissionHandler).
//
// Shared-intent outcome records ride the SAME patch under
// intentResults/{pid}/{pushId} = {ok, kind, itemId}: every intent envelope —
// ACCEPTED (ok), REJECTED, unknown kind, and RAISED (handler threw) — records
// its verdict. Clients match theirs by pushId (the record's key). Only the
// newest 4 records per player are retained; SweepIntentResults (kind
// "intentResultsSweep") clears the whole slice.
public class SubmissionResolver {
    // ─── owned state ──────────────────────────────────────────────────────

    private readonly RoomService roomService;
    // The submission-type subscriptions. Gated types have their handler
    // wrapped by the roster gate (RosterGate); the handle the wrapper
    // returns is what we pass to Unsubscribe later.
    private System.Action<Dictionary<string, object>> voteHandler;
    private System.Action<Dictionary<string, object>> lobbyHandler;
    private System.Action<Dictionary<string, object>> characterHandler;
    private System.Action<Dictionary<string, object>> statHandler;
    private System.Action<Dictionary<string, object>> answersHandler;
    private System.Action<Dictionary<string, object>> joinHandler;
    private System.Action<Dictionary<string, object>> leaveHandler;
    private System.Action<Dictionary<string, object>> seatKeyHandler;
    private System.Action<Dictionary<string, object>> reclaimHandler;
    private System.Action<Dictionary<string, object>> levelUpHandler;
    private System.Action<Dictionary<string, object>> equipmentHandler;
    private System.Action<Dictionary<string, object>> accountLoadoutHandler;
    private System.Action<Dictionary<string, object>> intentsHandler;
    private System.Action sharedChangedHandler;

    // Owned topic handlers: economy intents, playerboard equipment, account
    // loadout, seat-key migration and reclaim, join/leave and character
    // selection, level-up and stat customization, and audience intents.
    // SubmissionResolver keeps the shared ledger, patch dispatch, and envelope
    // loop; handlers reach shared services through their deps structs.
    private readonly EconomySubmissionHandler economy;
    private readonly EquipmentSubmissionHandler equipment;
    private readonly AccountLoadoutSubmissionHandler accountLoadout;
    private readonly MigrationSubmissionHandler migration;
    private readonly RosterSubmissionHandler roster;
    private readonly ProgressionSubmissionHandler progression;
    private readonly AudienceSubmissionHandler audience;

    // Roster ledger shared with the topic handlers and the gate, so every
    // roster write funnels through ONE counter.
    private readonly RosterLedger ledger;

    // The single roster gate (RosterGate): vote, lobby, characterSelection,
    // statCustomization, accountLoadout and intents are wrapped by it, and
    // join routes through its join gate.
    private readonly RosterGate rosterGate;

    // Outcome-ledger size: each player's newest intent records retained on
    // the shared slice (anything older is nulled by the next intent result
    // for that player).
    private const int MaxRetainedIntentResultsPerPlayer = 4;

    // ─── submission routing ──────────────────────────────────────────────

    // The gate wrappers are CREATED when Start() wires the subscriptions.
    private bool running;
    private int generation;

    // Shared-intent consume ledger (keyed by the envelope's pushId): intent
    // envelopes are one-shot requests. A stale snapshot can redeliver an
    // envelope after the patch that removed it lands, so each pushId is
    // handled once per session.
    private readonly HashSet<string> consumedIntents =
        new HashSet<string>(StringComparer.Ordinal);

    // kind → handler for the envelope processing loop (registered in Start from the
    // per-topic handler classes — economy / grid / audience).
    private readonly Dictionary<string, System.Action<IntentContext, string, string, object>> intentHandlers =
        new Dictionary<string, System.Action<IntentContext, string, string, object>>(StringComparer.Ordinal);

    // playerId → recent intent-result push records retained on
    // intentResults (FIFO, oldest first; see
    // MaxRetainedIntentResultsPerPlayer). Transient by design — never
    // serialized into owner data.
    private readonly Dictionary<string, List<string>> intentResultLedger =
        new Dictionary<string, List<string>>(StringComparer.Ordinal);

    // Single owner for projections: each projection is chained after the
    // previous one, so writes land strictly in order. The generation guard
    // drops continuations queued before Stop().
    private readonly object projectionLock = new object();
    private System.Threading.Tasks.Task projectionTail = System.Threading.Tasks.Task.CompletedTask;
    // Captured from SynchronizationContext.Current in Start(): projection
    // continuations run there so every projection write lands on the Unity
    // main thread regardless of which thread delivered the event.
    private System.Threading.Tasks.TaskScheduler unityScheduler = System.Threading.Tasks.TaskScheduler.Default;
    public SubmissionResolver(RoomService roomService) {
        this.roomService = roomService ?? throw new ArgumentNullException("roomService");
        ledger = new RosterLedger(this.roomService);
        economy    = new EconomySubmissionHandler(this, ledger);
        equipment  = new EquipmentSubmissionHandler(this, this.roomService);
        accountLoadout = new AccountLoadoutSubmissionHandler(this, this.roomService);
        migration  = new MigrationSubmissionHandler(this, this.roomService, ledger);
        this.roster = new RosterSubmissionHandler(this, this.roomService, this.migration, ledger);
        progression = new ProgressionSubmissionHandler(this, this.roomService, this.roster);
        audience    = new AudienceSubmissionHandler(this);
        rosterGate = new RosterGate(this, this.roomService, ledger, this.migration);
    }

    // ─── host-watched injected deps ───────────────────────────────────────

    // The grid integration — kept forwarders; the owned handler lives in
    // GridSubmissionForwarder.
    private readonly GridSubmissionForwarder grid = new GridSubmissionForwarder();

    // The topic handlers own these deps; SubmissionResolver keeps
    // API-compatible properties under the original names.
    public void Configure(GridDeps deps) {
        grid.Deps = deps ?? throw new ArgumentNullException("deps");
    }
    public void Configure(EconomyDeps deps) {
        economy.Deps = deps ?? throw new ArgumentNullException("deps");
    }
    public void Configure(EquipmentDeps deps) {
        equipment.Deps = deps ?? throw new ArgumentNullException("deps");
        equipment.SyncVacateHook();
    }
    public void Configure(AccountLoadoutDeps deps) {
        accountLoadout.Deps = deps ?? throw new ArgumentNullException("deps");
    }
    public void Configure(MigrationDeps deps) {
        migration.Deps = deps ?? throw new ArgumentNullException("deps");
    }
    public void Configure(RosterDeps deps) {
        roster.Deps = deps ?? throw new ArgumentNullException("deps");
    }
    public void Configure(ProgressionDeps deps) {
        progression.Deps = deps ?? throw new ArgumentNullException("deps");
    }
    public void Configure(AudienceDeps deps) {
        audience.Deps = deps ?? throw new ArgumentNullException("deps");
    }

    // GridDeps façade — existing callers still use the original names.
    public System.Action<string, string, Dictionary<string, object>> GridVerbHandler {
        get { return grid.Deps.GridVerbHandler; }
        set { grid.Deps.GridVerbHandler = value; }
    }

    // Receives {kind:"questEditorCommand", data:{...}} intents as
    // (playerId, data).
    public System.Action<string, Dictionary<string, object>> QuestEditorCommandHandler {
        get; set;
    }

    // placeTile/deleteTile/updatePortal requests ride room.submissions.intents
    // as {kind:"roomEditorCommand", data:{...}}; the resolver forwards the data here.
    public System.Action<string, Dictionary<string, object>> RoomEditorCommandHandler {
        get; set;
    }

    // Music-transport intents from room.submissions.intents —
    // playSong / queueSong / unqueueSong / playSfx. Called as
    // (playerId, envelopeKind, envelopeData); pushId ledger protects
    // one-shot requests.
    public System.Action<string, string, Dictionary<string, object>> MusicIntentHandler {
        get; set;
    }

    // Room-scoped Game Master intents: gmSetPrompt · gmSetCombat · gmUnqueue ·
    // gmReorder · gmSetScene · gmSetCharacter · gmRemoveCharacter ride
    // room.submissions.intents with kind naming the action. Called as
    // (playerId, envelopeKind, envelopeData).
    public System.Action<string, string, Dictionary<string, object>> GameMasterIntentHandler {
        get; set;
    }

    // Host "Add CPU players" intent (kind "addCpuPlayers"); the returned
    // flag is recorded as the intent's outcome.
    public System.Func<string, bool> AddCpuPlayersHandler {
        get; set;
    }

    // The economy handler owns intent gate + inventory deps.
    public System.Func<string, string, string, bool> IntentGate {
        get { return economy.Deps.IntentGate; }
        set { economy.Deps.IntentGate = value; }
    }
    public System.Func<string, string, string, bool> ItemUseCanApply {
        get { return economy.Deps.ItemUseCanApply; }
        set { economy.Deps.ItemUseCanApply = value; }
    }
    public System.Func<string, string, string, Syretec.ThrowParams?, bool> ItemUseEffectApplier {
        get { return economy.Deps.ItemUseEffectApplier; }
        set { economy.Deps.ItemUseEffectApplier = value; }
    }
    public System.Action<string, string> SyncSpentItem {
        get { return economy.Deps.SyncSpentItem; }
        set { economy.Deps.SyncSpentItem = value; }
    }
    public IPlayerRemovalHandler PlayerRemoval {
        get { return roster.Deps.PlayerRemoval; }
        set { roster.Deps.PlayerRemoval = value; }
    }
    public System.Func<string, Syretec.Item> ItemLookup {
        get { return economy.Deps.ItemLookup; }
        set { economy.Deps.ItemLookup = value; }
    }
    public System.Func<string, string, int> PlayerInventoryCounts {
        get { return economy.Deps.PlayerInventoryCounts; }
        set { economy.Deps.PlayerInventoryCounts = value; }
    }
    public System.Func<string, int> PartyInventoryCounts {
        get { return economy.Deps.PartyInventoryCounts; }
        set { economy.Deps.PartyInventoryCounts = value; }
    }
    // Client-inventory projection for a purchase: (playerId, itemId, byLuck).
    public System.Action<string, string, bool> SyncPurchasedItem {
        get { return economy.Deps.SyncPurchasedItem; }
        set { economy.Deps.SyncPurchasedItem = value; }
    }
    // Projects the authoritative gold count onto ONE player: fired by
    // IntentContext.FlushGold for each player whose gold changed during an
    // intent pass.
    public System.Action<string, long> SyncGoldCount { get; set; }
    public System.Func<string, string, bool> MerchantTakeStock {
        get { return economy.Deps.MerchantTakeStock; }
        set { economy.Deps.MerchantTakeStock = value; }
    }
    public System.Func<string, string, bool> MerchantAddStock {
        get { return economy.Deps.MerchantAddStock; }
        set { economy.Deps.MerchantAddStock = value; }
    }
    public System.Func<string, string, bool> MerchantHasStealGrant {
        get { return economy.Deps.MerchantHasStealGrant; }
        set { economy.Deps.MerchantHasStealGrant = value; }
    }
    public System.Func<string, string, bool> MerchantConsumeStealGrant {
        get { return economy.Deps.MerchantConsumeStealGrant; }
        set { economy.Deps.MerchantConsumeStealGrant = value; }
    }
    public System.Func<string, string, bool> MerchantPlayerAdjacent {
        get { return economy.Deps.MerchantPlayerAdjacent; }
        set { economy.Deps.MerchantPlayerAdjacent = value; }
    }

    // Player identity migration, owned by the migration handler.
    public PlayerIdentityMigrator IdentityMigrator {
        get { return migration.Deps.IdentityMigrator; }
        set { migration.Deps.IdentityMigrator = value; }
    }

    public System.Action<string, List<string>> ApplyChosenAbilities {
        get { return progression.Deps.ApplyChosenAbilities; }
        set { progression.Deps.ApplyChosenAbilities = value; }
    }

    // The partitioned Progression model: intent passes stamp the
    // playerGameData/{pid}/progression node of every player who levelled up.
    public PartyProgression Progression {
        get { return progression.Deps.Progression; }
        set { progression.Deps.Progression = value; }
    }

    public Syretec.StatsService Stats {
        get { return progression.Deps.Stats; }
        set { progression.Deps.Stats = value; }
    }

    public System.Func<bool> GridPickEconomy {
        get { return progression.Deps.GridPickEconomy; }
        set { progression.Deps.GridPickEconomy = value; }
    }

    // Grid-combat lock, ORed into IsCombatLocked.
    public System.Func<bool> IsGridCombatActive { get; set; }

    // Vote-combat lock, ORed into IsCombatLocked alongside IsGridCombatActive.
    public System.Func<bool> IsVoteCombatActive { get; set; }
    public bool IsCombatLocked {
        get {
            return (IsGridCombatActive != null && IsGridCombatActive())
                || (IsVoteCombatActive != null && IsVoteCombatActive());
        }
    }
    // Combat action spend for item use during a grid fight.
    public System.Func<string, bool> TrySpendGridCombatAction { get; set; }

    // The shared equipment seam: processed equip/unequip intents are
    // projected into the playerboard.
    public Syretec.PlayerEquipmentService Equipment {
        get { return equipment.Deps.Equipment; }
        set {
            equipment.Deps.Equipment = value;
            equipment.SyncVacateHook();
        }
    }

    public System.Func<CharacterRosterManager> LateJoinCharacterRoster {
        get { return roster.Deps.LateJoinCharacterRoster; }
        set { roster.Deps.LateJoinCharacterRoster = value; }
    }

    // An authorized seat claim projects its character id back to the client.
    public System.Action<string, string> CharacterClaimProjected {
        get { return roster.Deps.CharacterClaimProjected; }
        set { roster.Deps.CharacterClaimProjected = value; }
    }

    public System.Action<string, Dictionary<string, object>> CustomizationAccepted {
        get { return progression.Deps.CustomizationAccepted; }
        set { progression.Deps.CustomizationAccepted = value; }
    }

    // Seat keys for the given players, from the migration handler.
    public Dictionary<string, object> SeatKeysOf(IEnumerable<string> playerIds) {
        return migration.SeatKeysOf(playerIds);
    }

    // ─── lifecycle ────────────────────────────────────────────────────────

    public void Start() {
        if (running) {
            return;
        }
        running = true;
        // Without a SynchronizationContext, such as outside the Unity player loop, continuations
        // fall back to the thread pool, and projections no longer land on the main thread.
        unityScheduler = SynchronizationContext.Current != null
            ? TaskScheduler.FromCurrentSynchronizationContext()
            : TaskScheduler.Default;

        // The gated types get wrappers built fresh on every Start(). The same fields are passed to
        // Unsubscribe in Stop(), so each subscription is removed with the exact delegate that was
        // added.
        voteHandler = rosterGate.Gate("vote", OnVoteSubmissions, false);
        lobbyHandler = rosterGate.Gate("lobby", OnLobbySubmissions, false);
        characterHandler = rosterGate.Gate("characterSelection", roster.OnCharacterSelectionSubmissions, false);
        statHandler = rosterGate.Gate("statCustomization", progression.OnStatCustomizationSubmissions, false);
        answersHandler = OnAnswerSubmissions;
        joinHandler = rosterGate.JoinGate(roster.OnJoinSubmissions);
        leaveHandler = roster.OnLeaveSubmissions;
        seatKeyHandler = migration.OnSeatKeySubmissions;
        reclaimHandler = migration.OnReclaimSubmissions;
        levelUpHandler = progression.OnLevelUpStateSubmissions;
        equipmentHandler = equipment.OnEquipmentStateSubmissions;
        accountLoadoutHandler = rosterGate.Gate("accountLoadout", accountLoadout.OnAccountLoadoutSubmissions, false);
        // Only intents pass true to the gate. Every other gated type passes false.
        intentsHandler = rosterGate.Gate("intents", OnIntentEnvelopeSubmissions, true);
        sharedChangedHandler = OnSharedSliceChanged;

        economy.RegisterIntentKinds(intentHandlers);
        grid.RegisterIntentKinds(intentHandlers);
        // Each kind added after the topic handlers overwrites an entry with the same name, because
        // the dictionary indexer replaces existing keys.
        intentHandlers["questEditorCommand"] = (ctx, playerId, pushId, data) =>
            QuestEditorCommandHandler?.Invoke(playerId, data as Dictionary<string, object>);
        intentHandlers["roomEditorCommand"] = (ctx, playerId, pushId, data) =>
            RoomEditorCommandHandler?.Invoke(playerId, data as Dictionary<string, object>);
        audience.RegisterIntentKinds(intentHandlers);
        // The lambda reads the property at dispatch time. So assigning MusicIntentHandler or
        // GameMasterIntentHandler after Start() still takes effect.
        ForwardKinds(() => MusicIntentHandler, "playSong", "queueSong", "unqueueSong", "playSfx");
        ForwardKinds(() => GameMasterIntentHandler,
            "gmSetPrompt", "gmSetCombat", "gmUnqueue", "gmReorder", "gmSetScene", "gmSetCharacter", "gmRemoveCharacter");
        intentHandlers["addCpuPlayers"] = (ctx, playerId, pushId, data) =>
            AddIntentResult(ctx.Patch, playerId, pushId, AddCpuPlayersHandler?.Invoke(playerId) ?? false, "addCpuPlayers", "");

        // The shared-changed hook and the gate are attached before any submission subscription.
        // That ordering lets deferred joins and migrations resolve against the gate as soon as
        // submissions start arriving.
        roomService.SharedChanged += sharedChangedHandler;
        rosterGate.Attach();
        roomService.SubscribeSubmissions("vote", voteHandler);
        roomService.SubscribeSubmissions("lobby", lobbyHandler);
        roomService.SubscribeSubmissions("characterSelection", characterHandler);
        roomService.SubscribeSubmissions("statCustomization", statHandler);
        roomService.SubscribeSubmissions("answers", answersHandler);
        roomService.SubscribeSubmissions("join", joinHandler);
        roomService.SubscribeSubmissions("leave", leaveHandler);
        roomService.SubscribeSubmissions("seatKey", seatKeyHandler);
        roomService.SubscribeSubmissions("reclaim", reclaimHandler);
        roomService.SubscribeSubmissions("levelUp", levelUpHandler);
        roomService.SubscribeSubmissions("equipment", equipmentHandler);
        roomService.SubscribeSubmissions("accountLoadout", accountLoadoutHandler);
        roomService.SubscribeSubmissions("intents", intentsHandler);
        // This is called in both Start() and Stop(), so the equipment vacate hook follows the
        // running state.
        equipment.SyncVacateHook();
    }

    // Routes each kind to the consumer current at dispatch time, called as
    // (playerId, kind, data).
    private void ForwardKinds(System.Func<System.Action<string, string, Dictionary<string, object>>> consumer, params string[] kinds) {
        foreach (string kind in kinds) {
            intentHandlers[kind] = (ctx, playerId, pushId, data) =>
                consumer()?.Invoke(playerId, kind, data as Dictionary<string, object>);
        }
    }

    public void Stop() {
        if (!running) {
            return;
        }
        running = false;
        // The bump happens under the same lock QueueProjection uses to snapshot generation.
        // Projections already chained then see the new value and write nothing.
        lock (projectionLock) {
            generation++;
        }
        if (sharedChangedHandler != null) {
            roomService.SharedChanged -= sharedChangedHandler;
        }
        rosterGate.Detach();
        ledger.Reset();
        migration.Reset();
        // The intent-result FIFO is transient and starts empty on the next Start(). The
        // consumed-pushId set is not cleared here.
        intentResultLedger.Clear();
        roomService.UnsubscribeSubmissions("vote", voteHandler);
        roomService.UnsubscribeSubmissions("lobby", lobbyHandler);
        roomService.UnsubscribeSubmissions("characterSelection", characterHandler);
        roomService.UnsubscribeSubmissions("statCustomization", statHandler);
        roomService.UnsubscribeSubmissions("answers", answersHandler);
        roomService.UnsubscribeSubmissions("join", joinHandler);
        roomService.UnsubscribeSubmissions("leave", leaveHandler);
        roomService.UnsubscribeSubmissions("seatKey", seatKeyHandler);
        roomService.UnsubscribeSubmissions("reclaim", reclaimHandler);
        roomService.UnsubscribeSubmissions("levelUp", levelUpHandler);
        roomService.UnsubscribeSubmissions("equipment", equipmentHandler);
        roomService.UnsubscribeSubmissions("accountLoadout", accountLoadoutHandler);
        roomService.UnsubscribeSubmissions("intents", intentsHandler);
        equipment.SyncVacateHook();
    }

    // ─── per-type handlers ────────────────────────────────────────────────

    private void OnVoteSubmissions(Dictionary<string, object> submissions) {
        if (submissions == null || submissions.Count == 0) {
            return;
        }
        var votes = new List<KeyValuePair<string, string>>(submissions.Count);
        foreach (var entry in submissions) {
            string answerId = ExtractAnswerId(entry.Value);
            // A vote with no readable answer id, or with an empty player key, is dropped silently.
            if (!string.IsNullOrEmpty(entry.Key) && !string.IsNullOrEmpty(answerId)) {
                votes.Add(new KeyValuePair<string, string>(entry.Key, answerId));
            }
        }
        // No ledger sequence is reserved here. QueueProjection reserves one only if the built
        // patch is non-empty.
        QueueProjection("vote", () => BuildVoteProjection(votes), null, 0);
    }

    // Built at write time so a vote that no longer stands is reset instead.
    private Dictionary<string, object> BuildVoteProjection(List<KeyValuePair<string, string>> votes) {
        var patch = new Dictionary<string, object>();
        foreach (var vote in votes) {
            string playerId = vote.Key;
            // A vote whose answer no longer stands at write time is turned into a reset rather
            // than being recorded.
            if (!audience.VoteStands(vote.Value)) {
                VotingAnswerProcessor.AddVoteReset(patch, playerId, true);
            } else {
                patch["players/" + playerId + "/vote"] = vote.Value;
                patch["players/" + playerId + "/hasVoted"] = true;
            }
        }
        return patch;
    }

    private void OnLobbySubmissions(Dictionary<string, object> submissions) {
        if (submissions == null || submissions.Count == 0) {
            return;
        }
        var patch = new Dictionary<string, object>();
        foreach (var entry in submissions) {
            string playerId = entry.Key;
            if (string.IsNullOrEmpty(playerId)) {
                continue;
            }
            var value = entry.Value as Dictionary<string, object>;
            // A lobby value that is not an object is logged and skipped. The other players in the
            // batch are still applied.
            if (value == null) {
                GameLogger.LogWarning("SubmissionResolver",
                    "lobby value for " + playerId + " is not an object (got "
                    + (entry.Value?.GetType().Name ?? "null") + "); skipping");
                continue;
            }
            object startGame;
            // Only the fields that are present are written, so a submission carrying just
            // skipIntro leaves startGame untouched.
            if (value.TryGetValue("startGame", out startGame)) {
                patch["players/" + playerId + "/startGame"] = ToBool(startGame);
            }
            object skipIntro;
            if (value.TryGetValue("skipIntro", out skipIntro)) {
                patch["players/" + playerId + "/skipIntro"] = ToBool(skipIntro);
            }
        }
        ApplyProjection(patch, "lobby", null, null);
    }

    private void OnAnswerSubmissions(Dictionary<string, object> submissions) {
        if (submissions == null || submissions.Count == 0) {
            return;
        }
        IReadOnlyDictionary<string, Player> players = roomService.Players;
        var patch = new Dictionary<string, object>();
        foreach (var entry in submissions) {
            string playerId = entry.Key;
            // The daggered flag is cleared only for players the roster currently shows as
            // daggered. A player absent from the roster is ignored.
            if (!string.IsNullOrEmpty(playerId) && IsDaggered(players, playerId)) {
                patch["players/" + playerId + "/daggered"] = null;
            }
        }
        ApplyProjection(patch, "answers", null, null);
    }

    public static int MerchantSellPrice(int cost) {
        // Integer division rounds down, and the floor is 1. For example, a cost of 7 gives 3, a
        // cost of 1 gives 1, and a cost of 0 gives 1.
        return Math.Max(1, cost / 2);
    }

    private void OnSharedSliceChanged() {
        // Deferred joins and migrations wait until the shared slice has loaded at least once.
        if (!roomService.IsSharedLoaded) {
            return;
        }
        rosterGate.FlushDeferredJoins();
        migration.TryResolveMigrations();
    }

    // ─── shared services for the topic handlers ──────────────────────────

    internal bool Running {
        get { return running; }
    }

    internal IReadOnlyCollection<string> RegisteredEnvelopeKinds {
        get { return intentHandlers.Keys; }
    }

    internal Task WriteRosterPatch(Dictionary<string, object> patch) {
        return ledger.Write(patch, "roster");
    }

    internal int SeatedCount() {
        return ledger.SeatedCount();
    }

    internal TaskScheduler UnityScheduler {
        get { return unityScheduler; }
    }

    // Queues a patch behind every earlier projection. atWrite runs on the
    // patch right before it is written; onCommitted after it committed
    // (immediately when there is nothing to write).
    internal void ApplyProjection(Dictionary<string, object> patch, string type, System.Action onCommitted = null, System.Action<Dictionary<string, object>> atWrite = null) {
        // An empty patch with no atWrite hook never touches the ledger or the queue, and
        // onCommitted fires at once on the caller's thread.
        if ((patch == null || patch.Count == 0) && atWrite == null) {
            onCommitted?.Invoke();
            return;
        }
        // A null patch reaches here only when atWrite is set. It gets an empty dictionary so the
        // hook has something to fill before the write.
        if (patch == null) {
            patch = new Dictionary<string, object>();
        }
        // The ledger sequence is reserved at queue time, so the ledger counts this write as
        // pending before it runs. Compare QueueProjection, which reserves late when queuedSeq is
        // 0.
        int queuedSeq = ledger.Queued(patch);
        QueueProjection(type, () => {
            atWrite?.Invoke(patch);
            return patch;
        }, onCommitted, queuedSeq);
    }

    private void QueueProjection(string type, System.Func<Dictionary<string, object>> buildPatch, System.Action onCommitted = null, int queuedSeq = 0) {
        lock (projectionLock) {
            int gen = generation;
            int seq = queuedSeq;
            // Each projection is chained on the previous tail, so a patch is built and written
            // only after the one queued before it has settled, whether it committed or faulted.
            // The continuation runs on the Unity scheduler captured in Start().
            projectionTail = projectionTail.ContinueWith<Task>(_ => {
                // The generation was snapshotted under the lock. If Stop() has run since, a
                // continuation that was queued earlier writes nothing and does not call
                // buildPatch.
                if (generation != gen) {
                    return Task.CompletedTask;
                }
                // The patch is built at run time, not queue time, so a builder such as
                // BuildVoteProjection sees the state left by every earlier write.
                Dictionary<string, object> patch = buildPatch();
                if (patch == null || patch.Count == 0) {
                    return Task.CompletedTask;
                }
                // Zero means no ledger sequence was reserved when the patch was queued, which is
                // the path OnVoteSubmissions takes. The sequence is reserved here instead, once
                // the built patch is known to be non-empty.
                if (seq == 0) {
                    seq = ledger.Queued(patch);
                }
                // The ledger may rewrite or extend the patch before the write. BestEffort delivery
                // is used for every projection.
                return roomService.ApplyPatch(ledger.BeforeWrite(patch, seq, type), WriteDelivery.BestEffort);
            }, CancellationToken.None, TaskContinuationOptions.None, unityScheduler)
            .Unwrap()
            .ContinueWith(t => {
                // A faulted write releases its ledger sequence, and onCommitted is skipped. A
                // teardown race is logged only as a warning, and any other fault as an error.
                if (t.IsFaulted) {
                    ledger.Failed(seq);
                    if (IsDisconnectedRace(t.Exception)) {
                        GameLogger.LogWarning("SubmissionResolver",
                            "Projection for " + type + " skipped: room disconnected during write (teardown race)");
                        return;
                    }
                    GameLogger.LogError("SubmissionResolver",
                        string.Format("Projection failed for {0}: {1}", type, t.Exception));
                    return;
                }
                onCommitted?.Invoke();
            }, CancellationToken.None, TaskContinuationOptions.None, unityScheduler);
        }
    }

    // True only when every inner exception is the room's "not connected"
    // InvalidOperationException.
    private static bool IsDisconnectedRace(AggregateException exception) {
        if (exception == null) {
            return false;
        }
        var inner = exception.Flatten().InnerExceptions;
        foreach (Exception ex in inner) {
            var invalid = ex as InvalidOperationException;
            // Any inner exception that is not an InvalidOperationException whose message contains
            // "not connected" makes the whole fault a real error.
            if (invalid == null || !invalid.Message.Contains("not connected")) {
                return false;
            }
        }
        // An empty list of inner exceptions is not treated as a disconnect. For example, two "not
        // connected" errors give true, but one of them plus a timeout gives false.
        return inner.Count > 0;
    }

    // ─── intent envelopes ────────────────────────────────────────────────

    private void OnIntentEnvelopeSubmissions(Dictionary<string, object> submissions) {
        if (submissions == null || submissions.Count == 0) {
            return;
        }
        IntentContext ctx = CreateIntentContext();
        // One context covers the whole batch, so all players' results, removals, gold and
        // level-ups go out as a single patch.
        ProcessQueueBatch(ctx, submissions, "intents", ProcessEnvelopeEntry);
        FinishIntentPass(ctx, "intents");
    }

    private void ProcessEnvelopeEntry(IntentContext ctx, string playerId, string pushId, object payload) {
        string kind = null;
        object data = null;
        var envelope = payload as Dictionary<string, object>;
        if (envelope != null) {
            object kindValue;
            // A missing or null kind, like a payload that is not an object, falls through to the
            // unknown-kind rejection below.
            kind = envelope.TryGetValue("kind", out kindValue) ? kindValue?.ToString() : null;
            envelope.TryGetValue("data", out data);
        }
        System.Action<IntentContext, string, string, object> handler;
        if (string.IsNullOrEmpty(kind) || !intentHandlers.TryGetValue(kind, out handler)) {
            GameLogger.LogWarning("SubmissionResolver",
                "unknown intent kind '" + kind + "' from " + playerId + "; consumed and rejected");
            // Unknown kinds are still consumed: the entry was already nulled by ProcessQueueBatch,
            // and a rejection is recorded here.
            AddIntentResult(ctx.Patch, playerId, pushId, false, kind ?? "", "");
            return;
        }
        handler(ctx, playerId, pushId, data);
    }

    private void ProcessQueueBatch(IntentContext ctx, Dictionary<string, object> submissions, string type, System.Action<IntentContext, string, string, object> handler) {
        foreach (var entry in submissions) {
            string playerId = entry.Key;
            if (string.IsNullOrEmpty(playerId)) {
                continue;
            }
            var queue = entry.Value as Dictionary<string, object>;
            if (queue == null || queue.Count == 0) {
                continue;
            }
            foreach (string pushId in SortedPushIds(queue)) {
                // The removal of the entry goes into the patch before the consumed check. That way
                // a redelivered, already-handled pushId is still cleared from submissions in this
                // same patch.
                ctx.Patch["submissions/" + type + "/" + playerId + "/" + pushId] = null;
                // This guards against a stale snapshot that redelivers an envelope after its
                // removal has landed. Each pushId is handled at most once until the resolver
                // instance is discarded, because Stop() does not clear consumedIntents.
                if (consumedIntents.Contains(pushId)) {
                    continue;
                }
                consumedIntents.Add(pushId);
                try {
                    handler(ctx, playerId, pushId, queue[pushId]);
                } catch (Exception ex) {
                    var envelope = queue[pushId] as Dictionary<string, object>;
                    object kindValue;
                    string kind = envelope != null && envelope.TryGetValue("kind", out kindValue) ? kindValue?.ToString() : null;
                    GameLogger.LogError("SubmissionResolver", string.Format(
                        "intent handler threw for {0}/{1}/{2} (kind '{3}'): {4}", type, playerId, pushId, kind, ex));
                    AddIntentResult(ctx.Patch, playerId, pushId, false, kind ?? "", "");
                }
            }
        }
    }

    public static List<string> SortedPushIds(Dictionary<string, object> entries) {
        var pushIds = new List<string>(entries.Count);
        foreach (string key in entries.Keys) {
            // Empty keys are skipped, so they are never consumed or recorded.
            if (!string.IsNullOrEmpty(key)) {
                pushIds.Add(key);
            }
        }
        // Ordinal order matches push-key creation order, so each player's entries are handled
        // oldest first.
        pushIds.Sort(StringComparer.Ordinal);
        return pushIds;
    }

    internal IntentContext CreateIntentContext() {
        return new IntentContext(roomService.Players, GoldBaselineOf);
    }

    internal void FinishIntentPass(IntentContext ctx, string type) {
        // Gold is flushed before the progression nodes, and both go into the same patch as the
        // intent results.
        ctx.FlushGold(SyncGoldCount);
        foreach (string playerId in ctx.LevelUpPlayers) {
            // With no Progression model, a level-up adds nothing to the patch.
            Dictionary<string, object> node = Progression?.BuildProgressionNode(playerId);
            if (node != null) {
                ctx.Patch["playerGameData/" + playerId + "/progression"] = node;
            }
        }
        ApplyProjection(ctx.Patch, type, null, null);
    }

    internal void AddIntentResult(Dictionary<string, object> patch, string playerId, string pushId, bool ok, string kind, string itemId) {
        // Without both ids there is no key for the client to match, so nothing is recorded.
        if (string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(pushId)) {
            return;
        }
        patch["intentResults/" + playerId + "/" + pushId] = new Dictionary<string, object> {
            { "ok", ok },
            { "kind", kind },
            { "itemId", itemId ?? "" },
        };
        List<string> records;
        if (!intentResultLedger.TryGetValue(playerId, out records)) {
            records = new List<string>();
            intentResultLedger[playerId] = records;
        }
        records.Add(pushId);
        // This trims the FIFO down to the newest 4 records for the player. Older records are
        // nulled in this same patch.
        while (records.Count > MaxRetainedIntentResultsPerPlayer) {
            string oldest = records[0];
            object pending;
            // Never null a record this same patch is still writing.
            if (patch.TryGetValue("intentResults/" + playerId + "/" + oldest, out pending) && pending != null) {
                // If the oldest record is still being written in this patch, trimming stops
                // instead of overwriting it. Then more than 4 entries can stay in the list until a
                // later result for that player.
                break;
            }
            records.RemoveAt(0);
            patch["intentResults/" + playerId + "/" + oldest] = null;
        }
    }

    public void SweepIntentResults() {
        intentResultLedger.Clear();
        // Nulling the parent node clears every player's records in one write. The local FIFO is
        // cleared first so that no later trim targets a record that is already gone.
        ApplyProjection(new Dictionary<string, object> { { "intentResults", null } }, "intentResultsSweep", null, null);
    }

    // ─── helpers ──────────────────────────────────────────────────────────

    private static string ExtractAnswerId(object value) {
        if (value == null) {
            return null;
        }
        var entry = value as Dictionary<string, object>;
        if (entry == null) {
            // A bare scalar vote is taken as the answer id itself. Inside an object, answerId wins
            // over vote.
            return value.ToString();
        }
        object answerId;
        if (entry.TryGetValue("answerId", out answerId) && answerId != null) {
            return answerId.ToString();
        }
        object vote;
        if (entry.TryGetValue("vote", out vote) && vote != null) {
            return vote.ToString();
        }
        return null;
    }

    internal static bool ToBool(object value) {
        if (value is bool) {
            return (bool)value;
        }
        if (value == null) {
            return false;
        }
        bool parsed;
        // A value that does not parse, such as "yes" or 1, becomes false.
        bool.TryParse(value.ToString(), out parsed);
        return parsed;
    }

    private static bool IsDaggered(IReadOnlyDictionary<string, Player> players, string playerId) {
        Player player;
        return players != null && players.TryGetValue(playerId, out player) && player != null && player.Daggered;
    }

    private long GoldBaselineOf(string playerId) {
        // A missing inventory source gives a baseline of 0.
        return PlayerInventoryCounts?.Invoke(playerId, "Gold") ?? 0;
    }

    // Per-pass scratch state for intent handlers: the patch being built,
    // running inventory counts, players who levelled up, and gold tallies.
    internal sealed class IntentContext {
        public readonly IReadOnlyDictionary<string, Player> Players;
        private readonly System.Func<string, long> goldBaselineSource;
        public readonly Dictionary<string, object> Patch = new Dictionary<string, object>();
        public readonly Dictionary<string, Dictionary<string, int>> RunningCounts =
            new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        public readonly HashSet<string> LevelUpPlayers = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> goldBaseline = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> gold = new Dictionary<string, long>(StringComparer.Ordinal);

        public IntentContext(IReadOnlyDictionary<string, Player> players, System.Func<string, long> goldBaselineSource) {
            Players = players;
            this.goldBaselineSource = goldBaselineSource;
        }

        public long GetGold(string playerId) {
            long current;
            if (gold.TryGetValue(playerId, out current)) {
                return current;
            }
            // The first read caches the baseline. Later reads and writes use the running tally, so
            // several intents in one pass build on each other.
            long baseline = goldBaselineSource?.Invoke(playerId) ?? 0L;
            goldBaseline[playerId] = baseline;
            gold[playerId] = baseline;
            return baseline;
        }

        public void SetGold(string playerId, long value) {
            // The baseline is fixed before the first write, so FlushGold can tell a changed tally
            // apart from an untouched one.
            GetGold(playerId);
            gold[playerId] = value;
        }

        // Writes every changed gold tally into the patch (zero or less
        // removes the entry) and reports it to syncGoldCount.
        public void FlushGold(System.Action<string, long> syncGoldCount) {
            foreach (var entry in gold) {
                // An unchanged tally writes nothing and triggers no sync. For example, spending 5
                // and then gaining 5 in one pass flushes nothing.
                if (goldBaseline[entry.Key] == entry.Value) {
                    continue;
                }
                // A tally of zero or less removes the Gold entry rather than storing the number.
                // The sync callback still receives the raw value.
                Patch["playerInventories/" + entry.Key + "/Gold"] = entry.Value > 0L ? (object)entry.Value : null;
                syncGoldCount?.Invoke(entry.Key, entry.Value);
            }
        }
    }
}
