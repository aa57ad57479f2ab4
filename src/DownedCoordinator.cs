using System;
using System.Collections.Generic;
using Syretec;
using UnityEngine;

/// <summary>
/// Monitors all tracked players for downing events and reports
/// when all players are incapacitated.
/// 
/// Single responsibility: Track downed state and detect when ALL PLAYERS are downed.
/// Subscribes to StatsService.OnEntityChanged to react to HP changes.
/// </summary>
public class DownedCoordinator : IDisposable
{
    private readonly StatsService stats;
    private readonly IGridCommunicator gridCommunicator;
    private readonly HashSet<string> trackedPlayers = new HashSet<string>();
    private readonly HashSet<string> downedPlayers = new HashSet<string>();
    private readonly HashSet<string> deadPlayers = new HashSet<string>();

    /// <summary>
    /// Fires when a player is downed for the first time (hp == 0).
    /// Parameter: playerId.
    /// </summary>
    public event Action<string> OnPlayerDowned;

    /// <summary>
    /// Fires when a player recovers from a downed state (hp > 0).
    /// Parameter: playerId.
    /// </summary>
    public event Action<string> OnPlayerRevived;

    /// <summary>
    /// Fires when a player is considered fully dead (downed + accumulated massive injuries).
    /// Parameter: playerId.
    /// </summary>
    public event Action<string> OnPlayerDied;

    public DownedCoordinator(StatsService stats, IGridCommunicator gridCommunicator)
    {
        this.stats = stats ?? throw new ArgumentNullException(nameof(stats));
        this.gridCommunicator = gridCommunicator ?? throw new ArgumentNullException(nameof(gridCommunicator));

        this.stats.OnEntityChanged += OnStatsChanged;
    }

    /// <summary>
    /// Registers a player to be tracked for downing/game over.
    /// </summary>
    public void Track(string playerId)
    {
        if (string.IsNullOrEmpty(playerId)) return;

        // Re-tracking an already tracked id does nothing, so no duplicate initial sync or mirror
        // write takes place.
        if (!trackedPlayers.Add(playerId)) return; // Already tracked

        // Initial sync with current stats state
        CombatantModel model = stats.Get(playerId);
        // If stats has no model yet, the mirrors are not written here; they are first written by a
        // later HP or injury change.
        if (model != null)
        {
            SyncFromModel(playerId, model, fireEvents: false);
            WriteHpMirror(playerId, model);
        }
    }

    /// <summary>
    /// Removes a player from downing/game over tracking.
    /// </summary>
    public void Untrack(string playerId)
    {
        if (string.IsNullOrEmpty(playerId)) return;

        // The mirror is reset to not downed and not dead even when the id was never tracked.
        trackedPlayers.Remove(playerId);
        downedPlayers.Remove(playerId);
        deadPlayers.Remove(playerId);
        WriteDownedMirror(playerId, downed: false, dead: false);
    }

    /// <summary>
    /// Writes the entity's charDowned/charDead blackboard fields and publishes change. No-ops if the entity isn't registered.
    /// </summary>
    private void WriteDownedMirror(string entityId, bool downed, bool dead)
    {
        gridCommunicator.SetCharacterDownedState(entityId, downed, dead);
    }

    /// <summary>
    /// Writes the entity's charHp/charMaxHp blackboard fields and publishes change. No-ops if the entity isn't registered.
    /// </summary>
    private void WriteHpMirror(string entityId, CombatantModel model)
    {
        gridCommunicator.SetCharacterHp(entityId, model.hp, model.maxHp);
    }

    /// <summary>
    /// Returns true if the given player is currently downed (hp <= 0).
    /// </summary>
    public bool IsDowned(string playerId)
    {
        return downedPlayers.Contains(playerId);
    }

    /// <summary>
    /// Returns true if the given player is dead (fully incapacitated - massive injuries).
    /// </summary>
    public bool IsDead(string playerId)
    {
        return deadPlayers.Contains(playerId);
    }

    /// <summary>
    /// True when every real player (non-companion) on the tracked roster is downed
    /// or dead. Companions are excluded – they don't decide whether a leg fails so
    /// downing one of them doesn't count as "all downed".
    /// </summary>
    public bool AreAllDownedOrDead()
    {
        bool hasAnyPlayer = false;
        foreach (string p in trackedPlayers)
        {
            if (CompanionPartyManager.IsCompanionId(p)) continue;
            hasAnyPlayer = true;
            if (!downedPlayers.Contains(p) && !deadPlayers.Contains(p)) return false;
        }
        // Returns false when no non-companion player is tracked, so an empty roster never counts
        // as all downed.
        return hasAnyPlayer;
    }

    /// <summary>
    /// Returns all tracked player ids (read-only view).
    /// </summary>
    public IEnumerable<string> TrackedPlayerIds => trackedPlayers;

    private void OnStatsChanged(string entityId, CombatantModel model, StatsService.ChangeKind kind)
    {
        // Guards against a change that arrives after Dispose has begun.
        if (disposed) return;
        if (!trackedPlayers.Contains(entityId)) return;
        if (model == null) return;

        // Always refresh the HP mirror on HP/MaxHP changes. Placed before the downed/dead
        // branch so it also runs when downed/dead state flips along the same change.
        if (kind == StatsService.ChangeKind.HpChanged || kind == StatsService.ChangeKind.MaxHpChanged)
        {
            WriteHpMirror(entityId, model);
        }

        // MaxHpChanged refreshes only the HP mirror, since it cannot change downed or dead state
        // here.
        switch (kind)
        {
            case StatsService.ChangeKind.HpChanged:
            case StatsService.ChangeKind.InjuryChanged:
                // HP changes are the primary driver of downed state.
                SyncFromModel(entityId, model, fireEvents: true);
                break;
        }
    }

    /// <summary>
    /// fireEvents is false only for the initial sync from Track, which writes the mirrors but
    /// raises no events and applies no injury.
    /// </summary>
    private void SyncFromModel(string entityId, CombatantModel model, bool fireEvents)
    {
        bool wasDowned = downedPlayers.Contains(entityId);
        bool wasDead = deadPlayers.Contains(entityId);

        bool nowDowned = !model.IsAlive;
        bool nowDead = model.IsDeadFromInjuries;

        // No state transition → still mirror downed/dead in case this is the initial Track()
        // call (where the HashSet snapshot may already match but the blackboard
        // hasn't been written yet).
        if (nowDowned == wasDowned && nowDead == wasDead)
        {
            // During live updates an unchanged state needs no write; only the initial sync must
            // push the snapshot to the blackboard.
            if (!fireEvents) WriteDownedMirror(entityId, nowDowned, nowDead);
            return;
        }

        // The sets are updated before any event fires, so handlers that query IsDowned, IsDead or
        // AreAllDownedOrDead see the new state.
        if (nowDowned) downedPlayers.Add(entityId);
        else downedPlayers.Remove(entityId);

        if (nowDead) deadPlayers.Add(entityId);
        else deadPlayers.Remove(entityId);

        WriteDownedMirror(entityId, nowDowned, nowDead);

        if (!fireEvents) return;

        // Fire edge-triggered events.
        if (!wasDowned && nowDowned)
        {
            Debug.Log($"[DownedCoordinator] Player {entityId} downed (injuries={model.injuries}, dead={nowDead})");
            OnPlayerDowned?.Invoke(entityId);
        }
        else if (wasDowned && !nowDowned)
        {
            Debug.Log($"[DownedCoordinator] Player {entityId} revived");
            OnPlayerRevived?.Invoke(entityId);
        }

        if (!wasDead && nowDead)
        {
            Debug.Log($"[DownedCoordinator] Player {entityId} died (injuries maxed)");
            OnPlayerDied?.Invoke(entityId);
        }

        // Accumulate 1 injury each time a player goes from up to downed.
        if (!wasDowned && nowDowned)
        {
            // ApplyInjury can raise OnEntityChanged again from within this call; downedPlayers
            // already holds the id, so the re-entrant sync sees no up-to-downed edge and adds no
            // second injury.
            stats.ApplyInjury(entityId);
        }
    }

    private bool disposed;

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;

        if (stats != null)
        {
            stats.OnEntityChanged -= OnStatsChanged;
        }

        // Zero out the downed/dead mirror fields before dropping the snapshot sets so the
        // blackboard doesn't retain stale true values past coordinator lifetime.
        foreach (var player in new List<string>(trackedPlayers))
        {
            WriteDownedMirror(player, downed: false, dead: false);
        }

        trackedPlayers.Clear();
        downedPlayers.Clear();
        deadPlayers.Clear();
        // Dropping the subscribers keeps the coordinator from holding references to listeners
        // after disposal.
        OnPlayerDowned = null;
        OnPlayerRevived = null;
        OnPlayerDied = null;
    }
}
