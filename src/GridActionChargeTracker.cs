using System;
using System.Collections.Generic;
using Syretec;

/// <summary>
/// Owns the per-entity action deck + per-action use charges of the grid action system.
///
/// Decks are keyed by plain string entity id; the host decides each key and every client uses
/// the same string.
///
/// Charge rule: a limited-use deck entry starts at max(1, uses).  Using spends one (never below 0);
/// a nap-tier rest restores every limited action whose rest tier is "nap"; a full rest restores
/// every limited action.  Unlimited actions report int.MaxValue remaining uses and can always be used.
/// </summary>
public class GridActionChargeTracker
{
    /// <summary>
    /// May return null or a list with blanks and repeats; GetActions normalises it.
    /// </summary>
    private readonly Func<string, IReadOnlyList<string>> deckActionsFor;
    private readonly Func<IEnumerable<string>> trackedEntityIds;
    private readonly Func<string, ActionDefinition> actionLookup;
    private readonly Action<string, List<string>, Dictionary<string, int>> publish;

    /// <summary>
    /// Entity id → action id → remaining uses. Only limited actions on the deck at first touch or
    /// added by RefreshEntity get an entry.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, int>> charges = new Dictionary<string, Dictionary<string, int>>();

    public GridActionChargeTracker(
        Func<string, IReadOnlyList<string>> deckActionsFor,
        Func<IEnumerable<string>> trackedEntityIds,
        Func<string, ActionDefinition> actionLookup = null,
        Action<string, List<string>, Dictionary<string, int>> publish = null)
    {
        this.deckActionsFor = deckActionsFor;
        this.trackedEntityIds = trackedEntityIds;
        // Without a lookup every action resolves through ActionCatalog.Get.
        this.actionLookup = actionLookup ?? ActionCatalog.Get;
        this.publish = publish;
    }

    /// <summary>The entity's ordered, de-duplicated deck — empty list when no deck (no board).</summary>
    public List<string> GetActions(string entityId)
    {
        List<string> actions = new List<string>();
        IReadOnlyList<string> raw = deckActionsFor?.Invoke(entityId);
        if (raw == null) return actions;

        // Ordinal de-duplication keeps the first occurrence, so ["a","b","a"] yields ["a","b"] and
        // one shared charge for "a".
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (string actionId in raw)
        {
            if (string.IsNullOrEmpty(actionId) || !seen.Add(actionId)) continue;
            actions.Add(actionId);
        }
        return actions;
    }

    /// <summary>
    /// Rebuilds the deck on each call; callers in a loop pay that cost every time.
    /// </summary>
    public bool HasAction(string entityId, string actionId) => GetActions(entityId).Contains(actionId);

    public bool CanUse(string entityId, string actionId)
    {
        ActionDefinition def = actionLookup(actionId);
        if (def == null || !def.IsLimitedUse) return true;
        // RemainingUses seeds the entity on first call, so CanUse can create bookkeeping as a side
        // effect.
        return RemainingUses(entityId, actionId) > 0; // charges ARE the gate (0 = exhausted until restored)
    }

    /// <summary>Remaining uses for a limited action; unknown or unlimited actions → int.MaxValue.</summary>
    public int RemainingUses(string entityId, string actionId)
    {
        ActionDefinition def = actionLookup(actionId);
        if (def == null || !def.IsLimitedUse) return int.MaxValue;
        EnsureInitialized(entityId);
        // A missing entry means the limited action was not on the deck when charges were seeded or
        // refreshed.
        if (charges.TryGetValue(entityId, out var perEntity) && perEntity.TryGetValue(actionId, out int left))
            return left;
        // Not on the entity's deck: report a full charge.
        return Math.Max(1, def.uses);
    }

    /// <summary>Spends one use of a limited action (never below 0).</summary>
    public void Spend(string entityId, string actionId)
    {
        ActionDefinition def = actionLookup(actionId);
        if (def == null || !def.IsLimitedUse) return;
        EnsureInitialized(entityId);
        // Only spends entries already tracked; an action not on the deck is left untouched and
        // nothing is published.
        if (!charges.TryGetValue(entityId, out var perEntity)) return;
        if (!perEntity.TryGetValue(actionId, out int left)) return;
        // Clamp makes spending at 0 a no-op on the count, though it still logs and publishes.
        perEntity[actionId] = Math.Max(0, left - 1);
        UnityEngine.Debug.Log($"[GridActionChargeTracker] {entityId} spent {actionId}: {perEntity[actionId]} uses left");
        PublishFor(entityId);
    }

    /// <summary>Nap rest: restores the uses of every limited action whose rest tier is "nap".</summary>
    public void ReplenishNapTier(string entityId) => Replenish(entityId, napTierOnly: true);

    /// <summary>Full rest: restores every limited action's uses.</summary>
    public void ReplenishAll(string entityId) => Replenish(entityId, napTierOnly: false);

    public void ReplenishNapTierForAll()
    {
        foreach (string entityId in TrackedIds()) ReplenishNapTier(entityId);
    }

    public void ReplenishAllForAll()
    {
        foreach (string entityId in TrackedIds()) ReplenishAll(entityId);
    }

    /// <summary>Drops all bookkeeping for an entity (eg. a picked-apart minion).</summary>
    public void Forget(string entityId)
    {
        if (string.IsNullOrEmpty(entityId)) return;
        // The next touch of this id reseeds every limited action at full charge.
        charges.Remove(entityId);
    }

    /// <summary>
    /// Test hook: force EVERY limited action's remaining uses to <paramref name="count"/>
    /// (clamped ≥ 0) — count=0 exhausts the whole deck, count ≥ 1 restocks.
    /// </summary>
    public void SetAllLimitedUses(string entityId, int count)
    {
        EnsureInitialized(entityId);
        if (!charges.TryGetValue(entityId, out var perEntity)) return;
        int value = Math.Max(0, count);
        bool changed = false;
        // Iterates a copy of the keys because the loop writes values back into the dictionary.
        foreach (string actionId in new List<string>(perEntity.Keys))
        {
            ActionDefinition def = actionLookup(actionId);
            if (def == null || !def.IsLimitedUse) continue;
            if (perEntity[actionId] == value) continue;
            perEntity[actionId] = value;
            changed = true;
        }
        if (changed) PublishFor(entityId);
    }

    public void PublishAll()
    {
        foreach (string entityId in TrackedIds()) PublishFor(entityId);
    }

    public void PublishFor(string entityId)
    {
        if (publish == null) return;
        // The deck is rebuilt here, so an action added since the last RefreshEntity is published
        // at full charge without being stored.
        List<string> actions = GetActions(entityId);
        EnsureInitialized(entityId);
        var remaining = new Dictionary<string, int>();
        foreach (string actionId in actions)
        {
            ActionDefinition def = actionLookup(actionId);
            if (def != null && def.IsLimitedUse) remaining[actionId] = RemainingUses(entityId, actionId);
        }
        publish(entityId, actions, remaining);
    }

    /// <summary>Restart snapshot: the remaining-uses map for limited actions.</summary>
    public Dictionary<string, int> SnapshotCharges(string entityId)
    {
        EnsureInitialized(entityId);
        return charges.TryGetValue(entityId, out var perEntity)
            ? new Dictionary<string, int>(perEntity)
            : new Dictionary<string, int>();
    }

    /// <summary>Restart snapshot restore — replaces charges for actions that exist on the deck.</summary>
    public void RestoreCharges(string entityId, IReadOnlyDictionary<string, int> saved)
    {
        // An empty or null save leaves current charges and skips publishing.
        if (saved == null || saved.Count == 0) return;
        EnsureInitialized(entityId);
        if (!charges.TryGetValue(entityId, out var perEntity)) return;
        foreach (var kv in saved)
        {
            ActionDefinition def = actionLookup(kv.Key);
            if (def == null || !def.IsLimitedUse) continue;
            // Saved actions no longer on the deck are dropped rather than added.
            if (!perEntity.ContainsKey(kv.Key)) continue;
            // Clamped to [0, max(1, uses)], e.g. a save of 5 for uses=3 restores 3, and -2
            // restores 0.
            perEntity[kv.Key] = Math.Max(0, Math.Min(kv.Value, Math.Max(1, def.uses)));
        }
        PublishFor(entityId);
    }

    /// <summary>Moves per-entity charge bookkeeping from an old entity id to a new one.</summary>
    public void Rekey(string oldEntityId, string newEntityId)
    {
        if (string.IsNullOrEmpty(oldEntityId) || string.IsNullOrEmpty(newEntityId)) return;
        if (oldEntityId == newEntityId) return;
        // An existing entry under newEntityId is overwritten; nothing is published.
        if (!charges.TryGetValue(oldEntityId, out var perEntity)) return;
        charges.Remove(oldEntityId);
        charges[newEntityId] = perEntity;
    }

    /// <summary>
    /// Mid-session refresh after a deck change: keeps remaining charges, gives newly added
    /// limited actions a full charge, then republishes to UI.
    /// </summary>
    public void RefreshEntity(string entityId)
    {
        EnsureInitialized(entityId);
        if (charges.TryGetValue(entityId, out var perEntity))
        {
            foreach (string actionId in GetActions(entityId))
            {
                ActionDefinition def = actionLookup(actionId);
                if (def == null || !def.IsLimitedUse) continue;
                // Existing entries keep their spent count; entries for actions removed from the
                // deck stay in the map.
                if (!perEntity.ContainsKey(actionId))
                    perEntity[actionId] = Math.Max(1, def.uses); // newly added copy starts full
            }
        }
        PublishFor(entityId);
    }

    /// <summary>napTierOnly refills only limited actions whose RestTierOrDefault is "nap"; false refills every limited action.</summary>
    private void Replenish(string entityId, bool napTierOnly)
    {
        EnsureInitialized(entityId);
        if (!charges.TryGetValue(entityId, out var perEntity) || perEntity.Count == 0) return;
        bool changed = false;
        foreach (string actionId in new List<string>(perEntity.Keys))
        {
            ActionDefinition def = actionLookup(actionId);
            if (def == null || !def.IsLimitedUse) continue;
            // Compared by ordinal string equality against "nap".
            if (napTierOnly && def.RestTierOrDefault != "nap") continue;
            int full = Math.Max(1, def.uses);
            if (perEntity[actionId] != full)
            {
                perEntity[actionId] = full;
                changed = true;
            }
        }
        if (changed) PublishFor(entityId);
    }

    private void EnsureInitialized(string entityId)
    {
        // Seeds once per id; later deck changes are only picked up by RefreshEntity.
        if (charges.ContainsKey(entityId)) return;
        var perEntity = new Dictionary<string, int>();
        foreach (string actionId in GetActions(entityId))
        {
            ActionDefinition def = actionLookup(actionId);
            // First touch: every limited action starts with a full charge.
            if (def != null && def.IsLimitedUse) perEntity[actionId] = Math.Max(1, def.uses);
        }
        charges[entityId] = perEntity;
    }

    private IEnumerable<string> TrackedIds() => trackedEntityIds?.Invoke() ?? Array.Empty<string>();
}

/// <summary>
/// Result of resolving one minion-on-action.
/// Plain data — no Unity objects.
/// </summary>
public class GridActionOutcome
{
    /// <summary>Entity ids affected by the action.</summary>
    public List<string> AffectedEntityIds { get; } = new List<string>();

    /// <summary>Pushed entities: entity id + from cell + to cell.</summary>
    public List<(string entityId, int fromX, int fromY, int toX, int toY)> PushedEntities { get; } = new List<(string, int, int, int, int)>();

    /// <summary>Entity ids engaged by the action; defaults to the affected ids when not given.</summary>
    public List<string> EngagedEntityIds { get; } = new List<string>();

    public static GridActionOutcome Succeeded(List<string> affected, List<(string, int, int, int, int)> pushed = null, List<string> engaged = null, List<GridAttackRollResult> rolls = null)
    {
        var o = new GridActionOutcome { Success = true };
        if (affected != null) o.AffectedEntityIds.AddRange(affected);
        if (pushed != null) o.PushedEntities.AddRange(pushed);
        // With no engaged list, engaged mirrors affected; with neither, it stays empty.
        o.EngagedEntityIds.AddRange(engaged ?? affected ?? new List<string>());
        if (rolls != null) o.AttackRolls.AddRange(rolls);
        return o;
    }

    public static GridActionOutcome Failed(string reason) => new GridActionOutcome { Success = false, FailReason = reason };

    public bool Success { get; private set; }
    public string FailReason { get; private set; }

    /// <summary>Attack rolls made while resolving the action.</summary>
    public List<GridAttackRollResult> AttackRolls { get; } = new List<GridAttackRollResult>();
}

/// <summary>
/// Server-side resolution handle: the host callback fills <see cref="Outcome"/> by calling
/// <see cref="Complete"/>.
/// </summary>
public class GridActionResolution
{
    /// <summary>
    /// Defaults to failure so a host that never calls Complete reads as not resolved.
    /// </summary>
    public GridActionOutcome Outcome { get; private set; } = GridActionOutcome.Failed("not-resolved");

    internal void Complete(GridActionOutcome outcome)
    {
        // A null outcome is treated as unresolved rather than stored.
        Outcome = outcome ?? GridActionOutcome.Failed("not-resolved");
    }
}
