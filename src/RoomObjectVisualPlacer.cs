/*
 * Works out where and how a room object's visual sits in world space. Resolve reads the footprint,
 * defaulting each missing axis to 1, and uses door placement for doors with a facing and object
 * placement otherwise. It turns the facing into a rotation, adds a small yaw for listed loose-prop
 * prefabs when a room is given, and returns everything in RoomObjectVisual with a name built from
 * the object id.
 */
using UnityEngine;

public readonly struct RoomObjectVisual
{
    public readonly int SizeX;
    public readonly int SizeY;
    public readonly Vector3 Position;
    public readonly Quaternion Rotation;
    public readonly string Name;

    public RoomObjectVisual(int sizeX, int sizeY, Vector3 position, Quaternion rotation, string name)
    {
        SizeX = sizeX;
        SizeY = sizeY;
        Position = position;
        Rotation = rotation;
        Name = name;
    }
}

public static class RoomObjectVisualPlacer
{
    private const int LoosePropYawSteps = 6;

    private static readonly System.Collections.Generic.HashSet<string> LoosePropPrefabs =
        new System.Collections.Generic.HashSet<string>
        {
            "Shared/Barrel", "Shared/Crate", "Shared/Chest", "Shared/CrateDark", "Shared/CrateSmall",
            "Shared/CrateDarkSmall",
        };

    public static RoomObjectVisual Resolve(RoomObject obj, GridCoordinateConverter coordinates, RoomData room = null)
    {
        // A size of [2] gives 2 by 1; a null size gives 1 by 1. pos is indexed without checks, so
        // it must hold at least two values.
        int sx = obj.size != null && obj.size.Length >= 1 ? obj.size[0] : 1;
        int sy = obj.size != null && obj.size.Length >= 2 ? obj.size[1] : 1;

        Vector3 position = obj.type == "door" && !string.IsNullOrEmpty(obj.facing)
            ? coordinates.GridToWorldDoor(obj.pos[0], obj.pos[1], sx, sy, obj.facing)
            : coordinates.GridToWorldObject(obj.pos[0], obj.pos[1], sx, sy);

        Quaternion rotation = string.IsNullOrEmpty(obj.facing)
            ? Quaternion.identity
            : GridCoordinateConverter.FacingToRotation(obj.facing);

        // Loose solo props (barrels, crates, chests) get a deterministic per-placement
        // yaw so a row of them doesn't read as cloned copies. Doors are excluded —
        // their facing must stay exact for the wall slot to line up.
        if (room != null && obj.type != "door" && obj.prefab != null
            && LoosePropPrefabs.Contains(obj.prefab))
        {
            // The chosen index is shifted by 6 and halved, so an index of 10 gives (10 - 6) * 0.5
            // = 2 degrees.
            float yaw = (GridDeterministicSelection.Index(HashSalt.PaperPropYaw,
                    room.roomId, obj.id, "paperPropYaw") - 6) * 0.5f;
            // Multiplying on the left adds the yaw about the world up axis on top of any facing
            // rotation.
            rotation = Quaternion.Euler(0f, yaw, 0f) * rotation;
        }

        return new RoomObjectVisual(sx, sy, position, rotation, "GridObj_" + obj.id);
    }
}
