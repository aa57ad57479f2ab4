using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Syretec.Dungeon {
/// <summary>
/// Owner of the downed ("dead") player skull marker. Holds per-entityId
/// intent (Wanted/Spawning/Instance) so a skull that finishes loading after
/// the marker was removed, or after the player is no longer dead, is
/// destroyed instead of attached. The skull prefab loads via
/// AddressablePrefabService.
/// </summary>
public class GridDeadMarkerService {
    // World-space separation between the player's overhead panel and the skull.
    const float SkullClearance = 0.55f;
    // Height above the visual root when the visual has no overhead panel.
    const float FallbackHeight = 2.2f;
    /// <summary>
    /// Uniform scale applied to the spawned skull.
    /// </summary>
    const float SkullScale = 0.5f;

    readonly GridManager gridManager;
    readonly Func<string, bool> isDead;
    /// <summary>
    /// Keyed by entityId; an entry remains while a spawn is pending so the finished spawn can see
    /// whether it is still wanted.
    /// </summary>
    readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();

    public GridDeadMarkerService(GridManager gridManager, Func<string, bool> isDead) {
        this.gridManager = gridManager;
        this.isDead = isDead;
    }

    public void Attach(string entityId) {
        if (string.IsNullOrEmpty(entityId)) {
            return;
        }

        if (!entries.TryGetValue(entityId, out Entry entry)) {
            entry = new Entry();
            entries[entityId] = entry;
        }

        entry.Wanted = true;
        // A live skull or a pending spawn already covers this request; only Wanted is refreshed,
        // so a Remove then Attach during loading keeps the result.
        if (entry.Instance != null || entry.Spawning) {
            return;
        }

        entry.Spawning = true;
        _ = SpawnAsync(entityId, entry);
    }

    /// <summary>
    /// Drops the marker entry and destroys its skull instance.
    /// </summary>
    public void Remove(string entityId) {
        if (string.IsNullOrEmpty(entityId)) {
            return;
        }

        if (!entries.TryGetValue(entityId, out Entry entry)) {
            return;
        }

        entry.Wanted = false;
        if (entry.Instance != null) {
            UnityEngine.Object.Destroy(entry.Instance);
            entry.Instance = null;
        }

        // While a spawn is pending the entry stays so SpawnAsync can find it, destroy the skull
        // and drop the entry.
        if (!entry.Spawning) {
            entries.Remove(entityId);
        }
    }

    public void ClearAll() {
        foreach (Entry entry in entries.Values) {
            entry.Wanted = false;
            if (entry.Instance != null) {
                UnityEngine.Object.Destroy(entry.Instance);
            }

            entry.Instance = null;
        }

        // Entries with pending spawns are dropped too; their spawn fails the ReferenceEquals check
        // and destroys its skull.
        entries.Clear();
    }

    async Task SpawnAsync(string entityId, Entry entry) {
        string prefabAddress = GridPrefabService.ResolvePrefabAddress("Shared/Skull", null);
        GameObject skull;
        try {
            skull = await AddressablePrefabService.Instance.InstantiateAsync(prefabAddress);
        }
        finally {
            // Cleared even when instantiation throws, so a later Attach can retry.
            entry.Spawning = false;
        }

        GridCharacterVisual visual = null;
        // Kept only if it is still wanted, the entry was not replaced, the player is still dead
        // and a visual exists; a missing isDead counts as not dead.
        bool keep = skull != null
            && entry.Wanted
            && entries.TryGetValue(entityId, out Entry current)
            && ReferenceEquals(current, entry)
            && (isDead?.Invoke(entityId) ?? false)
            && gridManager != null
            && gridManager.CharacterVisuals.TryGetPlayerVisual(entityId, out visual)
            && visual != null;

        if (!keep) {
            if (skull != null) {
                UnityEngine.Object.Destroy(skull);
            }

            if (!entry.Wanted
                && entries.TryGetValue(entityId, out Entry stale)
                && ReferenceEquals(stale, entry)) {
                entries.Remove(entityId);
            }

            return;
        }

        // Float the skull just above the overhead panel, or at a fixed height above the visual.
        skull.transform.SetParent(visual.transform, false);
        GridCharacterOverheadPanel panel = visual.OverheadPanel;
        float headY = panel != null
            ? panel.transform.position.y + SkullClearance
            : visual.transform.position.y + FallbackHeight;
        skull.transform.position = new Vector3(
            visual.transform.position.x,
            headY,
            visual.transform.position.z
        );
        skull.transform.localScale = Vector3.one * SkullScale;
        skull.AddComponent<GridDeadMarker>();
        entry.Instance = skull;
    }

    sealed class Entry {
        public GameObject Instance;
        public bool Spawning;
        public bool Wanted;
    }
}
}
