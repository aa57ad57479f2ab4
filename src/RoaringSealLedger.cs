using System;
using Syretec.Dungeon;
using UnityEngine;

/// <summary>
/// Two party-run keys per resolution: <c>sealLedger:granted:{sectionId}</c> or
/// <c>sealLedger:forfeited:{sectionId}</c>. Once every seal is accounted for, this tells whether the
/// descent can still be won. Sections are keyed by canonical id — the detached rooms are stripped
/// back to their parent section's id.
/// </summary>
public static class RoaringSealLedger
{
    public const string GrantedKeyPrefix = "sealLedger:granted:";
    public const string ForfeitedKeyPrefix = "sealLedger:forfeited:";

    private static readonly string[] DetachedRoomSuffixes =
    {
        "_bridge", "_monty_first", "_monty_second", "_two_guards_reward", "_two_guards_danger", "_two_guards",
    };

    public static void RecordGranted(GridExplorationContext context) =>
        Record(context, GrantedKeyPrefix);

    public static void RecordForfeited(GridExplorationContext context) =>
        Record(context, ForfeitedKeyPrefix);

    /// Records straight to a memory and a section id, without a context.
    public static void RecordGranted(GridSkillCheckMemory memory, string sectionId) =>
        Mark(memory, GrantedKeyPrefix, sectionId);

    public static void RecordForfeited(GridSkillCheckMemory memory, string sectionId) =>
        Mark(memory, ForfeitedKeyPrefix, sectionId);

    public static bool IsGranted(GridSkillCheckMemory memory, string sectionId) =>
        memory != null && memory.HasResolved(GrantedKeyPrefix + NormalizeSource(sectionId));

    public static bool IsForfeited(GridSkillCheckMemory memory, string sectionId) =>
        memory != null && memory.HasResolved(ForfeitedKeyPrefix + NormalizeSource(sectionId));

    /// True when the seals already owned plus every seal opportunity still unresolved
    /// can no longer reach the required count.
    public static bool IsRunHopeless(DungeonLayout layout, GridSkillCheckMemory memory, int sealsOwned)
    {
        // Without a layout, the run is never reported as hopeless.
        if (layout == null) return false;
        int outstanding = 0;
        foreach (var section in layout.Sections.Values)
        {
            if (!IsSealOpportunity(section, layout)) continue;
            // A section counts as outstanding only while it has neither a granted nor a forfeited
            // key.
            if (!IsGranted(memory, section.Id) && !IsForfeited(memory, section.Id)) outstanding++;
        }
        // For example, with 1 seal owned, 2 outstanding and 4 required, 1 + 2 < 4, so the run is
        // hopeless.
        return sealsOwned + outstanding < layout.RequiredSealCount;
    }

    public static string NormalizeSource(string sectionId)
    {
        if (string.IsNullOrEmpty(sectionId)) return sectionId;
        // Only the first matching suffix is stripped. "_two_guards_reward" and
        // "_two_guards_danger" come before "_two_guards", and neither ends in it, so the order
        // only matters for ids that end in the shorter suffix.
        foreach (var suffix in DetachedRoomSuffixes)
            if (sectionId.EndsWith(suffix, StringComparison.Ordinal))
                return sectionId.Substring(0, sectionId.Length - suffix.Length);
        return sectionId;
    }

    /// Main sections other than the prison, hidden passages with a treasure chamber, and the start section.
    private static bool IsSealOpportunity(DungeonSection section, DungeonLayout layout)
    {
        if (section == null) return false;
        if (section.Type == SectionType.Room) return section.RoomId != "labyrinth_prison";
        if (section.Type == SectionType.HiddenPassage) return section.HasTreasureChamber;
        return section.Id == layout.StartSectionId;
    }

    private static void Record(GridExplorationContext context, string prefix)
    {
        var memory = context?.Game?.SkillCheckMemory;
        // The current DLC section id takes priority, and the grid room id is used when there is
        // none. Both are normalized before the key is written.
        string sectionId = context?.Game?.DlcGameManager?.CurrentSectionId ?? context?.GridManager?.CurrentRoom?.roomId;
        Mark(memory, prefix, sectionId);
    }

    private static void Mark(GridSkillCheckMemory memory, string prefix, string sectionId)
    {
        // Without memory or a section id, nothing is recorded, and the section stays outstanding.
        if (memory == null || string.IsNullOrEmpty(sectionId)) return;
        string key = prefix + NormalizeSource(sectionId);
        memory.MarkResolved(key);
        Debug.Log($"[RoaringSealLedger] {key}");
    }
}
