/*
 * Carries a face's rich text together with its glyph records, and ties the two together through
 * TextMesh Pro links. Placeholders are written as transparent link-wrapped characters with a fixed
 * advance. After layout, TryFind turns a link index back into its glyph record and first
 * character, and Center gives that character's midpoint for positioning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;

namespace Syretec.VoteCombat.UI
{
    public sealed class VoteCardFaceText : VoteCardGlyphText<VoteCardFaceGlyph>
    {
        public static readonly VoteCardFaceText Empty = new VoteCardFaceText(string.Empty, null);

        public VoteCardFaceText(string richText, IReadOnlyList<VoteCardFaceGlyph> glyphs)
            : base(richText, glyphs)
        {
        }
    }

    public static class VoteCardGlyphPlaceholder
    {
        // The hidden character that reserves the glyph's place in the text.
        const string Character = "0";

        /// <summary>
        /// For example, prefix "vcg" and index 3 give "vcg3".
        /// </summary>
        public static string LinkId(string prefix, int index)
        {
            return prefix + index.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Emits the hidden glyph placeholder: a transparent character inside a link with a fixed
        /// advance. The glyph itself is drawn over it by a presentation overlay.
        /// </summary>
        public static StringBuilder Append(StringBuilder sb, string linkId, float advanceEm)
        {
            // The mspace tag fixes the placeholder's advance, and the fully transparent colour
            // hides the character.
            return sb.Append("<link=\"")
                .Append(linkId)
                .Append("\"><mspace=")
                .Append(advanceEm.ToString("0.###", CultureInfo.InvariantCulture))
                .Append("em><color=#00000000>")
                .Append(Character)
                .Append("</color></mspace></link>");
        }

        /// <summary>
        /// Fails for a null info or text, a link index out of range, an id with no glyph, or an
        /// invalid first character index. Otherwise it succeeds only if that character is marked
        /// visible.
        /// </summary>
        public static bool TryFind<TGlyph>(
            TMP_TextInfo info,
            int link,
            VoteCardGlyphText<TGlyph> text,
            out TGlyph glyph,
            out TMP_CharacterInfo character) where TGlyph : class, IVoteCardGlyph
        {
            glyph = default;
            character = default;
            if (info == null || text == null || link < 0 || link >= info.linkCount)
            {
                return false;
            }

            var data = info.linkInfo[link];
            glyph = text.GlyphFor(data.GetLinkID());
            int first = data.linkTextfirstCharacterIndex;
            if (glyph == null || first < 0 || first >= info.characterCount)
            {
                return false;
            }

            character = info.characterInfo[first];
            return character.isVisible;
        }

        public static Vector2 Center(in TMP_CharacterInfo character)
        {
            // The midpoint of the character's bottom-left and top-right corners.
            return (character.bottomLeft + character.topRight) / 2f;
        }
    }

    public class VoteCardGlyphText<TGlyph> where TGlyph : class, IVoteCardGlyph
    {
        public VoteCardGlyphText(string richText, IReadOnlyList<TGlyph> glyphs)
        {
            // Null text and a null glyph list become empty values.
            RichText = richText ?? string.Empty;
            Glyphs = glyphs ?? Array.Empty<TGlyph>();
        }

        public string RichText { get; }
        public IReadOnlyList<TGlyph> Glyphs { get; }

        public TGlyph GlyphFor(string linkId)
        {
            // A linear ordinal search: a null id or an id with no match returns null.
            if (linkId == null)
            {
                return default;
            }

            foreach (TGlyph glyph in Glyphs)
            {
                if (string.Equals(glyph.LinkId, linkId, StringComparison.Ordinal))
                {
                    return glyph;
                }
            }

            return default;
        }
    }
}
