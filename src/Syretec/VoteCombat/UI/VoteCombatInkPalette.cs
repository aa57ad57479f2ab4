using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    ///     The vote panel's ink: one ink set for player cards, one for enemy cards,
    ///     and one hue per character stat.
    /// </summary>
    public sealed class VoteCombatInkPalette
    {
        /// <summary>
        ///     The default picks.
        /// </summary>
        public static readonly VoteCombatInkPalette Default = new VoteCombatInkPalette(
            new VoteCardInk("#2D1F12", "#7A6A55", "#D9342B", "#2F8A4A", "#B7791F", "#7B4FB0"),
            new VoteCardInk("#F4ECDC", "#B3A996", "#FF5A4C", "#5CCB7A", "#F5C542", "#C39BF2"),
            "#B83535",
            "#7A7D82",
            "#3EA05A",
            "#8E44AD",
            "#D4781A");

        public VoteCombatInkPalette(VoteCardInk light, VoteCardInk dark, string healthHex, string strengthHex,
            string speedHex, string wisdomHex, string charismaHex)
        {
            Light = light;
            Dark = dark;
            HealthHex = healthHex;
            StrengthHex = strengthHex;
            SpeedHex = speedHex;
            WisdomHex = wisdomHex;
            CharismaHex = charismaHex;
        }

        /// <summary>Ink for every card not on the enemy side.</summary>
        public VoteCardInk Light { get; }

        /// <summary>Ink for enemy cards.</summary>
        public VoteCardInk Dark { get; }

        public string HealthHex { get; }
        public string StrengthHex { get; }
        public string SpeedHex { get; }
        public string WisdomHex { get; }
        public string CharismaHex { get; }

        /// <summary>The ink for a card's side.</summary>
        public VoteCardInk InkFor(CombatSide side)
        {
            // Only Enemy takes the dark ink; every other side, including values added later, gets
            // the light ink.
            return side == CombatSide.Enemy ? Dark : Light;
        }

        /// <summary>The stat's ink.</summary>
        public string StatHex(CharacterStat stat)
        {
            switch (stat)
            {
                case CharacterStat.Health: return HealthHex;
                case CharacterStat.Strength: return StrengthHex;
                case CharacterStat.Speed: return SpeedHex;
                case CharacterStat.Wisdom: return WisdomHex;
                case CharacterStat.Charisma: return CharismaHex;
                // An unlisted stat falls back to the strength hue instead of throwing.
                default: return StrengthHex;
            }
        }
    }
}
