using System.Collections.Generic;
using Syretec;
using Syretec.Dungeon;
using UnityEngine;

/// <summary>
/// Live combat-entity highlight cells (design §3.3): in combat, every living, non-excluded
/// combatant's full footprint gets a colored ring — green for player characters, purple for
/// companions, red for enemies (the shared enemy-id rule,
/// <see cref="GridEnemyRoster.IsEnemyId"/>, or a hostile model). The
/// <see cref="GridCellOutlineRenderer"/> is parented to
/// <see cref="GridManager.CurrentRoomContainer"/> and follows it across room reloads.
///
/// Polled rather than event-driven: the refresh is a small coroutine that runs exactly
/// while combat is live and only rebuilds when a cheap (position, footprint, color)
/// signature actually changes.
/// </summary>
public class GridCombatOutlinePresenter
{
    /// <summary>The green player-unit color.</summary>
    public static readonly Color PlayerColor = new Color(0.45f, 1f, 0.30f, 0.90f);
    public static readonly Color EnemyColor = new Color(1f, 0.22f, 0.16f, 0.90f);

    /// <summary>
    /// A companion — distinct from a player tile and from enemies.
    /// </summary>
    public static readonly Color CompanionColor = new Color(0.72f, 0.35f, 1f, 0.90f);

    /// <summary>
    /// The one color vocabulary (design <c>grid-combat-visual-language.md</c> §3.1):
    /// enemies and hostile entities red, companions purple, everyone else green.
    /// </summary>
    public static Color ColorFor(string entityId, bool hostile)
    {
        // Hostility wins over the companion check, so a hostile companion id still shows red.
        if (GridEnemyRoster.IsEnemyId(entityId) || hostile)
            return EnemyColor;
        if (CompanionPartyManager.IsCompanionId(entityId))
            return CompanionColor;
        return PlayerColor;
    }

    private readonly GridManager gridManager;
    private readonly GridCombatCoordinator combat;
    private readonly StatsService stats;
    private readonly ICoroutineRunner coroutineRunner;

    private GridCellOutlineRenderer outlineRenderer;
    private Coroutine pollRoutine;

    // Live shape set and the scratch used while computing the next one — allocated once.
    private readonly Dictionary<string, OutlineSignature> currentSignatures =
        new Dictionary<string, OutlineSignature>();
    private readonly Dictionary<string, OutlineSignature> scratchSignatures =
        new Dictionary<string, OutlineSignature>();

    public GridCombatOutlinePresenter(GridManager gridManager, GridCombatCoordinator combat,
        StatsService stats, ICoroutineRunner coroutineRunner)
    {
        this.gridManager = gridManager;
        this.combat = combat;
        this.stats = stats;
        this.coroutineRunner = coroutineRunner;

        // The constructor dereferences combat directly; a null coordinator throws here.
        combat.OnCombatStarted += HandleCombatStarted;
        combat.OnCombatEnded += HandleCombatEnded;
    }

    public void Dispose()
    {
        combat.OnCombatStarted -= HandleCombatStarted;
        combat.OnCombatEnded -= HandleCombatEnded;
        StopPolling();

        if (outlineRenderer != null)
        {
            SyretecObjectUtil.DestroySafely(outlineRenderer.gameObject);
            outlineRenderer = null;
        }
    }

    private void HandleCombatStarted()
    {
        // Clearing the signatures forces the first refresh of a new fight to rebuild.
        currentSignatures.Clear();
        if (pollRoutine == null && coroutineRunner != null)
            pollRoutine = coroutineRunner.StartCoroutine(PollWhileInCombat());
    }

    private void HandleCombatEnded()
    {
        StopPolling();
        HideOutlines();
    }

    private System.Collections.IEnumerator PollWhileInCombat()
    {
        // do/while refreshes at least once even if combat already ended before the first step.
        do
        {
            RefreshOutlines();
            yield return null;
        } while (combat.InCombat);

        // Covers combat ending without the OnCombatEnded event; the event handler is the
        // normal path and does the same cleanup.
        pollRoutine = null;
        HideOutlines();
    }

    private void StopPolling()
    {
        if (pollRoutine != null)
        {
            coroutineRunner?.StopCoroutine(pollRoutine);
            pollRoutine = null;
        }
    }

    private void HideOutlines()
    {
        currentSignatures.Clear();
        if (outlineRenderer != null)
        {
            // Shapes are emptied as well as hidden, so a later show cannot flash the previous
            // fight's rings.
            outlineRenderer.SetShapes(null, null, 1f);
            outlineRenderer.SetVisible(false);
        }
    }

    /// <summary>
    /// Recompute the live shape set; rebuild only when (position, footprint, color) changed
    /// for some combatant (or the combatant set did).
    /// </summary>
    private void RefreshOutlines()
    {
        var logic = gridManager != null ? gridManager.Logic : null;
        if (logic == null)
            return;

        scratchSignatures.Clear();
        foreach (var pos in logic.AllPlayerPositions)
        {
            string entityId = pos.Key;
            if (combat.IsCombatExcluded(entityId))
                continue;

            var model = stats?.Get(entityId);
            // Dead or stats-unknown entities get no ring, so a death drops its ring on the next
            // poll.
            if (model == null || !model.IsAlive)
                continue;

            var footprint = logic.GetEntityFootprint(entityId);
            // Position and footprint come from logic; the colour also takes part, so a turn to
            // hostile triggers a rebuild.
            scratchSignatures[entityId] = new OutlineSignature(
                pos.Value.Item1, pos.Value.Item2, footprint.Item1, footprint.Item2,
                ColorFor(entityId, model.hostile));
        }

        if (!SignaturesChanged())
            return;

        currentSignatures.Clear();
        foreach (var kv in scratchSignatures)
            currentSignatures[kv.Key] = kv.Value;

        RebuildMesh(logic);
    }

    /// <summary>True when <see cref="scratchSignatures"/> differs from <see cref="currentSignatures"/>.</summary>
    private bool SignaturesChanged()
    {
        // A count check alone cannot catch a swapped entity; the key loop below covers that.
        if (scratchSignatures.Count != currentSignatures.Count)
            return true;

        foreach (var kv in scratchSignatures)
        {
            // A key missing from the current set counts as a change.
            if (currentSignatures.TryGetValue(kv.Key, out var prior) && prior.Equals(kv.Value))
                continue;
            return true;
        }

        return false;
    }

    private void RebuildMesh(GridLogic logic)
    {
        var renderer = EnsureRenderer();
        if (renderer == null)
            return;

        // Cells are read from logic at rebuild time, not stored in the signature.
        var shapes = new List<(IReadOnlyCollection<(int, int)>, Color)>(currentSignatures.Count);
        foreach (var kv in currentSignatures)
        {
            var cells = logic.GetEntityCells(kv.Key);
            if (cells != null && cells.Count > 0)
                shapes.Add((cells, kv.Value.Color));
        }

        // Falls back to a 1-unit cell when no world layout is set.
        float cellSize = gridManager.WorldLayout != null ? gridManager.WorldLayout.CellSize : 1f;
        renderer.SetShapes(shapes, gridManager.Coordinates, cellSize);
        // The renderer is hidden when no combatant produced any cells.
        renderer.SetVisible(shapes.Count > 0);
    }

    private GridCellOutlineRenderer EnsureRenderer()
    {
        var container = gridManager.CurrentRoomContainer;
        if (container == null)
            return null;

        if (outlineRenderer == null)
        {
            outlineRenderer = GridCellOutlineRenderer.Create(container.transform);
        }
        else if (outlineRenderer.transform.parent != container.transform)
        {
            // A room reload replaced the container — follow it.
            outlineRenderer.transform.SetParent(container.transform, true);
        }

        return outlineRenderer;
    }

    private readonly struct OutlineSignature : System.IEquatable<OutlineSignature>
    {
        public readonly int X, Y, Width, Height;
        public readonly Color Color;

        public OutlineSignature(int x, int y, int width, int height, Color color)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            Color = color;
        }

        public bool Equals(OutlineSignature other)
            => X == other.X && Y == other.Y && Width == other.Width && Height == other.Height
               && Color == other.Color;

        public override bool Equals(object obj) => obj is OutlineSignature other && Equals(other);

        /// <summary>
        /// Colour is left out of the hash; equal signatures still hash alike, which is all the
        /// contract needs.
        /// </summary>
        public override int GetHashCode() => (X, Y, Width, Height).GetHashCode();
    }
}
