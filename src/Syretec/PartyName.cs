namespace Syretec
{
    /// <summary>
    /// The single source of truth for the party's name.
    ///
    /// One player names the whole party, so the name belongs to the run rather
    /// than a single character. <see cref="From"/> normalises a raw answer (trim,
    /// clip, fall back to a default) so no call site has to.
    /// </summary>
    /// <remarks>
    /// Kept a plain Unity-free class so the logic can be covered by unit tests,
    /// and clips through the shared <see cref="StringExtensions.ClipAt"/>.
    /// </remarks>
    public static class PartyName
    {
        /// <param name="answer">The raw LLM answer. May be null or unusable.</param>
        /// <param name="fallback">Returned when there is no usable name.</param>
        public static string From(string answer, string fallback)
        {
            // Trims, clips to 20 characters, then trims again so a clip landing on a space leaves
            // no trailing whitespace. A null or all-whitespace answer becomes the fallback.
            var trimmed = answer?.Trim().ClipAt(20).TrimEnd();
            return string.IsNullOrEmpty(trimmed) ? fallback : trimmed;
        }
    }
}
