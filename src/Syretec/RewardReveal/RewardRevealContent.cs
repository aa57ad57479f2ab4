using System;
using UnityEngine;

namespace Syretec.RewardReveal
{
    /// <summary>
    /// What the reward screen has to show: a centrepiece to reveal and what to say about it.
    /// The kinds are an item's icon, a skin's silhouette, or a playable character's portrait,
    /// so the screen is one design spoken through three adapters.
    /// </summary>
    public sealed class RewardRevealContent
    {
        private RewardRevealContent(RewardCentrepiece centrepiece, string title, string subtitle)
        {
            Centrepiece = centrepiece;
            // A null title becomes empty so the label never receives null.
            Title = title ?? string.Empty;
            // An empty subtitle counts as none, which hides the subtitle line instead of leaving a
            // blank row.
            Subtitle = string.IsNullOrEmpty(subtitle) ? null : subtitle;
        }

        /// <summary>What the screen puts at its centrepiece</summary>
        public RewardCentrepiece Centrepiece { get; }

        /// <summary>The headline under the reveal</summary>
        public string Title { get; }

        /// <summary>The line under that (null = none shown)</summary>
        public string Subtitle { get; }

        /// <summary>The item to draw (<see cref="RewardCentrepiece.ItemIcon" />)</summary>
        public string IconItemId { get; private set; }

        /// <summary>The character-skin slot to draw (<see cref="RewardCentrepiece.SkinSilhouette" />)</summary>
        public SkinPlacement Placement { get; private set; }

        /// <summary>The skin's colour (white when it has none or it does not parse)</summary>
        public Color Tint { get; private set; } = Color.white;

        /// <summary>The playable character to draw (<see cref="RewardCentrepiece.Portrait" />)</summary>
        public CharacterId Character { get; private set; }

        /// <summary>An unlocked item: a skin shows its silhouette, anything else its icon</summary>
        public static RewardRevealContent ForItem(Item item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            string name = Localization.TItemName(item.id);
            // A skin without a placement has no silhouette slot, so it falls through to the icon
            // path.
            if (UnlockableItems.KindOf(item) == UnlockableKind.Skin && item.skinPlacement.HasValue)
            {
                // The skin's character rides the line under the reveal.
                string character = UnlockableItems.SkinCharacterOf(item);
                // With no character for the skin, the subtitle is null and the line is hidden.
                return new RewardRevealContent(RewardCentrepiece.SkinSilhouette, name, character != null ? Localization.TCharacterName(character) : null)
                {
                    Placement = item.skinPlacement.Value,
                    Tint = CssColor.TryParse(item.color, out Color tint) ? tint : Color.white,
                };
            }

            return new RewardRevealContent(RewardCentrepiece.ItemIcon, name, null) { IconItemId = item.id };
        }

        /// <summary>A playable character</summary>
        public static RewardRevealContent ForCharacter(CharacterId character)
        {
            string name = Localization.TCharacterName(character.ToString());
            return new RewardRevealContent(RewardCentrepiece.Portrait, name, Localization.T(PlayableCharacterKey, ("name", name)))
            {
                Character = character,
            };
        }

        /// <summary>A Next Fest prize (only the Steam key is known; anything else gets no screen)</summary>
        public static RewardRevealContent ForDemoPrize(string prize)
        {
            (string title, string key) = prize switch
            {
                "steamKey" => (SteamKeyKey, SteamKeyIcon),
                _ => (null, null),
            };
            // Callers must handle null here: an unknown prize returns no content, and the screen
            // then skips itself.
            if (title == null)
            {
                Debug.LogWarning($"[RewardRevealContent] Unknown Next Fest prize '{prize}'; no reward screen for it.");
                return null;
            }

            // For the Steam key the icon id is a sprite name, not an item id, yet it loads through
            // the same item-icon path.
            return new RewardRevealContent(RewardCentrepiece.ItemIcon, Localization.T(title), Localization.T(ClaimOnPhoneKey))
            {
                IconItemId = key,
            };
        }

        // Loc keys and the keys' sprites.
        public const string PlayableCharacterKey = "rewardReveal.playableCharacter";
        public const string ClaimOnPhoneKey = "rewardReveal.claimOnPhone";
        public const string SteamKeyKey = "rewardReveal.prize.steamKey";
        public const string SteamKeyIcon = "LabyrinthKey";

        /// <summary>
        /// The slot's name for its silhouette: the accessory slot is called "Chip", the others
        /// keep their own names.
        /// </summary>
        public static string SilhouetteName(SkinPlacement placement)
        {
            // This comes from the enum name, so renaming a SkinPlacement member changes the name
            // it returns.
            return placement == SkinPlacement.Accessory ? "Chip" : placement.ToString();
        }
    }
}
