/// <summary>
/// Voice use-case categories; the zero default is Companions, the first member.
/// </summary>
public enum InworldVoiceCategory
{
    Companions,
    DeveloperAssistants,
    EducationTraining,
    Enterprise,
    Healthcare,
    InteractiveMedia
}
