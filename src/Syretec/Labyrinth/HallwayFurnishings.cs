using System.Collections.Generic;

namespace Syretec.Labyrinth
{
    /// <summary>
    /// A solid furnishing, with the optional loot authoring hidden behind it.
    /// </summary>
    public sealed class FurnishedBlocker
    {
        public FurnishedBlocker(RoomObject blocker, RoomObject hiddenLootAuthoring = null)
        {
            Blocker = blocker;
            HiddenLootAuthoring = hiddenLootAuthoring;
        }

        public RoomObject Blocker { get; }
        public RoomObject HiddenLootAuthoring { get; }
    }

    /// <summary>
    /// Furnishing objects added to a hallway.
    /// </summary>
    public sealed class HallwayFurnishings
    {
        /// <summary>
        /// Walkable furnishings with author-chosen positions.
        /// </summary>
        public List<RoomObject> WalkableObjects { get; } = new List<RoomObject>();

        /// <summary>
        /// Solid objects with authored positions.
        /// </summary>
        public List<FurnishedBlocker> BlockingObjects { get; } = new List<FurnishedBlocker>();

        /// <summary>
        /// Hazard objects placed at authored positions.
        /// </summary>
        public List<RoomObject> HazardObjects { get; } = new List<RoomObject>();
    }
}
