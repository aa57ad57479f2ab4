using System;
using System.Collections.Generic;

/// <summary>
/// Outcome of feeding one player's arrival-trigger step into the room.
/// Exposed as a value type so the wiring layer can react to either the
/// "outro should play" branch (with the resolved localization key) or the
/// "nothing to do" branches (one-shot already fired, not from the left
/// strip, or an unrelated trigger).
/// </summary>
public readonly struct ArrivalTriggerOutcome
{
    /// <summary>
    /// default gives WasFired false, a null key and Reason Fired, the enum's zero value, so callers
    /// must test WasFired rather than Reason.
    /// </summary>
    public static ArrivalTriggerOutcome Ignored => default;

    public static ArrivalTriggerOutcome AlreadyFired =>
        new(false, null, ArrivalTriggerReason.AlreadyFired);

    public static ArrivalTriggerOutcome NotFromLeftStrip =>
        new(false, null, ArrivalTriggerReason.NotFromLeftStrip);

    public static ArrivalTriggerOutcome Fired(string outroLocalizationKey) =>
        new(true, outroLocalizationKey, ArrivalTriggerReason.Fired);

    private ArrivalTriggerOutcome(
        bool wasFired, string outroLocalizationKey, ArrivalTriggerReason reason)
    {
        WasFired = wasFired;
        OutroLocalizationKey = outroLocalizationKey;
        Reason = reason;
    }

    public bool WasFired { get; }

    /// <summary>
    /// Localization key for the puzzle-specific Eloil reaction line to play
    /// now. Null when <see cref="WasFired"/> is <c>false</c>.
    /// </summary>
    public string OutroLocalizationKey { get; }

    public ArrivalTriggerReason Reason { get; }
}

/// <summary>
/// Pure (no Unity) encoding of the gnomish-bridge room's gameplay model:
/// the per-room route + invisibility decision, the 14x7 grid geometry
/// for the detached room's bridge chasm, spike-trap injection from the
/// route's authored trap template, the right-arrival trigger (one-shot,
/// left-strip origin guard, puzzle-specific Eloil outro key) and Eloil's
/// spot. Keeping this apart from the behaviour shell lets tests drive the
/// full logic without instantiating a
/// <see cref="GnomishBridgeRoomBehavior"/> or a Unity <c>Game</c> /
/// <c>GridLogic</c>.
/// </summary>
public sealed class GnomishBridgeRoomLogic
{
    /// <summary>
    /// Must keep the order and values of the behaviour's copy of this enum, which is cast to and
    /// from this one.
    /// </summary>
    public enum GnomishBridgeRouteType
    {
        Route1a,
        Route1b,
        Route2,
        Route3,
        TopRowSafe,
        MiddleRowSafe,
        BottomRowSafe,
        None,
    }

    public const int GridWidthCells = 14;
    public const int GridHeightCells = 7;

    /// <summary>
    /// Inclusive rectangle of the bridge: ten columns between the left and
    /// right strips, rows 2..4, with the chasm below and above it.
    /// </summary>
    public const int BridgeMinX = 2;
    /// <summary>
    /// Inclusive bounds: 11 - 2 + 1 = 10 bridge columns, rows 2..4 are 3 rows tall.
    /// </summary>
    public const int BridgeMaxX = 11;
    public const int BridgeMinY = 2;
    public const int BridgeMaxY = 4;

    /// <summary>
    /// X threshold for "left strip" — players standing at
    /// x ≤ <see cref="LeftStripMaxX"/> count as having entered from the
    /// left.
    /// </summary>
    private const int LeftStripMaxX = 1;

    /// <summary>
    /// X threshold for "right strip" — the trigger spans x∈[12, 13].
    /// Used for <see cref="RightArrivalTriggerId"/> in
    /// <see cref="InjectRightArrivalTrigger"/>.
    /// </summary>
    private const int RightStripMinX = 12;

    /// <summary>
    /// Anchor tile for Eloil, on the right strip just above the bridge rows.
    /// </summary>
    public const int EloilCellX = 12;
    public const int EloilCellY = 5;

    public const string ReturnStairsId = "gnomish_bridge_return_stairs";
    public const int ReturnStairsX = 0;
    public const int ReturnStairsY = 3;

    /// <summary>
    /// Trigger id for the right-arrival detector. It spans the right
    /// strip (x=12 and x=13, full y range) and is a hidden, passive sensor
    /// that the behaviour shell routes to the arrival outro.
    /// </summary>
    public const string RightArrivalTriggerId = "gnomish_bridge_arrival_trigger";

    /// <summary>
    /// Object-id prefix for trap objects injected from the route's
    /// authored trap template.
    /// </summary>
    public const string BridgeTrapPrefix = "gnomish_bridge_trap_";

    /// <summary>Object ids of the bridge chasm holes.</summary>
    public const string SouthChasmId = "gnomish_bridge_chasm_south";
    public const string NorthChasmId = "gnomish_bridge_chasm_north";
    public const string HiddenWalkwayId = "gnomish_bridge_hidden_walkway";

    public const int TrapDamage = 20;

    /// <summary>
    /// Each injected spike trap is hidden behind a Perception reveal check
    /// of this DC.
    /// </summary>
    private const int TrapPerceptionDC = 20;

    private const int TrapPerceptionRadius = 1;

    private const string TrapPrefab = "Shared/SpikeTrap";

    public const string IntroKeyPrefix = "lions-labyrinth.gnomishBridge.paladin.intro";

    public const string OutroSuccessKey = "lions-labyrinth.gnomishBridge.paladin.outroSuccess";
    public const string OutroNoneKey = "lions-labyrinth.gnomishBridge.paladin.outroNone";

    /// <summary>
    /// The route also picks the outro: None gives OutroNoneKey, any other route OutroSuccessKey.
    /// </summary>
    public GnomishBridgeRouteType RouteType { get; }

    public bool InvisibleTopRows { get; }

    /// <summary>
    /// True once the right-arrival outro has fired for this room.
    /// </summary>
    public bool HasArrivalOutroFired => arrivalOutroFired;

    /// <summary>
    /// Localization key for the dialogue-panel prose telegraphing the
    /// room's bridge logic — resolved at construction time and never null.
    /// When the route is <see cref="GnomishBridgeRouteType.None"/> it is
    /// one of the trapped routes' hint keys, picked at random.
    /// </summary>
    public string ResolvedHintKey { get; }

    /// <summary>
    /// Room-wide one-shot: the first qualifying player fires it and every later arrival gets
    /// AlreadyFired.
    /// </summary>
    private bool arrivalOutroFired;
    private readonly HashSet<string> playersFromLeft = new();

    public int TrackedLeftStripPlayerCount => playersFromLeft.Count;

    public GnomishBridgeRoomLogic(
        GnomishBridgeRouteType routeType, bool invisibleTopRows,
        string resolvedHintKey)
    {
        RouteType = routeType;
        InvisibleTopRows = invisibleTopRows;
        ResolvedHintKey = resolvedHintKey
            ?? throw new ArgumentNullException(nameof(resolvedHintKey));
    }

    /// <summary>
    /// Test-friendly factory: random route, random invisibility, and the
    /// route's hint key (a random one when the route is None). Both random
    /// sources are injected so specs can exercise each branch
    /// deterministically.
    /// </summary>
    public static GnomishBridgeRoomLogic RollRandom(
        Func<float> nextUnitFloat,
        Func<int, int> nextIntExclusive)
    {
        if (nextUnitFloat == null) throw new ArgumentNullException(nameof(nextUnitFloat));
        if (nextIntExclusive == null) throw new ArgumentNullException(nameof(nextIntExclusive));

        var routeValues = (GnomishBridgeRouteType[])
            System.Enum.GetValues(typeof(GnomishBridgeRouteType));
        // None is one of the candidates, so a roll can produce a room with no traps.
        var routeType = routeValues[nextIntExclusive(routeValues.Length)];
        // True with about a 50% chance when nextUnitFloat returns values in [0, 1).
        var invisible = nextUnitFloat() < 0.5f;
        var hintKey = ResolveHintKey(routeType, nextIntExclusive);
        return new GnomishBridgeRoomLogic(routeType, invisible, hintKey);
    }

    /// <summary>
    /// Seeded layout for room JSON construction. The route, visibility,
    /// and hint key are deterministic for a concrete floor instance.
    /// </summary>
    public static GnomishBridgeRoomLogic RollDeterministic(string seedKey)
    {
        var routeValues = (GnomishBridgeRouteType[])
            System.Enum.GetValues(typeof(GnomishBridgeRouteType));
        // Each choice is salted with its own label, so route, visibility and hint stay independent
        // while sharing one seed.
        var route = routeValues[
            GridDeterministicSelection.Index(
                routeValues.Length, seedKey, "gnomishBridgeRoute")];
        var invisible = GridDeterministicSelection.Index(
            2, seedKey, "gnomishBridgeInvisible") == 1;
        var hintKey = ResolveHintKey(
            route,
            max => GridDeterministicSelection.Index(
                max, seedKey, "gnomishBridgeHint"));
        return new GnomishBridgeRoomLogic(route, invisible, hintKey);
    }

    /// <summary>
    /// Returns true when column <paramref name="x"/> lies in the left
    /// strip (x ≤ <see cref="LeftStripMaxX"/>).
    /// </summary>
    public bool IsPlayerOnLeftStrip(int x)
    {
        // Checks only the column: any row, stairs included, counts as the left strip.
        return x <= LeftStripMaxX;
    }

    /// <summary>
    /// Returns true when the supplied player id is currently tracked as
    /// having entered from the left strip.
    /// </summary>
    public bool IsPlayerTrackedFromLeft(string playerId)
    {
        return playersFromLeft.Contains(playerId);
    }

    /// <summary>
    /// Refresh the tracked-from-left set using the supplied player
    /// positions. The room behaviour calls this on entry to seed any
    /// player who walked in on the left-strip columns; a unit-test
    /// fixture calls it to drive the left-vs-right branch deterministically
    /// without spinning up a <c>GridManager</c>.
    /// </summary>
    public void RefreshLeftStripPlayers(
        IReadOnlyDictionary<string, (int x, int y, string facing)> playerPositions)
    {
        if (playerPositions == null)
            throw new ArgumentNullException(nameof(playerPositions));

        // Rebuilds from scratch, so a player who has left the strip by the next refresh loses
        // their tracked status.
        playersFromLeft.Clear();
        foreach (var kvp in playerPositions)
        {
            if (IsPlayerOnLeftStrip(kvp.Value.x))
                playersFromLeft.Add(kvp.Key);
        }
    }

    /// <summary>
    /// Configures the detached-room grid: builds the chasm geometry, the
    /// spawn points and Eloil's spot, then injects the arrival trigger and
    /// the spike trap objects (and, for the hidden variant, the
    /// invisible-tile list) the per-room roll requires.
    /// </summary>
    public void ConfigureRoom(RoomData roomData, IGnomishBridgeRouteLoader routeLoader)
    {
        if (roomData == null) return;

        // Idempotent: a room that already holds the arrival trigger has
        // been configured before.
        if (roomData.GetObject(RightArrivalTriggerId) != null)
            return;

        // Width and height are forced to 14x7 whatever the JSON says, since every offset below
        // assumes that grid.
        if (roomData.grid == null) roomData.grid = new GridDimensions();
        roomData.grid.width = GridWidthCells;
        roomData.grid.height = GridHeightCells;

        if (roomData.objects == null) roomData.objects = new List<RoomObject>();

        // The trap injection goes last so the trap objects come after the chasm and trigger
        // objects in the list.
        BuildChasm(roomData);
        RepositionSpawnPoints(roomData);
        PlaceEloil(roomData);
        InjectRightArrivalTrigger(roomData);
        InjectTrapsFromRoute(roomData, routeLoader);
    }

    /// <summary>
    /// Fires the right-arrival zone for a player who came in from the
    /// left strip. Returns a stable <see cref="ArrivalTriggerOutcome"/>
    /// the behaviour's <c>OnPlayerSteppedOnTrigger</c> can react to:
    /// the outro line on the first qualifying step, or a no-op for trigger
    /// one-shots, players who never entered from the left, or unrelated
    /// triggers.
    /// </summary>
    public ArrivalTriggerOutcome TryFireArrivalOutro(string playerId, string triggerId)
    {
        // Order matters: unrelated triggers are ignored before the one-shot check, and the
        // one-shot is checked before the player's origin.
        if (triggerId != RightArrivalTriggerId)
            return ArrivalTriggerOutcome.Ignored;
        if (arrivalOutroFired)
            return ArrivalTriggerOutcome.AlreadyFired;
        if (!playersFromLeft.Contains(playerId))
            return ArrivalTriggerOutcome.NotFromLeftStrip;

        arrivalOutroFired = true;
        return ArrivalTriggerOutcome.Fired(
            RouteType == GnomishBridgeRouteType.None
                ? OutroNoneKey
                : OutroSuccessKey);
    }

    /// <summary>
    /// Eloil's three intro lines.
    /// </summary>
    public IReadOnlyList<string> IntroLineKeys => new[]
    {
        IntroKeyPrefix + "1",
        IntroKeyPrefix + "2",
        IntroKeyPrefix + "3",
    };

    private static string ResolveHintKey(
        GnomishBridgeRouteType routeType, Func<int, int> nextIntExclusive)
    {
        // The None route picks one of the trapped routes' hints; with 7 routes there are 6 keys to
        // choose from.
        if (routeType == GnomishBridgeRouteType.None)
        {
            var keys = GnomishBridgeRouteResolver.AllHintKeys;
            return keys[nextIntExclusive(keys.Length)];
        }
        return GnomishBridgeRouteResolver.HintKeyFor(routeType);
    }

    private void BuildChasm(RoomData roomData)
    {
        const int chasmWidth = BridgeMaxX - BridgeMinX + 1;
        // 7 - 4 - 1 = 2 rows above the bridge (rows 5 and 6), the same height as the south pit in
        // rows 0 and 1.
        const int chasmHeight = GridHeightCells - BridgeMaxY - 1;
        roomData.objects.Add(GridHoles.Pit(
            SouthChasmId, BridgeMinX, BridgeMinY - 2, chasmWidth, 2));

        var invisibleCells = new List<int[]>();
        if (InvisibleTopRows)
        {
            // The upper rows stay walkable but invisible; a trigger over
            // them takes the place of the north pit.
            for (int x = BridgeMinX; x <= BridgeMaxX; x++)
            {
                // Rows 5 and 6; with chasmHeight 2 these are exactly the two upper rows.
                invisibleCells.Add(new[] { x, BridgeMaxY + 1 });
                invisibleCells.Add(new[] { x, GridHeightCells - 1 });
            }

            var walkway = GridHoles.Pit(
                HiddenWalkwayId, BridgeMinX, BridgeMaxY + 1,
                chasmWidth, chasmHeight);
            // Same footprint as the north pit, but as a trigger it lets players walk onto the
            // hidden rows instead of falling.
            walkway.type = "trigger";
            roomData.objects.Add(walkway);
        }
        else
        {
            roomData.objects.Add(GridHoles.Pit(
                NorthChasmId, BridgeMinX, BridgeMaxY + 1,
                chasmWidth, chasmHeight));
        }

        // Resets blocked cells from the JSON; the pits alone decide where players can walk.
        roomData.grid.blocked = new List<int[]>();
        // Null rather than an empty list when nothing is hidden, which the configure log then
        // counts as 0.
        roomData.grid.invisible = invisibleCells.Count > 0 ? invisibleCells : null;
    }

    private void RepositionSpawnPoints(RoomData roomData)
    {
        var spawnPoints = new List<SpawnPoint>();
        // Up to 8 east-facing spawns on the left strip, skipping the
        // return stairs.
        for (int col = 0; col <= 1 && spawnPoints.Count < 8; col++)
        {
            // Rows 1..5 only; column 0 loses row 3 to the stairs, so 4 + 5 = 9 candidate cells are
            // capped at 8.
            for (int y = 1; y < GridHeightCells - 1 && spawnPoints.Count < 8; y++)
            {
                if (col == ReturnStairsX && y == ReturnStairsY) continue;
                spawnPoints.Add(new SpawnPoint { x = col, y = y, facing = "E" });
            }
        }
        roomData.spawnPoints = spawnPoints;
    }

    private void PlaceEloil(RoomData roomData)
    {
        if (roomData.objects == null) roomData.objects = new List<RoomObject>();
        LabyrinthEloilNpc.EnsurePlaced(roomData, EloilCellX, EloilCellY, "S");
    }

    private void InjectTrapsFromRoute(
        RoomData roomData,
        IGnomishBridgeRouteLoader routeLoader)
    {
        if (RouteType == GnomishBridgeRouteType.None) return;

        var routeRoomId = GnomishBridgeRouteResolver.RoomIdFor(RouteType);
        // Only the None route gives null; that case has already returned above.
        if (routeRoomId == null) return;

        RoomData routeRoom = routeLoader?.LoadRoute(routeRoomId);
        // A template missing from the loader, or one with no objects, leaves the bridge with no
        // traps and no error.
        if (routeRoom?.objects == null) return;

        if (roomData.objects == null) roomData.objects = new List<RoomObject>();

        int trapIndex = 0;
        foreach (var obj in routeRoom.objects)
        {
            if (obj == null) continue;
            if (obj.type != "trap") continue;
            if (obj.pos == null || obj.pos.Length < 2) continue;

            roomData.objects.Add(new RoomObject
            {
                id = $"{BridgeTrapPrefix}{trapIndex++}",
                type = "trap",
                prefab = TrapPrefab,
                pos = new[] { obj.pos[0], obj.pos[1] },
                hidden = true,
                revealCheck = new RevealCheck
                {
                    skill = "Perception",
                    difficultyClass = TrapPerceptionDC,
                },
                perceptionRadius = TrapPerceptionRadius,
                onStep = new List<EventEffect>
                {
                    new EventEffect
                    {
                        // once = false, so a trap wounds on every step, even after it has been
                        // revealed.
                        effect = EventEffectKind.Damage,
                        amount = TrapDamage,
                        target = EventEffectTarget.Stepper,
                        once = false,
                    }
                }
            });
        }
    }

    private void InjectRightArrivalTrigger(RoomData roomData)
    {
        if (roomData.objects == null) roomData.objects = new List<RoomObject>();
        roomData.objects.Add(new RoomObject
        {
            id = RightArrivalTriggerId,
            type = "trigger",
            pos = new[] { RightStripMinX, 0 },
            size = new[] { 2, GridHeightCells },
            hidden = true,
        });
    }
}
