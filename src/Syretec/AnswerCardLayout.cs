namespace Syretec
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Card-space layout: ability badges, author banners, vote panel and focus scaling.
    /// </summary>
    public static class AnswerCardLayout
    {
        /// <summary>Up to this many cards are drawn at <see cref="TwoRowScale"/>.</summary>
        public const int TwoRowCards = 6;
        /// <summary>
        /// Cards are drawn at this scale when there are up to TwoRowCards of them, and at 1 beyond
        /// that.
        /// </summary>
        public const float TwoRowScale = 1.2857143f;

        /// <summary>
        /// The most authors a card shows, <see cref="AuthorsPerEdge"/> to an edge.
        /// </summary>
        public const int MaxAuthors = 8;

        public const int AuthorsPerEdge = 4;

        /// <summary>
        /// The widest padding beside an author's name (see <see cref="AuthorSizes"/>).
        /// </summary>
        public const float NamePadding = 20f;

        /// <summary>The narrowest padding beside an author's name.</summary>
        public const float MinNamePadding = 4f;

        /// <summary>
        /// Room beside an author's portrait for the plate's tip.
        /// </summary>
        public const float BannerTipInset = 12f;

        /// <summary>
        /// The gap between two authors on the same edge.
        /// </summary>
        public const float AuthorGap = 6f;

        /// <summary>
        /// The scale of the author portrait's outline.
        /// </summary>
        public const float PortraitStrokeScale = 0.5f;

        /// <summary>
        /// Content band edges, as fractions of the card's width.
        /// </summary>
        public const float ContentLeft = 0.1f;
        public const float ContentRight = 0.8f;
        public const float ParchmentArtScale = 1f / 6f;
        public const float VotePanelArtScale = 1f / 6f;
        public const float NameArtScale = 0.1f;
        public const float SoleAuthorBannerShare = 0.25f;
        public const float PanelInset = 20f;
        public const float AuthorOverhang = 15f;
        public const float AudienceHeight = 92f;
        public const float FocusScale = 2.5f;

        /// <summary>
        /// The vote panel's rectangle, as fractions of the card.
        /// </summary>
        public static Rect VotePanel => Rect.MinMaxRect(0.82f, 0.015f, 0.98f, 0.99f);

        /// <summary>Where the audience sits: above the vote panel's centre.</summary>
        public static Vector2 AudienceAnchor => new Vector2(VotePanel.center.x, 1.04f);

        /// <summary>
        /// The card's content band, above the ability floor for <paramref name="abilityCount"/>
        /// badges and left of the vote panel when votes are shown.
        /// </summary>
        public static Rect Content(int abilityCount, bool showVotes = true) =>
            Rect.MinMaxRect(ContentLeft, AnswerAbilityCardLayout.BandTop(abilityCount), showVotes ? ContentRight : 0.9f, 0.9f);

        /// <summary>
        /// Each author plate's width and name padding, edge by edge. The first edge stops short
        /// of the audience when there is one; the other runs past the panel.
        /// </summary>
        public static (float[], float[]) AuthorSizes(IReadOnlyList<float> measuredNames, float panelWidth, float audienceWidth, float plaqueScale = 1f)
        {
            // Authors past MaxAuthors are ignored; edges are filled AuthorsPerEdge at a time.
            var count = Mathf.Min(measuredNames.Count, MaxAuthors);
            var widths = new float[count];
            var paddings = new float[count];
            for (var first = 0; first < count; first += AuthorsPerEdge)
            {
                var n = Mathf.Min(AuthorsPerEdge, count - first);
                // When the audience is present the first edge stops 8 px short of its left side;
                // the second edge may run 10 px past the panel.
                var edge = audienceWidth > 0f && first == 0
                    ? panelWidth * AudienceAnchor.x - audienceWidth * 0.5f - 8f
                    : panelWidth + 10f;
                // Width is converted into unscaled plaque units, so a larger plaque scale leaves
                // fewer units for the names.
                var available = (edge - AuthorOffset(first, plaqueScale).x) / plaqueScale - (n - 1) * AuthorGap;

                var namesWidth = 0f;
                for (var i = first; i < first + n; i++)
                    namesWidth += Mathf.Max(1f, measuredNames[i]);

                var portrait = AuthorPortraitWidth(count) + BannerTipInset;
                // The padding estimate measures names at no more than 18 pt.
                var names = namesWidth * Mathf.Min(1f, 18f / AuthorFontSize(count));
                var padding = Mathf.Clamp((available - n * portrait - names) / (2f * n), MinNamePadding, NamePadding);
                var fixedWidth = portrait + padding * 2f;
                // Names shrink to fit but never grow past their measured width.
                var nameScale = Mathf.Clamp01((available - n * fixedWidth) / namesWidth);

                for (var i = first; i < first + n; i++)
                {
                    widths[i] = fixedWidth + Mathf.Max(1f, measuredNames[i]) * nameScale;
                    paddings[i] = padding;
                }
            }

            return (widths, paddings);
        }

        public static float AuthorFontSize(int count) => count <= 2 ? 32f : 23f;

        public static float AuthorHeight(int count) => count <= 2 ? 36f : 28f;

        public static float AuthorPortraitWidth(int count) =>
            count <= 2 ? AuthorHeight(count) * 822f / 409f : 36f;

        /// <summary>A sole author's banner grows to <paramref name="bannerShare"/> of the card's height; several stay at their natural size.</summary>
        public static float AuthorScale(int count, float cardHeight, float bannerShare = SoleAuthorBannerShare) =>
            count != 1 ? 1f : Mathf.Max(1f, cardHeight * bannerShare / AuthorHeight(count));

        public static float AuthorBackingHeight(int count) => AuthorPortraitWidth(count) * 576f / 822f;

        public static float AuthorTop(int count, float scale) =>
            AuthorOffset(0, scale).y + AuthorBackingHeight(count) * scale;

        public static float RowScale(int cards) => cards > TwoRowCards ? 1f : TwoRowScale;

        /// <summary>The focused card's scale, capped so it fits <paramref name="room"/>.</summary>
        public static float FocusScaleFor(float cardHeight, float room) =>
            cardHeight > 0f ? Mathf.Min(FocusScale, room / cardHeight) : FocusScale;

        /// <summary>The first edge's authors hang from the card's top, the rest from its bottom.</summary>
        public static Vector2 AuthorAnchor(int index) =>
            new Vector2(0f, index < AuthorsPerEdge ? 1f : 0f);

        public static Vector2 AuthorOffset(int index, float scale = 1f) =>
            new Vector2(-PanelInset - AuthorOverhang * scale, index < AuthorsPerEdge ? BannerTipInset : -7f);
    }
}
