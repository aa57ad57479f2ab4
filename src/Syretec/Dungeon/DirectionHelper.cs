using System;
using UnityEngine;
using Syretec;
using Syretec.Dungeon;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Helper utilities for Direction enum.
    /// </summary>
    public static class DirectionHelper
    {
        /// <summary>
        /// Listed in the order North, South, East, West. Code that iterates this array sees that
        /// order.
        /// </summary>
        public static readonly Direction[] All = {
            Direction.North, Direction.South, Direction.East, Direction.West
        };

        /// <summary>
        /// Any value other than the four cardinals is returned unchanged.
        /// </summary>
        public static Direction Opposite(Direction dir)
        {
            switch (dir)
            {
                case Direction.North: return Direction.South;
                case Direction.South: return Direction.North;
                case Direction.East:  return Direction.West;
                case Direction.West:  return Direction.East;
                default: return dir;
            }
        }

        /// <summary>
        /// Convert direction to (dx, dy) offset. North = +y, East = +x.
        /// </summary>
        public static (int dx, int dy) ToOffset(Direction dir)
        {
            // Any value other than the four cardinals maps to (0, 0).
            switch (dir)
            {
                case Direction.North: return (0, 1);
                case Direction.South: return (0, -1);
                case Direction.East:  return (1, 0);
                case Direction.West:  return (-1, 0);
                default: return (0, 0);
            }
        }

        /// <summary>
        /// Convert (dx, dy) offset to a Direction. Returns the direction for unit cardinal offsets.
        /// </summary>
        public static Direction FromOffset(int dx, int dy)
        {
            // Only exact unit offsets are accepted. For example, (2, 0), (1, 1) and (0, 0) all
            // throw.
            if (dx == 0 && dy == 1) return Direction.North;
            if (dx == 0 && dy == -1) return Direction.South;
            if (dx == 1 && dy == 0) return Direction.East;
            if (dx == -1 && dy == 0) return Direction.West;
            throw new ArgumentException($"({dx},{dy}) is not a unit cardinal offset");
        }

        /// <summary>
        /// Get the two perpendicular directions for a given direction.
        /// </summary>
        public static Direction[] Perpendicular(Direction dir)
        {
            // Returns a new array each call: East then West for a vertical direction, North then
            // South otherwise.
            if (dir == Direction.North || dir == Direction.South)
                return new[] { Direction.East, Direction.West };
            return new[] { Direction.North, Direction.South };
        }

        // --- Relative-to-facing naming ---
        // These helpers re-express an exit's grid direction relative to the
        // direction currently faced.

        /// <summary>
        /// The localization key fragment -- "forward", "back", "left" or "right"
        /// -- for where <paramref name="exit"/> lies from the view of someone
        /// currently facing <paramref name="facing"/>.
        /// </summary>
        public static string RelativeLabelKey(Direction exit, Direction facing)
        {
            // Forward and back are resolved first, so the switch below only ever sees the two
            // perpendicular exits.
            if (exit == facing) return "forward";
            if (exit == Opposite(facing)) return "back";

            switch (facing)
            {
                // With North = +y and East = +x, east lies to the right when facing north. Each
                // case below flips this accordingly; for example, facing East puts a North exit on
                // the left.
                case Direction.North:
                    return exit == Direction.East ? "right" : "left";
                case Direction.South:
                    return exit == Direction.East ? "left" : "right";
                case Direction.East:
                    return exit == Direction.North ? "left" : "right";
                case Direction.West:
                    return exit == Direction.North ? "right" : "left";
                default:
                    // An unrecognised facing falls back to "forward".
                    return "forward";
            }
        }

        /// <summary>
        /// Localized, camera-relative name for <paramref name="exit"/> as seen
        /// facing <paramref name="facing"/>.
        /// </summary>
        public static string RelativeLabel(Direction exit, Direction facing)
        {
            string key = RelativeLabelKey(exit, facing);
            // For example, the key becomes "labyrinth.direction.left".
            return Localization.T($"labyrinth.direction.{key}");
        }
    }
}
