/*
 * Keeps the execution-order strip in sync with an IExecutionOrderSource. On each refresh it pools
 * portraits whose actors left the order, then adds or refreshes one portrait per entry and orders
 * them by sibling index in a grid. It then highlights the first portrait and may play a turn
 * announcement for the leader. Each portrait object sits in the grid as a layout target, while its
 * visuals live under a shared container and glide toward it. Bind subscribes and replays the
 * source's current entries. Unbind unsubscribes, resets the announcement tracker, hides the
 * announcement and pools every portrait.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec
{
    public class ExecutionOrderPortraitsManager : MonoBehaviour
    {
        [SerializeField] ExecutionOrderPortrait portraitPrefab;
        [SerializeField] RectTransform portraitVisualsContainer;
        [SerializeField] RectTransform inactivePortraitPoolContainer;
        [SerializeField] GridLayoutGroup targetPositionGridLayout;
        [SerializeField] CombatCharacterTurnAnnouncement turnAnnouncement;

        /// <summary>
        /// List order is insertion order; display order comes from sibling index under the grid.
        /// </summary>
        [SerializeField] List<ExecutionOrderPortrait> activePortraits = new();
        /// <summary>
        /// Filled by each portrait's own fade-out callback, so a returned portrait becomes reusable
        /// only after its 0.3s tween.
        /// </summary>
        [SerializeField] List<ExecutionOrderPortrait> inactivePortraitPool = new();

        IExecutionOrderSource source;
        /// <summary>
        /// Consulted before each announcement and told afterwards which actor was announced; it is
        /// reset on every Unbind.
        /// </summary>
        readonly TurnAnnouncementTracker announcementTracker = new TurnAnnouncementTracker();

        /// <summary>
        /// Binds to any IExecutionOrderSource. Rebinding to a different source
        /// unsubscribes from the previous one. Pass null to unbind.
        /// </summary>
        public void Bind(IExecutionOrderSource newSource)
        {
            // Binding the same source, or null twice, is a no-op, so existing portraits are not
            // cleared.
            if (source == newSource)
                return;

            // Unbinding first means switching sources also clears portraits and announcement
            // state.
            Unbind();
            source = newSource;

            if (source == null)
                return;

            source.OnExecutionOrderRefreshed += OnExecutionOrderRefreshedCallback;

            // Re-adopt one-shot if the source was bound after its entries were already
            // computed (loading screen / binder ordering).
            var current = source.CurrentEntries;
            // Without this replay, a source bound after computing its entries would show nothing
            // until its next refresh.
            if (current != null)
                OnExecutionOrderRefreshedCallback(current);
        }

        /// <summary>
        /// Unsubscribes from the current source without destroying the view, so it can
        /// rebind to another battle. Safe to call multiple times.
        /// </summary>
        public void Unbind()
        {
            if (source != null)
            {
                source.OnExecutionOrderRefreshed -= OnExecutionOrderRefreshedCallback;
                source = null;
            }

            // Reset even when no source was bound, so the next battle can announce its first
            // leader.
            announcementTracker.Reset();

            if (turnAnnouncement != null)
                turnAnnouncement.HideImmediate();
            ClearPortraits();
        }

        void OnDestroy()
        {
            Unbind();
        }

        void OnExecutionOrderRefreshedCallback(IReadOnlyList<ExecutionOrderEntry> entries)
        {
            if (entries == null)
                return;

            // Return stale active portraits that are absent from the new order to the pool.
            for (int i = activePortraits.Count - 1; i >= 0; i--)
            {
                var portrait = activePortraits[i];
                // The loop runs backwards because ReturnToPool removes items from activePortraits
                // during iteration.
                if (portrait == null || !ContainsActor(entries, portrait.actorId))
                    RemoveActivePortrait(portrait);
            }

            // Add missing portraits, refresh existing ones, and order them by
            // sibling index.
            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                // Portraits are matched to entries by ActorId, taking the first match.
                var active = activePortraits.Find(
                    p => p != null && p.actorId == entry.ActorId);

                if (active == null)
                {
                    // Returns null if setup threw; the check below skips ordering for that entry.
                    active = AddActivePortrait(entry);
                }
                else
                {
                    // An existing portrait refreshes only its sprite; LoadDataAndActivate, with
                    // its text and tween, runs only for new portraits.
                    active.RefreshCharacterImage(
                        entry,
                        source?.GetOverrideSprite(entry.ActorId));
                }

                if (active == null)
                    continue;

                // Sibling index follows entry order, so entries[0] becomes the grid's first child
                // and is highlighted below.
                active.transform.SetSiblingIndex(i);
            }

            // Rebuilt now so grid slots reflect the new order before the visuals start chasing
            // them.
            LayoutRebuilder.ForceRebuildLayoutImmediate(
                targetPositionGridLayout.transform as RectTransform);

            foreach (var active in activePortraits)
            {
                if (active == null)
                    continue;
                // Only the portrait at sibling index 0 gets the active outline; every other one is
                // inactive.
                var state = active.transform.GetSiblingIndex() == 0
                    ? ExecutionOrderPortrait.VisualState.Active
                    : ExecutionOrderPortrait.VisualState.Inactive;
                active.SetVisualState(state);
            }

            TryAnnounceActiveTurn(entries);
        }

        static bool ContainsActor(IReadOnlyList<ExecutionOrderEntry> entries, string actorId)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].ActorId == actorId)
                    return true;
            }

            return false;
        }

        void TryAnnounceActiveTurn(IReadOnlyList<ExecutionOrderEntry> entries)
        {
            if (turnAnnouncement == null || source == null)
                return;

            // Returns early unless the tracker reports a new leader. The source's
            // LeadEntryIsActiveTurn is passed so the tracker can decide.
            if (!announcementTracker.TryTakeNewLeader(entries, source.LeadEntryIsActiveTurn, out var timelineLeader))
                return;

            var activePortrait = activePortraits.Find(
                p => p != null && p.actorId == timelineLeader.ActorId);

            // Without a portrait for the leader, for example when adding it failed, there is no
            // anchor rect and nothing is announced.
            if (activePortrait == null)
                return;

            // Same fallback chain as the portrait: override sprite, character sprite, then the
            // CharacterId.None sprite.
            var sprite = source.GetOverrideSprite(timelineLeader.ActorId);
            if (sprite == null)
                sprite = PortraitSpriteLibrary.Get(timelineLeader.Character);
            if (sprite == null)
                sprite = PortraitSpriteLibrary.Get(CharacterId.None);

            // Pass Team alongside the resolved display name so the announcer's fallback
            // (used when DisplayName is null) still gets a deterministic enemy/player split.
            turnAnnouncement.Play(
                sprite,
                activePortrait.transform as RectTransform,
                timelineLeader.DisplayName,
                timelineLeader.Team);
            // Recorded only after Play, so an early return leaves the leader eligible on a later
            // refresh.
            announcementTracker.MarkAnnounced(timelineLeader.ActorId);
        }

        ExecutionOrderPortrait AddActivePortrait(ExecutionOrderEntry entry)
        {
            try
            {
                var portrait = GetFromPool();
                // The portrait object goes into the grid as the layout target; its visuals are
                // moved to the shared container two lines below.
                portrait.transform.SetParent(targetPositionGridLayout.transform);
                portrait.transform.localScale = Vector3.one;
                portrait.visualsContainer.SetParent(portraitVisualsContainer);
                
                // The layout is rebuilt so the new portrait's grid slot exists before activation
                // queues its snap.
                LayoutRebuilder.ForceRebuildLayoutImmediate(
                    targetPositionGridLayout.transform as RectTransform);

                Sprite overrideSprite = source?.GetOverrideSprite(entry.ActorId);

                portrait.LoadDataAndActivate(entry, overrideSprite);
                activePortraits.Add(portrait);
                portrait.gameObject.SetActive(true);

                return portrait;
            }
            catch (System.Exception e)
            {
                // The exception is logged and null returned, so one failed portrait does not abort
                // the whole refresh.
                Debug.LogError($"ExecutionOrderPortraitsManager: Failed to add portrait. Error: {e}");
                return null;
            }
        }

        void RemoveActivePortrait(ExecutionOrderPortrait portrait)
        {
            ReturnToPool(portrait);
        }

        void ClearPortraits()
        {
            for (int i = activePortraits.Count - 1; i >= 0; i--)
                ReturnToPool(activePortraits[i]);
            // ReturnToPool has already removed each non-null item; Clear also drops any null
            // entries left in the list.
            activePortraits.Clear();
        }

        ExecutionOrderPortrait GetFromPool()
        {
            ExecutionOrderPortrait portrait;

            if (inactivePortraitPool.Count > 0)
            {
                // The pool is used first-in, first-out.
                portrait = inactivePortraitPool[0];
                inactivePortraitPool.RemoveAt(0);
            }
            else
            {
                // A new instance is created when the pool is empty; the caller parents and
                // configures it.
                portrait = Instantiate(portraitPrefab);
            }
            return portrait;
        }

        void ReturnToPool(ExecutionOrderPortrait portrait)
        {
            if (portrait == null)
                return;

            // The portrait leaves the active list at once but rejoins the pool only when its
            // fade-out callback runs.
            activePortraits.Remove(portrait);
            portrait.OnReturnToPool(inactivePortraitPool, inactivePortraitPoolContainer);
        }

        /// <summary>
        /// Instantly snaps all portraits to their target positions
        /// Use when entries are first leaving the spawnposition
        /// </summary>
        public void TeleportAllPortraitsToTargetPositions()
        {
            // Snaps every active portrait immediately, without waiting for the LateUpdate flag.
            foreach (var active in activePortraits)
            {
                active.TeleportVisualsToTarget();
            }
        }
    }
}
