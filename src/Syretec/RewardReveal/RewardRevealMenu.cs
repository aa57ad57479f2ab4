using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.RewardReveal
{
    /// <summary>
    /// The reward reveal screen: a centrepiece (the earned skin's silhouette, an item icon, or
    /// the portrait just unlocked) with a burst of stars, a title and a subtitle. One screen,
    /// three adapters: every reward site fills this menu rather than getting a screen of its own.
    /// </summary>
    public sealed class RewardRevealMenu : MenuPanelController
    {
        /// <summary>The canvas sorting order the screen draws at while shown.</summary>
        public const int CanvasSortingOrder = 35;

        /// <summary>The centrepiece's longest side at most, px</summary>
        public const float CentrepieceSize = 256f;

        /// <summary>
        /// The largest on-screen size of one sprite texel, px: a centrepiece is drawn at this
        /// scale unless that would make it larger than <see cref="CentrepieceSize" />.
        /// </summary>
        public const float ReferencePixelsPerTexel = 0.5f;

        [SerializeField] private TMP_Text titleLabel;
        [SerializeField] private TMP_Text subtitleLabel;
        [SerializeField] private Image icon;
        [SerializeField] private Image silhouette;
        [SerializeField] private Image silhouetteOutline;
        [SerializeField] private Image portrait;
        [Tooltip("Each SkinPlacement's white silhouette, by the enum's order.")]
        [SerializeField] private Sprite[] silhouetteFills = System.Array.Empty<Sprite>();
        [Tooltip("Each SkinPlacement's untinted outline, by the enum's order.")]
        [SerializeField] private Sprite[] silhouetteOutlines = System.Array.Empty<Sprite>();
        [SerializeField] private RewardRevealBurst burst;

        private int presentation;

        /// <summary>Fires once, when this screen's GameObject is destroyed.</summary>
        internal event System.Action Destroyed;

        internal TMP_Text TitleLabel => titleLabel;
        internal TMP_Text SubtitleLabel => subtitleLabel;
        internal Image Icon => icon;
        internal Image Silhouette => silhouette;
        internal Image SilhouetteOutline => silhouetteOutline;

        internal Image Portrait => portrait;

        /// <summary>The pair (fill, outline) the screen draws for one kind of slot</summary>
        internal (Sprite fill, Sprite outline) SilhouetteFor(SkinPlacement placement)
        {
            // The silhouette arrays are indexed by the enum's value. A placement past either
            // array's end gives a null sprite, and that image is hidden.
            int i = (int)placement;
            return (i < silhouetteFills.Length ? silhouetteFills[i] : null, i < silhouetteOutlines.Length ? silhouetteOutlines[i] : null);
        }

        /// <summary>
        /// Fills the centrepiece and the copy. Latest presentation wins (a second prize must not
        /// be overwritten by the first one's late icon load).
        /// </summary>
        public async Task PresentAsync(RewardRevealContent content)
        {
            if (content == null)
            {
                return;
            }

            // Each call takes a new number. An awaited load only applies if no later call has
            // started since.
            int mine = ++presentation;
            titleLabel.text = content.Title;
            subtitleLabel.text = content.Subtitle ?? string.Empty;
            // Hiding the subtitle object, not just clearing its text, lets the layout close the
            // gap.
            subtitleLabel.gameObject.SetActive(content.Subtitle != null);

            // Only the active visual shows (the other Images would otherwise draw their
            // last sprites over the centrepiece).
            icon.gameObject.SetActive(content.Centrepiece == RewardCentrepiece.ItemIcon);
            silhouette.gameObject.SetActive(content.Centrepiece == RewardCentrepiece.SkinSilhouette);
            silhouetteOutline.gameObject.SetActive(content.Centrepiece == RewardCentrepiece.SkinSilhouette);
            portrait.gameObject.SetActive(content.Centrepiece == RewardCentrepiece.Portrait);

            switch (content.Centrepiece)
            {
                case RewardCentrepiece.SkinSilhouette:
                    (Sprite fill, Sprite outline) = SilhouetteFor(content.Placement);
                    Show(silhouette, fill);
                    Show(silhouetteOutline, outline);
                    // Only the fill takes the skin's colour; the outline keeps its own.
                    silhouette.color = content.Tint;
                    break;

                case RewardCentrepiece.Portrait:
                    Show(portrait, PortraitSpriteLibrary.Get(content.Character));
                    break;

                default:
                    // The one path that fetches a sprite: guard the screen's lifetime and this
                    // presentation.
                    icon.enabled = false;
                    Sprite loaded = await ItemIconAddressableService.Instance.GetOrLoadIconAsync(content.IconItemId);
                    // The Unity null check catches a screen destroyed during the await, because
                    // touching its Images would throw.
                    if (this == null || mine != presentation)
                    {
                        return;
                    }
                    Show(icon, loaded);
                    break;
            }
        }

        /// <summary>
        /// Shows the menu above the others and, unless it was already open, plays the burst and
        /// the reward sound.
        /// </summary>
        public override void ShowMenu(float delayToFadeIn, float fadeInTime)
        {
            // Re-showing an open menu never restarts the reveal.
            bool reopened = showingMenu && canvas.gameObject.activeSelf;

            base.ShowMenu(delayToFadeIn, fadeInTime);
            // Drawing over the caller's other canvases depends on overrideSorting; without it
            // sortingOrder is ignored.
            canvas.overrideSorting = true;
            canvas.sortingOrder = CanvasSortingOrder;

            if (!reopened)
            {
                if (burst != null)
                {
                    burst.Play();
                }
                SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Confirmations_Reward_1.ToSoundEffectKey(), 1, 1);
            }
        }

        private void OnDestroy()
        {
            // The handler list is cleared before invoking, so the event fires at most once even if
            // a handler destroys again.
            System.Action destroyed = Destroyed;
            Destroyed = null;
            destroyed?.Invoke();
        }

        private static void Show(Image image, Sprite sprite)
        {
            image.sprite = sprite;
            image.enabled = sprite != null;
            if (sprite == null)
            {
                return;
            }

            // Sized from the sprite's texels: at most ReferencePixelsPerTexel each, and never
            // beyond CentrepieceSize on the longer side.
            UnityEngine.Vector2 texels = sprite.rect.size;
            // A 128-texel sprite is drawn at 0.5 px per texel, giving 64 px. A 1024-texel one is
            // capped at 256/1024 = 0.25, giving 256 px.
            float pixelsPerTexel = Mathf.Min(ReferencePixelsPerTexel, CentrepieceSize / Mathf.Max(texels.x, texels.y));
            image.rectTransform.sizeDelta = texels * pixelsPerTexel;
        }
    }
}
