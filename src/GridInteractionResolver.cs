using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syretec;
using Syretec.Dungeon;
using UnityEngine;

/// <summary>
/// Handles interaction and skill check resolution against grid objects.
/// </summary>
public class GridInteractionResolver
{
    // No-roll examination action, resolved directly by the router.
    public const string InvestigateActionId = "investigate";

    // Authored attack marker: the single aimed-attack entry on an object.
    public const string AttackActionId = "attack";

    private readonly GridLogic gridLogic;
    private readonly IGridCommunicator gridCommunicator;
    private RoomData roomData;
    private GridManager gridManager;

    // Persistent once-per-(characterId, objectId, actionId) skill check memory.
    private GridSkillCheckMemory skillCheckMemory;

    // In-flight gate against concurrent skill checks on the same action.
    private Syretec.Dungeon.SkillCheckInFlightTracker inFlightTracker;

    // Bound to the focused-mode controller so a skill check request can be
    // blocked while a focused check is still resolving. Null when no focus context.
    private System.Func<bool> isFocusedCheckInProgress;

    // Party inventory that gated actions are checked against and paid from.
    // Null in headless contexts — HandleGatedAction treats a null inventory as zero held.
    private PartyInventory partyInventory;

    // The current required-seal count — the authored
    // `requires.countRef: "requiredSeals"` resolves through this.
    private System.Func<int> requiredSealCount;

    // Steal-opportunity grant lookup. Null = no grants.
    private System.Func<string, string, bool> hasStealGrant;

    // Room-behavior interception: (actorId, objectId, actionId) → true when the
    // behavior owns the verb. Null when no room behavior is wired.
    private System.Func<string, string, string, bool> interactionInterceptor;

    // Damage lookup for action ids. Null falls back to the static ActionCatalog check.
    private System.Func<string, bool> isDamagingActionId;

    /// <summary>
    /// Fires after every resolution settles, on every route, with the full result.
    /// </summary>
    public event System.Action<string, InteractionResult> OnInteractionResolved;

    /// <summary>
    /// Fires whenever an interaction actually destroys an object (the kill
    /// point shared by the direct-attack path and the blast path).
    /// </summary>
    public event System.Action<RoomObjectState, string> OnObjectDestroyed;

    public GridInteractionResolver(GridLogic logic, IGridCommunicator communicator)
    {
        this.gridLogic = logic;
        this.gridCommunicator = communicator;
    }

    public void SetRoomData(RoomData data) => this.roomData = data;
    public void SetGridManager(GridManager manager) => this.gridManager = manager;

    /// <summary>
    /// Skill check guards: persistent memory prevents repeated rolls, the in-flight
    /// tracker prevents concurrent rolls on the same action, and the focused-check
    /// delegate blocks requests while a focused check is in progress.
    /// </summary>
    public void SetSkillCheckGuards(
        GridSkillCheckMemory memory,
        Syretec.Dungeon.SkillCheckInFlightTracker inFlight,
        System.Func<bool> focusedCheckInProgress)
    {
        skillCheckMemory = memory;
        inFlightTracker = inFlight;
        isFocusedCheckInProgress = focusedCheckInProgress;
    }

    /// <summary>
    /// Room-gate party wiring: the inventory gated actions are checked against and
    /// the provider for the required seal count.
    /// </summary>
    public void SetPartyGate(PartyInventory inventory, System.Func<int> requiredSeals)
    {
        partyInventory = inventory;
        requiredSealCount = requiredSeals;
    }

    /// <summary>
    /// Steal-opportunity lookup: true when the (characterId, objectId) pair holds
    /// a steal grant. Null disables grants.
    /// </summary>
    public void SetStealGrantLookup(System.Func<string, string, bool> lookup)
    {
        hasStealGrant = lookup;
    }

    /// <summary>
    /// Room-behavior interception lookup: true when the room's behavior owns
    /// (actorId, objectId, actionId).
    /// </summary>
    public void SetInteractionInterceptor(System.Func<string, string, string, bool> interceptor)
    {
        interactionInterceptor = interceptor;
    }

    /// <summary>
    /// Damage lookup for action ids. Null falls back to the static ActionCatalog check.
    /// </summary>
    public void SetDamagingActionLookup(System.Func<string, bool> lookup)
    {
        isDamagingActionId = lookup;
    }

    /// <summary>
    /// Damage check: the wired lookup first when present, the catalog otherwise.
    /// </summary>
    private bool IsDamagingAction(string actionId)
    {
        if (isDamagingActionId != null)
            return isDamagingActionId(actionId);
        var def = ActionCatalog.Get(actionId);
        return def != null && def.IsDamaging();
    }

    /// <summary>
    /// A damaging action that the object does not author itself resolves to the
    /// object's "attack" marker, when it has one. Every other action id is returned unchanged.
    /// </summary>
    private string NormalizeAttackActionId(RoomObjectState state, string actionId)
    {
        if (string.IsNullOrEmpty(actionId) || actionId == AttackActionId)
            return actionId;
        if (state.Actions == null)
            return actionId;
        // An object that authors the action itself keeps it, even when it is damaging, so authored
        // verbs win over the marker.
        if (state.Actions.Any(a => a.id == actionId))
            return actionId;
        if (!state.Actions.Any(a => a.id == AttackActionId))
            return actionId;
        if (!IsDamagingAction(actionId))
            return actionId;
        return AttackActionId;
    }

    /// <summary>
    /// True when the object exists, is visible, authors the "attack" marker,
    /// actionId normalizes to that marker, and the marker carries no skill check.
    /// </summary>
    public bool RoutesThroughAttackMarker(string objectId, string actionId)
    {
        if (string.IsNullOrEmpty(objectId) || string.IsNullOrEmpty(actionId))
            return false;
        if (gridLogic == null || !gridLogic.TryGetObject(objectId, out var state)) return false;
        if (state.Hidden || state.Actions == null) return false;
        bool hasAttack = state.Actions.Any(a => a.id == AttackActionId);
        if (!hasAttack) return false;
        return NormalizeAttackActionId(state, actionId) == AttackActionId
            && GetActionDef(objectId, AttackActionId)?.skillCheck == null;
    }

    /// <summary>
    /// The aimed-attack router: the object must author the "attack" marker.
    /// A room behavior may intercept the attack; a disguised creature starts
    /// combat; a destructible object takes a hit; anything else starts combat.
    /// </summary>
    public async Task<InteractionResult> ResolveValidatedAttack(string playerId, string objectId)
    {
        var result = await ResolveValidatedAttackCore(playerId, objectId);
        NotifyInteractionResolved(playerId, result);
        return result;
    }

    private async Task<InteractionResult> ResolveValidatedAttackCore(string playerId, string objectId)
    {
        if (!gridLogic.TryGetObject(objectId, out var state) || state.Hidden)
            return InteractionResult.Failed("Object not found on grid");

        if (state.Actions == null || !state.Actions.Any(a => a.id == AttackActionId))
            return InteractionResult.Failed($"Object '{objectId}' does not author the attack marker");

        // Enemies never trigger the room behavior's interception.
        if (interactionInterceptor != null && !GridEnemyRoster.IsEnemyId(playerId) &&
            interactionInterceptor(playerId, objectId, AttackActionId))
        {
            Debug.Log($"[GridInteractionResolver] Aimed attack on '{objectId}' intercepted by the room behavior");
            return InteractionResult.Succeeded(InteractionOutcome.ActionConsumed, objectId, false);
        }

        var raid = roomData;
        bool disguisedCreature = raid != null
            && raid.GetObject(objectId)?.IsDisguisedCreature == true;

        if (disguisedCreature)
            return InteractionResult.Succeeded(InteractionOutcome.StartCombat, objectId, false);
        if (state.Destructible)
            return await HandleAttackDestructible(state, playerId, false);
        return InteractionResult.Succeeded(InteractionOutcome.StartCombat, objectId, false);
    }

    /// <summary>Action routing. The outer wrapper is the single notification point
    /// for every resolution, skill check requests included.</summary>
    public async Task<InteractionResult> ResolveInteraction(string playerId, string objectId, string actionId, bool skillCheckResolved = false)
    {
        var result = await ResolveInteractionCore(playerId, objectId, actionId, skillCheckResolved);
        NotifyInteractionResolved(playerId, result);
        return result;
    }

    /// <summary>
    /// Executes an interaction whose skill check is already behavior-owned,
    /// so the row skill check does not open a second check.
    /// </summary>
    public Task<InteractionResult> ResolveBehaviorDrivenInteraction(
        string playerId,
        string objectId,
        string actionId)
    {
        return ResolveInteraction(playerId, objectId, actionId, skillCheckResolved: true);
    }

    internal void NotifyInteractionResolved(string playerId, InteractionResult result)
    {
        OnInteractionResolved?.Invoke(playerId, result);
    }

    private async Task<InteractionResult> ResolveInteractionCore(string playerId, string objectId, string actionId, bool skillCheckResolved)
    {
        if (!gridLogic.TryGetObject(objectId, out var state) || state.Hidden)
            return InteractionResult.Failed("Object not found on grid");

        // A damaging action the object doesn't author retargets to its "attack" marker.
        actionId = NormalizeAttackActionId(state, actionId);

        // Adjacency check: player must be on or adjacent to object's footprint
        if (!skillCheckResolved)
        {
            var playerPos = gridLogic.GetPlayerPosition(playerId);
            if (!playerPos.HasValue)
                return InteractionResult.Failed("Player position unknown");
            if (!IsAdjacentToFootprint(playerPos.Value.Item1, playerPos.Value.Item2, state))
                return InteractionResult.Failed("Not adjacent to object");
        }

        // Action availability check. A behavior-resolved skill check on an action
        // the object doesn't list settles here without further routing.
        if (state.Actions == null || !state.Actions.Any(a => a.id == actionId))
        {
            // With the check already resolved, a verb the object doesn't list still succeeds; a
            // lockpick reports opened or unlocked from the room row's opensOnUnlock flag.
            if (skillCheckResolved)
                return InteractionResult.Succeeded(
                    actionId == "lockpick" ? ResolveLockpickSuccessOutcome(objectId) : InteractionOutcome.ActionConsumed,
                    objectId, false);
            return InteractionResult.Failed($"Action '{actionId}' not available on object '{objectId}'");
        }

        // Room-behavior interception: a behavior is the authority for any verb it
        // owns, ahead of skill check, gate and built-in routing.
        if (!skillCheckResolved && interactionInterceptor != null &&
            interactionInterceptor(playerId, objectId, actionId))
        {
            Debug.Log($"[GridInteractionResolver] '{actionId}' on '{objectId}' intercepted by the room behavior");
            return InteractionResult.Succeeded(InteractionOutcome.ActionConsumed, objectId, false);
        }

        bool focus = state.Actions?.Any(a => a.id == actionId && a.focus) == true;

        var actionDef = GetActionDef(objectId, actionId);

        // A character holding a steal grant on this object gets the steal opportunity directly.
        if (!skillCheckResolved && actionId == "pickpocket" && hasStealGrant != null && hasStealGrant.Invoke(playerId, objectId))
            return InteractionResult.Succeeded(InteractionOutcome.StealOpportunity, objectId, focus);

        // Defer to the authored-action skill check flow when present.
        if (!skillCheckResolved && actionDef?.skillCheck != null)
        {
            // Lockpicking a locked door from behind unlocks it without a roll.
            if (actionId == "lockpick" && state.Type == "door" && state.Locked && !state.SealLocked
                && IsPlayerBehindDoor(playerId, state))
            {
                return await HandleLockpickSuccess(objectId, focus);
            }
            return RouteSkillCheck(playerId, objectId, actionId, actionDef);
        }

        // Gated actions: consult party inventory.
        if (actionDef?.requires != null)
        {
            return await HandleGatedAction(state, actionDef, focus);
        }

        switch (actionId)
        {
            case "lockpick":
                return await HandleLockpickSuccess(objectId, focus);

            case "pickup":
                return await HandlePickup(state, focus);

            case "search":
                return await HandleSearch(state, focus);

            case "open":
                // A seal-locked door cannot be opened.
                if (state.Type == "door" && state.Locked && state.SealLocked)
                    return InteractionResult.Failed("Door is seal-locked");

                // A locked door opens only from behind, where it is unlocked first.
                if (state.Type == "door" && state.Locked && !IsPlayerBehindDoor(playerId, state))
                    return InteractionResult.Failed("Door is locked");
                if (state.Type != "door" && state.Locked)
                    return InteractionResult.Failed("It's locked");

                // Only a plain locked door with the player behind it is unlocked here; the earlier
                // checks already refused every other locked case.
                await UnlockDoorFromBehindIfNeeded(playerId, state);

                // Re-fetch state after the await so the HandleOpen sees the
                // freshly-unlocked state rather than the captured pre-await
                // snapshot.
                gridLogic.TryGetObject(objectId, out state);

                return await HandleOpen(state, focus);

            case "close":
                return await HandleClose(state, focus);

            case "talk":
                // NPC conversation lives in dialogue, not persistent grid state.
                return InteractionResult.Succeeded(InteractionOutcome.StartDialogue, objectId, focus);

            case "pickpocket":
                return InteractionResult.Succeeded(InteractionOutcome.StealOpportunity, objectId, focus);

            case InvestigateActionId:
                // No-roll examination.
                return InteractionResult.Succeeded(InteractionOutcome.Investigated, objectId, focus);

            case AttackActionId:
                // A disguised creature starts combat; a destructible object takes a hit.
                {
                    var raid = roomData;
                    bool disguisedCreature = raid != null
                        && raid.GetObject(objectId)?.IsDisguisedCreature == true;
                    if (disguisedCreature)
                        return InteractionResult.Succeeded(InteractionOutcome.StartCombat, objectId, focus);
                }
                if (state.Destructible)
                    return await HandleAttackDestructible(state, playerId, focus);
                return InteractionResult.Succeeded(InteractionOutcome.StartCombat, objectId, focus);

            default:
                // Unknown action — call through to state mutation and return generic success.
                return await HandleGenericAction(state, actionId, focus);
        }
    }

    private RoomObjectAction GetActionDef(string objectId, string actionId)
    {
        var obj = roomData?.GetObject(objectId);
        if (obj?.actions == null) return null;
        foreach (var a in obj.actions)
            if (a.id == actionId) return a;
        return null;
    }

    // Unified skill-check requester: once-per-action memory, per-character memory,
    // in-flight gating against concurrent triggers, and the focused-check interlock.
    private InteractionResult RouteSkillCheck(string playerId, string objectId, string actionId, RoomObjectAction actionDef)
    {
        bool focus = actionDef.focus;
        bool manual = actionDef.skillCheck.manual;
        // Without room data the keys use an empty room id, so memory and in-flight entries from
        // different rooms without data would share keys.
        string roomId = roomData?.roomId ?? "";

        // Persistent once-per-action memory: refuse repeat skill checks on the object.
        if (skillCheckMemory != null && skillCheckMemory.HasResolved(GridSkillCheckMemory.ObjectActionKey(roomId, objectId, actionId)))
            return InteractionResult.Failed("Already resolved");

        // In-flight gate: refuse if another player is mid-resolution on this action.
        if (inFlightTracker != null && inFlightTracker.IsInFlight(roomId, objectId, actionId))
            return InteractionResult.Failed("Another player is attempting this");

        // Per-character memory: refuse if this player already attempted this action.
        if (skillCheckMemory != null && skillCheckMemory.HasResolved(GridSkillCheckMemory.ActionSkillCheckKey(roomId, objectId, actionId, playerId)))
            return InteractionResult.Failed("You've already attempted this");

        // Focused-mode interlock: block skill checks while a focused check is
        // already running, and block focused requests while another check is in flight.
        if (isFocusedCheckInProgress != null && isFocusedCheckInProgress())
            return InteractionResult.Failed("A focused skill check is already in progress");
        // A focused request waits for every in-flight check in any room or object, not only the
        // one on this action.
        if (focus && inFlightTracker != null && inFlightTracker.HasAnyInFlight())
            return InteractionResult.Failed("Wait for current skill checks to finish");

        // The slot is taken only after every refusal check has passed, so a refused request never
        // leaves a slot held; releasing it is left to whoever settles the requested check.
        inFlightTracker?.AcquireInFlight(roomId, objectId, actionId);

        return InteractionResult.SkillCheckRequested(
            manual ? InteractionOutcome.ManualSkillCheckRequested : InteractionOutcome.AutomaticSkillCheck,
            playerId, objectId, actionId, focus, actionDef.skillCheck);
    }

    private async Task<InteractionResult> HandleLockpickSuccess(string objectId, bool focus)
    {
        await UnlockTarget(objectId);
        return InteractionResult.Succeeded(ResolveLockpickSuccessOutcome(objectId), objectId, focus);
    }

    /// <summary>
    /// Gated action: an object that is no longer locked only retires the stale gate.
    /// Otherwise the party must hold the required count of the gate item; it is
    /// then consumed and the object is unlocked and opened.
    /// </summary>
    private async Task<InteractionResult> HandleGatedAction(RoomObjectState state, RoomObjectAction actionDef, bool focus)
    {
        // An object that is neither locked nor seal-locked returns here before any count is read,
        // so the party's items are never spent on an object that is already open to everyone.
        if (!state.Locked && !state.SealLocked)
            return await DiscardStaleGateAction(state, actionDef.id, focus);

        var requires = actionDef.requires;
        int required = ResolveRequiredCount(requires);
        int held = !string.IsNullOrEmpty(requires.partyItem)
            ? (partyInventory?.GetCount(requires.partyItem) ?? 0)
            : 0;

        // A required count of zero or less always refuses, so an unknown countRef or a missing
        // seal provider can never open the gate for free. Example: requiredSeals resolves to 3
        // with 2 held, so the reply reads "Need 3x ... (2 held)".
        if (required <= 0 || held < required)
        {
            return InteractionResult.FailedWithFeedback(
                $"Need {required}x {requires.partyItem} to open ({held} held)",
                requires.feedbackKey,
                required);
        }

        // Reached only when held is at least required and required is positive, so held was read
        // from a non-null inventory; items are paid before the unlock and are not refunded if the
        // unlock or the sync later fails.
        partyInventory.Remove(requires.partyItem, required);
        return await OpenGatedDoor(state.Id, actionDef.id, focus);
    }

    private int ResolveRequiredCount(ActionRequirement req)
    {
        if (req == null) return 0;
        if (!string.IsNullOrEmpty(req.countRef))
        {
            if (req.countRef == "requiredSeals")
                return requiredSealCount?.Invoke() ?? 0;
            UnityEngine.Debug.LogWarning($"[GridInteractionResolver] Unknown ActionRequirement.countRef '{req.countRef}'");
            // Returning zero makes HandleGatedAction refuse, so a misspelled ref fails closed.
            return 0; // unknown refs refuse rather than silently pass
        }
        // A zero or negative authored count means one item, so a gate row with no count still
        // costs one.
        return req.count > 0 ? req.count : 1;
    }

    private async Task<InteractionResult> OpenGatedDoor(string objectId, string gateActionId, bool focus)
    {
        await UnlockTarget(objectId);

        // Remove the gate action from the object so the UI doesn't offer it again
        if (gridLogic.TryGetObject(objectId, out var state) && state.Actions != null)
        {
            state.Actions.RemoveAll(a => a != null && a.id == gateActionId);
            RemoveActionsSpentByOpening(state);
            await gridCommunicator.UpdateObject(
                objectId, RoomObjectState.ToFirebaseDict(state), default(CancellationToken));
        }
        return InteractionResult.Succeeded(InteractionOutcome.ObjectOpened, objectId, focus);
    }

    /// <summary>
    /// A gated object whose lock is already gone arrived stale — clear the gate
    /// row instead of burning a party item on an object nobody needs to open.
    /// </summary>
    private async Task<InteractionResult> DiscardStaleGateAction(RoomObjectState state, string gateActionId, bool focus)
    {
        UnityEngine.Debug.Log($"[GridInteractionResolver] '{gateActionId}' on '{state.Id}' arrived after the lock was already off; retiring the stale gate instead of consuming the party's items");

        if (state.Actions != null && state.Actions.RemoveAll(a => a != null && a.id == gateActionId) > 0
            && gridCommunicator != null)
        {
            await gridCommunicator.UpdateObject(
                state.Id, RoomObjectState.ToFirebaseDict(state), default(CancellationToken));
        }
        return InteractionResult.Succeeded(InteractionOutcome.ActionConsumed, state.Id, focus);
    }

    private async Task UnlockDoorFromBehindIfNeeded(string playerId, RoomObjectState state)
    {
        if (state.Type != "door" || !state.Locked || state.SealLocked) return;
        if (!IsPlayerBehindDoor(playerId, state)) return;
        await UnlockTarget(state.Id);
    }

    /// <summary>
    /// Unlocks the object through the grid manager when the grid is live;
    /// headless contexts use the logic/communicator-only path.
    /// </summary>
    private async Task UnlockTarget(string objectId)
    {
        if (gridManager != null)
            await Syretec.Dungeon.GridLockpickUnlocker.Unlock(
                gridManager, gridCommunicator, objectId);
        else
            await Syretec.Dungeon.GridLockpickUnlocker.Unlock(
                gridLogic, roomData, gridCommunicator, objectId);
    }

    private bool IsPlayerBehindDoor(string playerId, RoomObjectState door)
    {
        var ppos = gridLogic.GetPlayerPosition(playerId);
        if (!ppos.HasValue) return false;
        return GridLogic.IsPlayerBehindDoor(ppos.Value.Item1, ppos.Value.Item2, door);
    }

    private InteractionOutcome ResolveLockpickSuccessOutcome(string objectId)
    {
        return OpensOnUnlock(objectId)
            ? InteractionOutcome.ObjectOpened
            : InteractionOutcome.ObjectUnlocked;
    }

    private bool OpensOnUnlock(string objectId)
    {
        return roomData?.GetObject(objectId)?.opensOnUnlock == true;
    }

    /// <summary>Decrement hp by one. At zero the object is destroyed and its drops
    /// replace it in place. Otherwise the damage is persisted. A failed server write
    /// is logged; the local grid change stays effective.</summary>
    private async Task<InteractionResult> HandleAttackDestructible(
        RoomObjectState state, string actorId, bool focus)
    {
        // Clamped at zero so an object already at zero still reads 0 and is destroyed rather than
        // going negative.
        state.Hp = Math.Max(0, state.Hp - 1);
        Debug.Log($"[GridInteractionResolver] Attacked '{state.Id}': hp {state.Hp}/{state.MaxHp}");

        InteractionResult result;
        Task wireWrites;
        if (state.Hp <= 0)
        {
            result = DestroyDestructible(state, actorId, focus, out wireWrites);
        }
        else
        {
            // A non-lethal hit is published so every client sees the damage.
            var update = gridCommunicator.UpdateObject(
                state.Id, RoomObjectState.ToFirebaseDict(state), default(CancellationToken));
            result = InteractionResult.Succeeded(
                InteractionOutcome.ObjectDamaged, state.Id, focus);
            wireWrites = update;
        }

        // The grid change is already effective locally, even if the server write failed.
        try { await wireWrites; }
        catch (Exception e)
        {
            Debug.LogError($"[GridInteractionResolver] Publishing the hit on '{state.Id}' failed: {e}");
        }
        return result;
    }

    /// <summary>Synchronous half of destruction, shared by the direct attack path and the
    /// blast path: the object leaves the grid, and its first drop lands in its place as a
    /// pickup. The server writes are returned through wireWrites.</summary>
    private InteractionResult DestroyDestructible(
        RoomObjectState state, string actorId, bool focus,
        out Task wireWrites)
    {
        string victim = state.Id;
        int[] position = state.Pos;

        // The object is removed before the drop is placed so the drop can take the same tile
        // without two objects sharing it.
        gridLogic.RemoveObject(victim);

        // Only the first authored drop takes the object's tile.
        RoomObjectState dropped = null;
        var drops = GetObjectDrops(victim);
        if (drops != null)
            foreach (var d in drops)
            {
                dropped = new RoomObjectState(
                    id: d.id, type: d.type ?? "pickup", pos: position, size: null,
                    actions: new List<GridAction> { new GridAction("pickup", false) });
                gridLogic.SetObject(dropped);
                break;
            }

        // Local observers hear the destruction even when the server write below fails.
        try { OnObjectDestroyed?.Invoke(state, actorId); }
        catch (Exception e) { Debug.LogException(e); }

        var writes = new List<Task> { gridCommunicator.RemoveObject(victim, default(CancellationToken)) };
        if (dropped != null)
            writes.Add(gridCommunicator.UpdateObject(
                dropped.Id, RoomObjectState.ToFirebaseDict(dropped), default(CancellationToken)));
        // Both writes run concurrently; a failure in either faults the combined task.
        wireWrites = Task.WhenAll(writes);
        return InteractionResult.Succeeded(
            InteractionOutcome.ObjectDestroyed, victim, focus);
    }

    /// <summary>
    /// Blast entry: a destructible, non-NPC object that is not a disguised creature
    /// takes hits damage (at least one point) and is destroyed at zero hp. Any other
    /// object answers Failed and stays unaffected.
    /// </summary>
    public InteractionResult ResolveBlastHit(string actorId, string objectId, int hits)
    {
        if (!gridLogic.TryGetObject(objectId, out var state) || state.Hidden)
            return InteractionResult.Failed("Object not found on grid");
        var row = roomData?.GetObject(objectId);
        if (!state.Destructible || state.Type == "npc"
            || row?.IsDisguisedCreature == true)
            return InteractionResult.Failed($"Object '{objectId}' is not a smashable prop");

        // Every blast deals at least one point, so zero or negative hits still damage. Example: hp
        // 3 and hits 0 gives hp 2; hp 3 and hits 5 gives 0 and destroys.
        state.Hp = Math.Max(0, state.Hp - Math.Max(1, hits));
        Debug.Log($"[GridInteractionResolver] Blast hit '{state.Id}' for {hits}: hp {state.Hp}/{state.MaxHp}");

        InteractionResult result;
        if (state.Hp <= 0)
        {
            // The write task is discarded, so a failed server write on the blast path goes
            // unobserved.
            result = DestroyDestructible(state, actorId, false, out _);
        }
        else
        {
            // Fire-and-forget: the blast returns without waiting for the damage to reach the
            // server.
            _ = gridCommunicator.UpdateObject(
                state.Id, RoomObjectState.ToFirebaseDict(state), default(CancellationToken));
            result = InteractionResult.Succeeded(
                InteractionOutcome.ObjectDamaged, state.Id, false);
        }
        // The blast path notifies directly because it does not pass through either public wrapper.
        NotifyInteractionResolved(actorId, result);
        return result;
    }

    /// <summary>Picking something up removes the object from the grid entirely,
    /// locally first and then on the server.</summary>
    private async Task<InteractionResult> HandlePickup(RoomObjectState state, bool focus)
    {
        string id = state.Id;
        // Local removal happens first, so the item is gone on this client even if the server
        // removal throws.
        gridLogic.RemoveObject(id);
        await gridCommunicator.RemoveObject(id, default(CancellationToken));
        return InteractionResult.Succeeded(InteractionOutcome.ItemPickedUp, id, focus);
    }

    private async Task<InteractionResult> HandleSearch(RoomObjectState state, bool focus)
    {
        // Assumes a non-null action list, which the availability check in ResolveInteractionCore
        // guarantees on that path.
        state.Actions.RemoveAll(a => a.id == "search");
        await gridCommunicator.UpdateObject(
            state.Id, RoomObjectState.ToFirebaseDict(state), default(CancellationToken));
        return InteractionResult.Succeeded(InteractionOutcome.SearchComplete, state.Id, focus);
    }

    /// <summary>
    /// Marks the object open, drops the actions spent by opening, and sends the state.
    /// </summary>
    private async Task<InteractionResult> HandleOpen(RoomObjectState state, bool focus)
    {
        state.IsOpen = true;
        RemoveActionsSpentByOpening(state);
        await gridCommunicator.UpdateObject(
            state.Id, RoomObjectState.ToFirebaseDict(state), default(CancellationToken));
        return InteractionResult.Succeeded(InteractionOutcome.ObjectOpened, state.Id, focus);
    }

    /// <summary>Opening removes both the Open and the Investigate verbs from the
    /// object's action list. Returns whether anything was removed.</summary>
    public static bool RemoveActionsSpentByOpening(RoomObjectState state)
    {
        if (state?.Actions == null) return false;
        // Investigate goes too, since examining an opened object has nothing left to reveal.
        return state.Actions.RemoveAll(a =>
            a != null && (a.id == "open" || a.id == InvestigateActionId)) > 0;
    }

    private async Task<InteractionResult> HandleClose(RoomObjectState state, bool focus)
    {
        state.IsOpen = false;
        state.Actions.RemoveAll(a => a.id == "close");
        await gridCommunicator.UpdateObject(
            state.Id, RoomObjectState.ToFirebaseDict(state), default(CancellationToken));
        return InteractionResult.Succeeded(InteractionOutcome.ObjectClosed, state.Id, focus);
    }

    private async Task<InteractionResult> HandleGenericAction(RoomObjectState state, string actionId, bool focus)
    {
        // Remove non-repeatable actions; mark object state as acknowledged.
        if (!state.Actions.Exists(a => a.id == actionId && a.repeatable))
        {
            state.Actions.RemoveAll(a => a.id == actionId);
            await gridCommunicator.UpdateObject(
                state.Id, RoomObjectState.ToFirebaseDict(state), default(CancellationToken));
        }
        return InteractionResult.Succeeded(InteractionOutcome.ActionConsumed, state.Id, focus);
    }

    /// <summary>
    /// The loot authored on an object in this room's data.
    /// </summary>
    private List<RoomObjectDrop> GetObjectDrops(string objectId)
        => roomData?.GetObject(objectId)?.drops;

    private bool IsAdjacentToFootprint(
        int px, int py, RoomObjectState state)
    {
        if (state.Pos == null || state.Pos.Length < 2) return false;

        // A door is reached only from its own cells or the cell its facing
        // points to. A door without a facing cannot be reached.
        if (state.Type == "door")
        {
            string facing = state.Facing;
            // A door without a facing or with an unknown facing is unreachable from everywhere.
            if (string.IsNullOrEmpty(facing)) return false;
            var off = OrthogonalOffset(facing);
            if (off.dx == 0 && off.dy == 0) return false;
            foreach (var (cx, cy) in GridLogic.ExpandMultiCellPositions(
                state.Pos, state.Size))
            {
                if (px == cx && py == cy) return true;
                // Only the cell in front of the facing counts, so a door is never reached from its
                // sides or from behind.
                if (px == cx + off.dx && py == cy + off.dy) return true;
            }
            return false;
        }

        // Any footprint cell or one of its eight neighbours, within melee reach in
        // elevation; an orthogonal step also needs a passable edge.
        foreach (var (cx, cy) in GridLogic.ExpandMultiCellPositions(state.Pos, state.Size))
        {
            int dx = Math.Abs(px - cx);
            int dy = Math.Abs(py - cy);
            int cheb = Math.Max(dx, dy);
            if (cheb > 1) continue;
            // Standing on the footprint always counts, with no elevation or edge check.
            if (cheb == 0) return true;
            // Diagonal neighbours need melee reach in elevation but no edge check; orthogonal ones
            // need both.
            if (gridLogic != null && !GridElevation.IsWithinMeleeReach(
                    gridLogic.ElevationAt(px, py), gridLogic.ElevationAt(cx, cy)))
                continue;
            // True only when exactly one of dx and dy is zero, i.e. a straight step rather than a
            // diagonal or the same cell.
            bool orthogonal = (dx == 0) != (dy == 0);
            if (orthogonal && gridLogic != null && !gridLogic.IsEdgePassable(px, py, cx, cy))
                continue;
            return true;
        }
        return false;
    }

    /// <summary>Returns grid dx,dy for an orthogonal facing.</summary>
    private static (int dx, int dy) OrthogonalOffset(string facing)
    {
        switch (facing)
        {
            // Facing north adds one to y, so north is positive y on this grid.
            case "N": return (0, 1);
            case "E": return (1, 0);
            case "S": return (0, -1);
            case "W": return (-1, 0);
            default: return (0, 0);
        }
    }

}
