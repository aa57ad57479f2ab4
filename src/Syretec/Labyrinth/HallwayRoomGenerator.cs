/*
 * Result holders for hallway room generation: a room's data plus, for each door, its direction,
 * type, optional colour and the section it leads to. Constructors set every value once, and the
 * properties are get-only.
 */
using System.Collections.Generic;

namespace Syretec.Labyrinth
{
    public class DoorVisualDescriptor
    {
        public Dungeon.Direction Direction { get; }
        public Dungeon.DoorType DoorType { get; }
        /// <summary>
        /// Nullable, so a door can be described without any colour.
        /// </summary>
        public Dungeon.DoorColor? Color { get; }
        public string TargetSectionId { get; }

        public DoorVisualDescriptor(Dungeon.Direction direction, Dungeon.DoorType doorType,
            Dungeon.DoorColor? color, string targetSectionId)
        {
            Direction = direction;
            DoorType = doorType;
            Color = color;
            TargetSectionId = targetSectionId;
        }
    }

    public class HallwayRoomResult
    {
        public RoomData RoomData { get; }
        public List<DoorVisualDescriptor> DoorVisuals { get; }

        public HallwayRoomResult(RoomData roomData, List<DoorVisualDescriptor> doorVisuals)
        {
            RoomData = roomData;
            DoorVisuals = doorVisuals;
        }
    }
}
