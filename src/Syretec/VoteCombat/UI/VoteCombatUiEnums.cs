namespace Syretec.VoteCombat.UI
{
    /// <summary>The board callouts, in the order a fight can show them.</summary>
    public enum VoteCombatCalloutKind
    {
        CombatBegins,
        NewTurn,
        CardCallout,
        Victory,
        Defeat,
        Fled,
        EnemiesFled,
    }

    /// <summary>The arrow ink drawn between a card face's glyphs (twin of the data-side VoteCardFaceArrow).</summary>
    public enum VoteCardArrow
    {
        None,
        Red,
        Yellow,
        Purple,
    }

    /// <summary>What a card's corner badge shows.</summary>
    public enum VoteCardBadgeKind
    {
        Number,
        Fizzled,
        Hidden,
    }

    /// <summary>The small glyph under a pictogram caption.</summary>
    public enum VoteCardCaptionGlyph
    {
        None,
        Voter,
        Voters,
        FallenAlly,
        Acquire,
    }

    /// <summary>How tightly a card column is packed, roomiest first.</summary>
    public enum VoteCardDensity
    {
        Roomy,
        Standard,
        Snug,
        Compact,
    }

    /// <summary>An inline card-face glyph: an icon or an arrow.</summary>
    public enum VoteCardFaceGlyphKind
    {
        Icon,
        Arrow,
    }

    /// <summary>How a card face's lines are laid out.</summary>
    public enum VoteCardFaceLayout
    {
        Stacked,
        CaptionsInline,
        Joined,
        Chips,
        ChipsOnly,
        Compact,
        CompactBare,
        CompactDigits,
    }

    /// <summary>The state overlay drawn on a card, in the order a card moves through them.</summary>
    public enum VoteCardOverlayState
    {
        Open,
        Activated,
        Blocked,
        Executing,
        Executed,
        Fizzled,
        Skipped,
    }

    /// <summary>The gesture between a pictogram row's two glyphs.</summary>
    public enum VoteCardPictogramArrow
    {
        None,
        Red,
        Yellow,
        Ownership,
        Sign,
    }

    /// <summary>What one side of a pictogram row shows.</summary>
    public enum VoteCardPictogramItemKind
    {
        None,
        Stickers,
        Square,
        LootPile,
        Caption,
    }

    /// <summary>One run of a card sentence.</summary>
    public enum VoteCardSentencePartKind
    {
        Text,
        Portraits,
        Die,
    }

    /// <summary>What a pictogram square holds.</summary>
    public enum VoteCardSquareContent
    {
        Icon,
        Count,
        Dice,
    }

    /// <summary>The ink of a pictogram square.</summary>
    public enum VoteCardSquareInk
    {
        Plain,
        Damage,
        Heal,
        Stat,
        Status,
    }

    /// <summary>The outline of a portrait sticker.</summary>
    public enum VoteCardStickerOutline
    {
        Party,
        Enemy,
        Foe,
        Fallen,
    }

    /// <summary>The target art a card face draws beside its text.</summary>
    public enum VoteCardTargetArt
    {
        None,
        Portraits,
        LootPile,
    }

    /// <summary>Where a card view is drawn.</summary>
    public enum VoteCardViewMode
    {
        Board,
        Rail,
        Callout,
    }

    /// <summary>The ring drawn around a vote circle.</summary>
    public enum VoteCircleRingKind
    {
        Slot,
        Player,
        Party,
        Enemy,
        Ghost,
        Ink,
    }

    /// <summary>One vote circle's state.</summary>
    public enum VoteCircleState
    {
        Empty,
        Filled,
        GhostFilled,
        RequiredEmpty,
        RequiredFilled,
        OptionalEmpty,
        OptionalFilled,
        CharacterSlotEmpty,
        CharacterSlotFilled,
        BelowThreshold,
        Notch,
    }

    /// <summary>How hurt a combatant reads on its HP ring.</summary>
    public enum VoteCombatHpBand
    {
        Healthy,
        Wounded,
        Critical,
    }
}
