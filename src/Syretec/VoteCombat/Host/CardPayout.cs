namespace Syretec.VoteCombat.Host
{
    /// <summary>
    /// Resolved reward for one Will card handed to a voter: a recipient plus a gold amount,
    /// optionally flagged as coming from the pile.
    /// </summary>
    public readonly struct CardPayout
    {
        /// <summary>A direct gold gain for <paramref name="recipientId"/>.</summary>
        public static CardPayout GoldGain(string recipientId, int gold) => new CardPayout(recipientId, gold, false);

        /// <summary>Coin taken from the pile for <paramref name="recipientId"/>.</summary>
        public static CardPayout PileGold(string recipientId, int gold) => new CardPayout(recipientId, gold, true);

        /// <summary>An item drawn from the pile for <paramref name="recipientId"/>; carries no gold.</summary>
        public static CardPayout PileItem(string recipientId) => new CardPayout(recipientId, 0, true);

        /// <summary>A loot item drop for <paramref name="recipientId"/>, not from the pile.
        /// Distinct from <see cref="PileItem"/>.</summary>
        public static CardPayout Loot(string recipientId) => new CardPayout(recipientId, 0, false);

        /// <summary>
        /// Gold is stored as given, with no sign or range check; the factories pass zero for item
        /// payouts, so a zero Gold alone does not tell pile item from loot.
        /// </summary>
        public CardPayout(string recipientId, int gold, bool fromPile)
        {
            RecipientId = recipientId;
            Gold = gold;
            FromPile = fromPile;
        }

        public string RecipientId { get; }
        public int Gold { get; }
        public bool FromPile { get; }

        /// <summary>
        /// Renders e.g. "p1+5 (pile)" for PileGold("p1", 5) and "p1+0" for Loot("p1"); item payouts
        /// always show +0.
        /// </summary>
        public override string ToString() => $"{RecipientId}+{Gold}{(FromPile ? " (pile)" : string.Empty)}";
    }
}
