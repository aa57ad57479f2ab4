using System;
using System.Collections;
using System.Collections.Generic;
using Syretec;
using UnityEngine;

/// <summary>
/// Whoever a mover steps out of melee reach of gets one melee attack on it with the attack's
/// own dice, damage and statuses, if she still has a reaction to spend.
/// <para>
/// Steps arrive through <see cref="GridPlayerController.OnEntityStepped"/>; the mover's movement is
/// held while the reactions play out.
/// </para>
/// </summary>
public class GridOpportunityAttackController : IDisposable
{
    /// <summary>
    /// Literal RGB 232, 122, 74 at full alpha.
    /// </summary>
    private static readonly Color ReactionFloatColor = (Color)new Color32(232, 122, 74, 255);

    private readonly GridPlayerController playerController;
    private readonly GridTurnBasedCoordinator turns;
    private readonly StatsService stats;
    private readonly GridManager gridManager;
    private readonly GridActionResolver resolver;
    private readonly GridCombatFeedPublisher feedPublisher;
    private readonly GridReactionTracker tracker;
    private readonly ICoroutineRunner coroutineRunner;
    private readonly Func<bool> isCombatActive;
    private readonly Func<string, IReadOnlyList<string>> kitFor;
    private readonly Func<string, ActionDefinition> actionLookup;
    private readonly Func<string, bool> isDowned;
    private readonly Func<string, bool> isExcluded;
    private readonly Func<string, int> defenseBonusFor;

    /// <summary>
    /// Ordinal set of movers whose burst is currently running; an id is added when a burst starts
    /// and removed in its finally block.
    /// </summary>
    private readonly HashSet<string> activeBursts = new HashSet<string>(StringComparer.Ordinal);
    private bool disposed;

    /// <param name="playerController">Source of per-tile steps.</param>
    /// <param name="turns">Reaction window bracketing the burst.</param>
    /// <param name="gridManager">Live grid logic and character visuals.</param>
    /// <param name="resolver">Single-step melee resolution.</param>
    /// <param name="feedPublisher">Wraps the swing as an <c>opportunityAttack</c> feed cue.</param>
    /// <param name="isCombatActive">True while combat is live.</param>
    /// <param name="kitFor">The reactor's action kit (ordered ids).</param>
    /// <param name="actionLookup">Action definition by id.</param>
    /// <param name="defenseBonusFor">The mover's defence bonus; 0 when unset.</param>
    public GridOpportunityAttackController(
        GridPlayerController playerController,
        GridTurnBasedCoordinator turns,
        StatsService stats,
        GridManager gridManager,
        GridActionResolver resolver,
        GridCombatFeedPublisher feedPublisher,
        GridReactionTracker tracker,
        ICoroutineRunner coroutineRunner,
        Func<bool> isCombatActive,
        Func<string, IReadOnlyList<string>> kitFor,
        Func<string, ActionDefinition> actionLookup,
        Func<string, bool> isDowned = null,
        Func<string, bool> isExcluded = null,
        Func<string, int> defenseBonusFor = null)
    {
        this.playerController = playerController;
        this.turns = turns;
        this.stats = stats;
        this.gridManager = gridManager;
        this.resolver = resolver;
        this.feedPublisher = feedPublisher;
        this.tracker = tracker;
        this.coroutineRunner = coroutineRunner;
        this.isCombatActive = isCombatActive;
        this.kitFor = kitFor;
        this.actionLookup = actionLookup;
        this.isDowned = isDowned;
        this.isExcluded = isExcluded;
        this.defenseBonusFor = defenseBonusFor;
        this.playerController.OnEntityStepped += this.HandleEntityStepped;
    }

    /// <summary>Detaches from the controller.</summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        // Guarded by the disposed flag, so a second Dispose never detaches twice.
        playerController.OnEntityStepped -= HandleEntityStepped;
    }

    private void HandleEntityStepped(string moverId, int fromX, int fromY, int toX, int toY)
    {
        if (disposed || isCombatActive == null || !isCombatActive())
        {
            return;
        }
        // Re-entrancy: a step inside an open burst must never stage a nested one.
        if (activeBursts.Contains(moverId))
        {
            return;
        }
        // A sanctioned move provokes nothing.
        if (tracker.IsNoProvoke(moverId))
        {
            return;
        }
        var logic = gridManager?.Logic;
        if (logic == null)
        {
            return;
        }

        var eligible = GridOpportunityAttackRules.EligibleReactors(
            logic, stats, moverId, fromX, fromY, toX, toY, isDowned, isExcluded);
        if (eligible.Count == 0)
        {
            return;
        }
        // A burst, with its reaction window and movement hold, opens only when at least one
        // reactor could actually swing; otherwise the step passes unheld.
        var anyHasReaction = false;
        foreach (var reactorId in eligible)
        {
            if (tracker.HasReaction(reactorId) && stats.IsAlive(reactorId))
            {
                anyHasReaction = true;
                break;
            }
        }
        if (!anyHasReaction)
        {
            return;
        }

        // Marked before the coroutine starts, so steps raised while it runs are ignored at the
        // check above.
        activeBursts.Add(moverId);
        coroutineRunner.StartCoroutine(RunBurst(moverId, eligible));
    }

    private IEnumerator RunBurst(string moverId, List<string> reactors)
    {
        // The window and the movement hold are paired with the release calls in finally, which run
        // on completion, on yield break, and when the iterator is disposed early.
        turns.BeginReactionWindow();
        playerController.HoldEntityMovement(moverId);
        try
        {
            foreach (var reactorId in reactors)
            {
                // Disposal stops later swings, but finally still releases the mover and closes the
                // window.
                if (disposed)
                {
                    yield break;
                }
                // A dead or downed mover stops everything not already swung.
                if (!MoverStillStanding(moverId))
                {
                    playerController.CancelPendingMovement(moverId);
                    yield break;
                }

                var reactor = stats.Get(reactorId);
                if (reactor == null || !reactor.IsAlive)
                {
                    continue;
                }
                var attack = GridOpportunityAttackRules.PickMeleeAttack(kitFor?.Invoke(reactorId), actionLookup);
                // TryConsume runs only after an attack is found, so a reactor with nothing to
                // swing keeps her reaction.
                if (attack == null || !tracker.TryConsume(reactorId))
                {
                    continue;
                }

                // Floats before the swing, so the two read as a reaction and its result rather than hit-then-label.
                ShowReactionFloat(reactorId);
                yield return PlayReaction(reactorId, moverId, attack.Value.Action, attack.Value.StepIndex);
            }

            // The last swing may have dropped the mover; her queued path is cancelled rather than
            // resumed.
            if (!MoverStillStanding(moverId))
            {
                playerController.CancelPendingMovement(moverId);
            }
        }
        finally
        {
            activeBursts.Remove(moverId);
            playerController.ReleaseEntityMovement(moverId);
            turns.EndReactionWindow();
        }
    }

    /// <summary>
    /// Plays the attack's choreography against the mover and resolves the step at the impact moment.
    /// </summary>
    private IEnumerator PlayReaction(string reactorId, string moverId, ActionDefinition action, int stepIndex)
    {
        var logic = gridManager?.Logic;
        var moverPos = logic?.GetPlayerPosition(moverId);

        // The reactor turns toward the mover's tile before swinging.
        IEnumerator PerformImpact() => ImpactRoutine(reactorId, moverId, action, stepIndex);
        GridCharacterVisual reactorVisual = null;
        // Facing and choreography need both a visual and the mover's tile; without either the
        // impact resolves at once with no animation.
        gridManager?.CharacterVisuals.TryGetPlayerVisual(reactorId, out reactorVisual);
        if (reactorVisual != null && moverPos.HasValue)
        {
            reactorVisual.SetFacingDirectionTowardsTargetPosition(
                gridManager.Coordinates.GridToWorldCharacter(moverPos.Value.x, moverPos.Value.y));
        }
        if (reactorVisual != null && moverPos.HasValue)
        {
            yield return reactorVisual.PlayActionChoreography(action.id, PerformImpact,
                () => GridActionTargets.ForRecipients(
                    gridManager, new List<string> { moverId },
                    moverPos.Value.x, moverPos.Value.y, action, reactorId));
        }
        else
        {
            yield return PerformImpact();
        }
    }

    private IEnumerator ImpactRoutine(string reactorId, string moverId, ActionDefinition action, int stepIndex)
    {
        // Read at impact time, so a defence change between swings applies to each later swing.
        var defenseBonus = defenseBonusFor?.Invoke(moverId) ?? 0;

        if (feedPublisher != null)
        {
            // Wrapping tags every feed entry the resolve produces with the opportunityAttack kind.
            feedPublisher.WithKind("opportunityAttack", () =>
                resolver.ResolveSingleStepDirect(reactorId, action, stepIndex, moverId, defenseBonus));
        }
        else
        {
            resolver.ResolveSingleStepDirect(reactorId, action, stepIndex, moverId, defenseBonus);
        }
        yield break;
    }

    private void ShowReactionFloat(string reactorId)
    {
        if (gridManager == null)
        {
            return;
        }
        if (!gridManager.CharacterVisuals.TryGetPlayerVisual(reactorId, out var visual) || visual == null)
        {
            return;
        }
        CombatFloatingTextManager.SpawnTextWithUpwardFloatStyle(
            Localization.T("gridCombat.opportunityAttackFloat"),
            visual.FloatingTextPosition + Vector3.up * 0.35f,
            64f,
            ReactionFloatColor,
            popInDuration: 0.2f,
            floatUpDistance: 110f,
            floatDuration: 0.6f,
            fadeOutDuration: 0.6f);
    }

    private bool MoverStillStanding(string moverId)
    {
        // A missing isDowned means only death stops the burst.
        return stats.IsAlive(moverId) && (isDowned == null || !isDowned(moverId));
    }
}
