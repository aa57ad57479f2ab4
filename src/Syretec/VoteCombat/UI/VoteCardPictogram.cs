using System;
using System.Collections.Generic;
using TMPro;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// A card's pictorial preview: up to <see cref="MaxRows"/> pictogram rows and an optional
    /// corner portrait. <see cref="Empty"/> is used when a card has no pictogram.
    /// </summary>
    public sealed class VoteCardPictogram
    {
        public const int MaxRows = 2;

        public static readonly VoteCardPictogram Empty = new VoteCardPictogram(Array.Empty<VoteCardPictogramRow>(), null);

        public VoteCardPictogram(IReadOnlyList<VoteCardPictogramRow> rows, string cornerPortraitKey)
        {
            // Rows are not capped at MaxRows here.
            Rows = rows ?? Array.Empty<VoteCardPictogramRow>();
            // An empty key is stored as null, so callers only need to check for null.
            CornerPortraitKey = string.IsNullOrEmpty(cornerPortraitKey) ? null : cornerPortraitKey;
        }

        public IReadOnlyList<VoteCardPictogramRow> Rows { get; }

        /// <summary>The portrait key shown in the pictogram's corner; <c>null</c> when there is none.</summary>
        public string CornerPortraitKey { get; }
    }

}
