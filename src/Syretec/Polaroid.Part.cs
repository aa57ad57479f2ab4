using UnityEngine;

namespace Syretec
{
    internal sealed partial class Polaroid
    {
        /// <summary>The dark mat left showing around the drawing, in art pixels on each side.</summary>
        private const float MatBorder = 24f;

        /// <summary>The drawing's place: the mat's hole, less the mat border, in art pixels from the TOP-left.</summary>
        private static Rect PhotoArt => new Rect(
            Hole.x + MatBorder, Hole.y + MatBorder, Hole.width - 2f * MatBorder, Hole.height - 2f * MatBorder);

        /// <summary>Where the drawing sits on the card, as anchor shares from the bottom-left.</summary>
        public static Rect PhotoShares => Shares(PhotoArt);
    }
}
