/*
 * Builds TextMesh Pro rich text for a vote card face and collects a glyph record for each icon or
 * arrow it places. Render picks a path by layout. The three compact layouts write only the first
 * line, as an icon plus number. Every other layout walks all lines, writing each as a verb
 * template, a chip or a primary chip, joined by a separator or a newline, and each line may be
 * followed by a scope-and-note caption. Writer owns the output builder, the glyph list and two
 * flags that track an open `<nobr>` group across calls, so its methods must run in text order.
 * Glyphs go into the text as invisible link placeholders whose ids follow their index in the glyph
 * list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Data;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// Turns a <c>VoteCardFace</c> into TextMesh Pro rich text. It resolves nothing itself; callers
    /// supply the display text (<see cref="IVoteCombatText"/>) and the colours (<see cref="VoteCombatInkPalette"/>).
    /// </summary>
    public static class VoteCardFaceRenderer
    {
        /// <summary>
        /// The floor for the number size: Render raises a smaller requested size to this, so 170
        /// becomes 180.
        /// </summary>
        public const int MinNumberSizePercent = 180;
        public const int DefaultNumberSizePercent = 190;
        public const int DefaultSecondarySizePercent = 82;
        public const float LeadingIconEm = 1.2f;
        public const float RailIconEm = 1.55f;
        public const float InlineIconEm = 0.78f;
        public const float ArrowEm = 0.9f;
        /// <summary>
        /// Joins lines in the Joined and chip layouts, and comes before a same-line caption that
        /// has no arrow.
        /// </summary>
        public const string Separator = "<space=0.28em>· ";
        /// <summary>
        /// How many characters of a following word an open nowrap group can absorb. CjkHoldLength
        /// applies instead when that word starts with a CJK character.
        /// </summary>
        public const int UnbreakableRunLength = 12;
        public const string NumberPad = "<space=0.08em>";
        /// <summary>
        /// Glyph link ids are this prefix plus the glyph's index: "vcg0", "vcg1" and so on.
        /// </summary>
        public const string GlyphLinkPrefix = "vcg";
        public const int ChipNumberSizePercent = 140;
        public const int CjkClauseLength = 6;
        public const int CjkHoldLength = 4;
        /// <summary>
        /// Written before a short CJK clause's nowrap shell, so the line can still break just
        /// before the clause.
        /// </summary>
        const string ZeroWidthSpace = "\u200B";

        /// <summary>
        /// Returns the shared Empty result for a null face, a face with no lines, or null text. A
        /// null palette falls back to the default, and the secondary size is clamped to at least 1
        /// percent.
        /// </summary>
        public static VoteCardFaceText Render(
            VoteCardFace face,
            CombatSide side,
            IVoteCombatText text,
            VoteCombatInkPalette palette,
            VoteCardTargetArt targetArt,
            VoteCardFaceLayout layout = VoteCardFaceLayout.Stacked,
            int numberSizePercent = DefaultNumberSizePercent,
            int secondarySizePercent = DefaultSecondarySizePercent,
            string numberFont = null,
            string numberMaterial = null,
            int minNumberSizePercent = MinNumberSizePercent)
        {
            if (face == null || face.Lines.Count == 0 || text == null)
            {
                return VoteCardFaceText.Empty;
            }

            // For example, numberSizePercent 170 with the default minimum gives numbers at 180%,
            // and a secondary size of 0 becomes 1.
            var writer = new Writer(
                side,
                text,
                palette ?? VoteCombatInkPalette.Default,
                Math.Max(minNumberSizePercent, numberSizePercent),
                Math.Max(1, secondarySizePercent),
                numberFont,
                numberMaterial);

            switch (layout)
            {
                // The compact layouts use only the first line. If that line is null, Compact
                // writes nothing and the result has empty text.
                case VoteCardFaceLayout.Compact:
                    writer.Compact(face.Lines[0], withUnit: true);
                    return writer.Result();
                case VoteCardFaceLayout.CompactBare:
                case VoteCardFaceLayout.CompactDigits:
                    // Only the Compact layout writes the unit; CompactDigits also leaves the icon
                    // to the disc's own art.
                    writer.Compact(face.Lines[0], withUnit: layout == VoteCardFaceLayout.Compact,
                        withIcon: layout != VoteCardFaceLayout.CompactDigits);
                    return writer.Result();
            }

            // Worked out once for the face, but only the primary line can carry the arrow mark.
            bool arrow = ArrowAtCaption(face, targetArt);
            bool chipsOnly = layout == VoteCardFaceLayout.ChipsOnly;
            bool chipped = layout == VoteCardFaceLayout.Chips || chipsOnly;
            // Null lines are skipped. Primary means index 0, so if the first line is null, no line
            // is treated as primary.
            for (int i = 0; i < face.Lines.Count; i++)
            {
                VoteCardFaceLine line = face.Lines[i];
                if (line == null)
                {
                    continue;
                }

                bool primary = i == 0;
                // The separator or newline depends on what has already been written. A leading
                // empty line therefore never produces a leading separator.
                if (!writer.IsEmpty)
                {
                    if (layout == VoteCardFaceLayout.Joined || chipped)
                    {
                        writer.Raw(Separator, primary ? 100 : writer.Secondary);
                    }
                    else
                    {
                        writer.NewLine();
                    }
                }

                // A loot pile's primary chest line leaves its icon to the pile art.
                bool leadingIcon = !(primary && targetArt == VoteCardTargetArt.LootPile &&
                                     line.Icon == VoteCardFaceIcon.Chest);
                // In ChipsOnly every line is a chip, and the first one is full size. In Chips only
                // the lines after the first are chips, and the first stays a verb sentence.
                if (chipped && !primary)
                {
                    writer.Chip(line);
                }
                else if (chipsOnly)
                {
                    writer.PrimaryChip(line);
                }
                else
                {
                    writer.Verb(line, primary, leadingIcon);
                }

                // A whole-group scope on the primary line is already shown by the portrait art.
                bool portraitCarries = primary && targetArt == VoteCardTargetArt.Portraits &&
                                       IsWholeGroupScope(line.ScopeKey);
                // A scope key with no template is shown as the raw key.
                string scope = line.ScopeKey == null || portraitCarries
                    ? null
                    : (text.Template(line.ScopeKey) ?? line.ScopeKey);
                string note = VoteCardDescriptionRenderer.NoteText(text, line);
                if (!string.IsNullOrEmpty(scope) || !string.IsNullOrEmpty(note))
                {
                    // Every layout but Stacked keeps the caption on the same line.
                    bool sameLine = layout != VoteCardFaceLayout.Stacked;
                    // The arrow appears only on the primary line, only when ArrowAtCaption holds,
                    // and only when that line's scope text is non-empty.
                    var mark = primary && arrow && !string.IsNullOrEmpty(scope)
                        ? ArrowOf(face.Arrow)
                        : VoteCardArrow.None;
                    // Stacked puts the caption on its own line. A same-line caption led by an
                    // arrow glyph needs only a space. Otherwise the separator goes before it.
                    if (!sameLine)
                    {
                        writer.NewLine();
                    }
                    else if (mark != VoteCardArrow.None)
                    {
                        writer.Body(" ", writer.Secondary);
                    }
                    else
                    {
                        writer.Raw(Separator, writer.Secondary);
                    }

                    // A same-line caption without an arrow is drawn in the side's muted ink rather
                    // than at plain body colour.
                    writer.Caption(scope, note, mark, face.ArrowReversed,
                        mutedCaption: sameLine && mark == VoteCardArrow.None);
                }
            }

            return writer.Result();
        }

        /// <summary>
        /// True when the face has an arrow, no target art is drawn and the primary line has a scope:
        /// only then does the caption carry the arrow mark.
        /// </summary>
        public static bool ArrowAtCaption(VoteCardFace face, VoteCardTargetArt targetArt)
        {
            return face != null &&
                   face.Arrow != VoteCardFaceArrow.None &&
                   targetArt == VoteCardTargetArt.None &&
                   face.Primary != null &&
                   face.Primary.ScopeKey != null;
        }

        /// <summary>The four whole-group scopes that portrait art can stand in for; every other
        /// scope keeps its caption.</summary>
        public static bool IsWholeGroupScope(string scopeKey)
        {
            // Exact ordinal comparisons: any other key, including a null one, is not a whole-group
            // scope.
            return scopeKey == "voteCombat.face.scope.allEnemies" ||
                   scopeKey == "voteCombat.face.scope.allPlayers" ||
                   scopeKey == "voteCombat.face.scope.allAllies" ||
                   scopeKey == "voteCombat.face.scope.everyone";
        }

        public static VoteCardArrow ArrowOf(VoteCardFaceArrow arrow)
        {
            // Any face arrow value not listed here maps to None.
            switch (arrow)
            {
                case VoteCardFaceArrow.Red:
                    return VoteCardArrow.Red;
                case VoteCardFaceArrow.Yellow:
                    return VoteCardArrow.Yellow;
                case VoteCardFaceArrow.Purple:
                    return VoteCardArrow.Purple;
                default:
                    return VoteCardArrow.None;
            }
        }

        /// <summary>
        /// The number's ink, driven by the line's tone. A stat number uses the stat's own colour
        /// only while that colour is saturated enough (<see cref="MinStatNumberSaturation"/>);
        /// otherwise it falls back to the side's damage ink. An unknown ('?') number stays muted.
        /// </summary>
        public const float MinStatNumberSaturation = 0.2f;

        /// <summary>
        /// Returns the side's plain ink for a null line. A null palette falls back to the default.
        /// </summary>
        public static string NumberHex(VoteCardFaceLine line, CombatSide side, VoteCombatInkPalette palette)
        {
            palette = palette ?? VoteCombatInkPalette.Default;
            var ink = palette.InkFor(side);
            if (line == null)
            {
                return ink.InkHex;
            }

            // Only the exact string "?" counts as unknown.
            bool unknown = string.Equals(line.Value, "?", StringComparison.Ordinal);
            // For example, a grey stat colour such as #808080 has saturation 0, below 0.2, so the
            // number takes the damage ink, or the muted ink when it is "?". A Stat tone with no
            // stat falls through to the tone switch and gets the plain ink.
            if (line.Tone == VoteCardFaceTone.Stat && line.Stat.HasValue)
            {
                string statHex = palette.StatHex(line.Stat.Value);
                if (Saturation(statHex) >= MinStatNumberSaturation)
                {
                    return statHex;
                }

                return unknown ? ink.MutedHex : ink.DamageHex;
            }

            // For every tone other than a stat with a value, an unknown number is muted before any
            // tone colour is considered.
            if (unknown)
            {
                return ink.MutedHex;
            }

            switch (line.Tone)
            {
                case VoteCardFaceTone.Damage:
                    return ink.DamageHex;
                case VoteCardFaceTone.Heal:
                    return ink.HealHex;
                case VoteCardFaceTone.Gold:
                    return ink.GoldHex;
                case VoteCardFaceTone.Status:
                    return ink.StatusHex;
                default:
                    return ink.InkHex;
            }
        }

        /// <summary>HSV saturation in [0,1]; 1 when the colour cannot be read.</summary>
        public static float Saturation(string hex)
        {
            if (string.IsNullOrEmpty(hex))
            {
                return 1f;
            }

            // Strips one leading '#', then reads only the first six hex digits, so any extra
            // digits such as alpha are ignored.
            string h = hex[0] == '#' ? hex.Substring(1) : hex;
            if (h.Length < 6 ||
                !int.TryParse(h.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int r) ||
                !int.TryParse(h.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int g) ||
                !int.TryParse(h.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int b))
            {
                return 1f;
            }

            // For example, #FF8040 gives max 255 and min 64, so (255 - 64) / 255 ≈ 0.75. Pure
            // black has max 0 and returns 0 rather than dividing by zero.
            int max = Math.Max(r, Math.Max(g, b));
            int min = Math.Min(r, Math.Min(g, b));
            return max == 0 ? 0f : (max - min) / (float)max;
        }

        /// <summary>
        /// A short clause of two to six characters without whitespace that contains CJK; it is
        /// kept unbreakable so a single character never wraps onto the next line.
        /// </summary>
        public static bool IsShortCjkClause(string literal)
        {
            // The length limit counts UTF-16 characters.
            if (string.IsNullOrEmpty(literal) || literal.Length > 6)
            {
                return false;
            }

            bool cjk = false;
            foreach (char c in literal)
            {
                // Whitespace anywhere in the literal rules it out.
                if (char.IsWhiteSpace(c))
                {
                    return false;
                }

                if (VoteCombatScriptFont.IsCjk(c))
                {
                    cjk = true;
                }
            }

            // A single CJK character is not a clause. Two to six characters with at least one CJK
            // character, such as CJK text mixed with Latin letters, qualify.
            return cjk && literal.Length > 1;
        }

        /// <summary>True when the template places {{icon}} itself, so no leading icon is added.</summary>
        public static bool HasInlineIcon(string template)
        {
            // Ordinal search: the placeholder must appear exactly as {{icon}}.
            return template != null && template.IndexOf("{{icon}}", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Matches {{name}} placeholders in verb templates; group 1 holds the name. An unrecognised
        /// name is written back verbatim.
        /// </summary>
        static readonly Regex Placeholder = new Regex(@"\{\{(\w+)\}\}", RegexOptions.CultureInvariant);

        /// <summary>
        /// Assembles one face. Every literal is escaped; names are wrapped in a nowrap block so they
        /// never split, and a number opens its own nowrap group.
        /// </summary>
        sealed class Writer
        {
            /// <summary>
            /// All fields are fixed at construction, apart from the builder and glyph list, which
            /// only grow, and the two group flags.
            /// </summary>
            readonly CombatSide side;
            readonly IVoteCombatText text;
            readonly VoteCombatInkPalette palette;
            readonly int numberPercent;
            readonly string numberFont;
            readonly string numberMaterial;
            readonly StringBuilder sb = new StringBuilder();
            readonly List<VoteCardFaceGlyph> glyphs = new List<VoteCardFaceGlyph>();
            /// <summary>
            /// True while a `&lt;nobr&gt;` group is open in the builder and not yet closed.
            /// </summary>
            bool nobr;
            /// <summary>
            /// Set only while a group is open. It makes the first word of the next literal join the
            /// group, which then closes.
            /// </summary>
            bool tail;

            public Writer(CombatSide side, IVoteCombatText text, VoteCombatInkPalette palette,
                int numberPercent, int secondaryPercent, string numberFont, string numberMaterial)
            {
                this.side = side;
                this.text = text;
                this.palette = palette;
                this.numberPercent = numberPercent;
                Secondary = secondaryPercent;
                // An empty font name means no font tag. A material is kept only when a font is
                // also given.
                this.numberFont = string.IsNullOrEmpty(numberFont) ? null : numberFont;
                this.numberMaterial = this.numberFont != null && !string.IsNullOrEmpty(numberMaterial)
                    ? numberMaterial
                    : null;
            }

            public int Secondary { get; }
            public bool IsEmpty => sb.Length == 0;

            /// <summary>
            /// Copies the glyph list into a new array. Calling this again after more writes gives a
            /// longer result.
            /// </summary>
            public VoteCardFaceText Result() => new VoteCardFaceText(sb.ToString(), glyphs.ToArray());

            public void NewLine() => sb.Append('\n');

            /// <summary>
            /// Null or empty literals change nothing, not even the group flags.
            /// </summary>
            public void Body(string literal, int percent)
            {
                if (string.IsNullOrEmpty(literal))
                {
                    return;
                }

                // For example, after a unit with tail set, the literal "s, then" puts "s," inside
                // the group and " then" after it. A literal that starts with whitespace adds
                // nothing to the group and just closes it.
                if (nobr && tail)
                {
                    // A stat/unit/glyph ended the group: the literal's first word joins it, then the group closes.
                    tail = false;
                    int split = 0;
                    while (split < literal.Length && !char.IsWhiteSpace(literal[split]))
                    {
                        split++;
                    }

                    if (split > 0)
                    {
                        Plain(literal.Substring(0, split), percent);
                    }

                    CloseNobr();
                    literal = literal.Substring(split);
                    if (literal.Length == 0)
                    {
                        return;
                    }

                    Plain(literal, percent);
                    return;
                }

                // An open group without tail, such as after a number, takes the leading whitespace
                // and up to the hold length of the next word. For example, " damage to all" keeps
                // " damage" inside and writes " to all" outside.
                if (nobr)
                {
                    int i = 0;
                    while (i < literal.Length && char.IsWhiteSpace(literal[i]))
                    {
                        i++;
                    }

                    if (i == literal.Length)
                    {
                        // Whitespace alone does not close the group.
                        Plain(literal, percent);
                        return;
                    }

                    // The open group holds on to a short run: a few CJK characters, or a word up to a limit.
                    int hold = VoteCombatScriptFont.IsCjk(literal[i]) ? CjkHoldLength : UnbreakableRunLength;
                    int end = i;
                    while (end < literal.Length && !char.IsWhiteSpace(literal[end]) && end - i < hold)
                    {
                        end++;
                    }

                    Plain(literal.Substring(0, end), percent);
                    CloseNobr();

                    literal = literal.Substring(end);
                    if (literal.Length == 0)
                    {
                        return;
                    }
                }

                Plain(literal, percent);
            }

            /// <summary>
            /// Every plain literal is escaped and wrapped in a size tag, unless the size is 100.
            /// </summary>
            void Plain(string literal, int percent)
            {
                OpenSize(sb, percent);

                // A short CJK clause outside a group gets its own zero-width-led nowrap shell.
                bool shell = !nobr && IsShortCjkClause(literal);
                // Only when no group is open, because a shell inside an open group would nest
                // `<nobr>`.
                if (shell)
                {
                    sb.Append(ZeroWidthSpace).Append("<nobr>");
                }

                sb.Append(VoteCardDescriptionRenderer.Escape(literal));
                if (shell)
                {
                    sb.Append("</nobr>");
                }

                CloseSize(sb, percent);
            }

            /// <summary>
            /// Markup here is written unescaped, so callers must pass valid rich text.
            /// </summary>
            public void Raw(string markup, int percent)
            {
                OpenSize(sb, percent);
                sb.Append(markup);
                CloseSize(sb, percent);
            }

            /// <summary>
            /// A null or empty name writes nothing and leaves any open group as it is.
            /// </summary>
            void Name(string name, int percent)
            {
                if (string.IsNullOrEmpty(name))
                {
                    return;
                }

                // The name closes the open group, or gets a nowrap block of its own.
                if (!nobr)
                {
                    sb.Append("<nobr>");
                }

                Plain(name, percent);
                sb.Append("</nobr>");
                nobr = false;
                tail = false;
            }

            /// <summary>
            /// Always clears tail, even when no group is open.
            /// </summary>
            void CloseNobr()
            {
                tail = false;
                if (!nobr)
                {
                    return;
                }

                sb.Append("</nobr>");
                nobr = false;
            }

            /// <summary>While the group is still open, the next literal's first word stays with it.</summary>
            void HoldTail()
            {
                // Does nothing when no group is open, which keeps tail from being set without a
                // group.
                if (nobr)
                {
                    tail = true;
                }
            }

            public void Verb(VoteCardFaceLine line, bool primary, bool leadingIcon)
            {
                // Secondary lines scale the number too, with integer division: 190 × 82 / 100
                // gives 155.
                int body = primary ? 100 : Secondary;
                int number = primary ? numberPercent : numberPercent * Secondary / 100;
                // The template falls back to the verb key itself, then to empty text.
                string template = text.Template(line.VerbKey) ?? line.VerbKey ?? string.Empty;
                // The leading icon opens a group that stays open, so it binds to the first words
                // or the number that follow.
                if (leadingIcon && !HasInlineIcon(template))
                {
                    sb.Append("<nobr>");
                    Glyph(VoteCardFaceGlyphKind.Icon, line.Icon, VoteCardArrow.None, false,
                          body, LeadingIconEm, 1.5f);
                    nobr = true;
                }

                int cursor = 0;
                foreach (Match match in Placeholder.Matches(template))
                {
                    // Literal text between placeholders goes through Body, so the open group's
                    // rules apply to it.
                    Body(template.Substring(cursor, match.Index - cursor), body);
                    cursor = match.Index + match.Length;
                    switch (match.Groups[1].Value)
                    {
                        case "value":
                            // The number opens a group of its own.
                            CloseNobr();
                            sb.Append("<nobr>");
                            Number(line, number);
                            nobr = true;
                            break;
                        case "icon":
                            // The inline icon is sized with the number rather than the body text.
                            Glyph(VoteCardFaceGlyphKind.Icon, line.Icon, VoteCardArrow.None, false,
                                  number, InlineIconEm, ArrowEm);
                            HoldTail();
                            break;
                        case "unit":
                            // Inside an open group the whole unit is kept there. Outside one, it
                            // goes through Body's hold rules.
                            if (nobr)
                            {
                                Plain(Unit(line), body);
                            }
                            else
                            {
                                Body(Unit(line), body);
                            }

                            HoldTail();
                            break;
                        case "stat":
                            Stat(line, body);
                            HoldTail();
                            break;
                        case "status":
                            // The status enum's name is the key passed to StatusName.
                            Name(line.Status.HasValue ? text.StatusName(line.Status.Value.ToString()) : string.Empty, body);
                            break;
                        case "action":
                            Name(text.ActionName(line.ActionId) ?? string.Empty, body);
                            break;
                        default:
                            Body(match.Value, body);
                            break;
                    }
                }

                // Writes the trailing literal, then closes any group still open, so each line ends
                // with its tags balanced.
                Body(template.Substring(cursor), body);
                CloseNobr();
            }

            /// <summary>Compact layout: a glyph followed by the number and, optionally, the unit.</summary>
            public void Compact(VoteCardFaceLine line, bool withUnit, bool withIcon = true)
            {
                if (line == null)
                {
                    return;
                }

                // A valueless line always shows its icon.
                if (withIcon || line.Value == null)
                {
                    Glyph(VoteCardFaceGlyphKind.Icon, line.Icon, VoteCardArrow.None, false, 100,
                          RailIconEm, RailIconEm + (line.Value == null ? 0f : 0.25f));
                }

                if (line.Value == null)
                {
                    return;
                }

                // The number and its unit share one group, with the unit at the secondary size
                // after a space.
                sb.Append("<nobr>");
                Number(line, numberPercent);
                string unit = withUnit ? Unit(line) : string.Empty;
                if (unit.Length > 0)
                {
                    Plain(" " + unit, Secondary);
                }

                sb.Append("</nobr>");
            }

            /// <summary>The primary line as a chip: icon, number and unit at full size; a valueless
            /// line falls back to its verb.</summary>
            public void PrimaryChip(VoteCardFaceLine line)
            {
                if (line == null)
                {
                    return;
                }

                // A line with no value falls back to the full verb sentence at primary size.
                if (line.Value == null)
                {
                    Verb(line, true, true);
                    return;
                }

                sb.Append("<nobr>");
                Glyph(VoteCardFaceGlyphKind.Icon, line.Icon, VoteCardArrow.None, false, 100,
                      LeadingIconEm, 1.5f);
                Number(line, numberPercent);
                string unit = Unit(line);
                if (unit.Length > 0)
                {
                    Plain(" " + unit, 100);
                }

                sb.Append("</nobr>");
            }

            /// <summary>A secondary line as a chip at the secondary size: icon, number and unit;
            /// a valueless line falls back to its verb.</summary>
            public void Chip(VoteCardFaceLine line)
            {
                if (line == null)
                {
                    return;
                }

                // A line with no value falls back to its verb sentence at secondary size.
                if (line.Value == null)
                {
                    Verb(line, false, true);
                    return;
                }

                int body = Secondary;
                sb.Append("<nobr>");
                Glyph(VoteCardFaceGlyphKind.Icon, line.Icon, VoteCardArrow.None, false, body,
                      LeadingIconEm, 1.5f);
                // The chip number is scaled by the secondary size: 140 × 82 / 100 gives 114.
                Number(line, ChipNumberSizePercent * body / 100);
                string unit = Unit(line);
                if (unit.Length > 0)
                {
                    Plain(" " + unit, body);
                }

                sb.Append("</nobr>");
            }

            /// <summary>The line's caption: the scope, led by the arrow mark when there is one,
            /// followed by the muted note.</summary>
            public void Caption(string caption, string note, VoteCardArrow arrow, bool reversed,
                bool mutedCaption = false)
            {
                // Both parts are written at the secondary size. A null or empty caption and note
                // write nothing.
                int body = Secondary;
                if (!string.IsNullOrEmpty(caption))
                {
                    sb.Append("<nobr>");
                    if (arrow != VoteCardArrow.None)
                    {
                        // The arrow is recorded as an Arrow glyph with a Sparkle icon, with a 1.45
                        // em advance ahead of the scope.
                        Glyph(VoteCardFaceGlyphKind.Arrow, VoteCardFaceIcon.Sparkle, arrow,
                              reversed, body, ArrowEm, 1.45f);
                    }

                    // The muted path escapes the caption directly instead of going through Plain,
                    // so it never gets a CJK shell.
                    if (mutedCaption)
                    {
                        OpenSize(sb, body);
                        sb.Append("<color=")
                            .Append(palette.InkFor(side).MutedHex)
                            .Append('>')
                            .Append(VoteCardDescriptionRenderer.Escape(caption))
                            .Append("</color>");
                        CloseSize(sb, body);
                    }
                    else
                    {
                        Plain(caption, body);
                    }

                    sb.Append("</nobr>");
                }

                // The separator goes between the scope and the note only when both are present.
                if (!string.IsNullOrEmpty(note))
                {
                    if (!string.IsNullOrEmpty(caption))
                    {
                        Raw(VoteCardFaceRenderer.Separator, body);
                    }

                    OpenSize(sb, body);
                    sb.Append("<nobr><color=")
                        .Append(palette.InkFor(side).MutedHex)
                        .Append('>')
                        .Append(VoteCardDescriptionRenderer.Escape(note))
                        .Append("</color></nobr>");
                    CloseSize(sb, body);
                }
            }

            void Number(VoteCardFaceLine line, int percent)
            {
                // A null value is written as empty text, but the size, pad and colour tags are
                // still emitted.
                string value = line.Value ?? string.Empty;

                // An optional number font and material wrap the digits.
                if (numberFont != null)
                {
                    sb.Append("<font=\"").Append(numberFont).Append('"');
                    if (numberMaterial != null)
                    {
                        sb.Append(" material=\"").Append(numberMaterial).Append('"');
                    }

                    sb.Append('>');
                }

                // The coloured number is padded by a small space on either side.
                sb.Append("<size=")
                    .Append(percent.ToString(CultureInfo.InvariantCulture))
                    .Append("%>")
                    .Append(VoteCardFaceRenderer.NumberPad)
                    .Append("<color=")
                    .Append(VoteCardFaceRenderer.NumberHex(line, side, palette))
                    .Append('>')
                    .Append(VoteCardDescriptionRenderer.Escape(value))
                    .Append("</color>")
                    .Append(VoteCardFaceRenderer.NumberPad)
                    .Append("</size>");
                if (numberFont != null)
                {
                    sb.Append("</font>");
                }
            }

            void Stat(VoteCardFaceLine line, int body)
            {
                // A line with no stat writes nothing.
                if (!line.Stat.HasValue)
                {
                    return;
                }

                OpenSize(sb, body);
                // Uses the stat's palette colour directly, whatever its saturation, unlike
                // NumberHex.
                sb.Append("<color=")
                    .Append(palette.StatHex(line.Stat.Value))
                    .Append('>')
                    .Append(VoteCardDescriptionRenderer.Escape(text.StatName(line.Stat.Value)))
                    .Append("</color>");
                CloseSize(sb, body);
            }

            string Unit(VoteCardFaceLine line)
            {
                // An untranslated unit key shows nothing; it does not fall back to the key, unlike
                // scopes and verbs.
                return line.UnitKey == null ? string.Empty : (text.Template(line.UnitKey) ?? string.Empty);
            }

            void Glyph(
                VoteCardFaceGlyphKind kind,
                VoteCardFaceIcon icon,
                VoteCardArrow arrow,
                bool reversed,
                int percent,
                float sizeEm,
                float advanceEm)
            {
                // The id comes from the current glyph count, so ids are unique and follow append
                // order. The first glyph in a face is "vcg0".
                string id = VoteCardGlyphPlaceholder.LinkId(GlyphLinkPrefix, glyphs.Count);
                // The record keeps the drawn size, while the placeholder reserves advanceEm of
                // width in the text.
                glyphs.Add(new VoteCardFaceGlyph(id, kind, icon, arrow, reversed, sizeEm));
                OpenSize(sb, percent);
                VoteCardGlyphPlaceholder.Append(sb, id, advanceEm);
                CloseSize(sb, percent);
            }

            static void OpenSize(StringBuilder sb, int percent)
            {
                // 100% writes no tag, so each CloseSize must be given the same percent as its
                // OpenSize.
                if (percent != 100)
                {
                    sb.Append("<size=").Append(percent.ToString(CultureInfo.InvariantCulture)).Append("%>");
                }
            }

            static void CloseSize(StringBuilder sb, int percent)
            {
                if (percent != 100)
                {
                    sb.Append("</size>");
                }
            }
        }
    }
}
