/*
 * Lays out and animates one speaker's capsule card from a planned block. Show places the card,
 * picks left or right sprites, tints the panel, sets the hidden words, and places the medallion
 * and ribbon, then draws the card at its full row count. GrowWithWords switches on tracking: each
 * Update turns the typed text's shown count into a row count and grows the card only when that
 * count rises. Grow is the one place that moves the box, medallion and ribbon, so every growth
 * path goes through it. Show must run before any growth call, and Settle, also run on disable,
 * completes the running tweens.
 */
using DG.Tweening;
using Syretec.GameOver;
using Syretec.HostUi;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.ReadingPrompt
{
    /// <summary>
    /// The open capsule: the body and the tinted panel, whose middle grows with the words
    /// (<see cref="CapsuleGrowth"/> is the geometry), the words (one <see cref="PromptTypedText"/>),
    /// the round portrait medallion, and the name ribbon.
    /// </summary>
    public sealed class SpeakerCapsuleView : MonoBehaviour, IHostMotion
    {
        /// <summary>The capsule's fade, the landing fade, and the press squash.</summary>
        public const float FadeSeconds = 0.2f;
        /// <summary>
        /// The shorter fade ComeIn uses for Land.
        /// </summary>
        public const float LandFadeSeconds = 0.06f;
        /// <summary>
        /// Land starts the card at this scale and tweens it back to 1 over PressSeconds.
        /// </summary>
        public const float PressScale = 1.02f;
        public const float PressSeconds = 0.14f;
        [SerializeField] private CanvasGroup group;
        [SerializeField] private Image panel;
        [SerializeField] private Image body;
        [SerializeField] private Sprite bodyLeft;
        [SerializeField] private Sprite bodyRight;
        [SerializeField] private Sprite panelLeft;
        [SerializeField] private Sprite panelRight;
        [SerializeField] private PromptTypedText text;
        [SerializeField] private SpeakerMedallionView medallion;
        [SerializeField] private NameRibbonView ribbon;
        private Tween fade;
        private Tween press;
        private Tween growTween;
        private bool animateGrowth;
        private CapsuleGrowth growth;
        private Rect ribbonRect;
        /// <summary>
        /// rowsShown is the last value given to Grow and can be fractional mid-tween; rowsTo is the
        /// highest row target reached so far; growing enables Update's polling.
        /// </summary>
        private float rowsShown;
        private int rowsTo;
        private bool growing;

        public PromptTypedText Text => text;

        /// <summary>The group's opacity.</summary>
        public float Alpha => group.alpha;

        /// <summary>The medallion.</summary>
        public SpeakerMedallionView Medallion => medallion;

        /// <param name="font">The font the capsule's prose is set in.</param>
        public void Show(PromptCapsuleBlock block, PromptPlannedLine line, TMP_FontAsset font, bool fallback)
        {
            bool left = block.Side == PromptSide.Left;
            Rect box = block.Box;
            PromptFrame.Place((RectTransform)transform, box, PromptFrame.PageOrigin, new Vector2(0.5f, 0.5f));

            // Clears any scale left over from an interrupted press so the new card starts at its
            // natural size.
            transform.localScale = Vector3.one;
            body.sprite = left ? bodyLeft : bodyRight;
            panel.sprite = left ? panelLeft : panelRight;

            // The panel takes the speaker's colour as a tint.
            panel.color = SpeakerPalette.Fill(line.Colour);

            // The block box's position is the reference for the text, medallion and ribbon; Grow
            // uses the same point, so they stay aligned as the card grows.
            Vector2 centre = box.position;
            PromptTextStyle.Body(text.Label, font, fallback, block.FontSize);
            PromptFrame.PlaceText((RectTransform)text.transform, block.TextX, block.FirstBaseline,
                block.TextWidth + block.FontSize, centre, box.yMax - block.FirstBaseline);

            // Leading is turned into em, so 36 leading at font size 30 gives
            // "<line-height=1.2em>"; the words stay hidden until a reveal starts.
            text.SetHidden(PromptTextStyle.Leading(block.Leading / block.FontSize), block.BrokenText());

            PromptFrame.PlaceAt((RectTransform)medallion.transform, block.RingCentre, centre);
            var identity = line.Identity;
            medallion.Show(block.Side,
                identity.HasValue ? identity.Value.Portrait : null,
                identity?.FaceWindow);
            // Kept unshifted because Grow subtracts the rise from this rect on every call.
            ribbonRect = block.Ribbon;
            ribbon.Show(block.Name, block.Ribbon, centre, SpeakerPalette.Fill(line.Colour));

            growth = new CapsuleGrowth(block);
            // Until GrowWithWords runs, Update does nothing and the card stays at its full rows.
            growing = false;

            Grow(growth.Rows);
        }

        /// <summary>
        /// Restates the reveal's progress: the middle grows to the rows the words have reached, and the
        /// ribbon and medallion ride up with it.
        /// </summary>
        public void GrowWithWords(int shown, bool animate)
        {
            growTween?.Kill();
            // Snaps straight to the rows for the current count, which can be fewer than the full
            // rows Show drew; animate affects only later increments in Update.
            rowsTo = growth.RowsFor(shown);
            growing = true;
            animateGrowth = animate;
            Grow(rowsTo);
        }

        /// <summary>The whole card, all the rows.</summary>
        public void Whole()
        {
            // Stops polling so a reveal still running cannot change the full size.
            growing = false;
            growTween?.Kill();
            if (growth != null)
            {
                Grow(growth.Rows);
            }
        }

        /// <summary>Fades in; animated unless told otherwise.</summary>
        public void Appear(bool animate)
        {
            ComeIn(animate, false);
        }

        private void ComeIn(bool animate, bool landing)
        {
            fade?.Kill();
            // Fades only when asked, when host motion is on and when active; otherwise the alpha
            // jumps to 1.
            if (animate && HostUiMotion.Enabled && isActiveAndEnabled)
            {
                group.alpha = 0f;
                fade = group.DOFade(1f, landing ? LandFadeSeconds : FadeSeconds)
                    .SetEase(Ease.OutCubic).SetUpdate(true).SetLink(gameObject);

                // The medallion is inactive when the line has no portrait, so it gets no pop.
                if (!medallion.isActiveAndEnabled)
                {
                    return;
                }

                if (landing)
                {
                    medallion.Land();
                    return;
                }

                medallion.Pop();
            }
            else
            {
                group.alpha = 1f;
            }
        }

        /// <summary>
        /// The landing arrival over a small press squash; nothing when the capsule is already fully shown.
        /// </summary>
        public void Land(bool animate)
        {
            // A fully opaque card with no fade running is left as it is, with no second fade or
            // squash.
            if (group.alpha >= 1f && (fade == null || !fade.IsActive()))
            {
                return;
            }

            ComeIn(animate, true);

            press?.Kill();
            // The scale is reset before the animate check, so a land without animation leaves it
            // at 1.
            transform.localScale = Vector3.one;
            if (!animate || !HostUiMotion.Enabled || !isActiveAndEnabled)
            {
                return;
            }

            transform.localScale = Vector3.one * PressScale;
            press = transform.DOScale(1f, PressSeconds)
                .SetEase(Ease.OutCubic).SetUpdate(true).SetLink(gameObject);
        }

        /// <summary>Away, instantly.</summary>
        public void Conceal()
        {
            fade?.Kill();
            press?.Kill();
            transform.localScale = Vector3.one;
            group.alpha = 0f;

            // The speaking aura is hidden at once, without its release tween.
            medallion.SetSpeaking(false, false);
        }

        /// <summary>
        /// Completes every running tween, the medallion's too. No-op when nothing animates.
        /// </summary>
        public void Settle()
        {
            // Completing a tween jumps it to its end value; completing growTween leaves Grow at
            // its target rows.
            if (fade != null && fade.IsActive())
            {
                fade.Complete();
            }

            if (press != null && press.IsActive())
            {
                press.Complete();
            }

            if (growTween != null && growTween.IsActive())
            {
                growTween.Complete();
            }

            medallion.Settle();
        }

        private void OnDisable()
        {
            // Disabling mid-animation leaves the end state rather than a part-faded or part-scaled
            // card.
            Settle();
        }

        private void Update()
        {
            if (!growing)
            {
                return;
            }

            int rows = growth.RowsFor(text.ShownCount);
            // Rows never shrink here. For example, rowsTo 2 and a count that now needs 3 rows
            // tween from rowsShown, perhaps 1.6 mid-tween, to 3.
            if (rows <= rowsTo)
            {
                return;
            }

            float at = rowsShown;
            rowsTo = rows;

            growTween?.Kill();
            if (!animateGrowth || !HostUiMotion.Enabled)
            {
                Grow(rows);
                return;
            }

            // Calls Grow each frame with the interpolated rows; unlike the fades it has no
            // SetUpdate(true), so it runs on scaled time.
            growTween = DOVirtual.Float(at, rows, 0.12f, Grow)
                .SetEase(Ease.OutCubic).SetLink(gameObject);
        }

        private void Grow(float rows)
        {
            rowsShown = rows;

            PromptCapsuleBlock capsule = growth.Capsule;
            PromptFrame.Place((RectTransform)transform, growth.BoxFor(rows), PromptFrame.PageOrigin, new Vector2(0.5f, 0.5f));

            // Medallion and ribbon are offset by the same rise along y from their Show positions,
            // so they move together with the card's height.
            float rise = growth.RideUp(rows);
            Vector2 centre = capsule.Box.position;
            PromptFrame.PlaceAt((RectTransform)medallion.transform,
                capsule.RingCentre + Vector2.down * rise, centre);
            Rect ribbonAt = ribbonRect;
            ribbonAt.y -= rise;
            PromptFrame.Place((RectTransform)ribbon.transform, ribbonAt, centre);
        }
    }
}
