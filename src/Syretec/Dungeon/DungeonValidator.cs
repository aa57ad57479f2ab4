using System.Collections.Generic;
using System.Linq;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Result of validating a DungeonLayout. If not passed, issues describes what's wrong.
    /// </summary>
    public class DungeonValidationResult
    {
        public bool Passed { get; }
        public List<string> Issues { get; }

        public DungeonValidationResult(bool passed, List<string> issues)
        {
            Passed = passed;
            Issues = issues;
        }
    }

    /// <summary>
    /// Validates DungeonLayout structural invariants using BFS over the graph:
    /// graph connectivity and solvability.
    /// </summary>
    public static class DungeonValidator
    {
        public static DungeonValidationResult ValidateAll(DungeonLayout layout)
        {
            List<string> allIssues = new List<string>();

            // All three checks always run, so a disconnected layout reports solvability and key
            // issues as well.
            allIssues.AddRange(ValidateConnectivity(layout).Issues);
            allIssues.AddRange(ValidateSolvability(layout).Issues);
            // Key placement runs last
            allIssues.AddRange(ValidateKeyPlacement(layout).Issues);

            return new DungeonValidationResult(allIssues.Count == 0, allIssues);
        }

        /// <summary>
        /// Every section must be reachable from the start using BFS. Ignores locks and items.
        /// </summary>
        public static DungeonValidationResult ValidateConnectivity(DungeonLayout layout)
        {
            List<string> issues = new List<string>();
            // A missing or null StartSectionId still counts as visited, so every real section is
            // reported as unreachable.
            HashSet<string> visited = BfsIgnoringLocks(layout, layout.StartSectionId);

            foreach (var kvp in layout.Sections)
            {
                if (!visited.Contains(kvp.Value.Id))
                {
                    issues.Add($"Section '{kvp.Value.Id}' at ({kvp.Value.GridPosition.x},{kvp.Value.GridPosition.y}) is unreachable from start (even ignoring locks)");
                }
            }

            return new DungeonValidationResult(issues.Count == 0, issues);
        }

        /// <summary>
        /// Simulates the playthrough: starting from empty inventory, repeatedly BFS from
        /// current position, collect keys from visited sections, open locked doors whose
        /// color is held, track seals. Continue until no new sections are reachable.
        /// All room sections must be visitable. Final room must be openable with available seals.
        /// </summary>
        public static DungeonValidationResult ValidateSolvability(DungeonLayout layout)
        {
            List<string> issues = new List<string>();
            HashSet<DoorColor> collectedKeys = new HashSet<DoorColor>();
            HashSet<string> visitedRooms = new HashSet<string>();

            // Each pass gains a key or a room, or the loop stops; twice the section count caps it,
            // so an empty layout never runs the loop.
            int maxIterations = layout.Sections.Count * 2; // Prevent infinite loops
            int iteration = 0;
            bool progressMade = true;

            while (progressMade && iteration < maxIterations)
            {
                iteration++;
                progressMade = false;

                // Each pass restarts from the start section with all keys held so far; keys are
                // never consumed.
                HashSet<string> reachable = BfsWithColors(layout, layout.StartSectionId, collectedKeys);

                // Collect keys from all reachable sections
                foreach (string sectionId in reachable)
                {
                    DungeonSection section = layout.GetSection(sectionId);
                    if (section == null) continue;

                    foreach (DoorColor key in section.KeysAvailable)
                    {
                        if (collectedKeys.Add(key))
                        {
                            progressMade = true;
                        }
                    }
                }

                // Track visited room sections
                foreach (DungeonSection roomSection in layout.RoomDefSections)
                {
                    if (reachable.Contains(roomSection.Id))
                    {
                        // A newly reached room also counts as progress, even without any new key.
                        if (visitedRooms.Add(roomSection.Id))
                        {
                            progressMade = true;
                        }
                    }
                }
            }

            // Check all room sections are reachable
            foreach (DungeonSection roomSection in layout.RoomDefSections)
            {
                if (!visitedRooms.Contains(roomSection.Id))
                {
                    issues.Add($"Room '{roomSection.Id}' is never openable — its colored key may be behind a locked door");
                }
            }

            // Final room requires enough seals among visited rooms
            if (!string.IsNullOrEmpty(layout.FinalRoomSectionId))
            {
                // Every reached room counts as one seal, whatever room it is.
                int availableSeals = visitedRooms.Count;
                if (availableSeals < layout.RequiredSealCount)
                {
                    issues.Add($"Final room requires {layout.RequiredSealCount} seals but only {availableSeals} rooms are reachable");
                }
            }

            return new DungeonValidationResult(issues.Count == 0, issues);
        }

        /// <summary>
        /// Every key color must be reachable from start without passing through a locked door of that same color.
        /// </summary>
        public static DungeonValidationResult ValidateKeyPlacement(DungeonLayout layout)
        {
            List<string> issues = new List<string>();

            // Collect all locked door colors in the layout
            HashSet<DoorColor> allLockedColors = new HashSet<DoorColor>();
            foreach (var kvp in layout.Sections)
            {
                foreach (var exit in kvp.Value.Exits)
                {
                    // Locked doors without a colour are ignored here. BfsWithColors never opens
                    // them either.
                    if (exit.Value.DoorType == DoorType.Locked && exit.Value.Color.HasValue)
                    {
                        allLockedColors.Add(exit.Value.Color.Value);
                    }
                }
            }

            // For each locked door color, check there's a key reachable without that color's lock
            foreach (DoorColor color in allLockedColors)
            {
                HashSet<string> reachableWithout = ReachableWithoutColor(layout, color);

                bool keyFound = false;
                foreach (string sectionId in reachableWithout)
                {
                    DungeonSection section = layout.GetSection(sectionId);
                    if (section != null && section.KeysAvailable.Contains(color))
                    {
                        keyFound = true;
                        break;
                    }
                }

                if (!keyFound)
                {
                    issues.Add($"{color} key is not reachable without passing through a {color}-locked door");
                }
            }

            return new DungeonValidationResult(issues.Count == 0, issues);
        }

        /// <summary>
        /// Sections with rooms that can't be reached from start, ignoring locks and items.
        /// </summary>
        public static List<string> GetUnreachableRooms(DungeonLayout layout)
        {
            HashSet<string> visited = BfsIgnoringLocks(layout, layout.StartSectionId);
            return layout.RoomDefSections
                .Where(r => !visited.Contains(r.Id))
                .Select(r => r.Id)
                .ToList();
        }

        // BFS through all exits regardless of locks or items
        private static HashSet<string> BfsIgnoringLocks(DungeonLayout layout, string startId)
        {
            HashSet<string> visited = new HashSet<string>();
            Queue<string> queue = new Queue<string>();

            visited.Add(startId);
            queue.Enqueue(startId);

            while (queue.Count > 0)
            {
                string currentId = queue.Dequeue();
                DungeonSection current = layout.GetSection(currentId);
                if (current == null) continue;

                foreach (var kvp in current.Exits)
                {
                    // Targets are added even when their section is missing, so visited can hold
                    // ids that are not in the layout.
                    if (visited.Add(kvp.Value.TargetSectionId))
                    {
                        queue.Enqueue(kvp.Value.TargetSectionId);
                    }
                }
            }

            return visited;
        }

        // BFS that respects locked doors — only traverses locked doors where we have the matching key
        private static HashSet<string> BfsWithColors(DungeonLayout layout, string startId, HashSet<DoorColor> collectedColors)
        {
            HashSet<string> visited = new HashSet<string>();
            Queue<string> queue = new Queue<string>();

            visited.Add(startId);
            queue.Enqueue(startId);

            while (queue.Count > 0)
            {
                string currentId = queue.Dequeue();
                DungeonSection current = layout.GetSection(currentId);
                if (current == null) continue;

                foreach (var kvp in current.Exits)
                {
                    DungeonExit exit = kvp.Value;
                    if (visited.Contains(exit.TargetSectionId)) continue;

                    // Any other door type, including SealLocked, blocks movement during this
                    // simulation.
                    bool canTraverse = exit.DoorType == DoorType.Open ||
                                       (exit.DoorType == DoorType.Locked && exit.Color.HasValue && collectedColors.Contains(exit.Color.Value));

                    if (canTraverse)
                    {
                        visited.Add(exit.TargetSectionId);
                        queue.Enqueue(exit.TargetSectionId);
                    }
                }
            }

            return visited;
        }

        // BFS excluding locked doors of the given color
        public static HashSet<string> ReachableWithoutColor(DungeonLayout layout, DoorColor blockedColor)
        {
            HashSet<string> visited = new HashSet<string>();
            Queue<string> queue = new Queue<string>();

            // Uses the layout's start directly; the same per-colour reach is what PickHome uses
            // for key homes.
            visited.Add(layout.StartSectionId);
            queue.Enqueue(layout.StartSectionId);

            while (queue.Count > 0)
            {
                string currentId = queue.Dequeue();
                DungeonSection current = layout.GetSection(currentId);
                if (current == null) continue;

                foreach (var kvp in current.Exits)
                {
                    DungeonExit exit = kvp.Value;
                    if (visited.Contains(exit.TargetSectionId)) continue;

                    // Skip locked doors of the blocked color
                    if (exit.DoorType == DoorType.Locked && exit.Color.HasValue && exit.Color.Value == blockedColor)
                        continue;

                    // Skip seal-locked doors (can't traverse pre-final)
                    if (exit.DoorType == DoorType.SealLocked)
                        continue;

                    visited.Add(exit.TargetSectionId);
                    queue.Enqueue(exit.TargetSectionId);
                }
            }

            return visited;
        }
    }
}
