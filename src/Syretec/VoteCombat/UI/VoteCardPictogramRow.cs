using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Data;

namespace Syretec.VoteCombat.UI
{
    /// <summary>One pictogram row: <b>LEFT glyph  ARROW  RIGHT glyph</b>. A missing side
    /// collapses to <see cref="VoteCardPictogramItem.None"/>.</summary>
    /// <remarks>Data-only — no MonoBehaviour, no GameObject, no Unity lifecycle.</remarks>
    public sealed class VoteCardPictogramRow
    {
        /// <param name="left">Glyph on the LEFT side; null collapses to <see cref="VoteCardPictogramItem.None"/>.</param>
        /// <param name="arrow">Gesture between them.</param>
        /// <param name="arrowPointsLeft">Direction of the arrow. <see cref="Mirrored"/> swaps the sides
        /// AND flips this flag together.</param>
        /// <param name="right">Glyph on the RIGHT side; null collapses to <see cref="VoteCardPictogramItem.None"/>.</param>
        public VoteCardPictogramRow(
            VoteCardPictogramItem left,
            VoteCardPictogramArrow arrow,
            bool arrowPointsLeft,
            VoteCardPictogramItem right,
            string arrowLabel = null,
            VoteCardFaceIcon arrowLabelIcon = VoteCardFaceIcon.Coin,
            bool arrowLabelPerVoter = false)
        {
            // Both sides are non-null after construction, so IsSingle, Square and Mirrored can
            // read Kind without null checks.
            Left  = left ?? VoteCardPictogramItem.None;
            Arrow = arrow;
            ArrowPointsLeft = arrowPointsLeft;
            Right = right ?? VoteCardPictogramItem.None;
            // A short readable LABEL for the arrow. Unset → no caption.
            ArrowLabel = string.IsNullOrEmpty(arrowLabel) ? null : arrowLabel;
            // The icon is kept even when there is no label, and Mirrored passes it through
            // unchanged.
            ArrowLabelIcon = arrowLabelIcon;
            // The per-voter tally is gated on a caption existing.
            ArrowLabelPerVoter = ArrowLabel != null && arrowLabelPerVoter;
        }

        /// <summary>
        /// Never null; an absent side is the shared None instance, so it can be compared by
        /// reference.
        /// </summary>
        public VoteCardPictogramItem Left { get; }
        /// <summary>
        /// IsSingle requires this to be None and the right side to be absent. A row with only a
        /// right glyph still counts as a gesture and is mirrored.
        /// </summary>
        public VoteCardPictogramArrow Arrow { get; }
        /// <summary>
        /// Mirrored negates this flag together with the side swap, so the arrow keeps pointing at
        /// the same glyph.
        /// </summary>
        public bool ArrowPointsLeft { get; }
        public VoteCardPictogramItem Right { get; }

        /// <summary>The arrow's short readable label, or null.</summary>
        public string ArrowLabel { get; }

        /// <summary>The icon the arrow label draws (coin by default). Only meaningful when
        /// <see cref="ArrowLabel"/> is set.</summary>
        public VoteCardFaceIcon ArrowLabelIcon { get; }

        /// <summary>True when the label tallies across the voters — one icon per voter. Always
        /// false without a label.</summary>
        public bool ArrowLabelPerVoter { get; }

        /// <summary>True only for a single glyph with no gesture: no arrow and no right side.</summary>
        public bool IsSingle => Arrow == VoteCardPictogramArrow.None
            && Right.Kind == VoteCardPictogramItemKind.None;

        /// <summary>The first square among the two sides (left before right), or null.</summary>
        public VoteCardSquare Square =>
            Left.Kind  == VoteCardPictogramItemKind.Square ? Left.Square :
            Right.Kind == VoteCardPictogramItemKind.Square ? Right.Square : null;

        /// <summary>The reflected row: sides swapped and arrow direction flipped, label kept.
        /// A single glyph is returned unchanged.</summary>
        public VoteCardPictogramRow Mirrored() => IsSingle
            ? this
            : new VoteCardPictogramRow(Right, Arrow, !ArrowPointsLeft, Left,
                ArrowLabel, ArrowLabelIcon, ArrowLabelPerVoter);
    }

    /// <summary>One side of a pictogram row: a square, combatant stickers, a caption, a loot
    /// pile, or nothing.</summary>
    public sealed class VoteCardPictogramItem
    {
        /// <summary>
        /// Upper bound for the Voters hood count, and the count used when none is authored.
        /// Changing it shifts both the clamp and the default in the constructor.
        /// </summary>
        public const int MaxVoterHoods = 3;

        /// <summary>
        /// Private, so every side is built through the factories. Their null and empty checks mean
        /// a Square side always has a Square, a Caption side a non-empty Caption, and a Stickers
        /// side at least one sticker.
        /// </summary>
        private VoteCardPictogramItem(
            VoteCardPictogramItemKind kind,
            VoteCardSquare square,
            IReadOnlyList<VoteCardSticker> stickers,
            string caption,
            VoteCardCaptionGlyph glyph = VoteCardCaptionGlyph.None,
            VoteCardSquare second = null,
            int hoods = 0)
        {
            // Kind decides which of Square, Stickers or Caption a reader should look at. The other
            // fields stay at their defaults for that kind.
            Kind = kind;
            Square = square;
            // An optional SECOND square stacked on the same side. Defaults null.
            Second = second;
            // A null sticker list becomes an empty array, so readers of Stickers can iterate
            // without a null check on every kind of side.
            Stickers = stickers ?? Array.Empty<VoteCardSticker>();
            Caption = caption;
            Glyph = glyph;
            // Hoods is 0 without a glyph and 1 for any glyph other than Voters. A Voters glyph
            // clamps the authored count into 2..MaxVoterHoods, and zero or a negative count means
            // "unset" and gives the maximum. With MaxVoterHoods at 3: hoods 0 → 3, 1 → 2, 5 → 3, 2
            // → 2.
            Hoods = glyph == VoteCardCaptionGlyph.None
                ? 0
                : glyph == VoteCardCaptionGlyph.Voters
                    ? (hoods <= 0 ? MaxVoterHoods : Math.Max(2, Math.Min(MaxVoterHoods, hoods)))
                    : 1;
        }

        /// <summary>
        /// The Square kind is shared by the single and the stacked form; a stacked side is the one
        /// whose Second is non-null.
        /// </summary>
        public VoteCardPictogramItemKind Kind { get; }
        public VoteCardSquare Square { get; }

        /// <summary>An OPTIONAL second stacked square, or null.</summary>
        public VoteCardSquare Second { get; }
        /// <summary>
        /// Sticker sides hold a private List copy made in OfStickers, so later changes to the
        /// caller's list do not reach the card.
        /// </summary>
        public IReadOnlyList<VoteCardSticker> Stickers { get; }
        public string Caption { get; }

        /// <summary>A CAPTION side's optional leading GLYPH.</summary>
        public VoteCardCaptionGlyph Glyph { get; }

        /// <summary>The hood count: 0 without a glyph, 1 for a non-voters glyph, and for a
        /// <see cref="VoteCardCaptionGlyph.Voters"/> glyph the authored count clamped to
        /// 2..<see cref="MaxVoterHoods"/> (<see cref="MaxVoterHoods"/> when unset).</summary>
        public int Hoods { get; }

        /// <summary>A side carrying exactly one square. Null → None.</summary>
        public static VoteCardPictogramItem OfSquare(VoteCardSquare square) =>
            square != null
                ? new VoteCardPictogramItem(VoteCardPictogramItemKind.Square, square, null, null)
                : None;

        /// <summary>A side stacking TWO squares. A null
        /// <paramref name="first"/> collapses to a single square.</summary>
        public static VoteCardPictogramItem OfSquares(VoteCardSquare first, VoteCardSquare second) =>
            first != null
                ? new VoteCardPictogramItem(VoteCardPictogramItemKind.Square, first, null, null, VoteCardCaptionGlyph.None, second)
                : OfSquare(second);

        /// A side carrying a font caption plus an optional leading GLYPH. Empty → None.
        public static VoteCardPictogramItem OfCaption(string caption,
            VoteCardCaptionGlyph glyph = VoteCardCaptionGlyph.None, int hoods = 0) =>
            !string.IsNullOrEmpty(caption)
                ? new VoteCardPictogramItem(VoteCardPictogramItemKind.Caption, null, null, caption, glyph, null, hoods)
                : None;

        /// <summary>A side carrying combatant stickers.
        /// Zero combatants is not a sticker side: <paramref name="fallbackCaption"/>
        /// renders instead.</summary>
        public static VoteCardPictogramItem OfStickers(
            IReadOnlyList<VoteCardSticker> stickers,
            string fallbackCaption) =>
            stickers == null || stickers.Count == 0
                ? OfCaption(fallbackCaption)
                : new VoteCardPictogramItem(
                    VoteCardPictogramItemKind.Stickers, null,
                    new List<VoteCardSticker>(stickers), null);

        /// <summary>Absent side.</summary>
        public static readonly VoteCardPictogramItem None = new VoteCardPictogramItem(
            VoteCardPictogramItemKind.None, null, null, null);

        /// <summary>A loot pile side.</summary>
        public static readonly VoteCardPictogramItem LootPile = new VoteCardPictogramItem(
            VoteCardPictogramItemKind.LootPile, null, null, null);
    }

    /// <summary>One value square: a stat, dice, loot or other content square with its
    /// overlay value, unit, ink and optional note.</summary>
    public sealed class VoteCardSquare
    {
        public VoteCardSquare(VoteCardSquareContent content, string value, string unit,
            VoteCardSquareInk ink, CharacterStat? stat = null, DiceType? dice = null,
            int diceCount = 1, string diceBonus = null, VoteCardFaceIcon icon = VoteCardFaceIcon.Sparkle,
            string note = null, string noteKey = null, string noteValue = null)
        {
            Content = content;
            // Value and Unit are stored as given; null and empty are not normalised here, unlike
            // DiceBonus and the note fields.
            Value = value;
            Unit = unit;
            Ink = ink;
            Stat = stat;
            Dice = dice;
            // A count of zero or less is lifted to 1, so consumers never see a diceless dice
            // square. The same clamp applies again when WithoutNote rebuilds the square.
            DiceCount = Math.Max(1, diceCount);
            // Empty strings for the bonus and note fields are normalised to null, so callers only
            // need a null check.
            DiceBonus = string.IsNullOrEmpty(diceBonus) ? null : diceBonus;
            Icon = icon;
            Note = string.IsNullOrEmpty(note) ? null : note;
            // NoteKey is dropped when there is no note, so a key never survives alone. NoteValue
            // is not gated this way and can be set without a note.
            NoteKey = Note != null && !string.IsNullOrEmpty(noteKey) ? noteKey : null;
            NoteValue = string.IsNullOrEmpty(noteValue) ? null : noteValue;
        }

        /// <summary>The drawn content. The <see cref="VoteCardSquareInk"/> is paint and says
        /// nothing about this.</summary>
        public VoteCardSquareContent Content { get; }

        /// <summary>The authored overlay number ("2", "3").</summary>
        public string Value { get; }

        /// <summary>The authored legible-text label ("HEALTH", "+", "COIN"…).</summary>
        public string Unit { get; }

        /// <summary>The square's colour, independent of <see cref="Content"/>.</summary>
        public VoteCardSquareInk Ink { get; }

        /// <summary>The stat swatch's key, or null.</summary>
        public CharacterStat? Stat { get; }

        /// <summary>The die type a dice square draws, or null.</summary>
        public DiceType? Dice { get; }

        /// <summary>How many dice are rolled; never less than 1.</summary>
        public int DiceCount { get; }

        /// <summary>Captions / banners / accessibility only.</summary>
        public string DiceBonus { get; }

        /// <summary>The overlay icon. Defaults Sparkle.</summary>
        public VoteCardFaceIcon Icon { get; }

        /// <summary>The square's small NOTE, or null when empty.</summary>
        public string Note { get; }

        /// <summary>The key the note decodes through; null when there is no note or no key.</summary>
        public string NoteKey { get; }

        /// <summary>The note's value string, or null when empty.</summary>
        public string NoteValue { get; }

        /// <summary>The same square with no note.</summary>
        public VoteCardSquare WithoutNote() => new VoteCardSquare(Content, Value, Unit, Ink,
            Stat, Dice, DiceCount, DiceBonus, Icon);
    }

    /// <summary>One combatant sticker: the combatant's id, portrait key, outline and
    /// lethal flag.</summary>
    public sealed class VoteCardSticker
    {
        public VoteCardSticker(string combatantId, string portraitKey,
            VoteCardStickerOutline outline, bool lethal)
        {
            // Every argument is stored as given, with no null or empty normalisation.
            CombatantId = combatantId;
            PortraitKey = portraitKey;
            Outline = outline;
            Lethal = lethal;
        }

        public string CombatantId { get; }
        public string PortraitKey { get; }
        public VoteCardStickerOutline Outline { get; }
        public bool Lethal { get; }
    }
}
