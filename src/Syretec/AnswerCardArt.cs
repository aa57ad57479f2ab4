namespace Syretec
{
    using TMPro;
    using UnityEngine;

    /// <summary>
    /// The answer card's artwork and the inks it is trimmed in.
    /// </summary>
    [CreateAssetMenu(menuName = "Syretec/Answer Card Art")]
    public sealed class AnswerCardArt : ScriptableObject
    {
        /// <summary>
        /// The card's base ink, also used for author plates that have no grid slot.
        /// </summary>
        public static readonly Color Ink = new Color32(0x37, 0x1E, 0x13, 0xFF);
        /// <summary>
        /// The upvote's violet.
        /// </summary>
        public static readonly Color VoteInk = new Color32(0x62, 0x31, 0x8E, 0xFF);
        /// <summary>
        /// The author plate's ink, a near-black.
        /// </summary>
        public static readonly Color PlateInk = new Color32(0x00, 0x08, 0x29, 0xFF);

        public Sprite Parchment;
        public Sprite VotePanel;
        public Sprite Upvote;
        public Sprite NameFill;
        public Sprite NameOutline;
        public Sprite PortraitFill;
        public Sprite PortraitOutline;
        public Sprite PortraitMask;
        public Sprite AbilityFill;
        public Sprite AbilityOutline;
        public Sprite ItemPlate;
        public Sprite ItemPlateShadow;
        public TMP_FontAsset PlayerNameFont;
        public Texture2D Polaroid;
    }
}
