/// <summary>
/// Voice gender, with Unknown as the enum's zero default.
/// </summary>
public enum InworldVoiceGender
{
    Unknown,
    Male,
    Female
}
