using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Applies parameterized modifications to a DungeonLayout for the rehearsal system.
    /// Changes what's IN each section, never the graph structure.
    /// </summary>
    public static class DungeonLayoutModifier
    {
        /// <summary>
        /// Moves a room onto a section, demoting whichever section held it before. A missing
        /// section only logs and returns. isGenerated, when given, excludes sections it returns
        /// true for from receiving displaced keys and map pieces.
        /// </summary>
        public static void ForceRoomAtSection(DungeonLayout layout, string sectionId, DungeonRoomDef roomDef,
            Func<string, bool> isGenerated = null)
        {
            DungeonSection targetSection = layout.GetSection(sectionId);
            if (targetSection == null)
            {
                Debug.LogWarning($"[DungeonLayoutModifier] Section '{sectionId}' not found");
                return;
            }

            // Find and demote any section that currently has this room
            DungeonSection currentHolder = DemoteExistingRoom(layout, roomDef.RoomId);

            // A room carries no layout content, so the target's stationed NPCs are dropped
            // and its keys and map pieces move to a hallway that stays reachable,
            // preferring where the room used to live.
            RehomeLayoutContent(layout, targetSection, currentHolder, isGenerated);

            // Type and def are set only after the content has moved, so the target is not yet a
            // room while PickHome scans candidates.
            targetSection.Type = SectionType.Room;
            targetSection.RoomDef = roomDef;
            Debug.Log($"[DungeonLayoutModifier] Forced room '{roomDef.RoomId}' at section '{sectionId}'");
        }

        /// <summary>
        /// Clears stationed anchors off a section that is about to be a room, and re-homes what
        /// the layout validator proved reachable there — keys and map pieces — to a hallway that
        /// stays reachable (the room's old hallway first).
        /// </summary>
        private static void RehomeLayoutContent(DungeonLayout layout, DungeonSection target,
            DungeonSection preferredHome, Func<string, bool> isGenerated)
        {
            if (target.Npcs.Count > 0)
            {
                // Rooms carry no layout content
                Debug.Log($"[DungeonLayoutModifier] Dropped {target.Npcs.Count} stationed NPC(s) from '{target.Id}' — rooms carry no layout content");
                target.Npcs.Clear();
            }

            // Move each key the validator counted toward this location
            foreach (DoorColor color in target.KeysAvailable.ToList())
            {
                // Each key gets its own search, because the sections reachable without a colour's
                // lock differ per colour.
                DungeonSection home = PickHome(layout, target, preferredHome, isGenerated, color);
                if (home == null)
                {
                    Debug.LogWarning($"[DungeonLayoutModifier] No plain hallway can take '{target.Id}''s {color} key — dropped");
                    continue;
                }
                home.KeysAvailable.Add(color);
                Debug.Log($"[DungeonLayoutModifier] Moved the {color} key from '{target.Id}' to '{home.Id}'");
            }
            // Cleared even when a key could not be placed, so a room never keeps a key.
            target.KeysAvailable.Clear();

            if (target.MapPiecesAvailable.Count > 0)
            {
                // A null colour skips the reachability test; map pieces only need a plain,
                // ungenerated hallway that is not the start.
                DungeonSection home = PickHome(layout, target, preferredHome, isGenerated, null);
                if (home == null)
                {
                    Debug.LogWarning($"[DungeonLayoutModifier] No plain hallway can take '{target.Id}''s {target.MapPiecesAvailable.Count} map piece(s) — dropped");
                }
                else
                {
                    // All pieces go together to one home, unlike keys, which are placed one by
                    // one.
                    home.MapPiecesAvailable.AddRange(target.MapPiecesAvailable);
                    Debug.Log($"[DungeonLayoutModifier] Moved {target.MapPiecesAvailable.Count} map piece(s) from '{target.Id}' to '{home.Id}'");
                }
                target.MapPiecesAvailable.Clear();
            }
        }

        /// <summary>
        /// The plain, ungenerated hallway nearest the vacated section; for a key, one that can
        /// still be reached without passing its own door — exactly what the validator assumed.
        /// </summary>
        private static DungeonSection PickHome(DungeonLayout layout, DungeonSection target, DungeonSection preferredHome,
            Func<string, bool> isGenerated, DoorColor? color)
        {
            // Built once per call so that scoring every candidate does not rerun the BFS.
            HashSet<string> reachableWithoutColor = color.HasValue
                ? DungeonValidator.ReachableWithoutColor(layout, color.Value) : null;

            bool Eligible(DungeonSection s) => CanTakeContent(layout, s, isGenerated, color, reachableWithoutColor);

            // The preferred home wins regardless of distance; a null preferred home fails Eligible
            // because CanTakeContent rejects null.
            if (!ReferenceEquals(preferredHome, target) && Eligible(preferredHome))
            {
                return preferredHome;
            }

            DungeonSection best = null;
            int bestDist = int.MaxValue;
            foreach (DungeonSection candidate in layout.Sections.Values)
            {
                if (ReferenceEquals(candidate, target) || !Eligible(candidate)) continue;

                // Manhattan distance on the grid, e.g. (2,3) to (5,1) gives 3+2=5. It ignores
                // walls and doors.
                int dist = Mathf.Abs(candidate.GridPosition.x - target.GridPosition.x)
                         + Mathf.Abs(candidate.GridPosition.y - target.GridPosition.y);
                // Equal distances fall back to the ordinal Id order, so the chosen home is
                // deterministic across runs and machines.
                if (best == null || dist < bestDist ||
                    (dist == bestDist && string.CompareOrdinal(candidate.Id, best.Id) < 0))
                {
                    best = candidate;
                    bestDist = dist;
                }
            }
            return best;
        }

        private static bool CanTakeContent(DungeonLayout layout, DungeonSection section, Func<string, bool> isGenerated,
            DoorColor? color, HashSet<string> reachableWithoutColor)
        {
            // The start section is never a home, and neither is any section with a room or a
            // non-Hallway type.
            if (section == null || !section.IsPlainHallway || section.Id == layout.StartSectionId) return false;
            if (isGenerated != null && isGenerated(section.Id)) return false;
            if (!color.HasValue) return true;
            // A key home must be reachable without its own colour's lock and must not sit behind a
            // lock of that colour, which keeps ValidateKeyPlacement passing.
            return reachableWithoutColor.Contains(section.Id)
                && !section.Exits.Values.Any(e => e.DoorType == DoorType.Locked && e.Color == color.Value);
        }

        /// <summary>
        /// Forces a room onto a section adjacent to the start (for rotation scheme adjacency requirement).
        /// </summary>
        public static void ForceRoomAdjacentToStart(DungeonLayout layout, DungeonRoomDef roomDef)
        {
            // Takes the first eligible exit in the Exits dictionary's enumeration order, not a
            // ranked choice.
            DungeonSection startSection = layout.StartSection;
            if (startSection == null)
            {
                Debug.LogWarning("[DungeonLayoutModifier] Layout has no start section");
                return;
            }

            // Use the first section adjacent to the start that can hold a room
            foreach (var exit in startSection.Exits)
            {
                // Hidden exits are skipped, and so are targets that are the final room or a hidden
                // passage.
                if (exit.Value.Hidden) continue; // Can't place a room in a hidden area

                DungeonSection adjacent = layout.GetSection(exit.Value.TargetSectionId);
                if (adjacent != null && adjacent.Type != SectionType.FinalRoom && adjacent.Type != SectionType.HiddenPassage)
                {
                    // No isGenerated filter is passed, so generated hallways may receive displaced
                    // content here.
                    ForceRoomAtSection(layout, adjacent.Id, roomDef);
                    return;
                }
            }

            Debug.LogWarning("[DungeonLayoutModifier] No eligible start-adjacent section found");
        }

        /// <summary>
        /// Swaps the contents of two sections (type, room def, etc.) without changing the graph.
        /// </summary>
        public static void SwapSections(DungeonLayout layout, string sectionIdA, string sectionIdB)
        {
            DungeonSection a = layout.GetSection(sectionIdA);
            DungeonSection b = layout.GetSection(sectionIdB);
            if (a == null || b == null)
            {
                Debug.LogWarning($"[DungeonLayoutModifier] Cannot swap: section not found " +
                                 $"(a={sectionIdA} exists={a != null}, b={sectionIdB} exists={b != null})");
                return;
            }

            // Only Type and RoomDef swap; exits, keys, map pieces, NPCs and grid position stay in
            // place.
            SectionType tempType = a.Type;
            DungeonRoomDef tempRoom = a.RoomDef;

            a.Type = b.Type;
            a.RoomDef = b.RoomDef;

            b.Type = tempType;
            b.RoomDef = tempRoom;

            Debug.Log($"[DungeonLayoutModifier] Swapped sections '{sectionIdA}' and '{sectionIdB}'");
        }

        /// <summary>
        /// Sets the type of a section.
        /// </summary>
        public static void SetSectionType(DungeonLayout layout, string sectionId, SectionType type)
        {
            DungeonSection section = layout.GetSection(sectionId);
            if (section == null)
            {
                Debug.LogWarning($"[DungeonLayoutModifier] Section '{sectionId}' not found");
                return;
            }

            section.Type = type;
            // Only Hallway clears RoomDef. Other types keep whatever def was there, so Room with a
            // null def is possible.
            if (type == SectionType.Hallway)
            {
                section.RoomDef = null;
            }

            Debug.Log($"[DungeonLayoutModifier] Set section '{sectionId}' type to {type}");
        }

        /// <summary>
        /// Stops at the first match, so a room id that appears on two sections is demoted on only
        /// one of them. Returns null when no section holds it.
        /// </summary>
        private static DungeonSection DemoteExistingRoom(DungeonLayout layout, string roomId)
        {
            foreach (var kvp in layout.Sections)
            {
                DungeonSection section = kvp.Value;
                if (section.RoomDef != null && section.RoomDef.RoomId == roomId)
                {
                    section.Type = SectionType.Hallway;
                    section.RoomDef = null;
                    Debug.Log($"[DungeonLayoutModifier] Demoted section '{section.Id}' (was room '{roomId}') to Hallway");
                    return section;
                }
            }
            return null;
        }
    }
}
