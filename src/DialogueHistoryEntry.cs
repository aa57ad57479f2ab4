/// <summary>
/// One dialogue history message: a role string and its text content.
/// </summary>
public class DialogueHistoryEntry
{
    public string role;
    public string content;
}
