using System;
using System.Collections;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Stage;
using Syretec.VoteCombat.UI;
using UnityEngine;

namespace Syretec.VoteCombat.Host
{
    /// <summary>
    /// Pooled combatant views, one pool per character id, kept under one parent. A view taken out
    /// is active; a view given back is hidden until taken again.
    /// </summary>
    public sealed class CombatantViewPools
    {
        /// <summary>
        /// Views are grouped per character id compared ordinally. Each stack holds only hidden
        /// views.
        /// </summary>
        private readonly Dictionary<string, Stack<GameObject>> pools =
            new Dictionary<string, Stack<GameObject>>(StringComparer.Ordinal);
        private readonly Transform parent;

        public CombatantViewPools(Transform parent = null)
        {
            this.parent = parent;
        }

        /// <summary>How many hidden views wait in the pool of a character.</summary>
        public int Pooled(string characterId)
        {
            return pools.TryGetValue(Key(characterId), out var pool) ? pool.Count : 0;
        }

        /// <summary>Makes sure one hidden view of the character waits in its pool.</summary>
        public void Warm(string characterId)
        {
            if (Pooled(characterId) > 0) return;
            Return(characterId, Create(characterId));
        }

        public GameObject Take(string characterId)
        {
            GameObject view = null;
            if (pools.TryGetValue(Key(characterId), out var pool))
            {
                // A view destroyed with its scene is skipped.
                while (pool.Count > 0 && view == null) view = pool.Pop();
            }
            if (view == null) view = Create(characterId);
            view.SetActive(true);
            return view;
        }

        public void Return(string characterId, GameObject view)
        {
            // A null or destroyed view is never pooled.
            if (view == null) return;
            view.SetActive(false);
            string key = Key(characterId);
            if (!pools.TryGetValue(key, out var pool)) pools[key] = pool = new Stack<GameObject>();
            pool.Push(view);
        }

        private GameObject Create(string characterId)
        {
            var view = new GameObject("VoteCombatant_" + Key(characterId));
            // Passing false keeps the view's local transform rather than its world position.
            if (parent != null) view.transform.SetParent(parent, false);
            return view;
        }

        private static string Key(string characterId)
        {
            // Null and empty ids share one pool with a character whose id is literally "none".
            return string.IsNullOrEmpty(characterId) ? "none" : characterId;
        }
    }

    /// <summary>
    /// The plain stage the lifecycle builds when no presentation is bound: every combatant gets a
    /// pooled view, and the stage keeps who stands where, their health, the pile and the board.
    /// Its beats take no time.
    /// </summary>
    public sealed class VoteCombatStage : IVoteCombatStage
    {
        private readonly CombatantViewPools pools;
        private readonly Dictionary<string, Staged> staged =
            new Dictionary<string, Staged>(StringComparer.Ordinal);
        private bool disposed;

        public VoteCombatStage(CombatantViewPools pools)
        {
            // Without pools given, views are made with no parent.
            this.pools = pools ?? new CombatantViewPools();
        }

        public bool IsUp { get; private set; }
        public int Epoch { get; private set; }
        public IVoteCombatHostView Board { get; private set; }
        public LootPileSnapshot Pile { get; private set; }
        public IReadOnlyCollection<string> StagedIds => staged.Keys;

        public int RigEpochOf(string combatantId)
        {
            // Gives -1 for a null or unstaged id, and otherwise the Epoch the combatant was placed
            // in.
            return combatantId != null && staged.TryGetValue(combatantId, out var s) ? s.Epoch : -1;
        }

        /// <summary>
        /// This stage draws no sprites, so this is always false.
        /// </summary>
        public bool HasDrawnSprite(string combatantId) { return false; }

        /// <summary>Pools one view for each character of the entries.</summary>
        public void Warm(IEnumerable<StageCombatant> entries)
        {
            if (entries == null) return;
            foreach (var entry in entries)
            {
                if (entry != null) pools.Warm(entry.CharacterId);
            }
        }

        public IEnumerator Enter(StageEnterRequest request, Action<StageEnterResult> completed)
        {
            // Exit and Dispose also bump Epoch. If either runs while the hook below is yielding,
            // this run sees a different Epoch and reports itself superseded.
            int epoch = ++Epoch;
            Pile = request?.InitialLootPile;
            if (request != null)
            {
                // Combatants are placed before the hook runs, so the hook already finds them
                // staged.
                foreach (var combatant in request.Combatants) Place(combatant);
            }
            if (request?.WhileCovered != null)
            {
                yield return VoteCombatRoutineGuard.Run(request.WhileCovered(),
                    e => Debug.LogWarning("[VoteCombatStage] The enter hook threw; carrying on: " + e));
            }
            if (epoch != Epoch || disposed)
            {
                // completed is called once on either path, but only when the routine is run to its
                // end.
                completed?.Invoke(StageEnterResult.CardsOnly(StageFallbackReason.Superseded, "superseded by Exit"));
                yield break;
            }
            IsUp = true;
            completed?.Invoke(StageEnterResult.Up);
        }

        public IEnumerator Exit(StageExitRequest request)
        {
            // The bump comes first so that a pending Enter fails its epoch check. IsUp drops
            // before the hook runs.
            Epoch++;
            IsUp = false;
            if (request?.WhileCovered != null)
            {
                yield return VoteCombatRoutineGuard.Run(request.WhileCovered(),
                    e => Debug.LogWarning("[VoteCombatStage] The exit hook threw; carrying on: " + e));
            }
            // Views go back to the pools only after the hook, so the hook still sees the
            // combatants.
            ClearStaged();
        }

        public IEnumerator SpawnCombatant(StageCombatant combatant)
        {
            Place(combatant);
            yield break;
        }

        public void DespawnCombatant(string combatantId)
        {
            if (combatantId == null || !staged.TryGetValue(combatantId, out var s)) return;
            staged.Remove(combatantId);
            pools.Return(s.Combatant.CharacterId, s.View);
        }

        public void SetHealthBarPinned(string combatantId, bool pinned)
        {
            if (combatantId != null && staged.TryGetValue(combatantId, out var s)) s.Pinned = pinned;
        }

        public void UpdateCombatant(StageCombatantUpdate update)
        {
            // Unknown ids are ignored. Only the fields the update carries change.
            if (update?.CombatantId == null || !staged.TryGetValue(update.CombatantId, out var s)) return;
            if (update.Hp.HasValue) s.Hp = update.Hp.Value;
            if (update.MaxHp.HasValue) s.MaxHp = update.MaxHp.Value;
            if (update.IsGhost.HasValue) s.IsGhost = update.IsGhost.Value;
            if (update.GhostColor != null) s.GhostColor = update.GhostColor;
        }

        public void SetBoard(IVoteCombatHostView board) { Board = board; }

        public IEnumerator PlayIntro() { yield break; }
        public IEnumerator PlayNewTurn(int turn) { yield break; }
        public IEnumerator PlayExecutionStart() { yield break; }

        public IEnumerator PlayCard(CardPlayRequest request, Func<IEnumerator> impact, Func<bool> stillValid,
            Func<IEnumerator> afterImpact = null)
        {
            // The card lands at once: its impact, then the follow-up, while it still applies.
            if (stillValid != null && !stillValid()) yield break;
            if (impact != null) yield return impact();
            // stillValid is asked again because the impact may have ended what the card applies
            // to. A null stillValid counts as always valid.
            if (afterImpact != null && (stillValid == null || stillValid())) yield return afterImpact();
        }

        public IEnumerator PlayBlocked(BlockedBeat beat) { yield break; }
        public IEnumerator PlayFizzle(string cardId, string actorId, string reasonText) { yield break; }
        public IEnumerator ShowDice(DiceShowRequest request) { yield break; }

        public IEnumerator PlayDeath(DeathBeat beat)
        {
            if (beat != null)
            {
                if (beat.PileAfter != null) Pile = beat.PileAfter;
                // A null id is looked up as empty, because Dictionary throws on a null key. Only
                // humans turn into ghosts.
                if (beat.IsHuman && staged.TryGetValue(beat.CombatantId ?? string.Empty, out var s))
                {
                    s.IsGhost = true;
                    s.GhostColor = beat.GhostColor;
                }
            }
            yield break;
        }

        public IEnumerator PlayRevive(string combatantId)
        {
            if (combatantId != null && staged.TryGetValue(combatantId, out var s)) s.IsGhost = false;
            yield break;
        }

        public IEnumerator PlayFlee(CombatSide side, IReadOnlyList<string> runnerIds)
        {
            if (runnerIds != null)
            {
                foreach (var id in new List<string>(runnerIds)) DespawnCombatant(id);
            }
            yield break;
        }

        public IEnumerator PlayEndBeat(EncounterOutcome outcome) { yield break; }

        public void SetLootPile(LootPileSnapshot pile) { Pile = pile; }
        public void ShowFloat(string combatantId, string text, StageFloatStyle style) { }
        public void ShowLootGrab(string combatantId, int gold) { }

        public void Dispose()
        {
            // A second Dispose does nothing.
            if (disposed) return;
            disposed = true;
            IsUp = false;
            Epoch++;
            ClearStaged();
        }

        private void Place(StageCombatant combatant)
        {
            // Nothing is placed after Dispose, and combatants without an id are skipped.
            if (combatant?.Id == null || disposed) return;
            if (staged.TryGetValue(combatant.Id, out var old))
            {
                // The old view goes back first so it is not lost. When the character is the same,
                // Take pops that same view straight back.
                pools.Return(old.Combatant.CharacterId, old.View);
            }
            // The entry remembers the Epoch it was placed in, which RigEpochOf reports.
            staged[combatant.Id] = new Staged(combatant, pools.Take(combatant.CharacterId), Epoch);
        }

        private void ClearStaged()
        {
            foreach (var s in staged.Values) pools.Return(s.Combatant.CharacterId, s.View);
            staged.Clear();
        }

        private sealed class Staged
        {
            public Staged(StageCombatant combatant, GameObject view, int epoch)
            {
                Combatant = combatant;
                View = view;
                Epoch = epoch;
                // Ghost state is copied once here. Later updates, deaths and revives change only
                // this record. Hp and MaxHp stay 0 until an update sets them.
                IsGhost = combatant.IsGhost;
                GhostColor = combatant.GhostColor;
            }

            public StageCombatant Combatant { get; }
            public GameObject View { get; }
            public int Epoch { get; }
            public int Hp { get; set; }
            public int MaxHp { get; set; }
            public bool IsGhost { get; set; }
            public string GhostColor { get; set; }
            public bool Pinned { get; set; }
        }
    }
}
