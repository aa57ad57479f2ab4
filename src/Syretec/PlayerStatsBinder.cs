using System;
using System.Threading.Tasks;

namespace Syretec
{
    /// <summary>
    /// Bridges <see cref="StatsService"/> → <see cref="IPlayerStatsPersistence"/>: changes
    /// only reach a player's node after <see cref="BindPlayer"/>. Identity is the player id.
    /// </summary>
    public class PlayerStatsBinder : IDisposable
    {
        // ────────────────────────── Fields ──────────────────────────

        private readonly StatsService service;
        private readonly IPlayerStatsPersistence persistence;
        /// <summary>
        /// Players in this set have their model changes mirrored to persistence; everyone else,
        /// including every enemy, is ignored.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> boundPlayerIds
            = new System.Collections.Generic.HashSet<string>();
        private bool disposed;

        // ────────────────────────── Construction ──────────────────────────

        public PlayerStatsBinder(StatsService service, IPlayerStatsPersistence persistence)
        {
            this.service = service ?? throw new ArgumentNullException(nameof(service));
            this.persistence = persistence ?? throw new ArgumentNullException(nameof(persistence));
            // Subscribed for the binder's whole life and only detached in Dispose, so a binder
            // that is never disposed keeps receiving events.
            this.service.OnEntityChanged += OnEntityChanged;
        }

        // ────────────────────────── Bind / Unbind ──────────────────────────

        /// <summary>True while <paramref name="playerId"/> is in the bind set.</summary>
        public bool IsBound(string playerId) => boundPlayerIds.Contains(playerId);

        /// <summary>
        /// Adds <paramref name="playerId"/> to the bind set and writes the CURRENT
        /// stats/statuses once, so a late bind still persists; idempotent via the bind set.
        /// </summary>
        public void BindPlayer(string playerId)
        {
            if (string.IsNullOrEmpty(playerId)) return;
            // HashSet.Add returns false for a duplicate, so binding twice never triggers a second
            // initial write.
            if (!boundPlayerIds.Add(playerId)) return;     // already bound → no rewrite

            // A player bound before it is registered writes nothing here; the Registered event in
            // OnEntityChanged covers that case later.
            var model = service.Get(playerId);
            if (model != null)
            {
                // Fire-and-forget: both writes start without waiting, so their completion order is
                // not fixed, and failures are only logged inside the Safe wrappers.
                _ = SafeWriteStats(playerId, model);
                _ = SafeWriteStatuses(playerId, model.StatusEffects);
            }
        }

        /// <summary>
        /// Removes the player from the bind set → its model changes no longer write.
        /// Does NOT remove anything from StatsService or the persistence store.
        /// </summary>
        public void UnbindPlayer(string playerId)
        {
            if (string.IsNullOrEmpty(playerId)) return;
            // Removing an id that is not bound is a harmless no-op; the store keeps whatever was
            // last written.
            boundPlayerIds.Remove(playerId);
        }

        // ────────────────────────── Join pushback ──────────────────────────

        /// <summary>
        /// If the player is still bound and present in StatsService, rewrite the CURRENT
        /// stats and status snapshot once; unbound/absent players are a no-op.
        /// </summary>
        public bool Republish(string playerId)
        {
            // Unlike BindPlayer, this checks disposed, because Dispose clears the bind set and
            // unsubscribes.
            if (disposed || string.IsNullOrEmpty(playerId)) return false;
            if (!boundPlayerIds.Contains(playerId)) return false;
            var model = service.Get(playerId);
            if (model == null) return false;

            _ = SafeWriteStats(playerId, model);
            _ = SafeWriteStatuses(playerId, model.StatusEffects);
            return true;
        }

        // ────────────────────────── Change handling ──────────────────────────

        private void OnEntityChanged(string entityId, CombatantModel model,
                                     StatsService.ChangeKind kind)
        {
            if (disposed) return;
            // Identity: only bound players write, keyed by their player id.
            if (!boundPlayerIds.Contains(entityId)) return;
            // Unregistered still passes a model, so null only comes from a caller passing one
            // directly.
            if (model == null) return;

            switch (kind)
            {
                // Registered writes only stats, not statuses, so a model re-registered with
                // effects needs Republish or a later status event to mirror them.
                case StatsService.ChangeKind.Registered:
                case StatsService.ChangeKind.HpChanged:
                case StatsService.ChangeKind.MaxHpChanged:
                case StatsService.ChangeKind.StatChanged:
                case StatsService.ChangeKind.InjuryChanged:
                    _ = SafeWriteStats(entityId, model);
                    break;

                // Leaving the node in the store on unregister is consistent with UnbindPlayer,
                // which also deletes nothing.
                case StatsService.ChangeKind.Unregistered:
                    // Nothing to write.
                    break;

                case StatsService.ChangeKind.StatusAdded:
                case StatsService.ChangeKind.StatusRemoved:
                case StatsService.ChangeKind.StatusTicked:
                    _ = SafeWriteStatuses(entityId, model.StatusEffects);
                    break;

                // SkillProficiencyChanged lands here and is never persisted.
                default:
                    break;
            }
        }

        /// <summary>
        /// Exceptions are caught here because callers discard the task, so an unobserved fault
        /// would otherwise go unreported.
        /// </summary>
        private async Task SafeWriteStats(string playerId, CombatantModel model)
        {
            try
            {
                await persistence.WriteStats(playerId, model);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError(
                    $"[PlayerStatsBinder] WriteStats failed for {playerId}: {e}");
            }
        }

        private async Task SafeWriteStatuses(string playerId,
            System.Collections.Generic.IReadOnlyDictionary<StatusAilmentType, StatusEffect> statuses)
        {
            try
            {
                await persistence.WriteStatuses(playerId, statuses);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError(
                    $"[PlayerStatsBinder] WriteStatuses failed for {playerId}: {e}");
            }
        }

        // ────────────────────────── Disposal ──────────────────────────

        public void Dispose()
        {
            if (disposed) return;
            // Set before unsubscribing, so an event raised in between still hits the disposed
            // guard.
            disposed = true;
            service.OnEntityChanged -= OnEntityChanged;
            boundPlayerIds.Clear();
        }
    }
}
