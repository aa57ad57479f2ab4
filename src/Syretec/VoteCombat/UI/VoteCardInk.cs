namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// The set of ink colours, as hex strings, that the face renderer uses for one side.
    /// </summary>
    public sealed class VoteCardInk
    {
        public VoteCardInk(string inkHex, string mutedHex, string damageHex, string healHex, string goldHex,
            string statusHex = null)
        {
            InkHex = inkHex;
            MutedHex = mutedHex;
            DamageHex = damageHex;
            HealHex = healHex;
            GoldHex = goldHex;
            // An empty status ink counts as missing; the other inks are stored as given, including
            // null.
            StatusHex = string.IsNullOrEmpty(statusHex) ? DefaultStatusHex : statusHex;
        }

        // Used when no status ink is given.
        public const string DefaultStatusHex = "#7B4FB0";

        public string InkHex { get; }
        public string MutedHex { get; }
        public string DamageHex { get; }
        public string HealHex { get; }
        public string GoldHex { get; }
        public string StatusHex { get; }
    }
}
