using System;

namespace Syretec
{
    /// <summary>
    /// Audience answer cards live in the same namespace as participant answer ids;
    /// the prefix marks them as audience cards.
    /// </summary>
    public static class AudienceAnswerIds
    {
        public const string Prefix = "aud_";

        public static string ForKey(string audienceKey)
        {
            return string.IsNullOrEmpty(audienceKey) ? null : Prefix + audienceKey;
        }

        public static bool IsAudienceId(string answerId)
        {
            // The bare prefix with nothing after it isn't an audience id; "aud_" alone returns
            // false.
            return !string.IsNullOrEmpty(answerId) && answerId.Length > Prefix.Length &&
                   answerId.StartsWith(Prefix, StringComparison.Ordinal);
        }

        public static bool IsAudienceAnswer(Answer answer)
        {
            return answer != null && IsAudienceId(answer.Id);
        }
    }
}
