/*
 * Immutable data for one inline glyph drawn on a card face in place of a line's value. It holds
 * the link id, kind, icon, arrow, a reversed flag and a size in em units, all set once in the
 * constructor and exposed through IVoteCardGlyph.
 */
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Data;

namespace Syretec.VoteCombat.UI
{
    /// <summary>One inline glyph a face line draws in place of its rendered value.</summary>
    public sealed class VoteCardFaceGlyph : IVoteCardGlyph
    {
        public VoteCardFaceGlyph(string linkId, VoteCardFaceGlyphKind kind, VoteCardFaceIcon icon,
            VoteCardArrow arrow, bool reversed, float sizeEm)
        {
            LinkId = linkId;
            Kind = kind;
            Icon = icon;
            Arrow = arrow;
            Reversed = reversed;
            SizeEm = sizeEm;
        }

        public string LinkId { get; }
        public VoteCardFaceGlyphKind Kind { get; }
        public VoteCardFaceIcon Icon { get; }
        public VoteCardArrow Arrow { get; }
        public bool Reversed { get; }
        public float SizeEm { get; }
    }
}
