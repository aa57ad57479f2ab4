using System.Collections.Generic;
using System.Linq;

namespace Syretec.Dungeon
{
    /// <summary>Locks room doors with colored keys and scatters matching key items the player must find.</summary>
    public class KeyPlacer
    {
        private readonly System.Random rng;

        public KeyPlacer(System.Random rng)
        {
            this.rng = rng;
        }

        /// <summary>
        /// Locks the doors leading into up to <paramref name="keyCount"/> randomly-chosen rooms, then
        /// places those rooms' keys in reachable hallways.
        /// </summary>
        public void PlaceKeys(DungeonLayout layout, int keyCount)
        {
            LockRoomDoors(layout, keyCount);
            PlaceColoredKeys(layout);
        }

        // Picks up to `keyCount` distinct rooms, shuffled with the injected seeded RNG, and locks
        // every exit leading into each of them with its own color. The count is clamped to the
        // number of rooms and of available DoorColor values, so every key is unique.
        private void LockRoomDoors(DungeonLayout layout, int keyCount)
        {
            // Rooms are shuffled with the seeded RNG, so the same seed locks the same rooms.
            List<DungeonSection> shuffled = layout.Rooms.ToList();
            for (int i = shuffled.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (shuffled[i], shuffled[j]) = (shuffled[j], shuffled[i]);
            }

            DoorColor[] colors = (DoorColor[])System.Enum.GetValues(typeof(DoorColor));
            // Example: keyCount 5 with 3 rooms and 4 colours locks 3 rooms in the first 3 colours.
            // A zero or negative count locks nothing.
            int count = System.Math.Min(keyCount, System.Math.Min(shuffled.Count, colors.Length));

            for (int i = 0; i < count; i++)
            {
                DungeonSection target = shuffled[i];
                DoorColor color = colors[i];

                // Every exit into the room is locked, including exits from other rooms, so the
                // room can only be entered with its key.
                foreach (DungeonSection section in layout.Sections.Values)
                    foreach (DungeonExit exit in section.Exits.Values)
                    {
                        if (exit.TargetSectionId != target.Id)
                            continue;

                        exit.DoorType = DoorType.Locked;
                        exit.Color = color;
                    }
            }
        }

        // Repeatedly walks `GetReachableSections` (door-traversal with locked doors blocked unless
        // their key has already been placed), finds every color whose door is currently reachable,
        // and places that color's key in a random eligible reachable hallway — one whose own doors
        // aren't locked with the same color.
        private void PlaceColoredKeys(DungeonLayout layout)
        {
            HashSet<DoorColor> placed = new HashSet<DoorColor>();
            // The loop is bounded by twice the section count, so it always ends. It also ends
            // earlier once no new locked colour is found.
            int safety = layout.Sections.Count * 2;
            while (safety-- > 0)
            {
                // Colours already placed count as keys, so doors they open make more of the floor
                // reachable on the next pass.
                List<DungeonSection> reachable = GetReachableSections(layout, placed);
                List<DoorColor> found = new List<DoorColor>();
                foreach (DungeonSection section in reachable)
                    foreach (DungeonExit exit in section.Exits.Values)
                    {
                        if (exit.DoorType != DoorType.Locked)
                            continue;
                        if (!exit.Color.HasValue)
                            continue;
                        if (placed.Contains(exit.Color.Value))
                            continue;
                        if (found.Contains(exit.Color.Value))
                            continue;
                        found.Add(exit.Color.Value);
                    }

                if (found.Count == 0)
                    break;

                foreach (DoorColor color in found)
                {
                    TryPlaceKey(color, reachable);
                    // The colour is marked placed even when TryPlaceKey finds no hallway. This
                    // lets traversal go past its door and stops it from being retried.
                    placed.Add(color);
                }
            }
        }

        // Reachable sections from the start, never crossing a hidden exit or a `Locked` door unless
        // its key's color is already in `placedColors`.
        private List<DungeonSection> GetReachableSections(DungeonLayout layout, HashSet<DoorColor> placedColors)
        {
            HashSet<string> visited = new HashSet<string>();
            Queue<string> queue = new Queue<string>();
            List<DungeonSection> result = new List<DungeonSection>();

            queue.Enqueue(layout.StartSectionId);
            visited.Add(layout.StartSectionId);

            while (queue.Count > 0)
            {
                string id = queue.Dequeue();
                DungeonSection section = layout.GetSection(id);
                if (section == null)
                    continue;
                result.Add(section);

                foreach (DungeonExit exit in section.Exits.Values)
                {
                    // Hidden exits are never crossed, so a key is never placed only behind a
                    // hidden passage.
                    if (exit.Hidden)
                        continue;
                    if (visited.Contains(exit.TargetSectionId))
                        continue;
                    bool traversable = exit.DoorType == DoorType.Open ||
                                       (exit.DoorType == DoorType.Locked && exit.Color.HasValue && placedColors.Contains(exit.Color.Value));
                    if (!traversable)
                        continue;

                    visited.Add(exit.TargetSectionId);
                    queue.Enqueue(exit.TargetSectionId);
                }
            }
            return result;
        }

        // Scans `reachable` for eligible hallways (no exit locked by this color), shuffles them, and
        // adds the color to the `KeysAvailable` of one holding the fewest keys so far.
        private bool TryPlaceKey(DoorColor color, List<DungeonSection> reachable)
        {
            List<DungeonSection> eligible = reachable
                .Where(s => s.Type == SectionType.Hallway)
                .Where(s => !s.Exits.Values.Any(e => e.DoorType == DoorType.Locked && e.Color == color))
                .ToList();
            if (eligible.Count == 0)
                return false;

            for (int i = eligible.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (eligible[i], eligible[j]) = (eligible[j], eligible[i]);
            }

            // OrderBy is a stable sort, so the shuffle decides between hallways with equal key
            // counts.
            DungeonSection target = eligible.OrderBy(s => s.KeysAvailable.Count).First();
            target.KeysAvailable.Add(color);
            return true;
        }
    }
}
