using System.Collections.Generic;

/// <summary>
/// The seal drop carried by the bearer creature of a generated room.
///
/// Arming adds the seal as an extra drop on the bearer and makes sure a hidden pickup object
/// for it exists in the room. Once the current section's seal has been granted, <see cref="Apply"/>
/// revokes the drop and the pickup instead of arming them, so the seal is handed out once per
/// <see cref="RoaringSealLedger"/> section.
/// </summary>
public static class CustomEnemySealDrop
{
    /// <summary>Stable id of the seal's pickup object AND of its drop entry on the bearer.</summary>
    public const string SealPickupId = "custom_enemy_seal";

    /// <summary>Shared pile prefab the seal materializes as.</summary>
    public const string SealPickupPrefab = "Shared/ItemPile";

    /// <summary>The creature that carries the seal drop.</summary>
    public const string BearerCreatureId = "custom_enemy_creature_0";

    /// <summary>
    /// The drop list for a given creature: the seal drop for the bearer, or <c>null</c> for every
    /// other creature.
    /// </summary>
    public static List<RoomObjectDrop> DropsFor(string creatureId)
    {
        // Only the bearer gets a list; every other creature gets null, not an empty list, so
        // callers must treat null as "no drops".
        if (creatureId != BearerCreatureId) return null;
        // A fresh drop per call, so no two creatures or rooms share one mutable entry.
        return new List<RoomObjectDrop> { NewSealDrop() };
    }

    /// <summary>
    /// Arms, or revokes, the seal for the section the scripting context is standing in, so a
    /// room's seal presence is decided in one place.
    /// </summary>
    public static void Apply(RoomData roomData, GridExplorationContext context)
    {
        if (roomData == null) return;
        // Arm and Revoke both touch the objects list, so it is created here rather than checked in
        // each.
        roomData.objects ??= new List<RoomObject>();

        // Exactly one of the two runs, so calling Apply again for the same section leaves the same
        // shape.
        if (IsSealClaimed(roomData, context)) Revoke(roomData);
        else Arm(roomData);
    }

    /// <summary>
    /// Whether the section the scripting context is standing in has already granted its seal.
    /// Without skill-check memory the seal reports unclaimed.
    /// </summary>
    public static bool IsSealClaimed(RoomData roomData, GridExplorationContext context)
    {
        // Any missing link in the chain yields null memory, which reads as unclaimed and so arms
        // the seal.
        GridSkillCheckMemory memory = context?.Game?.SkillCheckMemory;
        return memory != null && RoaringSealLedger.IsGranted(memory, SectionId(roomData, context));
    }

    /// <summary>
    /// The section a context stands in: the DLC game manager's current section, falling back to
    /// the room's own id.
    /// </summary>
    static string SectionId(RoomData roomData, GridExplorationContext context)
    {
        // With no context or no current section, the room id stands in as the section key.
        return context?.Game?.DlcGameManager?.CurrentSectionId ?? roomData?.roomId;
    }

    static void Arm(RoomData roomData)
    {
        // The pickup is ensured before the bearer lookup, so a room without a bearer still gets
        // the hidden pickup.
        EnsurePickupAuthoring(roomData);
        RoomObject bearer = roomData.GetObject(BearerCreatureId);
        if (bearer == null) return; // no bearer in this room — nothing to point the seal at

        bearer.drops ??= new List<RoomObjectDrop>();
        // Matching on the id keeps repeated arming from stacking duplicate seal drops.
        if (!bearer.drops.Exists(d => d?.id == SealPickupId)) bearer.drops.Add(NewSealDrop());
    }

    /// <summary>
    /// The claimed-section shape: the seal drop is removed from the bearer and the seal's pickup
    /// object is removed from the room.
    /// </summary>
    static void Revoke(RoomData roomData)
    {
        // A missing bearer or a null drop list is skipped without error.
        roomData.GetObject(BearerCreatureId)?.drops?
            .RemoveAll(d => d?.id == SealPickupId);
        // Every object with the seal id goes, including any duplicates.
        roomData.objects.RemoveAll(o => o?.id == SealPickupId);
    }

    /// <summary>
    /// Adds the seal's hidden pickup object, holding one seal item, at the bearer's position (or a
    /// placeholder tile when there is no bearer). An existing pickup is kept as it is.
    /// </summary>
    static void EnsurePickupAuthoring(RoomData roomData)
    {
        RoomObject pickup = roomData.GetObject(SealPickupId);
        // An existing pickup keeps its position and contents, even if the bearer has since moved.
        if (pickup != null) return;

        // The position array is the bearer's own instance, not a copy, when the bearer exists.
        int[] pos = roomData.GetObject(BearerCreatureId)?.pos ?? PlaceholderPos(roomData);
        roomData.objects.Add(new RoomObject
        {
            id = SealPickupId,
            type = "pickup",
            prefab = SealPickupPrefab,
            hidden = true,
            pos = pos,
            items = new List<Syretec.ItemEntry> { new Syretec.ItemEntry { itemKey = "RoaringSeal", qty = 1 } },
            actions = new List<RoomObjectAction>
            {
                new RoomObjectAction { id = "pickup", focus = false }
            },
        });
    }

    /// <summary>The crate layout's origin tile, or the zero tile for a grid-less room.</summary>
    static int[] PlaceholderPos(RoomData roomData)
    {
        // A new int[2] is (0, 0).
        if (roomData.grid == null) return new int[2];
        (int x, int y) = CustomEnemyCrateLayout.Origin(roomData);
        return new[] { x, y };
    }

    static RoomObjectDrop NewSealDrop()
    {
        return new RoomObjectDrop
        {
            id = SealPickupId,
            type = "pickup",
            prefab = SealPickupPrefab,
        };
    }
}
