using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Syretec.Tts.Supertonic
{
    // How a message is divided into inference units.
    //
    // Whole sends the message as one unit as long as it fits in maxChars; longer messages
    // fall back to Sentence.
    //
    // Sentence splits on sentence-terminator punctuation only. Long clauses joined by commas
    // stay in one unit.
    public static class SupertonicTextChunker
    {
        public enum Mode
        {
            Whole,
            Sentence
        }

        // Latin end marks split only when followed by whitespace and not after a common
        // abbreviation or a single capital initial, so decimals, versions and unspaced
        // initial-pairs are untouched. CJK end marks split without any whitespace, unless
        // another end mark or a closing bracket/quote follows.
        private const string SentenceBoundary =
            @"(?<!Mr\.|Mrs\.|Ms\.|Dr\.|Prof\.|Sr\.|Jr\.|Ph\.D\.|etc\.|e\.g\.|i\.e\.|vs\.|Inc\.|Ltd\.|Co\.|Corp\.|St\.|Ave\.|Blvd\.)" +
            @"(?<!\b[A-Z]\.)" +
            @"(?<=[.!?\u2026])\s+" +
            @"|(?<=[\u3002\uFF01\uFF1F\uFF61])" +
            @"(?![\u3002\uFF01\uFF1F\uFF61\u300D\u300F\uFF09\u201D\u2019])" +
            @"\s*";

        /// <summary>
        /// Compiled once and shared by every call.
        /// </summary>
        static readonly Regex SentenceBoundaryRegex = new Regex(
            SentenceBoundary,
            RegexOptions.Compiled);

        /// <summary>
        /// maxChars applies only in Whole mode; Sentence mode never splits or merges by length.
        /// Null or blank text gives an empty list.
        /// </summary>
        public static List<string> Split(string text, Mode mode, int maxChars = 300)
        {
            List<string> parts = new List<string>();
            string trimmed = (text ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                return parts;
            }

            // Whole keeps the text as a single unit when it is short enough; otherwise it is
            // split like Sentence.
            if (mode == Mode.Whole)
            {
                if (trimmed.Length <= maxChars)
                {
                    parts.Add(trimmed);
                    return parts;
                }
                mode = Mode.Sentence;
            }

            // Sentence mode: one unit per sentence. A sentence longer than maxChars stays in
            // one unit.
            string[] bits = SentenceBoundaryRegex.Split(trimmed);
            // The boundary consumes only the whitespace after an end mark, so punctuation stays
            // with its sentence: "Dr. Lee left. Rain fell." gives "Dr. Lee left." and "Rain
            // fell.". Empty pieces, such as one after a final CJK mark, are dropped.
            for (int i = 0; i < bits.Length; i++)
            {
                string unit = bits[i].Trim();
                if (unit.Length > 0)
                {
                    parts.Add(unit);
                }
            }
            return parts;
        }
    }
}
