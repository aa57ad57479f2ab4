using System;
using System.Collections.Generic;
using DG.Tweening;
using Febucci.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using System.Threading.Tasks;
using UnityEngine.UI;
using Unity.VectorGraphics;

namespace Syretec
{
    /// <summary>
    /// One player's answer shown as a card: text or drawing, authors, an animated vote count and
    /// ability or item badges. The card wears either the parchment face or the polaroid face, and
    /// it can be restood whenever its size changes because everything it shows is kept in the
    /// shown* fields.
    /// </summary>
    public class AnswerSlot : BaseAnswerSlot
    {
        public const float ScreenCenterFocusTotalDuration = 3f;

        // ---- Inspector ----------------------------------------------------

        [SerializeField] public Image slotBackgroundImage;
        [SerializeField] public TMP_Text answerText;

        [SerializeField] private AnswerCardArt cardArt;
        private AnswerCardView cardView;

        [SerializeField] public GameObject votesImage;
        [SerializeField] public string PlayerId;

        [Header("Transform Tweening")]
        [SerializeField] private RectTransform transformTweeningTarget;
        private Sequence transformTweenSequence;

        [Header("Drawing")]
        [SerializeField] private GameObject drawingContainer;
        [SerializeField] private SVGImage drawingImage;
        [SerializeField] private LoadingIndicatorObject drawingLoadingIndicator;

        [Header("Jitter")]
        [SerializeField] private UIJitter uiJitter;

        /// The ability badge of this card, built lazily.
        private AnswerAbilityBadgeView abilityBadge;

        // The answer text's authored colour, kept while an ability tint is
        // applied so it can be restored afterwards.
        private System.Nullable<Color> answerTextAuthoredColor;

        // Everything the card has on it, kept so the card can be restood.
        private System.Collections.Generic.IReadOnlyList<AnswerCardAuthor> shownAuthors;
        private bool shownVotes;
        private System.Collections.Generic.List<AnswerAbility> shownAbilities;
        private System.Nullable<AnswerCardItem> shownItem;

        private Sequence votesTallySequence;

        private string drawingFallbackText;
        private string pendingDrawingUrl;
        private bool subscribedToDrawingEvents;
        private IDrawingCommunicator drawingCommunicator;

        /// Public accessor for the player name font asset of this answer slot.
        public TMP_FontAsset PlayerNameFont => cardArt != null ? cardArt.PlayerNameFont : null;

        /// The ability id the badge currently shows.
        public string ShownAbilityId => abilityBadge?.ShownAbilityId;

        // The item id the badge currently shows, kept apart from ShownAbilityId.
        public string ShownItemId => abilityBadge?.ShownItemId;

        /// The badge this card draws its ability onto, built on first use.
        /// Exposed so something riding above the card can be aimed at it
        /// rather than at the card's middle.
        public AnswerAbilityBadgeView AbilityBadge => abilityBadge;

        public IDrawingCommunicator DrawingCommunicator => drawingCommunicator;

        public AnswerCardFace Face => face;

        // ---- BaseAnswerSlot -----------------------------------------------

        /// Binds the answer to the card. <paramref name="showVotes"/> reveals
        /// the vote count, <paramref name="isAudienceVote"/> marks the card
        /// with the live audience's badge, and <paramref name="playCardFlickSfx"/>
        /// plays the card-placement whoosh when true; set to false at call
        /// sites where the sound is already played elsewhere.
        public void SetAnswer(
            Answer answer,
            bool showPlayerName = false,
            bool showVotes = false,
            bool jitter = false,
            bool showPop = true,
            bool isAudienceVote = false,
            bool playCardFlickSfx = true,
            bool playAbilitySfx = false,
            // Who authored the card, for the cards that declare it.
            System.Collections.Generic.IReadOnlyList<AnswerCardAuthor> authors = null)
        {

            // Reset any dimming state from previous answer
            SetDimmed(false);

            // In case more than one of the same player's answer is repicked among batches that panel shows in
            // a single UI element. It's unlikely but potentially possible when remix emits more than one answer per player.
            this.votesTallySequence?.Kill();
            // A vote pulse left running across the card's reuse would carry
            // over into the next answer.
            this.cardView?.ResetVotePulse();

            if (this.answerText != null)
            {
                // Rich text is turned off so player-written text shows literally and is not parsed
                // as TextMeshPro tags.
                this.answerText.richText = false;
            }

            this.SetPlayerName(showPlayerName ? answer.PlayerName : "");
            this.SetVotesValue(answer.Votes, showVotes);
            if (this.votesImage != null)
            {
                this.votesImage.SetActive(showVotes);
            }
            this.SetAudienceVoteActive(isAudienceVote);
            if (isAudienceVote)
            {
                SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Confirmation_Jingle_1.ToSoundEffectKey());
            }
            this.PlayerId = answer.PlayerId;
            if (playCardFlickSfx)
            {
                // The card-placement whoosh.
                SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Card_Flick_1.ToSoundEffectKey());
            }

            List<AnswerAbility> abilities = ResolveAbilities(answer);
            AnswerCardItem? item = ResolveItem(answer);
            // Authors are kept only when names are shown. A later Relayout therefore never reveals
            // names that this bind hid.
            shownAuthors = showPlayerName ? (IReadOnlyList<AnswerCardAuthor>)authors : null;
            shownVotes = showVotes;
            shownAbilities = abilities;
            shownItem = item;
            // A costumed answer moves to the polaroid frame; a bare drawing keeps
            // the parchment.
            face = FaceFor(answer);
            // The badge count comes from the shown fields just written, so the design reserves
            // room for every ability plus the item.
            this.ApplyCardDesign(shownAuthors, showVotes, BadgeCount);
            this.ApplyAnswerContent(answer);
            // Runs after the content so the tint lands on the text that has just been set.
            this.ApplyAnswerAbility(answer, abilities, item, playAbilitySfx, showVotes);
            // Last of all: an author name must always read over the plate.
            cardView?.BringAuthorsToFront();

            // Resolve and enable jitter
            if (this.uiJitter == null)
            {
                // Looked up once on the same object when not assigned, and kept for later binds
                // and for Clear.
                this.uiJitter = GetComponent<UIJitter>();
            }
            if (jitter && this.uiJitter != null)
            {
                this.uiJitter.EnableJitter(enabled: jitter, recaptureBase: true);
            }

            this.PlayPop(showPop);
        }

        /// Wears the art sheet on the card and shows its authors, votes and
        /// badge slots. Without an art sheet the card keeps the stock look.
        private void ApplyCardDesign(
            IReadOnlyList<AnswerCardAuthor> authors,
            bool showVotes,
            int abilityCount)
        {
            // The card view is built once and reused by every later bind and restand.
            if (cardView == null)
            {
                // The art needs the sheet and the text's parent body to mount on.
                if (cardArt == null || answerText == null
                    || answerText.transform.parent as RectTransform is not RectTransform body)
                {
                    // Without the art sheet or a parent body, the stock name strip and vote image
                    // stay as SetAnswer left them.
                    return;
                }
                cardView = new AnswerCardView(
                    body,
                    slotBackgroundImage,
                    answerText,
                    votesText,
                    audienceVoteImage,
                    drawingContainer != null ? (RectTransform)drawingContainer.transform : null,
                    cardArt);
            }
            // The art sheet carries the name, so the old strip stays hidden.
            if (playerNameText != null)
            {
                // Hidden on every design pass, because SetAnswer re-enables the vote image just
                // before.
                playerNameText.gameObject.SetActive(false);
            }
            if (votesImage != null)
            {
                votesImage.SetActive(false);
            }
            StandCard();
            ShowFace();
            cardView.Show(authors, showVotes, abilityCount, face);
        }

        public void SetDimmed(bool dimmed)
        {
            cardView?.SetDimmed(dimmed);
        }

        /// The height of the card body, for cross-reveal slot alignment.
        public float CardHeight => ParchmentSize.y;

        // The card's at-rest body size. Cached on first read from the
        // tweening target's size.
        private Vector2? parchmentSize;
        /// <summary>
        /// Cached on the first read, before StandCard ever writes sizeDelta. A polaroid stand
        /// overwrites sizeDelta with its own size, so reading sizeDelta again later would lose the
        /// parchment size. Only SetCardHeight changes it after that.
        /// </summary>
        private Vector2 ParchmentSize => this.parchmentSize ??= this.transformTweeningTarget != null
            ? this.transformTweeningTarget.sizeDelta
            : Vector2.zero;

        /// The card body's rect at rest, in the slot's own space. Falls back
        /// to the slot's rect when there is no tweening target.
        public Rect CardAtRest
        {
            get
            {
                var slot = (RectTransform)transform;
                RectTransform body = this.transformTweeningTarget;
                if (body == null)
                {
                    return slot.rect;
                }
                // The body's rect is measured from its anchor point. StandCard always sets
                // anchorMin equal to anchorMax, so anchorMin alone gives that point. Example: a
                // slot rect of (-200,-300, 400x600) with anchor (0.5,0.5) puts the point at (0,0).
                // A body rect at (-150,-200) sized 300x400 then sits at (-150,-200) in the slot.
                Vector2 bodyInSlot = Rect.NormalizedToPoint(slot.rect, body.anchorMin);
                return new Rect(bodyInSlot + body.rect.position, body.rect.size);
            }
        }

        /// The rest face - the rect the card view draws in - mapped onto
        /// CardAtRest by the offsets between the drawn rect and the
        /// background's rect.
        public Rect FaceAtRest
        {
            get
            {
                Rect card = CardAtRest;
                if (cardView == null || slotBackgroundImage == null)
                {
                    return card;
                }
                RectTransform body = slotBackgroundImage.rectTransform;
                Rect hand = body.rect;
                Rect face = cardView.DrawnIn(body);
                // Each edge of the card moves by how far the drawn face is inset from the
                // background's rect. Example: with the background xMin at -150 and the face xMin
                // at -140, the card's xMin moves 10 inward.
                return Rect.MinMaxRect(
                    card.xMin + (face.xMin - hand.xMin), card.yMin + (face.yMin - hand.yMin),
                    card.xMax + (face.xMax - hand.xMax), card.yMax + (face.yMax - hand.yMax));
            }
        }

        /// Stands the card on a canvas for the dramatic reveal, measured from
        /// its face at rest, and places the character slot beside it.
        public void StandForReveal(RevealCardLayout layout, RectTransform canvas)
        {
            var cardRect = (RectTransform)transform;
            Rect face = FaceAtRest;
            Vector3 standing = canvas.InverseTransformPoint(cardRect.position);
            // The card's x is kept and its y is set so the layout's pivot for this face hangs
            // below the canvas's top edge.
            standing.y = canvas.rect.yMax - layout.PivotY(face);
            cardRect.position = canvas.TransformPoint(standing);
            if (characterRepresentationSlot != null)
            {
                var agentSlot = (RectTransform)characterRepresentationSlot.transform;
                // The slot's rest x is read once and reused on every rerun.
                if (winnerRestX == null)
                {
                    winnerRestX = agentSlot.anchoredPosition.x;
                }
                // A polaroid shifts the slot over by its own winner shift.
                float gutterShift = this.face == AnswerCardFace.Polaroid
                    ? AnswerItemCardLayout.WinnerShift(this.polaroidHeight)
                    : 0f;
                agentSlot.anchoredPosition = new Vector2(
                    winnerRestX.Value + gutterShift,
                    layout.WinnerY(face, CardAtRest));
            }
        }

        /// For the polaroid, resizes the card to the winner height of the
        /// layout's room. False on the parchment, which keeps its own size.
        public bool FitPolaroidTo(RevealCardLayout layout)
        {
            if (face != AnswerCardFace.Polaroid)
            {
                return false;
            }
            // The winner polaroid settles at the vertical middle of its slot.
            SetPolaroidSize(AnswerItemCardLayout.WinnerHeightFor(layout.Room), 0.5f);
            return true;
        }

        /// The winner's die rest spot: a fixed inset from the card's
        /// bottom-left corner at rest, in world space.
        public Vector3 DieRest
        {
            get
            {
                Rect card = CardAtRest;
                // The die rests 38 units in from the card's left edge, level with its bottom edge.
                return transform.TransformPoint(
                    new Vector3(card.xMin + 38f, card.yMin, 0f));
            }
        }

        /// Resizes the card to a column-filling height along the up-axis,
        /// keeping its width. No-op when unchanged so a rebind at the same
        /// size does not restand a polaroid.
        public void SetCardHeight(float height)
        {
            // Reading ParchmentSize here also fixes the cache before it is overwritten. Skipping
            // an equal height avoids a needless Relayout.
            if (this.transformTweeningTarget == null || Mathf.Approximately(this.ParchmentSize.y, height))
            {
                return;
            }
            this.parchmentSize = new Vector2(this.ParchmentSize.x, height);
            // Only the parchment follows this height - the polaroid is sized
            // off its own height.
            if (face == AnswerCardFace.Parchment)
            {
                Restand();
            }
        }

        /// The polaroid's height and where it settles on the up-axis. No-op
        /// when unchanged; restands the card when it shows the polaroid.
        public void SetPolaroidSize(float height, float restY)
        {
            if (Mathf.Approximately(this.polaroidHeight, height)
                && Mathf.Approximately(this.polaroidRestY, restY))
            {
                return;
            }
            this.polaroidHeight = height;
            this.polaroidRestY = restY;
            if (face == AnswerCardFace.Polaroid)
            {
                Restand();
            }
        }

        /// Rebuilds the card's design against its own current size when it
        /// has a bound answer, otherwise only resizes the body.
        private void Restand()
        {
            // shownAbilities is non-null only between SetAnswer and Clear. Null means no answer is
            // bound, so there is nothing to rebuild but the body size.
            if (shownAbilities != null)
            {
                Relayout();
            }
            else
            {
                StandCard();
            }
        }

        // Sizes and anchors the card body for its current face.
        private void StandCard()
        {
            if (transformTweeningTarget == null)
            {
                return;
            }
            Vector2 parchment = this.ParchmentSize;
            // A polaroid is sized off its own height, not the column-filling
            // size the parchment keeps.
            bool polaroidStands = face == AnswerCardFace.Polaroid;
            // The polaroid's size comes from its own height. The parchment keeps the cached column
            // size.
            transformTweeningTarget.sizeDelta = polaroidStands
                ? AnswerItemCardLayout.CardSize(this.polaroidHeight) : parchment;
            // Both anchors are kept equal, which CardAtRest relies on. The polaroid is anchored at
            // polaroidRestY on the up-axis, and the parchment at the middle.
            transformTweeningTarget.anchorMin = transformTweeningTarget.anchorMax
                = new Vector2(0.5f, polaroidStands ? this.polaroidRestY : 0.5f);
        }

        /// Regenerates the card against its current size from the shown
        /// authors, votes, abilities and item, keeping its dimming and a
        /// landed drawing.
        private void Relayout()
        {
            // The dimming outlives the art rebuild.
            bool wasDimmed = cardView != null && cardView.IsDimmed;
            // Captured before ApplyCardDesign, because its ShowFace puts the polaroid back to a
            // blank mount. The landed drawing is then composed again below.
            bool showsDrawing = drawingContainer != null && drawingContainer.activeSelf;

            SetDimmed(false);
            ApplyCardDesign(shownAuthors, shownVotes, BadgeCount);

            if (showsDrawing)
            {
                ShowItemText();
            }

            // Without any badge there is nothing to show. ApplyCardDesign has already laid out no
            // badge slots.
            if (BadgeCount > 0)
            {
                abilityBadge?.Show(shownAbilities, shownVotes, shownItem);
            }
            // The names go back over the plates.
            cardView?.BringAuthorsToFront();

            // Dimming goes back on last, over the rebuilt art and the restored badges.
            SetDimmed(wasDimmed);
        }

        private void OnDestroy()
        {
            cardView?.Dispose();
            UnsubscribeFromDrawingEvents();
        }

        public void SetDrawingCommunicator(IDrawingCommunicator communicator)
        {
            // Rebinding the same communicator keeps the current subscription and pending load
            // intact.
            if (ReferenceEquals(drawingCommunicator, communicator))
            {
                return;
            }

            // Unsubscribe reads the current field, so it must run before the field is replaced.
            // Otherwise the old communicator keeps calling the handlers.
            UnsubscribeFromDrawingEvents();
            drawingCommunicator = communicator;
        }

        // ---- Votes Tally Animation ------------------------------------------------
        public void PlayVotesTallyAnimation(int totalVotes)
        {
            if (this.votesText == null)
            {
                return;
            }

            // Kill in case of multiple answers per player
            this.votesTallySequence?.Kill();
            // A previous tally's pulse must not carry into this one.
            this.cardView?.ResetVotePulse();

            // The tally always counts up from zero, whatever the label showed before.
            this.votesText.text = "0";
            var votesTextRect = this.votesText.rectTransform;
            this.votesTallySequence = DOTween.Sequence()
                .AppendInterval(0.5f);

            if (totalVotes == 0)
            {
                // No votes: a single low thud and one short punch.
                this.votesTallySequence.AppendCallback(() =>
                    SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Percussion_Conga_3.ToSoundEffectKey(), 1f, 0.5f));
                // The zero-vote punch lasts 0.0375 s, the same as the shortest tick below. Its
                // pitch of 0.5 gives it the low sound.
                this.votesTallySequence.Append(votesTextRect.DOPunchScale(new Vector3(0.12f, 0.12f, 0), 0.15f / 4f, 8, 1f));
            }
            else
            {
                // The displayed values come from the tick plan, so the count may skip numbers
                // rather than step through each one.
                var ticks = VoteTallyTickPlan.Values(totalVotes);
                for (int i = 0; i < ticks.Count; i++)
                {
                    // A fresh local on each pass, so each callback shows its own tick's value and
                    // not the last one.
                    int voteValue = ticks[i];
                    // One bounce per tick, shorter the more ticks there are,
                    // with the pitch taken from the tick plan.
                    float pitch = VoteTallyTickPlan.Pitch(i, ticks.Count);
                    // The bounces share about 0.45 s. Four ticks take 0.1125 s each. Twenty ticks
                    // would take 0.0225 s each, which the floor raises to 0.0375 s.
                    float duration = Mathf.Max(0.0375f, 0.45f / ticks.Count);
                    this.votesTallySequence.AppendCallback(() =>
                        SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Percussion_Conga_3.ToSoundEffectKey(), 1f, pitch));
                    this.votesTallySequence.AppendCallback(() => this.votesText.text = voteValue.ToString());
                    this.votesTallySequence.Append(votesTextRect.DOPunchScale(new Vector3(0.12f, 0.12f, 0), duration, 8, 1f));
                    // Each punch is joined by the card's vote pulse.
                    if (this.cardView != null)
                    {
                        // Joined to the punch just appended, so the pulse and the punch start and
                        // end together.
                        this.votesTallySequence.Join(this.cardView.PulseVote(duration));
                    }
                }
            }
        }

        // ---- Private Method ------------------------------------------------

        private void OnDisable()
        {
            // Cancel any in-flight count-up so a re-enabled slot doesn't
            // resume mid-stream and race the new value against the stale
            // callback.
            this.votesTallySequence?.Kill();
            this.cardView?.ResetVotePulse();
            // Leaves the card at its rest position and scale, so a focus move cut off by disabling
            // does not stay on screen.
            this.ResetTransformTweenTarget();
        }

        private void ApplyAnswerContent(Answer answer)
        {
            if (answer == null)
            {
                this.ClearDrawingState();
                if (this.answerText != null)
                {
                    this.answerText.text = string.Empty;
                }
                return;
            }

            if (answer.ContainsDrawing
                && !string.IsNullOrWhiteSpace(answer.DrawingUrl)
                && this.drawingImage != null)
            {
                this.drawingLoadingIndicator?.Initialize();

                // The answer's text stands in while the drawing loads. The loading message is used
                // only when the answer has no text.
                this.drawingFallbackText = string.IsNullOrWhiteSpace(answer.Content)
                    ? "drawing.loading".T()
                    : answer.Content;
                // Resolved now so that the polaroid can compose the word once the sprite lands.
                itemText = AnswerItemText.Resolve(answer, "lions-labyrinth.customItem.conjuredFallback".T());

                if (this.answerText != null)
                {
                    this.answerText.text = string.Empty;
                    this.answerText.gameObject.SetActive(false);
                }

                // With no communicator the drawing can never arrive. Clearing the fallback text
                // makes the card show the no-drawing message instead of the answer's text.
                if (this.drawingCommunicator == null)
                {
                    this.drawingFallbackText = null;
                    this.ShowDrawingFallback();
                    return;
                }

                // A sprite already cached shows at once, and any subscription left from an earlier
                // answer is dropped.
                if (this.drawingCommunicator.TryGetDrawingSprite(answer.DrawingUrl, out var sprite))
                {
                    this.pendingDrawingUrl = null;
                    this.UnsubscribeFromDrawingEvents();
                    this.SetDrawingActive(true);
                    this.drawingImage.sprite = sprite;
                    this.drawingLoadingIndicator?.SetActive(false);
                    this.ShowItemText();
                }
                else
                {
                    // The pending url is set before subscribing, so a load event raised for it is
                    // matched by the handlers.
                    this.pendingDrawingUrl = answer.DrawingUrl;
                    this.SubscribeToDrawingEvents();

                    // A url that has already failed will raise no further event, so the fallback
                    // shows now and the subscription is dropped.
                    if (this.drawingCommunicator.HasFailed(answer.DrawingUrl))
                    {
                        this.pendingDrawingUrl = null;
                        this.drawingFallbackText = null;
                        this.ShowDrawingFallback();
                        this.UnsubscribeFromDrawingEvents();
                    }
                    else
                    {
                        this.ShowDrawingLoading();
                    }
                }
            }
            else
            {
                this.ClearDrawingState();
                if (this.answerText != null)
                {
                    this.answerText.gameObject.SetActive(true);
                    this.answerText.text = answer.Content ?? string.Empty;
                }
            }
        }

        private void SetDrawingActive(bool isActive)
        {
            if (this.drawingContainer != null)
            {
                this.drawingContainer.SetActive(isActive);
            }

            if (this.drawingImage != null)
            {
                this.drawingImage.gameObject.SetActive(isActive);
            }
        }

        private void ClearDrawingState()
        {
            this.pendingDrawingUrl = null;
            this.UnsubscribeFromDrawingEvents();
            this.SetDrawingActive(false);
            this.drawingFallbackText = null;
            this.drawingLoadingIndicator?.SetActive(false);
            ClearItemText();

            if (this.answerText != null)
            {
                this.answerText.gameObject.SetActive(true);
            }

            if (this.drawingImage != null)
            {
                this.drawingImage.sprite = null;
            }
        }

        private void ShowDrawingLoading()
        {
            this.SetDrawingActive(false);
            HideItemText();

            this.drawingLoadingIndicator?.SetActive(true);

            if (this.answerText != null)
            {
                this.answerText.gameObject.SetActive(true);
                this.answerText.text = string.IsNullOrWhiteSpace(this.drawingFallbackText)
                    ? "drawing.loading".T()
                    : this.drawingFallbackText;
            }

            if (this.drawingImage != null)
            {
                this.drawingImage.sprite = null;
            }
        }

        private void ShowDrawingFallback()
        {
            this.SetDrawingActive(false);
            HideItemText();

            this.drawingLoadingIndicator?.SetActive(false);

            if (this.answerText != null)
            {
                this.answerText.gameObject.SetActive(true);
                this.answerText.text = string.IsNullOrWhiteSpace(this.drawingFallbackText)
                    ? "drawing.noDrawing".T()
                    : this.drawingFallbackText;
            }

            if (this.drawingImage != null)
            {
                this.drawingImage.sprite = null;
            }
        }

        // ---- Ability badge ----------------------------------------------

        /// How many badges the card shows: its abilities plus its item.
        private int BadgeCount => (shownAbilities?.Count ?? 0) + (shownItem.HasValue ? 1 : 0);

        // Shows the answer's abilities and item on the badge and tints the
        // answer text with the first ability's colour, unless the answer
        // carries group abilities.
        private void ApplyAnswerAbility(
            Answer answer,
            List<AnswerAbility> abilities,
            AnswerCardItem? item,
            bool playSting,
            bool showVotes)
        {
            // A card with no ability and no item hides the badge and gets its authored text colour
            // back.
            if (abilities.Count == 0 && !item.HasValue)
            {
                ClearAnswerAbility();
                return;
            }

            if (this.abilityBadge == null)
            {
                // The badge mounts on the answer text's parent body.
                if (answerText == null
                    || answerText.transform.parent as RectTransform is not RectTransform body)
                {
                    // Without a parent body the badge is never built. Later binds try again.
                    return;
                }
                abilityBadge = new AnswerAbilityBadgeView(
                    body,
                    answerText,
                    id => AbilityIconAddressableService.Instance.GetCachedIcon(id),
                    UnityEngine.Application.isPlaying
                        ? id => AbilityIconAddressableService.Instance.GetOrLoadIconAsync(id)
                        : (Func<string, Task<Sprite>>)null,
                    cardArt != null ? cardArt.AbilityFill : null,
                    cardArt != null ? cardArt.AbilityOutline : null,
                    cardArt != null ? cardArt.ItemPlate : null,
                    cardArt != null ? cardArt.ItemPlateShadow : null,
                    id => ItemIconAddressableService.Instance.GetCachedOwnIcon(id),
                    UnityEngine.Application.isPlaying
                        ? id => ItemIconAddressableService.Instance.GetOrLoadIconAsync(id)
                        : (Func<string, Task<Sprite>>)null);
            }
            abilityBadge.Show(abilities, showVotes, item);

            // Group abilities suppress the tint. Otherwise the first resolved ability's colour is
            // used, and a null colour restores the authored one.
            Color? tint = answer.GroupAbilities == null && abilities.Count > 0
                ? abilities[0].TextColor
                : null;
            if (tint.HasValue)
            {
                TintAnswerText(tint.Value);
            }
            else
            {
                RestoreAnswerTextColor();
            }

            // A single sting plays however many abilities the card has.
            if (playSting)
            {
                // One generic shimmer for the card's abilities.
                SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Confirmation_Shimmer_1.ToSoundEffectKey());
            }
        }

        private static AnswerCardItem? ResolveItem(Answer answer)
        {
            // A null or empty item id means the card has no item badge.
            if (answer == null || string.IsNullOrEmpty(answer.Item))
            {
                return null;
            }
            return new AnswerCardItem(answer.Item, Localization.TItemName(answer.Item));
        }

        // The answer's attached abilities, each resolved through the catalog;
        // unresolvable ids are dropped.
        private static List<AnswerAbility> ResolveAbilities(Answer answer)
        {
            var list = new List<AnswerAbility>();
            if (answer == null)
            {
                return list;
            }
            foreach (var attached in answer.AttachedAbilities())
            {
                // Ids the catalog cannot resolve are dropped, so the badge count only counts what
                // can be drawn.
                var resolved = AnswerAbilityCatalog.Resolve(attached.Ability);
                if (resolved != null)
                {
                    list.Add(resolved);
                }
            }
            return list;
        }

        private void ClearAnswerAbility()
        {
            abilityBadge?.Hide();
            RestoreAnswerTextColor();
        }

        // Remembers the authored colour on the first tint;
        // RestoreAnswerTextColor puts it back.
        private void TintAnswerText(Color color)
        {
            if (answerText == null)
            {
                return;
            }
            // Only the first tint records the colour. A second tint in a row therefore cannot save
            // the previous tint as if it were the authored colour.
            if (answerTextAuthoredColor == null)
            {
                answerTextAuthoredColor = answerText.color;
            }
            answerText.color = color;
        }

        private void RestoreAnswerTextColor()
        {
            // Nothing is restored when the text was never tinted.
            if (answerText == null || answerTextAuthoredColor == null)
            {
                return;
            }
            answerText.color = answerTextAuthoredColor.Value;
        }

        /// The polaroid face is used when the answer shows as a polaroid and
        /// the slot has a drawing image, a tweening target and a polaroid
        /// mount; otherwise the parchment.
        private AnswerCardFace FaceFor(Answer answer)
            => AnswerItemText.ShowsAsPolaroid(answer)
               && this.drawingImage != null
               && this.transformTweeningTarget != null
               && this.PolaroidView != null
                ? AnswerCardFace.Polaroid
                : AnswerCardFace.Parchment;

        /// The polaroid's mount, built on first use. Null on a slot whose
        /// art sheet has no polaroid, which routes it onto the parchment path.
        private AnswerPolaroidView PolaroidView
        {
            get
            {
                // Returns null when the art sheet has no polaroid or the text has no parent body.
                // FaceFor then falls back to the parchment.
                if (polaroidView == null && cardArt != null && cardArt.Polaroid != null
                    && answerText != null
                    && answerText.transform.parent as RectTransform is RectTransform body)
                {
                    polaroidView = new AnswerPolaroidView(
                        body, cardArt.Polaroid, answerText, cardArt.PlayerNameFont);
                }
                return polaroidView;
            }
        }

        /// Wears the face just decided - the blank polaroid mount or the
        /// parchment - and hides the drawing image while the polaroid shows it.
        private void ShowFace()
        {
            bool polaroid = face == AnswerCardFace.Polaroid;
            if (polaroid)
            {
                // polaroidView is non-null here, because FaceFor chooses the polaroid only after
                // PolaroidView has built it.
                polaroidView.ShowBlank(polaroidHeight);
            }
            else
            {
                polaroidView?.Hide();
            }
            if (drawingImage != null)
            {
                // The polaroid draws the sprite inside its own mount, so the bare image is hidden
                // and does not show twice.
                drawingImage.enabled = !polaroid;
            }
        }

        private void ShowItemText()
        {
            if (face == AnswerCardFace.Polaroid)
            {
                // drawingImage is non-null on this face, because FaceFor requires it.
                polaroidView.Show(polaroidHeight, drawingImage.sprite, itemText);
            }
        }

        private void HideItemText()
        {
            if (face == AnswerCardFace.Polaroid)
            {
                // Back to the blank mount, not to nothing.
                polaroidView.ShowBlank(polaroidHeight);
            }
        }

        private void ClearItemText()
        {
            // Reset so that a later ShowItemText cannot compose the previous answer's word.
            itemText = AnswerItemText.None;
            HideItemText();
        }

        private void SubscribeToDrawingEvents()
        {
            // The flag keeps the handlers from being added twice, which would make each event run
            // twice.
            if (this.subscribedToDrawingEvents)
            {
                return;
            }

            if (this.drawingCommunicator == null)
            {
                return;
            }

            this.drawingCommunicator.OnDrawingLoaded += HandleDrawingLoaded;
            this.drawingCommunicator.OnDrawingFailed += HandleDrawingFailed;
            this.subscribedToDrawingEvents = true;
        }

        private void UnsubscribeFromDrawingEvents()
        {
            // Without a recorded subscription there is nothing to remove.
            if (!this.subscribedToDrawingEvents)
            {
                return;
            }

            if (this.drawingCommunicator == null)
            {
                return;
            }

            this.drawingCommunicator.OnDrawingLoaded -= HandleDrawingLoaded;
            this.drawingCommunicator.OnDrawingFailed -= HandleDrawingFailed;
            this.subscribedToDrawingEvents = false;
        }

        private void HandleDrawingLoaded(string drawingUrl, Sprite sprite)
        {
            // Ignores events for other drawings, and any event arriving after this slot has
            // stopped waiting. The communicator's events are shared by every url.
            if (string.IsNullOrWhiteSpace(this.pendingDrawingUrl)
                || this.pendingDrawingUrl != drawingUrl)
            {
                return;
            }

            this.pendingDrawingUrl = null;

            if (this.drawingImage != null)
            {
                this.drawingImage.sprite = sprite;
            }

            this.SetDrawingActive(true);
            this.drawingLoadingIndicator?.SetActive(false);

            if (this.answerText != null)
            {
                this.answerText.gameObject.SetActive(false);
            }

            // One path for both faces - the parchment shows the drawing bare,
            // the polaroid composes it with the word.
            ShowItemText();

            this.UnsubscribeFromDrawingEvents();
        }

        private void HandleDrawingFailed(string drawingUrl)
        {
            // Same url matching as the loaded handler. A failure for another drawing must not
            // replace this card's content.
            if (string.IsNullOrWhiteSpace(this.pendingDrawingUrl)
                || this.pendingDrawingUrl != drawingUrl)
            {
                return;
            }

            this.pendingDrawingUrl = null;
            this.drawingFallbackText = null;
            this.ShowDrawingFallback();
            this.UnsubscribeFromDrawingEvents();
        }

        public void Clear()
        {
            // Back to the stock parchment.
            face = AnswerCardFace.Parchment;
            SetDimmed(false);

            this.votesTallySequence?.Kill();
            this.cardView?.ResetVotePulse();

            this.answerText.text = "";

            // The card's contents are gone, so the next bind starts from a
            // bare card.
            shownAuthors = null;
            shownVotes = false;
            shownAbilities = null;
            shownItem = null;
            // With shownAbilities null, a later Restand only resizes the body.
            ClearCommon();

            this.ClearAnswerAbility();
            this.cardView?.Hide();

            if (this.uiJitter == null)
            {
                this.uiJitter = GetComponent<UIJitter>();
            }
            if (this.uiJitter != null)
            {
                this.uiJitter.EnableJitter(enabled: false, recaptureBase: true);
            }

            // Ensure transform tweening target is at its identity transform
            this.ResetTransformTweenTarget();

            this.ClearDrawingState();
            ShowFace();
            StandCard();
        }

        // The card currently on its face - parchment by default, a polaroid
        // once its costume is the whole answer.
        private AnswerCardFace face = AnswerCardFace.Parchment;

        // The character slot's x at rest, read once on the first reveal.
        private float? winnerRestX;

        // The polaroid's geometry - the stand and the restand read whatever
        // was last written.
        private float polaroidHeight = 560f;
        private float polaroidRestY = 0.5f;
        private AnswerItemText itemText = AnswerItemText.None;
        private AnswerPolaroidView polaroidView;

        /// Moves the card to the centre of the answer grid, scaled up, then
        /// after a hold eases it back to its rest position and scale.
        public void BeginRevealingAtFocusedCenterScreenPosition(UnityEngine.UI.GridLayoutGroup answerGridLayoutGroup)
        {
            if (transformTweeningTarget == null)
            {
                return;
            }

            RectTransform transformContainer = transformTweeningTarget.parent as RectTransform;
            if (transformContainer == null)
            {
                return;
            }

            if (answerGridLayoutGroup == null)
            {
                return;
            }
            Vector2 answerContainerLocalPointAtCenter = (Vector2)transformContainer.InverseTransformPoint(answerGridLayoutGroup.transform.position);
            // anchoredPosition is measured from the anchor point, so the grid centre is taken
            // relative to that point.
            Vector2 transformTargetLocalPointAtCenter = answerContainerLocalPointAtCenter - Rect.NormalizedToPoint(transformContainer.rect, transformTweeningTarget.anchorMin);

            // Center it to the answer grid layout group position with 50px offset
            transformTargetLocalPointAtCenter += new Vector2(0f, -50f);
            transformTweeningTarget.anchoredPosition = transformTargetLocalPointAtCenter;

            // Scale it slightly bigger, so that she stands out
            float rowHeight = ((RectTransform)answerGridLayoutGroup.transform).rect.height;
            // The focus scale depends on the card's current height against the grid's height, so a
            // polaroid and a parchment scale differently.
            transformTweeningTarget.localScale = Vector3.one * AnswerCardLayout.FocusScaleFor(transformTweeningTarget.sizeDelta.y, rowHeight);

            const float FOCUSED_CENTER_POSITION_HOLDING_DURATION = 3.0f;
            const float DURATION_TO_SCALE_DOWN = 0.6f;

            this.transformTweenSequence?.Kill();
            // The card holds for 3.0 − 0.6 = 2.4 s. It then takes 0.6 s to ease back to scale 1
            // and to the anchor.
            transformTweenSequence = DOTween.Sequence()
            .AppendInterval(Math.Max(0f, FOCUSED_CENTER_POSITION_HOLDING_DURATION - DURATION_TO_SCALE_DOWN))
                .Append(transformTweeningTarget
                    .DOScale(Vector3.one, DURATION_TO_SCALE_DOWN)
                    .SetEase(Ease.InOutCubic)
                )
                .Join(transformTweeningTarget
                    .DOAnchorPos(Vector2.zero, DURATION_TO_SCALE_DOWN)
                    .SetEase(Ease.InOutCubic)
                );
        }

        public void ResetTransformTweenTarget()
        {
            if (transformTweeningTarget == null)
            {
                return;
            }
            // Killed first so a running sequence cannot overwrite the reset on its next update.
            this.transformTweenSequence?.Kill();
            transformTweeningTarget.anchoredPosition = Vector2.zero;
            transformTweeningTarget.localScale = Vector3.one;
        }
    }
}
