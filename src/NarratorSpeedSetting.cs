/// <summary>
/// Five narrator speeds, ordered from slowest to fastest, with Default in the middle.
/// </summary>
public enum NarratorSpeedSetting
{
    Slowest,
    Slow,
    Default,
    Fast,
    Fastest
}
