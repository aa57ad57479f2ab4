/*
 * Keeps the watched-cell overlay, the per-character sneaking visuals and the communicator in step
 * with a GridStealthController. The constructor subscribes to the controller's watched-cell and
 * hidden-state events, then replays the current state through the same handlers, so a presenter
 * built late still shows everything. A watched-cell change rebuilds the overlay mesh and publishes
 * the set only when it differs from the last one sent. Dispose unsubscribes, resets every
 * character this presenter marked hidden and destroys the overlay.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Reusable presentation glue between <see cref="GridStealthController"/> (logic) and the
    /// grid presentation layer: repaints the watched-cell overlay on every watcher change,
    /// toggles per-character hidden visuals on hidden-state changes, and publishes the
    /// watch-set + hidden state through the communicator.
    ///
    /// Owns the overlay GameObject lifecycle under the current room container.
    /// Pure presentation wiring, no speech.
    /// </summary>
    public class GridVisionPresenter : IDisposable
    {
        private readonly GridStealthController controller;
        private readonly GridManager gridManager;
        private readonly IGridCommunicator communicator;
        /// <summary>
        /// Created lazily by RebuildOverlayCells once any watcher exists, and destroyed in Dispose.
        /// </summary>
        private WatchedCellOverlayRenderer overlay;
        /// <summary>
        /// Ids this presenter has marked hidden. Repeated hidden events use it to skip the
        /// communicator, and Dispose uses it to undo exactly what was set.
        /// </summary>
        private readonly HashSet<string> hiddenIds = new HashSet<string>();
        /// <summary>
        /// Copy of the last cell set sent. publishedOnce separates never sent from sent an empty
        /// set, and that decides whether an empty set needs a clear.
        /// </summary>
        private readonly HashSet<(int x, int y)> lastPublished = new HashSet<(int x, int y)>();
        private bool publishedOnce;
        private bool disposed;

        public GridVisionPresenter(GridStealthController controller, GridManager gridManager,
            IGridCommunicator communicator)
        {
            this.controller = controller;
            this.gridManager = gridManager;
            this.communicator = communicator;
            // Without a controller nothing is subscribed and the presenter stays inert, so Dispose
            // has nothing to undo.
            if (this.controller == null)
            {
                return;
            }
            this.controller.OnWatchedCellsChanged += HandleWatchedCellsChanged;
            this.controller.OnPlayerHiddenChanged += HandlePlayerHiddenChanged;
            // Sync with any state already established before subscription so late
            // construction still shows + publishes. Hidden visuals go through the same
            // HandlePlayerHiddenChanged path as the event source.
            RebuildOverlayCells();
            // On this first call any non-empty set is sent, while an empty set sends nothing
            // because there is no earlier set to clear.
            PublishWatchedCellsIfChanged();
            foreach (string id in this.controller.HiddenPlayers)
            {
                HandlePlayerHiddenChanged(id, true);
            }
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            if (controller != null)
            {
                controller.OnWatchedCellsChanged -= HandleWatchedCellsChanged;
                controller.OnPlayerHiddenChanged -= HandlePlayerHiddenChanged;
            }
            // Clear per-character presentation.
            if (hiddenIds.Count > 0)
            {
                // The ids are copied and the set emptied first. Each character is then set to not
                // sneaking and reported visible.
                var ids = new List<string>(hiddenIds);
                hiddenIds.Clear();
                foreach (string id in ids)
                {
                    gridManager?.CharacterVisuals?.SetCharacterSneaking(id, false);
                    communicator?.SetCharacterHiddenState(id, false, CancellationToken.None);
                }
            }
            if (overlay != null)
            {
                SyretecObjectUtil.DestroySafely(overlay.gameObject);
                overlay = null;
            }
        }

        private void HandleWatchedCellsChanged()
        {
            RebuildOverlayCells();
            PublishWatchedCellsIfChanged();
        }

        private void HandlePlayerHiddenChanged(string playerId, bool hidden)
        {
            // Add and Remove report whether the set changed. If hidden is true twice for one id,
            // the visual is applied again but the communicator is notified once.
            bool changed = hidden ? hiddenIds.Add(playerId) : hiddenIds.Remove(playerId);
            gridManager?.CharacterVisuals?.SetCharacterSneaking(playerId, hidden);
            if (changed)
            {
                communicator?.SetCharacterHiddenState(playerId, hidden, CancellationToken.None);
            }
            // The overlay shows only while at least one tracked character is hidden. Before any
            // watcher exists the overlay is still null.
            overlay?.SetVisible(hiddenIds.Count > 0);
        }

        private void RebuildOverlayCells()
        {
            if (gridManager == null || controller == null)
            {
                return;
            }
            // Nothing to show and no overlay yet — skip creating one.
            if (overlay == null && controller.Watchers.Count == 0)
            {
                return;
            }
            if (overlay == null)
            {
                overlay = WatchedCellOverlayRenderer.Create(gridManager.CurrentRoomContainer != null
                    ? gridManager.CurrentRoomContainer.transform : null);
            }
            // Falls back to a cell size of 1 when there is no world layout.
            float cellSize = gridManager.WorldLayout != null ? gridManager.WorldLayout.CellSize : 1f;
            overlay.SetCells(controller.WatchedCells, gridManager.Coordinates, cellSize);
            // Applied again here because a newly created overlay starts with its renderer off.
            overlay.SetVisible(hiddenIds.Count > 0);
        }

        private void PublishWatchedCellsIfChanged()
        {
            if (communicator == null || controller == null)
            {
                return;
            }
            var current = controller.WatchedCells;
            if (publishedOnce && lastPublished.SetEquals(current))
            {
                return;
            }
            // Read before lastPublished is overwritten, so it reflects the previous publish.
            bool hadCellsBefore = publishedOnce && lastPublished.Count > 0;
            lastPublished.Clear();
            lastPublished.UnionWith(current);
            publishedOnce = true;

            // Trace: a first empty set sends nothing, then {(1,2)} is published, then an empty set
            // sends a clear, and a further empty set returns early at the SetEquals check.
            if (lastPublished.Count == 0)
            {
                // Only a change TO empty needs a clear.
                if (hadCellsBefore)
                {
                    communicator.ClearWatchedCells(CancellationToken.None);
                }
                return;
            }
            // Each cell goes out as a two-element array, x then y.
            var list = new List<int[]>(lastPublished.Count);
            foreach ((int x, int y) in lastPublished)
            {
                list.Add(new[] { x, y });
            }
            communicator.PublishWatchedCells(list, CancellationToken.None);
        }
    }
}
