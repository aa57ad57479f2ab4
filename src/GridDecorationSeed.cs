/// <summary>
/// Salts decoration placement with a seed independent of gameplay randomness. While
/// Current is 0 the salt equals the plain room id.
/// </summary>
public static class GridDecorationSeed
{
    public static int Current { get; set; }

    /// <summary>Selection key for a room's decorations: roomId plus the seed when set.</summary>
    public static string Salt(string roomId)
    {
        // Seed 5 on room "r1" gives "r1#5"; any nonzero seed, negative included, changes every
        // pick in the room.
        return Current != 0 ? $"{roomId}#{Current}" : roomId;
    }
}
