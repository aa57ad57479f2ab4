using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Syretec.VoteCombat.Data
{
    /// <summary>
    /// One piece of an authored line: either verbatim words, or a {{param}} token with the concrete number it renders as.
    /// </summary>
    public sealed class VoteCardAuthoredPart
    {
        private VoteCardAuthoredPart(string text, string param, string value)
        {
            Text = text;
            Param = param;
            Value = value;
        }

        /// <summary>A span of the authored line with no token in it (carried verbatim).</summary>
        public static VoteCardAuthoredPart Words(string text) => new VoteCardAuthoredPart(text, null, null);

        /// <summary>A {{param}} token the generator knows, carrying the concrete number it renders as.</summary>
        public static VoteCardAuthoredPart Token(string param, string value) =>
            new VoteCardAuthoredPart(null, param, value);

        /// <summary>The verbatim words, or null on a token piece.</summary>
        public string Text { get; }

        /// <summary>The authored param name, or null on a words piece.</summary>
        public string Param { get; }

        /// <summary>The concrete number rendered for <see cref="Param"/>, or null on a words piece.</summary>
        public string Value { get; }

        /// <summary>
        /// A token piece always has a non-null Param, and a words piece never does, so this check
        /// tells them apart.
        /// </summary>
        public bool IsToken => Param != null;
    }

    /// <summary>
    /// The vote card's authored text, read against the description segments that carry its {{param}} values.
    /// </summary>
    public static class VoteCardAuthoredText
    {
        /// <summary>
        /// Matches {{name}} where the name is word characters only; group 1 holds the bare name.
        /// </summary>
        private static readonly Regex Token = new Regex(@"\{\{(\w+)\}\}", RegexOptions.CultureInvariant);

        /// <summary>
        /// Whether the authored line can stand in for the card's description: it is not empty and none of the segments is a boss-form naming.
        /// </summary>
        public static bool StandsIn(string authored, IReadOnlyList<DescriptionSegment> segments)
        {
            if (string.IsNullOrEmpty(authored)) return false;
            // With no segments there can be no boss-form naming, so the authored line stands in.
            if (segments == null) return true;
            foreach (var segment in segments)
                if (segment != null && VoteCardDescriptionKeys.IsBossForm(segment.UiKey)) return false;
            return true;
        }

        /// <summary>
        /// The authored line as pieces: each {{token}} whose param a segment carries comes back as a <see cref="VoteCardAuthoredPart.Token"/> with its concrete number, and the words between and around them as <see cref="VoteCardAuthoredPart.Words"/>. A token no segment carries stays part of the surrounding words.
        /// </summary>
        public static IReadOnlyList<VoteCardAuthoredPart> Parts(string authored, IReadOnlyList<DescriptionSegment> segments)
        {
            var parts = new List<VoteCardAuthoredPart>();
            if (string.IsNullOrEmpty(authored)) return parts;
            int cursor = 0;
            foreach (Match match in Token.Matches(authored))
            {
                string param = match.Groups[1].Value;
                string value = ValueOf(param, segments);
                // The cursor stays put, so the skipped token remains inside the next words span,
                // braces and all.
                if (value == null) continue;            // unknown to the generator: stays words
                // Back-to-back tokens add no empty words piece between them.
                if (match.Index > cursor)
                    parts.Add(VoteCardAuthoredPart.Words(authored.Substring(cursor, match.Index - cursor)));
                parts.Add(VoteCardAuthoredPart.Token(param, value));
                cursor = match.Index + match.Length;
            }
            // Example: "Deal {{dmg}} now" with dmg=5 gives Words "Deal ", Token dmg/5, Words "
            // now".
            if (cursor < authored.Length)
                parts.Add(VoteCardAuthoredPart.Words(authored.Substring(cursor)));
            return parts;
        }

        /// <summary>
        /// The first segment, in list order, that carries the param wins; null segments are
        /// skipped.
        /// </summary>
        private static string ValueOf(string name, IReadOnlyList<DescriptionSegment> segments)
        {
            if (segments == null) return null;
            foreach (var segment in segments)
            {
                string value = segment?.Param(name);
                if (value != null) return value;
            }
            return null;
        }
    }
}
