/*
 * Keeps one combatant's health bar, status grid and reactions in step with its stats entry. Bind
 * checks that the entity exists, subscribes to the service's change event, and pushes the current
 * HP and statuses to the panel without animation, restoring a downed pose if the entity is already
 * dead. After that, each change for this entity is routed by its kind: HP changes are compared
 * with a cached HP to pick a hurt or heal reaction, max-HP changes refresh the bar, and status
 * changes rebuild the grid. Unregistration or Dispose ends all handling for good.
 */
using System;

namespace Syretec
{
    /// <summary>
    /// Plain-C# binder between a single StatsService entity and the
    /// view-side reactions and overhead panel of a combatant (plays
    /// hurt/heal/death reactions and refreshes the health bar and status
    /// grid from a stat change). Subscribes in <see cref="Bind"/> and
    /// unsubscribes in <see cref="Dispose"/>.
    /// </summary>
    public class GridCharacterStatsBinder : IDisposable
    {
        public interface ICombatReactions
        {
            bool IsInDownedPose { get; }
            void PlayHurt(int amount);
            void PlayHeal(int amount);
            void PlayDeath();
        }

        /// <summary>
        /// Optional extra surface, found by a type test on the reactions object; when present it
        /// restores the downed pose in place of replaying PlayDeath.
        /// </summary>
        public interface IDownedPoseRestore
        {
            void RestoreDownedPose();
        }

        /// <summary>
        /// Overhead-panel refresh surface, driven by
        /// <see cref="StatsService.OnEntityChanged"/>.
        /// </summary>
        public interface IOverheadPanel
        {
            void UpdateHealth(int hp, int maxHp, bool animate);
            void RebuildStatusAilmentGrid(CombatantModel model);
        }

        private readonly StatsService statsService;
        private readonly string entityId;
        private readonly IOverheadPanel overheadPanel;
        private readonly ICombatReactions combatReactions;

        /// <summary>
        /// Baseline for HP deltas, set in Bind and updated on every HpChanged; for example, 30 then
        /// 22 gives PlayHurt(8).
        /// </summary>
        private int lastKnownHp;
        private bool disposed;

        public GridCharacterStatsBinder(
            StatsService statsService,
            string entityId,
            IOverheadPanel overheadPanel,
            ICombatReactions combatReactions)
        {
            this.statsService = statsService ?? throw new ArgumentNullException(nameof(statsService));
            this.entityId = entityId;
            this.overheadPanel = overheadPanel;
            this.combatReactions = combatReactions;
        }

        /// <summary>Subscribes to the bound entity's HP/status changes.</summary>
        public bool Bind()
        {
            if (disposed)
            {
                return false;
            }

            if (statsService == null || string.IsNullOrEmpty(entityId))
            {
                return false;
            }

            if (!statsService.HasEntity(entityId))
            {
                return false;
            }

            // Removing before adding makes a repeated Bind leave a single subscription, so each
            // change reacts once.
            statsService.OnEntityChanged -= OnEntityChanged;
            statsService.OnEntityChanged += OnEntityChanged;

            var current = statsService.Get(entityId);
            if (current != null)
            {
                lastKnownHp = current.hp;
                overheadPanel?.UpdateHealth(current.hp, current.maxHp, animate: false);
                overheadPanel?.RebuildStatusAilmentGrid(current);
                if (!current.IsAlive)
                {
                    RestoreDownedPoseSnapshot();
                }
            }

            return true;
        }

        private void RestoreDownedPoseSnapshot()
        {
            if (combatReactions == null)
            {
                return;
            }

            // Already downed, so replaying death or restoring the pose would be redundant.
            if (combatReactions.IsInDownedPose)
            {
                return;
            }

            if (combatReactions is IDownedPoseRestore restorable)
            {
                restorable.RestoreDownedPose();
                return;
            }

            combatReactions.PlayDeath();
        }

        /// <inheritdoc />
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            // Set first, so Bind returns false from now on and any handler call still in flight
            // returns early.
            disposed = true;

            if (statsService != null)
            {
                statsService.OnEntityChanged -= OnEntityChanged;
            }
        }

        private void OnEntityChanged(string changedEntityId, CombatantModel model, StatsService.ChangeKind kind)
        {
            // The event is shared by every entity in the service, so calls for other ids are
            // ignored.
            if (disposed || changedEntityId != entityId || model == null)
            {
                return;
            }

            switch (kind)
            {
                case StatsService.ChangeKind.HpChanged:
                {
                    // A delta of zero plays neither the hurt nor the heal reaction, but the bar
                    // still refreshes.
                    int delta = model.hp - lastKnownHp;
                    lastKnownHp = model.hp;
                    if (delta < 0)
                    {
                        combatReactions?.PlayHurt(Math.Abs(delta));
                    }
                    else if (delta > 0)
                    {
                        combatReactions?.PlayHeal(delta);
                    }

                    overheadPanel?.UpdateHealth(model.hp, model.maxHp, animate: true);
                    // Checked after the hurt reaction, so a killing blow plays hurt and then
                    // death; death plays again on any later HP change while not alive.
                    if (!model.IsAlive)
                    {
                        combatReactions?.PlayDeath();
                    }
                    break;
                }
                case StatsService.ChangeKind.MaxHpChanged:
                {
                    overheadPanel?.UpdateHealth(model.hp, model.maxHp, animate: true);
                    break;
                }
                case StatsService.ChangeKind.StatusAdded:
                case StatsService.ChangeKind.StatusRemoved:
                {
                    overheadPanel?.RebuildStatusAilmentGrid(model);
                    break;
                }
                case StatsService.ChangeKind.Unregistered:
                {
                    // Disposing here means this binder cannot be bound again, even if the id is
                    // registered later.
                    Dispose();
                    break;
                }
            }
        }
    }
}
