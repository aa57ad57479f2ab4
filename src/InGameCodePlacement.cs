/// <summary>Where the joined room's code sits.</summary>
public enum InGameCodePlacement
{
    /// <summary>
    /// TopRight is 0, the enum default.
    /// </summary>
    TopRight,
    BottomCenter
}
