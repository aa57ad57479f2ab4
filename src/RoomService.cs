using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

public class RoomService : IDisposable
{
    /// Fires with the freshly rebuilt snapshot after the subscribed segments change.
    public event Action<RoomSnapshot> OnSnapshotChanged;

    // Per-concern change events. Fired by the typed model as each segment is
    // ingested; SharedChanged's first load is signalled by IsSharedLoaded.
    public event Action SharedChanged;
    public event Action PlayersChanged;
    public event Action CharactersChanged;
    public event Action StatCustomizationChanged;
    public event Action SubmissionsChanged;

    private IRoomCommunicator communicator;
    private RoomSnapshot latestSnapshot;

    public bool IsConnected => communicator?.IsConnected ?? false;

    /// True once a populated shared/ update has been ingested.
    public bool IsSharedLoaded { get; private set; }
    
    /// Raw fresh data, non existant things may be null. 
    public RoomSnapshot LatestSnapshot => latestSnapshot;
    
    /// Raw fresh data, non existant things may be null.
    /// The accumulated raw snapshot, as an immutable reflection of the cache: a
    /// snapshot already handed to the global-state setters keeps its content.
    public Dictionary<string, object> LatestRawSnapshot => latestSnapshot?.RawData;

    //Cache to parse objectArray varients
    private readonly Dictionary<string, Dictionary<string, object>> segmentData = new();
    // Per-segment handlers kept so Disconnect can unsubscribe each one.
    private readonly Dictionary<string, Action<Dictionary<string, object>>> segmentHandlers = new();

    // ---- Typed reactive model, sibling to the raw cache -------------------
    // Empty until the relevant segment first arrives.

    /// Shared room state.
    public SharedState Shared { get; private set; } = SharedState.Empty;

    /// Live players by id.
    public IReadOnlyDictionary<string, Player> Players { get; private set; } = EmptyPlayers;

    /// Character claims by id.
    public IReadOnlyDictionary<string, CharacterClaim> Characters { get; private set; } = EmptyCharacters;

    /// Per-player stat-name/color overrides by playerId.
    public IReadOnlyDictionary<string, PlayerStatCustomization> StatCustomization { get; private set; } = EmptyStatCustomization;
    
    public IReadOnlyList<Answer> Answers { get; private set; } = EmptyAnswers;

    /// Submitted rolls by type.
    public IReadOnlyDictionary<string, IReadOnlyList<RollSubmissionEntry>> Rolls { get; private set; } = EmptyRolls;

    /// Submitted object throws by targetId.
    public IReadOnlyDictionary<string, IReadOnlyList<ObjectThrowEntry>> ObjectThrows { get; private set; } = EmptyThrows;

    public RoomService() { }

    public RoomService(IRoomCommunicator communicator)
    {
        // Without a communicator, Connect, SetValue, GetValue and RetrieveSnapshot throw; only the
        // members using ?. tolerate a missing one.
        this.communicator = communicator ?? throw new ArgumentNullException(nameof(communicator));
    }

    public void Connect(string roomId, IRoomCommunicator newCommunicator = null)
    {
        if (newCommunicator != null)
        {
            Disconnect();
            // The old communicator is disposed only after Disconnect has unsubscribed its
            // handlers, so no segment from the previous room can land in the cleared cache.
            communicator?.Dispose();
            communicator = newCommunicator;
        }

        communicator.Connect(roomId);

        // Each segment gets its own handler, stored by path so Disconnect can remove exactly the
        // delegate that was subscribed.
        foreach (var (subPath, rawKey, _) in Segments)
        {
            // Capture the path: each handler must route its own segment, not
            // whichever path the loop happened to end on.
            Action<Dictionary<string, object>> handler = data => OnSegmentChanged(subPath, data);
            segmentHandlers[subPath] = handler;
            communicator.Subscribe(subPath, handler);
        }

    }

    public void Disconnect()
    {
        // With no communicator there is nothing to unsubscribe, and the cache and typed model are
        // left as they are.
        if (communicator == null) return;

        foreach (var pair in segmentHandlers)
            communicator.Unsubscribe(pair.Key, pair.Value);

        segmentHandlers.Clear();
        // The raw cache and typed model are cleared together so a rebuilt snapshot never mixes
        // segments from two rooms.
        segmentData.Clear();
        ResetTypedState();
        communicator.Disconnect();
    }

    /// <summary>
    /// Whether the active backend writes to a live (remote) room. Forwards to
    /// the communicator; false when none is set.
    /// </summary>
    public bool UsesLiveBackend => communicator?.UsesLiveBackend ?? false;

    /// <summary>
    /// The room session's stat persistence for the given room, delegated to the
    /// active backend's communicator. Null when no communicator is set.
    /// </summary>
    public Syretec.IPlayerStatsPersistence GeneratePlayerStatsPersistence(string roomCode)
        => communicator?.GeneratePlayerStatsPersistence(roomCode);

    /// <summary>
    /// The room session's dice-roll sync, delegated to the active backend's
    /// communicator. Null when no communicator is set.
    /// </summary>
    public IDiceRollCommunicator GenerateDiceRollCommunicator()
        => communicator?.GenerateDiceRollCommunicator(this);

    /// <summary>
    /// Reads the room's full raw snapshot at its source, bypassing the cache.
    /// </summary>
    public Task<Dictionary<string, object>> RetrieveSnapshot(CancellationToken ct = default)
        => communicator.RetrieveSnapshot(ct);

    /// <summary>
    /// Caches a segment and re-projects the snapshot. The shared/ segment
    /// spreads across the snapshot's top-level keys. Other segments project to
    /// their own key; an empty segment is dropped rather than projected as an
    /// empty key.
    /// </summary>
    void OnSegmentChanged(string subPath, Dictionary<string, object> data)
    {
        // Always works with a dict; Firebase delivers Dictionary<string, object>.
        segmentData[subPath] = data ?? new Dictionary<string, object>();

        // Typed ingestion first, then the raw snapshot.
        ApplyTypedSegment(subPath, data);

        // The snapshot is rebuilt from every cached segment, not just this one, so listeners
        // always see the whole room.
        RebuildSnapshot();
    }

    /// <summary>
    /// Re-parses the segment into its typed model and fires its change event.
    /// Mapping is path-based.
    /// </summary>
    private void ApplyTypedSegment(string subPath, Dictionary<string, object> data)
    {
        // An empty or null shared/ segment still replaces Shared but never clears IsSharedLoaded:
        // the |= keeps it true once any populated update arrived.
        bool isPopulated = data != null && data.Count > 0;
        switch (subPath)
        {
            case "shared":
                Shared = SharedStateParser.Parse(data);
                IsSharedLoaded |= isPopulated;
                SharedChanged?.Invoke();
                break;
            case "players":
                Players = PlayersParser.Parse(data);
                PlayersChanged?.Invoke();
                break;
            case "statCustomization":
                StatCustomization = StatCustomizationParser.Parse(data);
                StatCustomizationChanged?.Invoke();
                break;
            case "characters":
                Characters = CharactersParser.Parse(data);
                CharactersChanged?.Invoke();
                break;
            case "submissions/answers":
                // Answers are parsed against the current Players, so answers that arrive before
                // the players segment see an empty roster.
                Answers = AnswersParser.Parse(data, Players);
                SubmissionsChanged?.Invoke();
                break;
            case "submissions/rolls":
                // All three submission segments fire the same SubmissionsChanged, so a listener
                // cannot tell which of them changed.
                Rolls = RollsParser.Parse(data);
                SubmissionsChanged?.Invoke();
                break;
            case "submissions/objectThrows":
                ObjectThrows = ObjectThrowsParser.Parse(data);
                SubmissionsChanged?.Invoke();
                break;
        }
    }

    /// <summary>Empties the typed model so a room re-entry starts clean.</summary>
    void ResetTypedState()
    {
        Shared = SharedState.Empty;
        Players = EmptyPlayers;
        Characters = EmptyCharacters;
        StatCustomization = EmptyStatCustomization;
        Answers = EmptyAnswers;
        Rolls = EmptyRolls;
        ObjectThrows = EmptyThrows;
        // Reset to the shared empty instances, so a re-entered room reads as not yet loaded until
        // a populated shared/ arrives.
        IsSharedLoaded = false;
    }
    
    void RebuildSnapshot()
    {
        var mergedSnapshot = new Dictionary<string, object>();
        // Segment order matters for spread keys: shared/ is first, so a later segment whose rawKey
        // matches a shared child overwrites it.
        foreach (var (subPath, rawKey, spread) in Segments)
        {
            // Segments not yet received are skipped, so their key is absent from the snapshot
            // rather than null.
            if (!segmentData.TryGetValue(subPath, out var segment) || segment == null)
                continue;

            // shared/ is a flat object whose children are the snapshot's global
            // keys: spread them so consumers keep reading plain top-level keys.
            // Other segments project to their own key.
            if (spread)
            {
                foreach (var kvp in segment)
                    mergedSnapshot[kvp.Key] = kvp.Value;
            }
            else if (segment.Count > 0)
            {
                // The cached dictionary is stored by reference, not copied.
                mergedSnapshot[rawKey] = segment;
            }
        }

        // A fresh write produces a fresh immutable view: previously-issued
        // snapshots hold theirs.
        latestSnapshot = RoomSnapshot.Parse(mergedSnapshot);
        OnSnapshotChanged?.Invoke(latestSnapshot);
    }

    // Subtrees that are NOT the host-side shared state and already sit at their
    // destination path.
    private static readonly HashSet<string> NonSharedRoots = new()
    {
        "players",
        "statCustomization",
        "characters",
        "characterRoster",
        "grid",
        "playerGameData",
        "submissions",
        "shared",
        "auth_owner",
        "audienceId",
        "lastUpdated",
        "partyInventory",
        "playerInventories",
        "intentResults",
        "dungeonMap",
        "questEditor",
        "roomEditor",
        "voteCombat",
        "gm",
        "demoRunStartedAt",
    };

    /// <summary>
    /// Remaps a room path to the host state it actually addresses, preserving any
    /// trailing sub-path: "items/item1/foo" becomes "shared/items/item1/foo".
    /// Paths under a non-shared root are returned unchanged.
    /// </summary>
    private static string RemapKey(string path)
    {
        if (string.IsNullOrEmpty(path))
            return path;

        // Only the first path segment decides: "players/p1/score" stays as is, while "state"
        // becomes "shared/state".
        int slash = path.IndexOf('/');
        string firstSegment = slash >= 0 ? path.Substring(0, slash) : path;

        // A path already under "shared" is in this set, so it is never prefixed twice.
        if (NonSharedRoots.Contains(firstSegment))
            return path;

        return "shared/" + path;
    }

    public Task SetValue(string path, object value) => communicator.SetValue(RemapKey(path), value);
 
    public Task<object> GetValue(string path) => communicator.GetValue(RemapKey(path));

    public void Dispose()
    {
        Disconnect();
        // Only OnSnapshotChanged is cleared; the per-concern events keep their subscribers.
        OnSnapshotChanged = null;
        communicator?.Dispose();
        
    }
    
    /// <summary>Typed convenience - prefer over the string overload.</summary>
    public Task UpdateState(GameState state) => SetValue("state", state.ToString());

    /// <summary>
    /// Multi-path write in one round-trip. Keys are host state paths and are
    /// remapped through RemapKey like SetValue.
    /// </summary>
    public Task ApplyPatch(Dictionary<string, object> updates,
        MelsaVik.FirebaseRest.WriteDelivery delivery = MelsaVik.FirebaseRest.WriteDelivery.BestEffort)
    {
        // An empty or null patch makes no round-trip at all.
        if (updates == null || updates.Count == 0)
            return Task.CompletedTask;

        // Two keys that remap to the same path collapse to one entry, and the later value wins.
        var remapped = new Dictionary<string, object>(updates.Count);
        foreach (var pair in updates)
            remapped[RemapKey(pair.Key)] = pair.Value;

        return communicator.ApplyPatch(remapped, delivery);
    }
    
    /// <summary>
    /// True when the player is currently rostered - i.e. they have a live
    /// players/{playerId} node right now. Returns false on a null/empty id so
    /// guards can short-circuit without a separate check.
    /// </summary>
    public bool IsRostered(string playerId)
        => !string.IsNullOrEmpty(playerId) && Players.ContainsKey(playerId);

    /// <summary>
    /// Writes the readiness value for a player: players/{playerId}/startGame.
    /// </summary>
    public Task SetPlayerStartGameValue(string playerId, bool value)
    {
        if (string.IsNullOrEmpty(playerId))
            return Task.CompletedTask;

        // Goes through SetValue, and "players" is a non-shared root, so the path is written as
        // given.
        return SetValue("players/" + playerId + "/startGame", value);
    }
    
    /// <summary>Watches submissions/{type} as a whole node.</summary>
    public void SubscribeSubmissions(string type, Action<Dictionary<string, object>> onChanged)
    {
        // Silently does nothing when there is no communicator or no type, so the matching
        // unsubscribe must use the same type and delegate.
        if (communicator == null || string.IsNullOrEmpty(type)) return;
        communicator.Subscribe("submissions/" + type, onChanged);
    }

    public void UnsubscribeSubmissions(string type, Action<Dictionary<string, object>> onChanged)
    {
        if (communicator == null || string.IsNullOrEmpty(type)) return;
        communicator.Unsubscribe("submissions/" + type, onChanged);
    }

    /// <summary>
    /// Removes a consumed submission node: submissions/{type}/{playerId}
    /// (null write = backend-native delete).
    /// </summary>
    public Task ClearSubmission(string type, string playerId)
    {
        if (string.IsNullOrEmpty(type) || string.IsNullOrEmpty(playerId))
            return Task.CompletedTask;

        // "submissions" is a non-shared root, so this delete targets the submission node itself
        // and not shared/.
        return SetValue("submissions/" + type + "/" + playerId, null);
    }

    /// <summary>
    /// Removes the entire submissions/{type} node.
    /// </summary>
    public Task ClearSubmissionType(string type)
    {
        if (string.IsNullOrEmpty(type))
            return Task.CompletedTask;

        return SetValue("submissions/" + type, null);
    }

    /// <summary>
    /// Writes a patch over the audience connection, delegated to the communicator.
    /// </summary>
    public Task ApplyAudiencePatch(Dictionary<string, object> updates)
        => communicator.ApplyAudiencePatch(updates);

    /// <summary>
    /// Reads an unscoped audience path, delegated to the communicator.
    /// </summary>
    public Task<object> GetAudienceValue(string path)
        => communicator.GetAudienceValue(path);

    /// <summary>
    /// Every host-state segment the service keeps in sync: subscribed on
    /// Connect and re-projected through OnSegmentChanged. shared/ spreads into
    /// the snapshot; the rest project to their snapshot key.
    /// </summary>
    static readonly (string subPath, string rawKey, bool spread)[] Segments =
    {
        ("shared",                   null,                true),
        ("players",                  "players",           false),
        ("statCustomization",        "statCustomization", false),
        ("characters",               "characters",        false),
        ("submissions/answers",      "answers",           false),
        ("submissions/rolls",        "rolls",             false),
        ("submissions/objectThrows", "objectThrows",      false),
    };

    // Empty collections are materialized once and shared - they are immutable
    // from the consumer's point of view and the model replaces them wholesale.
    static readonly IReadOnlyDictionary<string, Player> EmptyPlayers = new Dictionary<string, Player>();
    static readonly IReadOnlyDictionary<string, CharacterClaim> EmptyCharacters = new Dictionary<string, CharacterClaim>();
    static readonly IReadOnlyDictionary<string, PlayerStatCustomization> EmptyStatCustomization = new Dictionary<string, PlayerStatCustomization>();
    static readonly IReadOnlyList<Answer> EmptyAnswers = new List<Answer>();
    static readonly IReadOnlyDictionary<string, IReadOnlyList<RollSubmissionEntry>> EmptyRolls = new Dictionary<string, IReadOnlyList<RollSubmissionEntry>>();
    static readonly IReadOnlyDictionary<string, IReadOnlyList<ObjectThrowEntry>> EmptyThrows = new Dictionary<string, IReadOnlyList<ObjectThrowEntry>>();
}
