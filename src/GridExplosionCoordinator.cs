using System;
using System.Collections.Generic;
using Syretec;
using UnityEngine;

/// <summary>
/// Detonates a dying object's authored destroy-action profile from its live cell.
///
/// An exploding object carries a <c>destroyActionId</c> (in its authoring or on its
/// <see cref="RoomObjectState"/>) that names an <see cref="ActionDefinition"/>. This class turns
/// that into a blast:
///
///   <list type="bullet">
///     <item>The blast footprint is the action profile's own zone
///       (<see cref="ActionDefinition.gridAoeRadius"/>, cells from
///       <see cref="GridActionResolver.FootprintCells"/>).</item>
///     <item>Living things in the footprint are promoted first through the injected promotion
///       callback, filtered by <see cref="AuthorsAttackMarker"/>.</item>
///     <item>Damage lands through <see cref="GridActionResolver.ResolveAtCell"/> with the
///       result stored.</item>
///     <item>Breakables caught in the zone are hit <see cref="BlastHits"/> times through
///       <see cref="GridInteractionResolver.ResolveBlastHit"/>.</item>
///   </list>
///
/// After resolving, the blast is reported through <see cref="OnDetonated"/>.
/// </summary>
public sealed class GridExplosionCoordinator
{
    /// <summary>Chain guard: a nested detonation past this depth is refused.</summary>
    public const int MaxChainDepth = 64;

    /// <summary>Delay between chain links, so a detonation cascade reads as a chain instead of one
    /// frame of simultaneous flashes — each link's blast visual starts this much later than its
    /// parent's. The accumulated offset is passed to the presenter per play call.</summary>
    public const float ChainLinkStaggerSeconds = 0.15f;

    /// <summary>
    /// Providers are held as delegates and invoked per detonation, so each blast reads the current
    /// grid and resolver rather than ones captured at construction.
    /// </summary>
    private readonly Func<GridLogic> logic;
    private readonly Func<string, RoomObject> authoringLookup;
    private readonly Func<string, ActionDefinition> actionLookup;
    private readonly GridActionResolver actionResolver;
    private readonly Func<GridInteractionResolver> interactionResolver;
    private readonly Func<int, int, int, Func<RoomObjectState, bool>, List<string>> promoteNpcsInFootprint;
    private readonly Func<bool> inCombat;
    private readonly Func<string, bool> startCombatIfEnemiesAlive;
    private readonly Action refreshTurnOrder;

    /// <summary>Object ids already detonated this room — the once-only guard, so the same object
    /// reported destroyed twice does not blast twice.</summary>
    private readonly HashSet<string> detonated = new HashSet<string>();

    /// <summary>How this blast shows on screen. May be null, in which case nothing is
    /// presented.</summary>
    private readonly GridExplosionPresenter presenter;

    /// <summary>Fires after <see cref="Detonate"/> resolves, with the source object id and the
    /// blast's report.</summary>
    public event Action<string, GridExplosionReport> OnDetonated;

    public GridExplosionCoordinator(Func<GridLogic> logic, Func<string, RoomObject> authoringLookup,
        GridActionResolver actionResolver, Func<GridInteractionResolver> interactionResolver,
        Func<int, int, int, Func<RoomObjectState, bool>, List<string>> promoteNpcsInFootprint = null,
        Func<bool> inCombat = null, Func<string, bool> startCombatIfEnemiesAlive = null,
        Action refreshTurnOrder = null,
        Func<string, ActionDefinition> actionLookup = null,
        GridExplosionPresenter presenter = null)
    {
        this.logic = logic;
        this.authoringLookup = authoringLookup;
        this.actionResolver = actionResolver;
        this.interactionResolver = interactionResolver;
        this.promoteNpcsInFootprint = promoteNpcsInFootprint;
        this.inCombat = inCombat;
        this.startCombatIfEnemiesAlive = startCombatIfEnemiesAlive;
        this.refreshTurnOrder = refreshTurnOrder;
        // Without an injected lookup, ids resolve through ActionCatalog.Get, so production callers
        // can omit it and tests can substitute their own.
        this.actionLookup = actionLookup ?? ActionCatalog.Get;
        this.presenter = presenter;
    }

    /// <summary>
    /// Called once per room. Clears <see cref="detonated"/> and the cascade state, so a stale
    /// once-only guard from the last room cannot swallow a blast in the new one.
    /// </summary>
    public void ResetForRoom()
    {
        // The cascade fields are reset too, so the next room's first blast always runs as a
        // top-level detonation.
        detonated.Clear();
        chainDepth = 0;
        chainPromotedAny = false;
        chainEngagedEnemySide = false;
    }

    /// <summary>
    /// Handles an object's destruction. If the object authors a <c>destroyActionId</c> that names a
    /// real profile, that profile is detonated at the object's position. Anything else: no-op.
    /// </summary>
    public void HandleObjectDestroyed(RoomObjectState removed, string triggeredBy)
    {
        if (removed == null || string.IsNullOrEmpty(removed.Id)) return;
        // Both coordinates are read below as Pos[0] and Pos[1], so a shorter array cannot be
        // detonated.
        if (removed.Pos == null || removed.Pos.Length < 2) return;

        // Room authoring wins over the live state when both carry an id.
        string actionId = authoringLookup?.Invoke(removed.Id)?.destroyActionId;

        // Fall back to the state's own stored id: an object not present in the room authoring
        // still carries the id on its live state.
        if (string.IsNullOrEmpty(actionId)) actionId = removed.DestroyActionId;

        if (string.IsNullOrEmpty(actionId)) return;

        // An id that names no profile warns instead of exploding with a default.
        ActionDefinition action = actionLookup?.Invoke(actionId);
        if (action == null)
        {
            Debug.LogWarning($"[GridExplosionCoordinator] '{removed.Id}' authors unknown destroyActionId '{actionId}' — no blast");
            return;
        }

        // Once-only: refuse a second detonation of the same object.
        if (!detonated.Add(removed.Id))
        {
            Debug.Log($"[GridExplosionCoordinator] '{removed.Id}' already detonated — ignoring a second report");
            return;
        }

        // The blast is centred on the object's last live cell, not its authored position.
        Detonate(action, removed.Pos[0], removed.Pos[1], removed.Id, triggeredBy);
    }

    /// <summary>Blast budget: <c>max(1, power)</c> over the profile's non-heal steps — the number
    /// of hits each breakable in the footprint takes.</summary>
    public static int BlastHits(ActionDefinition action)
    {
        // Starts at 1, so a profile with no steps, or only heal steps, still hits each breakable
        // once. For example, steps of power 0, 3 and a heal of 5 give 3.
        int hits = 1;
        if (action?.steps == null) return hits;
        foreach (var step in action.steps)
        {
            if (step == null || step.isHeal) continue;
            hits = Math.Max(hits, step.power);
        }
        return hits;
    }

    /// <summary>
    /// Does this object carry an attack action (<c>actions[].id == "attack"</c>)?
    /// </summary>
    public static bool AuthorsAttackMarker(RoomObjectState state)
    {
        if (state?.Actions == null) return false;
        foreach (GridAction action in state.Actions)
        {
            // The match is exact and case-sensitive.
            if (action != null && action.id == "attack") return true;
        }
        return false;
    }

    /// <summary>Nesting depth of <see cref="Detonate"/> calls. Depth 1 is the top-level
    /// detonation of a cascade; only that one decides on combat.</summary>
    private int chainDepth;

    /// <summary>Whether any detonation in the current cascade promoted at least one creature.</summary>
    private bool chainPromotedAny;

    /// <summary>Whether any resolution in the current cascade left an
    /// <see cref="GridEnemyRoster.IsEnemyId">enemy-roster</see> creature engaged.</summary>
    private bool chainEngagedEnemySide;

    /// <summary>Performs the blast. Public for the editor preview / tests.</summary>
    public GridExplosionReport Detonate(ActionDefinition action, int originX, int originY,
        string sourceObjectId, string triggeredBy)
    {
        var report = new GridExplosionReport(sourceObjectId);
        GridLogic grid = logic?.Invoke();
        if (grid == null || action == null) { report.FailReason = "no-grid"; return report; }

        // Sweeping a breakable can destroy it and re-enter this method through
        // HandleObjectDestroyed, so recursion depth is the chain length. Refusing at the cap ends
        // runaway cascades.
        if (chainDepth >= MaxChainDepth)
        {
            Debug.LogWarning($"[GridExplosionCoordinator] Chain from '{sourceObjectId}' exceeded {MaxChainDepth} links — stopping");
            report.FailReason = "chain-too-deep";
            return report;
        }
        chainDepth++;
        // Nested links share the cascade flags and leave combat to the outermost call, which
        // decides once after every link below it has finished.
        bool isTopLevelDetonation = chainDepth == 1;
        if (isTopLevelDetonation)
        {
            // A new cascade starts its tally clean.
            chainPromotedAny = false;
            chainEngagedEnemySide = false;
        }
        try
        {
            // Negative radii are clamped to 0. This radius feeds promotion only; the footprint
            // cells come from the profile itself.
            int radius = Math.Max(0, action.gridAoeRadius);
            var cells = GridActionResolver.FootprintCells(action, originX, originY,
                originX, originY, grid.Width, grid.Height, 1, 1);

            // Promote first, then let the blast resolve against real combatants.
            List<string> promoted = null;
            if (promoteNpcsInFootprint != null)
            {
                // Promotion runs before resolution so creatures in the area are real combatants
                // when damage lands.
                promoted = promoteNpcsInFootprint(originX, originY, radius,
                    AuthorsAttackMarker);
            }
            promoted ??= new List<string>();
            report.PromotedEnemyIds.AddRange(promoted);
            // The flag is only ever set inside a cascade, never cleared, so a promotion by any
            // link counts at the top.
            if (promoted.Count > 0) chainPromotedAny = true;

            // Start the visual before resolving; `delaySeconds` is where in the chain sequence
            // this blast sits (see <see cref="ChainLinkStaggerSeconds"/>).
            presenter?.Play(originX, originY, cells, delaySeconds: (chainDepth - 1) * ChainLinkStaggerSeconds,
                sourceObjectId);

            // A failed resolution does not stop the sweep below.
            GridActionOutcome stored = actionResolver.ResolveAtCell(action, originX, originY,
                sourceId: sourceObjectId);
            if (stored.Success)
            {
                report.AffectedEntityIds.AddRange(stored.AffectedEntityIds);
                report.EngagedEntityIds.AddRange(stored.EngagedEntityIds);
                // Any enemy-roster creature this resolution left engaged feeds the combat
                // decision below.
                foreach (string id in stored.EngagedEntityIds)
                {
                    if (GridEnemyRoster.IsEnemyId(id))
                    {
                        chainEngagedEnemySide = true;
                    }
                }
            }
            else
            {
                report.FailReason = stored.FailReason;
                // "No valid target" is an ordinary case, not worth a warning.
                if (stored.FailReason == "no-valid-target")
                    Debug.Log($"[GridExplosionCoordinator] '{sourceObjectId}' blew up with nobody in the area");
                else
                    Debug.LogWarning($"[GridExplosionCoordinator] '{sourceObjectId}' blast failed: {stored.FailReason}");
            }

            // Sweep the destructible, non-npc objects in the footprint.
            int hits = BlastHits(action);
            GridInteractionResolver interactions = interactionResolver?.Invoke();
            // Targets are collected in full before any hit, so objects removed by nested blasts
            // mid-loop do not change the list being iterated.
            foreach (string objectId in CollectSweepTargets(grid, cells, sourceObjectId))
            {
                // With no interaction resolver, nothing is swept and the report lists no sweeps.
                InteractionResult sweep = interactions?.ResolveBlastHit(triggeredBy, objectId, hits);
                if (sweep != null && sweep.Success) report.SweptObjectIds.Add(objectId);
            }

            if (isTopLevelDetonation)
            {
                // Already in combat: refresh the turn order if someone was promoted.
                // Otherwise: start combat if the cascade promoted someone or engaged the enemy side.
                if (inCombat?.Invoke() == true)
                {
                    // Combat is only refreshed, never restarted, and only when new combatants
                    // joined.
                    if (chainPromotedAny) refreshTurnOrder?.Invoke();
                }
                else if (chainEngagedEnemySide || chainPromotedAny)
                {
                    // An enemy or missing trigger passes no attacker.
                    string attacker = string.IsNullOrEmpty(triggeredBy) || GridEnemyRoster.IsEnemyId(triggeredBy)
                        ? null : triggeredBy;
                    report.CombatStarted = startCombatIfEnemiesAlive?.Invoke(attacker) == true;
                }
            }

            Debug.Log($"[GridExplosionCoordinator] '{sourceObjectId}' detonated at ({originX},{originY}) " +
                      $"— hit [{string.Join(", ", report.AffectedEntityIds)}], promoted [{string.Join(", ", promoted)}], " +
                      $"swept [{string.Join(", ", report.SweptObjectIds)}]" + (report.CombatStarted ? ", combat started" : string.Empty));
        }
        finally
        {
            // Runs even if resolution throws, so a failed link cannot leave the depth raised and
            // block later blasts in the room.
            chainDepth--;
        }

        // Notify after chainDepth is back down.
        OnDetonated?.Invoke(sourceObjectId, report);
        return report;
    }

    /// <summary>Objects in the blast cells to sweep: every destructible, non-npc object other than
    /// the source, skipping objects whose authoring marks them as a disguised creature.</summary>
    private List<string> CollectSweepTargets(GridLogic grid, List<(int x, int y)> cells,
        string sourceObjectId)
    {
        var targets = new List<string>();
        // A set allows cell lookup without scanning the footprint list per object.
        var cellSet = new HashSet<(int x, int y)>(cells);
        foreach (string id in GridPropSmasher.CollectObjectIdsInCells(grid, cellSet))
        {
            if (id == sourceObjectId) continue;                       // the source object itself
            if (!grid.TryGetObject(id, out RoomObjectState state)) continue;
            if (!state.Destructible || state.Type == "npc") continue;  // breakables only
            // Disguised creatures are left to promotion, not broken as props.
            if (authoringLookup?.Invoke(id)?.IsDisguisedCreature == true) continue;
            targets.Add(id);
        }
        return targets;
    }
}

/// <summary>Report of one detonation — what it hit, who got drawn, what the blast swept.</summary>
public sealed class GridExplosionReport
{
    public GridExplosionReport(string sourceObjectId) { SourceObjectId = sourceObjectId; }

    public string SourceObjectId { get; }
    public List<string> AffectedEntityIds { get; } = new List<string>();
    public List<string> EngagedEntityIds { get; } = new List<string>();
    public List<string> PromotedEnemyIds { get; } = new List<string>();
    public List<string> SweptObjectIds { get; } = new List<string>();
    public bool CombatStarted { get; set; }
    public string FailReason { get; set; }
}
