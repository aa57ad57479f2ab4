using System;
using System.Collections.Generic;
using Syretec;

/// <summary>
/// Assigned equipment dependency: the host's equipment service, which owns every
/// live placement and the per-character loadout snapshots.
/// </summary>
public sealed class EquipmentDeps
{
    /// <summary>Host-side equipment service.</summary>
    public PlayerEquipmentService Equipment { get; set; }
}

public class EquipmentSubmissionHandler
{
    private readonly SubmissionResolver core;
    private readonly RoomService roomService;

    // The last `equipped` map we applied for each player, and the character id it
    // was recorded under. A submission is only re-applied when the character
    // changed or the map differs for the same character; keying on both keeps a
    // character swap from replaying the old loadout while still staging genuine
    // in-slot/unequip changes on the same character.
    private readonly Dictionary<string, (string charName, Dictionary<string, string> composition)> lastApplied
        = new Dictionary<string, (string charName, Dictionary<string, string> composition)>(StringComparer.Ordinal);
    private PlayerEquipmentService vacateSource;

    /// <summary>Host-owned collaborators.</summary>
    internal EquipmentDeps Deps { get; set; } = new EquipmentDeps();

    internal EquipmentSubmissionHandler(SubmissionResolver core, RoomService roomService)
    {
        this.core = core;
        this.roomService = roomService;
    }

    /// <summary>Validates desired `equipped` maps and applies changed loadouts.</summary>
    internal void OnEquipmentStateSubmissions(Dictionary<string, object> submissions)
    {
        // An empty batch returns before the orphan sweep, so stale entries are only dropped when a
        // batch arrives.
        if (submissions == null || submissions.Count == 0) return;
        if (Deps.Equipment == null) return;
        bool gridCombat = core.IsGridCombatActive?.Invoke() == true;
        bool voteCombat = core.IsVoteCombatActive?.Invoke() == true;
        // Drop orphaned keys: a rekeyed/purged player leaves a lastApplied
        // entry under their dead PlayerId forever otherwise.
        List<string> orphaned = null;
        // Keys are collected first and removed afterward, since removing while enumerating the
        // dictionary would throw.
        foreach (var key in lastApplied.Keys)
        {
            if (!roomService.Players.ContainsKey(key))
            {
                orphaned ??= new List<string>();
                orphaned.Add(key);
            }
        }
        if (orphaned != null)
            foreach (var key in orphaned) lastApplied.Remove(key);
        var roomPatch = new Dictionary<string, object>();

        foreach (var kvp in submissions)
        {
            string pid = kvp.Key;
            if (string.IsNullOrEmpty(pid)) continue;
            if (!roomService.Players.TryGetValue(pid, out var player) || player == null) continue;
            // Players with no chosen character have no loadout key, so their submissions are
            // skipped and not recorded.
            if (player.Character == CharacterId.None) continue;
            string charName = player.Character.ToString();

            // Client sends the composition keyed by placement. Each entry is
            // checked against the current content tables before anything is staged;
            // a non-map value counts as an empty loadout.
            var validated = kvp.Value is Dictionary<string, object> dict
                ? ValidateEquippedMap(dict)
                : new Dictionary<string, object>();
            var desired = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var entry in validated)
                desired[entry.Key] = (string)entry.Value;

            // The raw desired map, not the collapsed one, is compared, matching what is recorded
            // as lastApplied below.
            if (lastApplied.TryGetValue(pid, out var last)
                && last.charName == charName
                && LoadoutsEqual(desired, last.composition)) continue;

            var current = Deps.Equipment.SnapshotFor(charName);
            var normalized = EquipSlotRules.Collapse(desired, current);

            // During vote combat equipment can't change: a differing request is
            // answered with the current loadout. During grid combat a real change
            // costs an action; an action shortfall reverts to the current loadout.
            if (voteCombat)
            {
                if (!LoadoutsEqual(normalized, current))
                    roomPatch["playerGameData/" + pid + "/equipment"] = PlayerEquipmentService.ToWireNode(current);
                continue;
            }
            if (gridCombat)
            {
                // An unchanged loadout is free and does not spend a grid action.
                if (LoadoutsEqual(normalized, current)) continue;
                if (core.TrySpendGridCombatAction?.Invoke(pid) != true)
                {
                    roomPatch["playerGameData/" + pid + "/equipment"] = PlayerEquipmentService.ToWireNode(current);
                    continue;
                }
            }
            Deps.Equipment.SetInitialLoadout(pid, charName, normalized);
            // lastApplied is updated only on an actual apply, so vote-combat and shortfall
            // rejections are re-evaluated on the next submission.
            lastApplied[pid] = (charName, desired);
            var applied = Deps.Equipment.SnapshotFor(charName);
            roomPatch["playerGameData/" + pid + "/equipment"] = PlayerEquipmentService.ToWireNode(applied);
        }

        // The projection runs even with an empty patch.
        core.ApplyProjection(roomPatch, "equipment", null, null);
    }

    /// <summary>
    /// Subscribes to the host service's host-initiated slot evictions while the
    /// resolver is running, unsubscribing from a previously assigned service
    /// instance. On vacate, the player's equipment submission is rewritten with
    /// the character's current loadout.
    /// </summary>
    internal void SyncVacateHook()
    {
        var desired = core.Running ? Deps.Equipment : null;
        // Reassigning the same service, or staying stopped, leaves the subscription untouched, so
        // the handler is never attached twice.
        if (desired == vacateSource) return;
        if (vacateSource != null) vacateSource.SlotVacatedByHost -= OnSlotVacatedByHost;
        vacateSource = desired;
        if (desired != null) desired.SlotVacatedByHost += OnSlotVacatedByHost;
    }

    private void OnSlotVacatedByHost(string playerId, string characterId)
    {
        core.ApplyProjection(new Dictionary<string, object>(), "equipment", null, patch =>
        {
            // This check runs inside the callback, so a player removed before the projection is
            // applied is skipped.
            if (Deps.Equipment == null || !roomService.Players.ContainsKey(playerId)) return;
            var equipped = Deps.Equipment.SnapshotFor(characterId)
                ?? new Dictionary<string, string>(StringComparer.Ordinal);
            // Recording the host's loadout as lastApplied stops the rewritten submission from
            // being re-applied as a change.
            lastApplied[playerId] = (characterId, equipped);
            patch["submissions/equipment/" + playerId] = PlayerEquipmentService.ToWireNode(equipped);
        });
    }

    // Either argument may be null; null counts as an empty loadout.
    private static bool LoadoutsEqual(IReadOnlyDictionary<string, string> desired, IReadOnlyDictionary<string, string> current)
    {
        int a = desired != null ? desired.Count: 0;
        int b = current != null ? current.Count : 0;
        if (a != b) return false;
        // The early return also keeps a null current from being dereferenced below.
        if (a == 0) return true;   // both empty
        foreach (var kv in desired)
        {
            if (!current.TryGetValue(kv.Key, out var v) || v != kv.Value) return false;
        }
        return true;
    }

    // Validate the client's submitted composition against the current content
    // tables: keys are placement names; a value is valid only when the item
    // exists AND its placement matches the key. Returns only validated entries;
    // anything stale/mismatched is dropped.
    private Dictionary<string, object> ValidateEquippedMap(Dictionary<string, object> equippedDict)
    {
        var validated = new Dictionary<string, object>();
        // Without an ItemLookup, any value under a recognised placement key is accepted unchecked.
        bool check = core.ItemLookup != null;
        foreach (var kvp in equippedDict)
        {
            if (!(kvp.Value is string itemId)) continue;
            if (string.IsNullOrEmpty(itemId)) continue;
            // Equip keys are EquipPlacement names, display-only skin keys are
            // SkinPlacement names. When the content tables are checkable, also
            // require the item to exist with a placement matching the key;
            // otherwise values are carried verbatim.
            bool equipKey  = Enum.TryParse<EquipPlacement>(kvp.Key, out var slot);
            bool skinKey   = Enum.TryParse<SkinPlacement>(kvp.Key, out var skinSlot);
            // Keys that name neither placement kind are dropped.
            if (!equipKey && !skinKey) continue;
            if (check)
            {
                var item = core.ItemLookup(itemId);
                if (item == null)                           continue;
                if (item.placement.HasValue)                // equips item
                {
                    if (!equipKey  || item.placement.Value != slot)    continue;
                    skinKey = false; // defensive: reject for keys that both match an enum
                }
                else                                        // skins item
                {
                    if (!item.skinPlacement.HasValue || !skinKey || item.skinPlacement.Value != skinSlot) continue;
                    equipKey = false; // defensive: reject for keys that both match an enum
                }
            }
            // The key is rewritten from the parsed enum, so the output uses the enum name even if
            // the input key differed.
            validated[equipKey ? slot.ToString() : skinSlot.ToString()] = itemId;
        }
        return validated;
    }
}
