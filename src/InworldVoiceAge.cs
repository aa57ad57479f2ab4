/// <summary>
/// Voice age bands, with Unknown first as the zero default.
/// </summary>
public enum InworldVoiceAge
{
    Unknown,
    Young,
    MiddleAged,
    Elderly
}
