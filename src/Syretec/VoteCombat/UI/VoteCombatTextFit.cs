using System;

namespace Syretec.VoteCombat.UI
{
    /// <summary>Font sizing for a line of text that must fit a fixed width.</summary>
    public static class VoteCombatTextFit
    {
        /// <summary>
        /// The largest font size, no larger than <paramref name="font"/>, at which a line needing
        /// <paramref name="widthPerPoint"/> per point of size, plus <paramref name="sidePaddingEm"/>
        /// em of padding on each side and <paramref name="extra"/> fixed width, fits in
        /// <paramref name="room"/>. Never negative.
        /// </summary>
        public static float FontToFit(float font, float widthPerPoint, float room, float sidePaddingEm, float extra)
        {
            float perPoint = Math.Max(0f, widthPerPoint) + 2f * Math.Max(0f, sidePaddingEm);
            float free = room - extra;
            if (free <= 0f) return 0f;
            if (perPoint <= 0f) return Math.Max(0f, font);
            return Math.Max(0f, Math.Min(font, free / perPoint));
        }
    }
}
