/*
 * Describes one exit of a section: direction and target section id are fixed at construction,
 * while door type, optional color and hidden flag stay writable.
 */
using Syretec;
using Syretec.Dungeon;
using Newtonsoft.Json;

namespace Syretec.Dungeon
{
    /// <summary>
    /// An exit from a section in a specific direction.
    /// </summary>
    public class DungeonExit
    {
        public Direction Direction { get; }
        public string TargetSectionId { get; }
        public DoorType DoorType { get; set; }
        public DoorColor? Color { get; set; }
        public bool Hidden { get; set; }

        [JsonConstructor]
        public DungeonExit(Direction direction, string targetSectionId, DoorType doorType = DoorType.Open)
        {
            Direction = direction;
            TargetSectionId = targetSectionId;
            DoorType = doorType;
        }

        /// <summary>
        /// True only for open doors; Hidden plays no part.
        /// </summary>
        [JsonIgnore] public bool IsPassable => DoorType == DoorType.Open;
    }
}
