using System;
using System.Collections;
using UnityEngine;

namespace Syretec.Dungeon
{
    /// <summary>
    /// The ledge drop's landing. When a forced reposition carries a body down a ledge, the
    /// ordinary fall damage is applied after the slide settles. A drop onto a hole is left to
    /// the hole fall. The class holds one subscription to the controller's forced-reposition
    /// event.
    /// </summary>
    public sealed class GridLedgeFallCoordinator : IDisposable
    {
        private readonly GridManager gridManager;
        private readonly GridPlayerController playerController;
        private readonly GridFallDamage fallDamage;
        private readonly ICoroutineRunner coroutineRunner;

        public GridLedgeFallCoordinator(
            GridManager gridManager,
            GridPlayerController playerController,
            GridFallDamage fallDamage,
            ICoroutineRunner coroutineRunner)
        {
            this.gridManager = gridManager;
            this.playerController = playerController;
            this.fallDamage = fallDamage;
            this.coroutineRunner = coroutineRunner;
            if (this.playerController != null)
            {
                this.playerController.OnForcedReposition += HandleForcedReposition;
            }
        }

        public void Dispose()
        {
            if (playerController != null)
            {
                playerController.OnForcedReposition -= HandleForcedReposition;
            }
        }

        /// <summary>
        /// Handles a forced reposition. If it dropped the body down a ledge, the landing damage
        /// follows once the slide is over. A hole under the landing square belongs to the hole
        /// fall instead. If the room changes mid-slide, nothing is applied.
        /// </summary>
        public void HandleForcedReposition(string entityId, (int x, int y) from, (int x, int y) to, float slideSeconds)
        {
            GridLogic logic = gridManager != null ? gridManager.Logic : null;
            if (logic == null || string.IsNullOrEmpty(entityId))
            {
                return;
            }
            // Zero means the slide stayed level or went up, so there is no landing to apply.
            int dropLevels = GridElevation.LedgeDropLevels(logic, entityId, from, to);
            // A hole at the destination is the hole fall's job. Skipping it here keeps that
            // landing from taking damage twice.
            if (dropLevels == 0 || logic.HoleAt(to.x, to.y) != null)
            {
                return;
            }
            // The room is captured now, so the coroutine can tell if the room was swapped during
            // the slide and drop the damage.
            coroutineRunner.StartCoroutine(Fall(entityId, logic, to, dropLevels, slideSeconds));
        }

        private IEnumerator Fall(string entityId, GridLogic logic, (int x, int y) landing, int dropLevels, float slideSeconds)
        {
            // The slide must reach the floor below before the landing counts.
            yield return new WaitForSeconds(slideSeconds);
            if (gridManager.Logic != logic)
            {
                yield break;
            }
            // A ledge drop passes 1 where a jump passes 2. Only GridFallDamage gives this argument
            // its meaning.
            int damage = fallDamage != null ? fallDamage.Apply(logic, entityId, dropLevels, 1) : 0;
            GridJumpMotion.PlayLanding(gridManager.Coordinates, landing.x, landing.y, hurt: damage > 0);
        }
    }
}
