namespace Syretec
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// The author of one answer as the title banner puts it: the name the round shows, the
    /// portrait it draws, and the color it trims the plate in - the player's grid slot color.
    /// </summary>
    public readonly struct AnswerCardAuthor
    {
        public readonly string Name;
        public readonly Color Color;

        /// <summary>The author's portrait, or the empty slot's when they have none.</summary>
        public readonly Sprite Portrait;

        public AnswerCardAuthor(string name, Color color, Sprite portrait)
        {
            Name = name ?? string.Empty;
            Color = color;
            Portrait = portrait;
        }

        /// <summary>The color without a slot: the card's own ink.</summary>
        public static readonly Color NoSlotColor = AnswerCardArt.Ink;

        /// <summary>
        /// The round's authors in order, at most <see cref="AnswerCardLayout.MaxAuthors"/>. An
        /// unknown id falls back to <paramref name="soleAuthorName"/> when it is the only one.
        /// </summary>
        public static List<AnswerCardAuthor> For(
            IReadOnlyList<string> playerIds,
            string soleAuthorName,
            IReadOnlyDictionary<string, Player> players,
            PlayerGridUIManager grid)
        {
            var authors = new List<AnswerCardAuthor>();
            if (playerIds == null) return authors;

            foreach (var id in playerIds)
            {
                // The cap counts authors actually added; names skipped below do not use up a
                // place.
                if (authors.Count == AnswerCardLayout.MaxAuthors) break;

                Player player = null;
                if (id != null && players != null)
                    players.TryGetValue(id, out player);
                // The sole-author name only applies when the list holds exactly one id.
                var name = player != null ? player.Name : (playerIds.Count == 1 ? soleAuthorName : null);
                // Authors with no usable name are skipped and get no banner.
                if (string.IsNullOrWhiteSpace(name)) continue;

                // The plate is trimmed in the player's grid slot color; without one, in the card's ink.
                var slot = player != null && grid != null ? grid.GetSlotByPlayerId(id) : null;
                var color = slot != null && slot.backgroundImage != null
                    ? slot.backgroundImage.color
                    : NoSlotColor;

                var character = player != null ? player.Character : default(CharacterId);
                // A missing portrait falls back to the empty slot sprite, so the field is set
                // whenever the library has an empty slot.
                authors.Add(new AnswerCardAuthor(name, color, PortraitSpriteLibrary.Get(character) ?? PortraitSpriteLibrary.EmptySlot));
            }

            return authors;
        }
    }
}
