using System;
using System.Collections.Generic;

namespace Syretec
{
    /// <summary>
    /// Drawing helpers shared between `IDrawingCommunicator` implementors and their callers.
    /// </summary>
    public static class AnswerDrawings
    {
        /// <summary>
        /// The distinct drawing URLs across a set of answers (hidden answers included).
        /// </summary>
        public static HashSet<string> Urls(IEnumerable<Answer> answers)
        {
            // Ordinal comparison means URLs differing only in case count as separate drawings.
            var urls = new HashSet<string>(StringComparer.Ordinal);
            if (answers == null)
            {
                return urls;
            }
            foreach (var answer in answers)
            {
                // URLs are added untrimmed, unlike PreloadDrawings, which trims them before
                // deduplicating.
                if (answer != null && answer.ContainsDrawing && !string.IsNullOrWhiteSpace(answer.DrawingUrl))
                {
                    urls.Add(answer.DrawingUrl);
                }
            }
            return urls;
        }

        /// <summary>
        /// Fire-and-forget prefetch for the answers' drawings (rendering happens later, per message).
        /// </summary>
        public static void PrefetchDrawings(this IDrawingCommunicator drawings, IEnumerable<Answer> answers)
        {
            // This is an extension method, so it may be called on a null receiver; that case is a
            // no-op.
            if (drawings == null)
            {
                return;
            }
            // Deduplicating first means each distinct URL is prefetched only once per call.
            foreach (var url in Urls(answers))
            {
                drawings.PrefetchDrawing(url);
            }
        }
    }
}
