/*
 * Turns a card's description segments into one plain string. RenderPlain starts from the authored
 * sentence when that sentence stands in for the segments. It then appends each remaining segment's
 * translated template, with its {{name}} placeholders filled through ResolveParam, and joins the
 * pieces with the separator. NoteText translates a face line's note separately, and WithoutMarks
 * and Escape post-process finished text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Data;

namespace Syretec.VoteCombat.UI
{
    /// <summary>Plain-text rendering of a vote card's description segments: {{param}}
    /// placeholders resolved, translation applied, and the dmg/gold marks removable.</summary>
    public static class VoteCardDescriptionRenderer
    {
        public const string JoinSeparator = " · ";
        public const string DamageMark = "dmg";
        public const string GoldMark = "gold";

        // A literal "<" that rich text will not read as a tag.
        public const string LiteralLessThan = "<noparse><</noparse>";

        /// <summary>The translated note of a face line, or null when it has none.</summary>
        public static string NoteText(IVoteCombatText text, VoteCardFaceLine line)
        {
            // No line or no note key yields null rather than an empty string. A missing note value
            // is treated as empty.
            if (line == null || string.IsNullOrEmpty(line.NoteKey)) return null;
            var resolved = line.NoteValue ?? string.Empty;
            // For the per-blocker-stat note, the value becomes a stat name only when it parses as
            // a CharacterStat, otherwise it stays raw. For the new-name note, the value is itself
            // a key to format.
            if (line.NoteKey == "voteCombat.face.note.perBlockerStat"
                && Enum.TryParse(resolved, out CharacterStat noteStat))
                resolved = text.StatName(noteStat);
            else if (line.NoteKey == "voteCombat.face.note.newName")
                resolved = text.Format(resolved);
            // A boss's cap is printed as 15.
            else if (line.NoteKey == "voteCombat.face.note.maxRollBoss")
                return text.Format(line.NoteKey,
                    ("value", resolved), ("amount", 15));
            // Every other note key gets only the value parameter.
            return text.Format(line.NoteKey, ("value", resolved));
        }

        public static string RenderPlain(IReadOnlyList<DescriptionSegment> segments, CombatSide side, IVoteCombatText text,
            string authoredText = null)
        {
            if (segments == null || segments.Count == 0 || text == null) return string.Empty;
            // When the authored sentence stands in, the builder starts with it, and only chrome
            // segments are appended after it.
            var standsIn = VoteCardAuthoredText.StandsIn(authoredText, segments);

            var builder = new StringBuilder(standsIn ? RenderAuthoredPlain(authoredText, segments, text) : string.Empty);
            foreach (var segment in segments)
            {
                if (segment == null) continue;
                // The authored sentence stands in for every segment but the chrome ones.
                if (standsIn && !VoteCardDescriptionKeys.IsChrome(segment.UiKey)) continue;
                var rendered = RenderSegmentPlain(segment, text);
                // Empty renders are skipped, and the separator goes only between non-empty pieces,
                // so A, empty, B gives "A · B".
                if (rendered.Length == 0) continue;
                if (builder.Length > 0) builder.Append(JoinSeparator);
                builder.Append(rendered);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Removes [dmg], [/dmg], [gold] and [/gold] anywhere in the text and leaves the enclosed
        /// words in place.
        /// </summary>
        public static string WithoutMarks(string plain)
            => string.IsNullOrEmpty(plain) ? string.Empty : Mark.Replace(plain, string.Empty);

        /// <summary>The authored sentence in plain text: its {{params}} resolved against the
        /// segments, its words left exactly as authored (marks still inline).</summary>
        public static string RenderAuthoredPlain(string authoredText, IReadOnlyList<DescriptionSegment> segments,
            IVoteCombatText text)
        {
            if (string.IsNullOrEmpty(authoredText) || text == null) return string.Empty;
            var builder = new StringBuilder();
            // Token parts are resolved by their parameter name, and literal parts are copied as
            // authored.
            foreach (var part in VoteCardAuthoredText.Parts(authoredText, segments))
                builder.Append(part.IsToken ? ResolveParam(part.Param, part.Value, text) : part.Text);
            return builder.ToString();
        }

        public static string RenderSegmentPlain(DescriptionSegment segment, IVoteCombatText text)
        {
            if (segment == null || text == null) return string.Empty;
            // When the lookup returns null, the raw UiKey itself is used as the template.
            var template = text.Template(segment.UiKey) ?? segment.UiKey ?? string.Empty;
            // Each {{name}} is replaced by its resolved value. For example, "Deal {{amount}}" with
            // amount 5 gives "Deal 5", while a missing amount leaves "{{amount}}" in place.
            return Placeholder.Replace(template, match =>
            {
                var name = match.Groups[1].Value;
                // A parameter with no value leaves the placeholder standing.
                var value = segment.Param(name);
                return value == null ? match.Value : ResolveParam(name, value, text);
            });
        }

        /// <summary>
        /// RenderPlain does not call this. It wraps each "&lt;" so that "a&lt;b" becomes
        /// "a&lt;noparse&gt;&lt;&lt;/noparse&gt;b", and other characters pass through.
        /// </summary>
        public static string Escape(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Only "<" is escaped.
            if (value.IndexOf('<') < 0) return value;
            return value.Replace("<", LiteralLessThan);
        }

        /// <summary>
        /// Target and newName values are keys that get formatted. A stat value is translated only
        /// if it parses as a CharacterStat. Status, character and action go through their own
        /// lookups, and unknown names return the value raw.
        /// </summary>
        public static string ResolveParam(string name, string value, IVoteCombatText text)
        {
            if (value == null) return string.Empty;
            switch (name)
            {
                case "target":
                case "newName":
                    return text.Format(value);
                case "stat":
                    return Enum.TryParse(value, out CharacterStat stat) ? text.StatName(stat) : value;
                case "status":
                    return text.StatusName(value);
                case "character":
                    return text.CharacterName(value);
                case "action":
                    return text.ActionName(value);
                default:
                    return value;
            }
        }

        /// <summary>
        /// The \w+ group accepts only letters, digits and underscores, so a name containing a dash
        /// or space is not treated as a placeholder.
        /// </summary>
        private static readonly Regex Placeholder = new Regex(@"\{\{(\w+)\}\}", RegexOptions.CultureInvariant);
        // The damage/gold marks, opening or closing.
        private static readonly Regex Mark = new Regex(@"\[/?(?:dmg|gold)\]", RegexOptions.CultureInvariant);
    }
}
