using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec
{
    // ============================================================
    // Single source of truth for EVERY combatant's stats/HP/statuses in a session,
    // player and enemy alike. Mutations fire OnEntityChanged; subscribers such as
    // PlayerStatsBinder react to them. Entities are keyed by stable ids.
    // ============================================================
    public class StatsService
    {
        // ────────────────────────── Fields ──────────────────────────

        // One CombatantModel per entity (player or enemy/monster).
        private readonly Dictionary<string, CombatantModel> entities = new Dictionary<string, CombatantModel>();

        // ────────────────────────── Events ──────────────────────────

        /// <summary>What changed. Fired per mutation, never batched.</summary>
        public enum ChangeKind
        {
            /// <summary>
            /// Order matters only as names; values are compared by kind, never persisted.
            /// </summary>
            Registered,          // entity added
            Unregistered,        // entity removed
            HpChanged,           // current hp changed
            MaxHpChanged,        // max-hp bucket changed
            StatChanged,         // non-Health stat (str/spd/wis/cha) changed
            StatusAdded,         // status applied
            StatusRemoved,       // status removed
            StatusTicked,        // one or more status durations ticked down
            InjuryChanged,       // 0..3 injuries changed
            SkillProficiencyChanged // skill proficiency granted or revoked
        }

        /// <summary>
        /// Fired on every model mutation: (entityId, model, what changed).
        /// </summary>
        public event Action<string, CombatantModel, ChangeKind> OnEntityChanged;

        // ────────────────────────── Roster ──────────────────────────

        public bool HasEntity(string entityId)
        {
            // Null or empty ids are treated as not registered rather than throwing.
            return !string.IsNullOrEmpty(entityId) && entities.ContainsKey(entityId);
        }

        /// <summary>Model for <paramref name="entityId"/>, null when unregistered.</summary>
        public CombatantModel Get(string entityId)
        {
            if (string.IsNullOrEmpty(entityId)) return null;
            entities.TryGetValue(entityId, out var m);
            return m;
        }

        /// <summary>Read-only view of every registered entity (for iteration).</summary>
        public IReadOnlyDictionary<string, CombatantModel> Entities => entities;

        /// <summary>Register a player/monster. Re-registering replaces the model.</summary>
        public void RegisterEntity(string entityId, CombatantModel model)
        {
            if (string.IsNullOrEmpty(entityId)) throw new ArgumentException("entityId required", nameof(entityId));
            if (model == null) throw new ArgumentNullException(nameof(model));
            // Replacing a model fires Registered only; no Unregistered is raised for the old one.
            entities[entityId] = model;
            OnEntityChanged?.Invoke(entityId, model, ChangeKind.Registered);
        }

        /// <summary>Remove an entity. No-op if not registered.</summary>
        public void UnregisterEntity(string entityId)
        {
            if (string.IsNullOrEmpty(entityId)) return;
            if (!entities.TryGetValue(entityId, out var m)) return;
            // Unregistered still passes the removed model so subscribers can read its last state.
            entities.Remove(entityId);
            OnEntityChanged?.Invoke(entityId, m, ChangeKind.Unregistered);
        }

        // ────────────────────────── HP ──────────────────────────

        /// <summary>Current HP of <paramref name="entityId"/>; 0 when unknown.</summary>
        public int GetHp(string entityId)
        {
            return Get(entityId)?.hp ?? 0;
        }

        /// <summary>Max HP of <paramref name="entityId"/>; 0 when unknown.</summary>
        public int GetMaxHp(string entityId)
        {
            return Get(entityId)?.maxHp ?? 0;
        }

        /// <summary>True while <paramref name="entityId"/> is registered and alive.</summary>
        public bool IsAlive(string entityId)
        {
            var m = Get(entityId);
            return m != null && m.IsAlive;
        }

        /// <summary>True when the registered entity died from injuries.</summary>
        public bool IsDeadFromInjuries(string entityId)
        {
            var m = Get(entityId);
            return m != null && m.IsDeadFromInjuries;
        }

        // ────────────────────────── Stats ──────────────────────────

        /// <summary>Post-modifier stat value; Health = max HP bucket. 0 when unknown.</summary>
        public int GetStat(string entityId, CharacterStat stat)
        {
            var m = Get(entityId);
            if (m == null) return 0;
            switch (stat)
            {
                case CharacterStat.Health:    return m.maxHp;
                case CharacterStat.Strength:  return m.strength;
                case CharacterStat.Speed:     return m.baseSpeed;
                case CharacterStat.Wisdom:    return m.wisdom;
                case CharacterStat.Charisma:  return m.charisma;
                default:                      return 0;
            }
        }

        /// <summary>
        /// Set current HP, clamped to [0, maxHp]. Fires HpChanged when the value changes.
        /// </summary>
        public void SetHp(string entityId, int hp)
        {
            var m = Get(entityId);
            if (m == null) return;
            // Clamp happens before the equality check, so out-of-range writes that land on the
            // current value fire nothing; e.g. SetHp(-5) at hp 0 is silent.
            int clamped = Math.Max(0, Math.Min(hp, m.maxHp));
            if (clamped == m.hp) return;
            m.hp = clamped;
            OnEntityChanged?.Invoke(entityId, m, ChangeKind.HpChanged);
        }

        /// <summary>Subtract hp by <paramref name="amount"/> (no-op for ≤0).</summary>
        public void ApplyDamage(string entityId, int amount)
        {
            if (amount <= 0) return;
            var m = Get(entityId);
            if (m == null) return;
            // Overkill damage clamps to 0 in SetHp; ApplyDamage(7) on hp 5 gives 0.
            SetHp(entityId, m.hp - amount);
        }

        /// <summary>Add hp by <paramref name="amount"/> (no-op for ≤0).</summary>
        public void Heal(string entityId, int amount)
        {
            if (amount <= 0) return;
            var m = Get(entityId);
            if (m == null) return;
            SetHp(entityId, m.hp + amount);
        }

        /// <summary>
        /// Set a base stat (clamped to ≥0) on the model and fire the resulting changes.
        /// </summary>
        public void SetBaseStat(string entityId, CharacterStat stat, int value)
        {
            var m = Get(entityId);
            if (m == null) return;
            int clamped = Math.Max(0, value);
            // Snapshotting every derived value first lets FireStatDiff report whatever the model
            // recomputed, including hp it adjusts.
            int oldMax = m.maxHp, oldHp = m.hp, oldStr = m.strength, oldSpd = m.baseSpeed, oldWis = m.wisdom, oldCha = m.charisma;
            // Clamped to zero before reaching the model, so a negative base stat never gets
            // through here.
            m.SetBaseStat(stat, clamped);
            FireStatDiff(entityId, m, oldMax, oldHp, oldStr, oldSpd, oldWis, oldCha);
        }

        /// <summary>Overwrite a stat's base value; SetStat is the base-bucket setter.</summary>
        public void SetStat(string entityId, CharacterStat stat, int value)
        {
            SetBaseStat(entityId, stat, value);
        }

        /// <summary>
        /// Append a modifier (no-op for 0) and fire the resulting changes.
        /// </summary>
        public void AddModifier(string entityId, ModifierScope scope, CharacterStat stat, int amount, string sourceId = null)
        {
            var m = Get(entityId);
            // A zero modifier is skipped so no empty entry is added to the model.
            if (m == null || amount == 0) return;
            int oldMax = m.maxHp, oldHp = m.hp, oldStr = m.strength, oldSpd = m.baseSpeed, oldWis = m.wisdom, oldCha = m.charisma;
            m.AddModifier(scope, stat, amount, sourceId);
            FireStatDiff(entityId, m, oldMax, oldHp, oldStr, oldSpd, oldWis, oldCha);
        }

        /// <summary>Drop every modifier in a scope. Emits when any modifier was removed.</summary>
        public int RemoveModifiers(string entityId, ModifierScope scope)
        {
            var m = Get(entityId);
            if (m == null) return 0;
            int oldMax = m.maxHp, oldHp = m.hp, oldStr = m.strength, oldSpd = m.baseSpeed, oldWis = m.wisdom, oldCha = m.charisma;
            int removed = m.RemoveModifiers(scope);
            if (removed > 0) FireStatDiff(entityId, m, oldMax, oldHp, oldStr, oldSpd, oldWis, oldCha);
            return removed;
        }

        /// <summary>Drop every modifier with the given sourceId. Emits when any modifier was removed.</summary>
        public int RemoveModifiersBySource(string entityId, string sourceId)
        {
            var m = Get(entityId);
            if (m == null) return 0;
            int oldMax = m.maxHp, oldHp = m.hp, oldStr = m.strength, oldSpd = m.baseSpeed, oldWis = m.wisdom, oldCha = m.charisma;
            int removed = m.RemoveModifiersBySource(sourceId);
            if (removed > 0) FireStatDiff(entityId, m, oldMax, oldHp, oldStr, oldSpd, oldWis, oldCha);
            return removed;
        }

        // Fires the right ChangeKind for a stat mutation by comparing the old/new values.
        private void FireStatDiff(string entityId, CombatantModel m, int oMax, int oHp, int oStr, int oSpd, int oWis, int oCha)
        {
            // Events fire in a fixed order: max HP, then HP, then other stats, so listeners see
            // maxHp updated first.
            if (m.maxHp != oMax) OnEntityChanged?.Invoke(entityId, m, ChangeKind.MaxHpChanged);
            if (m.hp != oHp) OnEntityChanged?.Invoke(entityId, m, ChangeKind.HpChanged);
            // Four stats share one StatChanged; which one changed is not reported.
            if (m.strength != oStr || m.baseSpeed != oSpd || m.wisdom != oWis || m.charisma != oCha)
                OnEntityChanged?.Invoke(entityId, m, ChangeKind.StatChanged);
        }

        public void GrantSkillProficiency(string entityId, string skill)
        {
            var m = Get(entityId);
            if (m == null) return;
            // The model's bool return makes a duplicate grant or a missing revoke fire nothing.
            if (!m.AddSkillProficiency(skill)) return;
            OnEntityChanged?.Invoke(entityId, m, ChangeKind.SkillProficiencyChanged);
        }

        public void RevokeSkillProficiency(string entityId, string skill)
        {
            var m = Get(entityId);
            if (m == null) return;
            if (!m.RemoveSkillProficiency(skill)) return;
            OnEntityChanged?.Invoke(entityId, m, ChangeKind.SkillProficiencyChanged);
        }

        // ────────────────────────── Statuses ──────────────────────────

        /// <summary>
        /// Apply a status to the model. Pure data: no visual effects run here.
        /// </summary>
        public void AddStatus(string entityId, StatusEffect effect)
        {
            if (effect == null) return;
            var m = Get(entityId);
            if (m == null) return;
            // Fires StatusAdded even when the model already had this type, since no existence
            // check is made.
            m.AddStatus(effect);
            OnEntityChanged?.Invoke(entityId, m, ChangeKind.StatusAdded);
        }

        /// <summary>Remove a status by type (no-op when not present).</summary>
        public void RemoveStatus(string entityId, StatusAilmentType type)
        {
            var m = Get(entityId);
            if (m == null) return;
            if (!m.HasStatus(type)) return;
            m.RemoveStatus(type);
            OnEntityChanged?.Invoke(entityId, m, ChangeKind.StatusRemoved);
        }

        /// <summary>Clear and re-register a full status snapshot in one event.</summary>
        public void ReplaceStatuses(string entityId, IEnumerable<StatusEffect> statuses)
        {
            var m = Get(entityId);
            if (m == null) return;
            m.ClearAllStatuses();
            if (statuses != null)
            {
                foreach (var status in statuses)
                {
                    // Each status is cloned, so later changes to the caller's objects do not reach
                    // the model.
                    if (status != null) m.AddStatus(status.Clone());
                }
            }
            // The whole replacement reports as one StatusAdded, even when the snapshot is empty.
            OnEntityChanged?.Invoke(entityId, m, ChangeKind.StatusAdded);
        }

        /// <summary>
        /// Tick down the model's status durations. Fires a single StatusTicked.
        /// </summary>
        public void TickStatusDurations(string entityId)
        {
            var m = Get(entityId);
            if (m == null) return;
            m.TickStatusDurations();
            // Fires even when nothing had a duration to tick.
            OnEntityChanged?.Invoke(entityId, m, ChangeKind.StatusTicked);
        }

        /// <summary>Tick one non-permanent status, removing it when its duration reaches 0.</summary>
        public void TickSingleStatus(string entityId, StatusAilmentType type)
        {
            var m = Get(entityId);
            var status = m?.GetStatus(type);
            // Permanent statuses never tick or expire through this path.
            if (status == null || status.IsPermanent) return;
            status.TickDuration();
            // StatusTicked fires before removal, so at expiry listeners see a 0-duration status
            // and then a StatusRemoved.
            OnEntityChanged?.Invoke(entityId, m, ChangeKind.StatusTicked);
            if (status.GetDuration() == 0) RemoveStatus(entityId, type);
        }

        /// <summary>Full status dictionary of <paramref name="entityId"/>; null when unregistered.</summary>
        public IReadOnlyDictionary<StatusAilmentType, StatusEffect> GetStatuses(string entityId)
        {
            return Get(entityId)?.StatusEffects;
        }

        // ────────────────────────── Injuries ──────────────────────────

        /// <summary>
        /// Increment injuries by 1 (capped at 3). Returns the new count, or -1 if
        /// <paramref name="entityId"/> is unregistered.
        /// </summary>
        public int ApplyInjury(string entityId)
        {
            var m = Get(entityId);
            if (m == null) return -1;
            // At the cap nothing fires and the unchanged count 3 is returned, so callers cannot
            // tell a new injury from a capped one by value alone.
            if (m.injuries >= 3) return m.injuries;
            m.injuries += 1;
            OnEntityChanged?.Invoke(entityId, m, ChangeKind.InjuryChanged);
            return m.injuries;
        }

        /// <summary>Clear injuries back to 0. No-op if already 0.</summary>
        public void ClearInjuries(string entityId)
        {
            var m = Get(entityId);
            if (m == null || m.injuries == 0) return;
            m.injuries = 0;
            OnEntityChanged?.Invoke(entityId, m, ChangeKind.InjuryChanged);
        }

        /// <summary>Set injuries to an absolute value, clamped 0..3; emits on change.</summary>
        public void SetInjuries(string entityId, int injuries)
        {
            var m = Get(entityId);
            if (m == null) return;
            // Clamped 0..3 to match the ApplyInjury cap; e.g. SetInjuries(5) stores 3.
            int clamped = Math.Max(0, Math.Min(injuries, 3));
            if (clamped == m.injuries) return;
            m.injuries = clamped;
            OnEntityChanged?.Invoke(entityId, m, ChangeKind.InjuryChanged);
        }
    }
}
