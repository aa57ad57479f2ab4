using System.Collections.Generic;

namespace Syretec
{
    /// <summary>
    /// The Hall of Heroes finale, decided without Unity: which pack's victory carries it,
    /// which scripted lines it speaks at what rating, whether the drawing is uploaded, and how
    /// the run ends.
    /// </summary>
    public static class HallOfHeroesPolicy
    {
        public const string EnterLineKey = "lions-labyrinth.hallOfHeroes.eloil.enter";

        public const string Intro1LineKey = "lions-labyrinth.hallOfHeroes.eloil.intro1";

        public const string Intro2LineKey = "lions-labyrinth.hallOfHeroes.eloil.intro2";

        public const string Intro3LineKey = "lions-labyrinth.hallOfHeroes.eloil.intro3";

        /// <summary>The warning, said only above the family-friendly rating.</summary>
        public const string Warning1LineKey = "lions-labyrinth.hallOfHeroes.eloil.warning1";

        /// <summary>The rest of the warning.</summary>
        public const string Warning2LineKey = "lions-labyrinth.hallOfHeroes.eloil.warning2";

        /// <summary>Said as the drawing starts, on every rating.</summary>
        public const string StartLineKey = "lions-labyrinth.hallOfHeroes.eloil.start";

        public const string UniqueLineKey = "lions-labyrinth.hallOfHeroes.eloil.unique";

        /// <summary>Eloil pins this run's stone, and speaks the number.</summary>
        public const string StoneLineKey = "lions-labyrinth.hallOfHeroes.eloil.stone";

        /// <summary>Said when the stone is on the Guild's wall.</summary>
        public const string GuildLineKey = "lions-labyrinth.hallOfHeroes.eloil.guild";

        /// <summary>Eloil speaks this when nothing was drawn.</summary>
        public const string BlankLineKey = "lions-labyrinth.hallOfHeroes.eloil.blank";

        /// <summary>Parameter of <see cref="StoneLineKey"/>: this run's stone number.</summary>
        public const string StoneParameter = "stone";

        /// <summary>
        /// The finale fires only on a victory in the Lion's Labyrinth pack.
        /// </summary>
        public static bool Applies(string packId, bool victory)
        {
            // Both a victory and this exact pack id are needed; any other pack never runs the
            // finale.
            return victory && packId == "LionsLabyrinth";
        }

        /// <summary>The lines said on leaving a pack that has the finale; none for any other.</summary>
        public static List<string> ExitLineKeys(string packId)
        {
            // Passes true for victory so that only the pack id decides.
            if (!Applies(packId, true))
            {
                return new List<string>();
            }
            return new List<string> { EnterLineKey };
        }

        /// <summary>
        /// The intro lines, in the order Eloil says them; the warning follows on every rating
        /// but family friendly.
        /// </summary>
        public static List<string> IntroLineKeys(ContentRating rating)
        {
            var keys = new List<string>
            {
                Intro1LineKey,
                Intro2LineKey,
                Intro3LineKey
            };
            // Every rating except family friendly gets the two warning lines, always after the
            // three intro lines.
            if (rating != ContentRating.FamilyFriendly)
            {
                keys.Add(Warning1LineKey);
                keys.Add(Warning2LineKey);
            }
            return keys;
        }

        /// <summary>
        /// Only the anything-goes rating sends the drawing to the Guild's wall.
        /// </summary>
        public static bool Uploads(ContentRating rating)
        {
            // Every other rating keeps the drawing on this machine only.
            return rating == ContentRating.AnythingGoes;
        }

        /// <summary>
        /// How the finale ends once the drawing is in. The Guild's wall is used only when the
        /// Guild accepted the drawing; anything else ends on this machine's own wall, and
        /// family friendly shows the party's own stone only.
        /// </summary>
        public static HallOfHeroesEnding EndingFor(ContentRating rating, bool onGuildWall)
        {
            switch (rating)
            {
                case ContentRating.AnythingGoes:
                    // A failed or unanswered upload on this rating still ends with the pan back
                    // through the local wall.
                    return onGuildWall ? HallOfHeroesEnding.GuildWall : HallOfHeroesEnding.PanBackThroughLocalWall;
                case ContentRating.FamilyFriendly:
                    // Family friendly never shows other stones, even when the drawing was
                    // uploaded.
                    return HallOfHeroesEnding.OwnStoneOnly;
                default:
                    // Every other rating, including any added later, pans back through the local
                    // wall.
                    return HallOfHeroesEnding.PanBackThroughLocalWall;
            }
        }
    }
}
