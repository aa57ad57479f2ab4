namespace Syretec
{
    /// <summary>
    /// Where a validation problem was found and why it matters.
    /// </summary>
    /// <remarks>
    /// A tool must be able to present errors, decide the quest is unsafe and refuse
    /// to write it, while still showing benign warnings, without parsing message text.
    /// </remarks>
    public sealed class QuestValidationIssue
    {
        public QuestValidationCode Code;

        /// <summary>Dotted location, for example <c>scenes[0].enemies[1].id</c>.</summary>
        public string Path;

        /// <summary>
        /// Message is the text for people to read. Tools should branch on Code instead.
        /// </summary>
        public CreatorMessage Message;

        public QuestValidationIssue(QuestValidationCode code, string path, CreatorMessage message)
        {
            Code = code;
            Path = path;
            Message = message;
        }

        public override string ToString() => $"{Code} at '{Path}': {Message}";
    }
}
