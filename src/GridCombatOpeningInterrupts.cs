using System.Collections;
using System.Collections.Generic;

/// <summary>
/// The opening-interrupt beat (design: <c>grid-combat-opening-interrupts.md</c>).
///
/// On <see cref="GridCombatCoordinator.OnCombatStarted"/> it asks each interrupt's
/// <c>ClaimsFight</c>, and a positive answer holds turn start for one beat so the
/// interrupt can play out before the first turn lands.
///
/// It raises <see cref="IGridOpeningSeatHold"/> for the beat and releases it when every
/// claimant has played. If the encounter dies before the beat finishes, the coroutine
/// notices on its next check and drops the hold without firing more interrupts.
/// A fight whose openers claim nothing behaves exactly as before.
/// </summary>
public class GridCombatOpeningInterrupts : System.IDisposable
{
    internal const float OpeningBeatSeconds = 0.75f;

    private readonly GridCombatCoordinator combat;
    private readonly IGridOpeningSeatHold seatHold;
    private readonly ICoroutineRunner coroutineRunner;
    private readonly System.Func<GridExplorationContext> explorationContext;
    private readonly IReadOnlyList<IGridCombatOpeningInterrupt> interrupts;

    // A count instead of a bool keeps the hold up until the last beat lands and releases
    // exactly once per raise.
    private int holds;
    private bool disposed;

    /// <param name="interrupts">The catalog to consult. <c>null</c> (the production path)
    /// builds the one fixed catalog (design §4); tests inject their own, and an empty
    /// array keeps every fight uninterrupted.</param>
    public GridCombatOpeningInterrupts(
        GridCombatCoordinator combat,
        IGridOpeningSeatHold seatHold,
        ICoroutineRunner coroutineRunner,
        System.Func<GridExplorationContext> explorationContext,
        IReadOnlyList<IGridCombatOpeningInterrupt> interrupts = null)
    {
        this.combat = combat;
        this.seatHold = seatHold;
        this.coroutineRunner = coroutineRunner;
        this.explorationContext = explorationContext;
        // Only null falls back to the catalog; an empty list stays empty and claims no fight.
        this.interrupts = interrupts ?? BuildCatalog();

        // With no coordinator nothing subscribes, so this instance never starts a beat.
        if (this.combat != null)
            this.combat.OnCombatStarted += HandleCombatStarted;
    }

    /// <summary>The one fixed catalog (design §4).</summary>
    internal static IReadOnlyList<IGridCombatOpeningInterrupt> BuildCatalog()
    {
        return new IGridCombatOpeningInterrupt[]
        {
            new LabyrinthSirRobinCombatDeserter()
        };
    }

    public void Dispose()
    {
        if (disposed)
            return;
        // Set before unsubscribing and releasing, so a running beat sees it at its next check and
        // stops.
        disposed = true;

        if (combat != null)
            combat.OnCombatStarted -= HandleCombatStarted;

        ReleaseHold();
    }

    /// <summary>
    /// Collects every claimant of one fight and plays them all in the same beat.
    /// </summary>
    internal void HandleCombatStarted()
    {
        if (disposed)
            return;

        GridExplorationContext context = explorationContext?.Invoke();
        List<IGridCombatOpeningInterrupt> claimants = null;
        foreach (IGridCombatOpeningInterrupt candidate in interrupts)
        {
            if (candidate != null && candidate.ClaimsFight(context))
            {
                // The list is allocated only once a candidate claims, so a fight with no claimant
                // allocates nothing.
                claimants ??= new List<IGridCombatOpeningInterrupt>();
                claimants.Add(candidate);
            }
        }

        if (claimants == null)
            return;

        // The announcement gap (GridCombatCoordinator.OpeningAnnouncementSeconds) is
        // waited first, then the beat plays out on top of it.
        coroutineRunner?.StartCoroutine(RunBeat(claimants));
    }

    private IEnumerator RunBeat(List<IGridCombatOpeningInterrupt> claimants)
    {
        // The hold is raised inside the coroutine, on its first step, so a skipped start never
        // leaves a hold open.
        holds++;
        seatHold?.BeginOpeningHold();
        try
        {
            float gap = combat?.OpeningAnnouncementSeconds ?? 0f;
            // Example: a 1.0 s announcement gap plus the 0.75 s beat waits 1.75 s before the first
            // Play.
            yield return new UnityEngine.WaitForSeconds(gap + OpeningBeatSeconds);

            // Play sequentially, never concurrently.
            foreach (IGridCombatOpeningInterrupt claimant in claimants)
            {
                if (disposed)
                    yield break;   // encounter ended or scene torn down — stop quietly

                // Re-fetch before each Play: an earlier claimant may have ended the
                // encounter, and a stale capture would run into a torn-down map.
                GridExplorationContext live = explorationContext?.Invoke();
                if (live == null)
                    yield break;

                yield return claimant.Play(live);
            }
        }
        finally
        {
            // finally also runs when the coroutine is stopped or exits with yield break, so the
            // hold is always released.
            ReleaseHold();
        }
    }

    private void ReleaseHold()
    {
        // The count guard lets Dispose and the beat's finally both call this without releasing
        // twice.
        if (holds <= 0)
            return;   // empty claims never raise a hold, and a second End would not release
        holds--;
        seatHold?.EndOpeningHold();
    }
}
