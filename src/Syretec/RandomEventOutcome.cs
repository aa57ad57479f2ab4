/*
 * Holds a resolved roll with its message and text, and builds Prompt as the first message's
 * narrative, a blank line, then Text, or Text alone when there is no narrative.
 */
namespace Syretec
{
    public sealed class RandomEventOutcome
    {
        public RandomEventRoll Roll { get; }
        public AIChatMessage Message { get; }
        public string Text { get; }
        public bool IsSpoken { get; }
        public string Prompt { get; }

        /// <summary>
        /// firstMessage feeds only Prompt and is not stored.
        /// </summary>
        public RandomEventOutcome(RandomEventRoll roll, AIChatMessage firstMessage, AIChatMessage message, string text, bool isSpoken)
        {
            Roll = roll;
            Message = message;
            Text = text ?? "";
            IsSpoken = isSpoken;
            string narrative = firstMessage?.narrative ?? "";
            Prompt = string.IsNullOrEmpty(narrative) ? Text : narrative + "\n\n" + Text;
        }
    }
}
