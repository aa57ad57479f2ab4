using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Bridges the grid turn simulator's full timeline with the execution-order UI
    /// (<see cref="AreaExecutionOrderPanel"/> and <see cref="ActorIcon"/>).
    /// Publishes the panel's live snapshot (units already acted this round plus everyone
    /// still waiting as of the selected unit) and resolves per-entry sprite overrides so
    /// enemies/interactable groups/scene NPCs can borrow an actor concept portrait.
    /// </summary>
    public class GridTurnOrderSource : IExecutionOrderSource
    {
        private readonly Func<string, Sprite> overrideSpriteResolver;

        public GridTurnOrderSource(Func<string, Sprite> overrideSpriteResolver = null)
        {
            this.overrideSpriteResolver = overrideSpriteResolver;
        }

        /// <summary>The panel's already-formatted snapshot; set by <see cref="Publish"/>.</summary>
        public IReadOnlyList<ExecutionOrderEntry> CurrentEntries { get; private set; }

        /// <summary>
        /// True while lead shows <see cref="ExecutionOrderDisplayUtility.ActiveTurnIcon"/>:
        /// the currently-acting unit (interpolated between slots on the player turn) or the
        /// preview target during move/action targeting. False when the acting unit is the
        /// enemy turn phase icon.
        /// </summary>
        public bool LeadEntryIsActiveTurn { get; set; }

        public event Action<IReadOnlyList<ExecutionOrderEntry>> OnExecutionOrderRefreshed;

        /// <summary>Replace the published snapshot and notify subscribers (controllers).</summary>
        public void Publish(IReadOnlyList<ExecutionOrderEntry> entries)
        {
            // Stored before raising the event so handlers that read CurrentEntries see this same
            // snapshot. The list is kept by reference, not copied, and LeadEntryIsActiveTurn is
            // left unchanged.
            CurrentEntries = entries;
            // With no subscribers the snapshot is still stored.
            OnExecutionOrderRefreshed?.Invoke(entries);
        }

        /// <summary>Drop the snapshot; controllers should hide their panels.</summary>
        public void Clear()
        {
            // Raises no OnExecutionOrderRefreshed, so subscribers learn of the clear only by
            // reading CurrentEntries.
            CurrentEntries = null;
            LeadEntryIsActiveTurn = false;
        }

        /// <inheritdoc />
        public Sprite GetOverrideSprite(string actorId)
        {
            // Null or empty ids return null without calling the resolver, so the resolver only
            // ever sees non-empty ids.
            if (string.IsNullOrEmpty(actorId))
            {
                return null;
            }

            // Without a resolver every entry gets null, meaning no override.
            return overrideSpriteResolver?.Invoke(actorId);
        }
    }
}
