/// <summary>
/// Fixed spans fed to <see cref="GridDeterministicSelection.Index"/> alongside a per-use salt
/// string, so a deterministic pick keeps its range wherever it is made.
/// </summary>
public static class HashSalt
{
    /// <summary>
    /// Steps of a loose prop's yaw jitter: 13 half-degree steps, -3° to +3° once centred on 6.
    /// </summary>
    public const int PaperPropYaw = 13;
}
