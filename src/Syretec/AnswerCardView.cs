/*
 * Builds and drives one answer card: the constructor styles the supplied parchment, answer text
 * and vote count and creates the vote panel and its arrow, then Show lays the card out for the
 * parchment or the polaroid face, placing the vote panel, the favourite hanger, the answer text,
 * the optional drawing and up to eight author badges. Author badges are built on demand into a
 * pool that only grows, so later Show calls reuse them and deactivate the extras. DrawnIn,
 * SetDimmed and BringAuthorsToFront work on whatever Show last laid out. Each instance holds the
 * shared portrait stroke from construction until Dispose releases it. AnswerItemText turns an
 * answer's item name and description into a clamped title and caption.
 */
using System.Collections.Generic;
using DG.Tweening;
using Syretec.VoteCombat.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec
{
    /// <summary>
    /// One displayed answer: a parchment sprite with answer text, vote marker and author badges.
    /// </summary>
    public sealed class AnswerCardView : System.IDisposable
    {
        /// <summary>Art colour multiplier for cards left off the player's shortlist.</summary>
        public static readonly Color DimTint = new Color32(99, 99, 99, 255);

        /// <summary>
        /// The card's root: the vote panel and every author badge are created under it, and its
        /// rect's width and height size the drawing, the badge row and the polaroid hanger.
        /// </summary>
        private readonly RectTransform panel;
        /// <summary>
        /// May be null; then the panel's height drives the author layout and SetDimmed walks the
        /// panel's children instead.
        /// </summary>
        private readonly Image background;
        private readonly TMP_Text answerText;
        /// <summary>The answer's drawing, absent wherever the art carries no drawing.</summary>
        private readonly RectTransform drawing;
        private readonly AnswerCardArt art;
        private readonly Image votesPanel;
        private readonly Image arrow;
        private readonly TMP_Text votes;
        /// <summary>The favourite-ability hanger, placed off the vote panel when it is active.</summary>
        private readonly RectTransform audience;

        /// <summary>Whether <see cref="SetDimmed"/> last dimmed this card for the player's shortlist.</summary>
        public bool IsDimmed { get { return dimmed; } }

        /// <summary>
        /// Backing field for IsDimmed; SetDimmed compares against it so a repeated dim does not
        /// record already-dimmed colours as the originals.
        /// </summary>
        private bool dimmed;

        /// <summary>
        /// Handles to one author badge's parts, built once by NewAuthor and repositioned by
        /// ShowAuthors on every call; Stroke and Portrait live under the mask and are clipped by
        /// it.
        /// </summary>
        private sealed class AuthorBadge
        {
            public RectTransform Root;
            public Image Fill;
            public Image Outline;
            public Image PortraitFill;
            public Image PortraitOutline;
            public RectTransform PortraitMask;
            public Image Stroke;
            public Image Portrait;
            public TMP_Text Name;
            /// <summary>
            /// The sticker's ink rect within its space: the stroke's drawn rect while the stroke is
            /// shown, otherwise the whole portrait square.
            /// </summary>
            public (RectTransform Space, Rect InkRect) Sticker;
        }

        /// <summary>
        /// Grown on demand by ShowAuthors and never shrunk; entries past the current author count
        /// are deactivated rather than destroyed.
        /// </summary>
        private readonly List<AuthorBadge> badges = new List<AuthorBadge>();
        /// <summary>Every graphic the dim has touched, with the exact colour it carried, so undimming restores it.</summary>
        private readonly List<(Graphic graphic, Color color)> undimmed = new List<(Graphic, Color)>();

        /// <summary>
        /// background, votes, audience and drawing may each be null, but answerText and art are
        /// used without a check, so both must be supplied.
        /// </summary>
        public AnswerCardView(RectTransform panel, Image background, TMP_Text answerText, TMP_Text votes, GameObject audience,
            RectTransform drawing, AnswerCardArt art)
        {
            this.panel = panel;
            this.background = background;
            this.answerText = answerText;
            this.votes = votes;
            this.audience = audience != null ? audience.transform as RectTransform : null;
            this.drawing = drawing;
            this.art = art;

            // Pairs with the Let in Dispose: each constructed card keeps one claim on the shared
            // portrait stroke until it is disposed.
            VoteCombatPortraitStroke.Hold();

            if (background != null)
            {
                background.sprite = art.Parchment;
                background.type = Image.Type.Sliced;
                // The sliced parchment is drawn at one sixth of its art scale, the same factor
                // Show gives the vote panel on the parchment face.
                VoteCombatUiFactory.SetArtScale(background, 1f / 6f);
            }

            answerText.color = AnswerCardArt.Ink;
            answerText.margin = Vector4.zero;
            answerText.alignment = TextAlignmentOptions.Midline;
            // Only the size cap is set here; whether the answer text auto-sizes is left as the
            // supplied component has it.
            answerText.fontSizeMax = 56f;

            votesPanel = VoteCombatUiFactory.Image("[Vote Panel]", panel, art.VotePanel, 1f, false);

            // The arrow is the vote panel's child, so it follows the panel wherever ShowVotes
            // stretches it.
            arrow = VoteCombatUiFactory.Image("Purple Upvote", votesPanel.transform, art.Upvote, 0f, true);

            if (votes != null)
            {
                // Reparented with worldPositionStays false so ShowVotes can place the count purely
                // by anchors inside the vote panel.
                votes.transform.SetParent(votesPanel.transform, false);
                votes.margin = Vector4.zero;
                votes.color = AnswerCardArt.VoteInk;
                votes.enableAutoSizing = true;
                votes.fontSizeMin = 12f;
                votes.fontSizeMax = 48f;
                votes.alignment = TextAlignmentOptions.Midline;
            }
        }

        /// <summary>
        /// Lay out this answer's authors, show the vote count when casting votes, and place the
        /// favourite-ability hanger when it is active.
        /// </summary>
        public void Show(IReadOnlyList<AnswerCardAuthor> authors, bool showVotes, int abilityCount, AnswerCardFace face = AnswerCardFace.Parchment)
        {
            // The polaroid face turns the parchment off and moves the vote panel to the sleeve's tab.
            bool polaroid = face == AnswerCardFace.Polaroid;
            if (background != null)
            {
                // The parchment is only disabled, so on the polaroid face the author band is
                // measured against the panel's height instead of the background's.
                background.enabled = !polaroid;
            }
            // TabArtScale is min(1, height / 560): a 420-high polaroid gives 1/6 × 0.75 = 0.125,
            // while cards 560 or taller keep 1/6.
            VoteCombatUiFactory.SetArtScale(votesPanel, 1f / 6f * (polaroid ? AnswerItemCardLayout.TabArtScale(panel.rect.height) : 1f));
            // Only the hanger's own active flag counts; an inactive hanger leaves emblemSize at 0
            // and the vote column in its plain arrangement.
            bool onlyRoom = audience != null && audience.gameObject.activeSelf;
            // The favourite arrangement is used only on the parchment face; on the polaroid the
            // hanger sits on top of the vote tab instead.
            ShowVotes(showVotes, polaroid ? AnswerItemCardLayout.VoteTab : AnswerCardLayout.VotePanel, onlyRoom && !polaroid);
            float emblemSize = onlyRoom ? PlaceAudience(polaroid) : 0f;

            // The parchment content rect depends on the ability count and whether votes show; the
            // polaroid always uses the fixed writing column.
            Rect content = polaroid ? AnswerItemCardLayout.Writing : AnswerCardLayout.Content(abilityCount, showVotes);
            VoteCombatUiFactory.Stretch(answerText.rectTransform, content);
            if (drawing != null)
            {
                // The drawing is the largest square centred on its slot.
                Rect photo = polaroid ? AnswerItemCardLayout.Photo : content;
                drawing.anchorMin = drawing.anchorMax = photo.center;
                drawing.anchoredPosition = Vector2.zero;
                // Side = the smaller of the slot's pixel width and height: a 400×560 panel with a
                // 0.8×0.6 slot gives min(320, 336) = 320.
                drawing.sizeDelta = Vector2.one * Mathf.Min(panel.rect.width * photo.width, panel.rect.height * photo.height);
                drawing.localScale = Vector3.one;
            }
            // On parchment the hanger's width goes to AuthorSizes; the banner share is 0.25 of the
            // background's height there, and BannerShare (0.12) of the panel's height on the
            // polaroid.
            ShowAuthors(authors, polaroid ? 0f : emblemSize, (polaroid || background == null ? panel : background.rectTransform).rect.height, polaroid ? AnswerItemCardLayout.BannerShare : 0.25f);
        }

        public void Hide()
        {
            // With null authors every pooled badge is deactivated and the vote panel hidden; an
            // active hanger is still placed at its parchment anchor.
            Show(null, false, 0, AnswerCardFace.Parchment);
        }

        /// <summary>Put the author badges, then the favourite hanger, above the card's other children.</summary>
        public void BringAuthorsToFront()
        {
            foreach (AuthorBadge badge in badges)
            {
                // uGUI draws later siblings on top, so each badge moves to the end of its parent;
                // the hanger is moved last so it ends up above them within its own parent.
                badge.Root.SetAsLastSibling();
            }
            if (audience != null)
            {
                audience.SetAsLastSibling();
            }
        }

        /// <summary>
        /// The union of every element the card shows, in the paper's own space: the vote panel,
        /// each active author badge with its sticker's ink, and the audience hanger.
        /// </summary>
        public Rect DrawnIn(RectTransform paper)
        {
            // Starting from the paper's own rect means the result always contains it and can only
            // grow outward.
            Rect drawn = paper.rect;
            if (votesPanel.gameObject.activeSelf)
            {
                // Only each element's own active flag is checked, not whether a parent is active.
                drawn = Grown(drawn, paper, votesPanel.rectTransform, votesPanel.rectTransform.rect);
            }
            foreach (AuthorBadge badge in badges)
            {
                if (!badge.Root.gameObject.activeSelf)
                {
                    continue;
                }
                drawn = Grown(drawn, paper, badge.Root, badge.Root.rect);

                (RectTransform space, Rect ink) stickerBounds = badge.Sticker;
                RectTransform stickerSpace = stickerBounds.space;
                Rect bounds = stickerBounds.ink;
                if (stickerSpace != null && stickerSpace.gameObject.activeSelf)
                {
                    Rect spaceRect = stickerSpace.rect;
                    // Maps the fractional ink rect onto the space's rect: a space rect at (-50,
                    // -50) sized 100×100 with ink (0.1, 0.2, 0.8, 0.6) gives (-40, -30) sized
                    // 80×60.
                    drawn = Grown(drawn, paper, stickerSpace, new Rect(spaceRect.x + bounds.x * spaceRect.width, spaceRect.y + bounds.y * spaceRect.height, bounds.width * spaceRect.width, bounds.height * spaceRect.height));
                }
            }
            if (audience != null && audience.gameObject.activeSelf)
            {
                drawn = Grown(drawn, paper, audience, audience.rect);
            }
            return drawn;
        }

        /// <summary>
        /// Widens drawn to cover a rect given in part's local space, measured in space's local
        /// coordinates.
        /// </summary>
        private static Rect Grown(Rect drawn, Transform space, Transform part, Rect local)
        {
            // All four corners are mapped because a rotated or mirrored part can put its extremes
            // on any corner, not just min and max.
            Vector2[] corners = { local.min, local.max, new Vector2(local.xMin, local.yMax), new Vector2(local.xMax, local.yMin) };
            foreach (Vector2 corner in corners)
            {
                // Local to world through the part, then world to the paper's space, so every scale
                // and rotation between the two is included.
                Vector2 point = space.InverseTransformPoint(part.TransformPoint(corner));
                drawn = Rect.MinMaxRect(
                    Mathf.Min(drawn.xMin, point.x), Mathf.Min(drawn.yMin, point.y),
                    Mathf.Max(drawn.xMax, point.x), Mathf.Max(drawn.yMax, point.y));
            }
            return drawn;
        }

        /// <summary>Play one settling punch on the vote mark, undone on reset.</summary>
        public Tween PulseVote(float duration)
        {
            // Punches 0.22 in x and y with one vibration and 0.4 elasticity; callers own the
            // returned tween and may kill it early.
            return arrow.rectTransform.DOPunchScale(new Vector3(0.22f, 0.22f, 0f), duration, 1, 0.4f);
        }

        public void ResetVotePulse()
        {
            // Snaps straight to the resting scale, covering a pulse that was killed before it
            // finished.
            arrow.rectTransform.localScale = Vector3.one;
        }

        /// <summary>
        /// Stand the answer down or restore it for the local player's shortlist: every graphic on
        /// the card is multiplied by <see cref="DimTint"/>, and the exact colour each carried is
        /// restored on undim. Idempotent.
        /// </summary>
        public void SetDimmed(bool dimmed)
        {
            // Returning on an unchanged state keeps the recorded originals from being overwritten
            // by dimmed colours.
            if (dimmed == this.dimmed)
            {
                return;
            }
            this.dimmed = dimmed;
            if (dimmed)
            {
                // With a background only its own subtree is dimmed; graphics elsewhere under the
                // panel keep their colour.
                Graphic[] graphics = (background != null ? background.transform : panel).GetComponentsInChildren<Graphic>();
                foreach (Graphic graphic in graphics)
                {
                    // Sub-mesh text parts are left out of both the multiply and the restore list.
                    if (graphic is TMP_SubMeshUI)
                    {
                        continue;
                    }
                    // The colour is recorded before multiplying, so undimming restores it exactly,
                    // replacing any colour set on that graphic while dimmed.
                    undimmed.Add((graphic, graphic.color));
                    // DimTint scales each channel by 99/255 ≈ 0.388 and leaves alpha at its own
                    // value: white (1, 1, 1, 1) becomes about (0.388, 0.388, 0.388, 1).
                    graphic.color *= DimTint;
                }
            }
            else
            {
                foreach ((Graphic graphic, Color color) in undimmed)
                {
                    // Unity's null check also catches graphics destroyed since the dim, which are
                    // skipped.
                    if (graphic != null)
                    {
                        graphic.color = color;
                    }
                }
                // Cleared so the next dim records colours afresh; graphics created while dimmed
                // were never recorded and are not touched.
                undimmed.Clear();
            }
        }

        /// <summary>Release this card's hold on the shared portrait stroke.</summary>
        public void Dispose()
        {
            // Call once per card, matching the single Hold in the constructor.
            VoteCombatPortraitStroke.Let();
        }

        private void ShowVotes(bool showVotes, Rect column, bool favorite)
        {
            votesPanel.gameObject.SetActive(showVotes);
            // Stretched even when hidden, so the panel is already laid out when a later Show
            // activates it.
            VoteCombatUiFactory.Stretch(votesPanel.rectTransform, column);
            // With the favourite hanger sharing the panel, the arrow and count sit lower: arrow
            // 0.39–0.67 of the panel's height instead of 0.45–0.8.
            VoteCombatUiFactory.Stretch(arrow.rectTransform, favorite ? Rect.MinMaxRect(0.21f, 0.39f, 0.79f, 0.67f) : Rect.MinMaxRect(0.21f, 0.45f, 0.79f, 0.8f));
            if (votes != null)
            {
                VoteCombatUiFactory.Stretch(votes.rectTransform, favorite ? Rect.MinMaxRect(0.12f, 0f, 0.88f, 0.44f) : Rect.MinMaxRect(0.12f, 0.03f, 0.88f, 0.47f));
            }
        }

        /// <summary>
        /// Place the favourite-ability hanger at its layout anchor, keeping its sprite's aspect,
        /// and return its width.
        /// </summary>
        private float PlaceAudience(bool polaroid)
        {
            Image image = audience.GetComponent<Image>();
            Sprite sprite = image != null ? image.sprite : null;
            // Width over height of the sprite; with no image, no sprite or a zero-height sprite
            // the hanger is laid out square.
            float aspect = sprite != null && sprite.rect.height > 0f ? sprite.rect.width / sprite.rect.height : 1f;
            if (image != null)
            {
                image.preserveAspect = true;
            }
            // Fixed 92 units on parchment; on the polaroid it scales with the card, so a 560-high
            // panel gives 84.
            float fitHeight = polaroid ? 0.15f * panel.rect.height : 92f;
            Vector2 hangerTab = polaroid ? AnswerItemCardLayout.AudienceAnchor : AnswerCardLayout.AudienceAnchor;
            // Bottom-centre pivot on the polaroid stands the hanger on top of the tab's anchor; on
            // parchment it is centred on its anchor.
            Vector2 place = new Vector2(0.5f, polaroid ? 0f : 0.5f);
            audience.anchorMin = audience.anchorMax = hangerTab;
            audience.pivot = place;
            audience.anchoredPosition = Vector2.zero;
            audience.sizeDelta = new Vector2(fitHeight * aspect, fitHeight);
            audience.SetAsLastSibling();
            // A 120×80 sprite on parchment gives aspect 1.5 and a 138×92 hanger, so 138 is
            // returned.
            return audience.sizeDelta.x;
        }

        /// <summary>
        /// Lay each author badge on the band above the card in order: a shield with a colour fill,
        /// a portrait sticker and a name label.
        /// </summary>
        private void ShowAuthors(IReadOnlyList<AnswerCardAuthor> authors, float audienceWidth, float cardHeight, float bannerShare)
        {
            // At most eight authors are laid out; any beyond the eighth are ignored.
            int requested = Mathf.Min(authors != null ? authors.Count : 0, 8);
            while (badges.Count < requested)
            {
                badges.Add(NewAuthor());
            }
            float[] names = new float[requested];
            for (int i = 0; i < requested; i++)
            {
                TMP_Text name = badges[i].Name;
                // Falls back to the answer text's font when the art supplies no player-name font.
                VoteCombatScriptFont.SetText(name, art.PlayerNameFont ?? answerText.font, authors[i].Name, 0.14f, null, 0f, false);
                name.fontSize = name.fontSizeMax = AnswerCardLayout.AuthorFontSize(requested);
                // Measured with no width or height limit, giving each name's single-line width
                // before AuthorSizes fits the row.
                names[i] = name.GetPreferredValues(name.text, float.PositiveInfinity, float.PositiveInfinity).x;
            }
            float scale = AnswerCardLayout.AuthorScale(requested, cardHeight, bannerShare);
            (float[] width, float[] portrait) sizes = AnswerCardLayout.AuthorSizes(names, panel.rect.width, audienceWidth, scale);
            float runningWidth = 0f;
            for (int i = 0; i < badges.Count; i++)
            {
                AuthorBadge badge = badges[i];
                // Every pooled badge beyond the requested count is hidden, including all of them
                // when authors is null.
                badge.Root.gameObject.SetActive(i < requested);
                if (i >= requested)
                {
                    continue;
                }
                // The fifth author starts over from its own anchor.
                if (i == 4)
                {
                    // So badges 0–3 and 4–7 each run from their own AuthorAnchor and offset.
                    runningWidth = 0f;
                }
                AnswerCardAuthor author = authors[i];
                float width = sizes.width[i];
                float height = AnswerCardLayout.AuthorHeight(requested);
                badge.Root.anchorMin = badge.Root.anchorMax = AnswerCardLayout.AuthorAnchor(i);
                badge.Root.pivot = new Vector2(0f, 0.5f);
                // Widths 120 and 90 put the second badge 126 and the third 222 past the first's
                // anchored offset.
                badge.Root.anchoredPosition = AnswerCardLayout.AuthorOffset(i, scale) + new Vector2(runningWidth, 0);
                badge.Root.sizeDelta = new Vector2(width, height);
                // The scale is applied to the whole badge through localScale; the sizes above stay
                // in unscaled units.
                badge.Root.localScale = new Vector3(scale, scale, 1f);
                // Advance past this badge, leaving 6px between siblings.
                runningWidth += width + 6f;
                badge.Fill.color = author.Color;
                badge.PortraitFill.color = author.Color;
                float portraitWidth = AnswerCardLayout.AuthorPortraitWidth(requested);
                float shieldHeight = AnswerCardLayout.AuthorBackingHeight(requested);
                foreach (Image backing in new[] { badge.PortraitFill, badge.PortraitOutline })
                {
                    backing.rectTransform.anchorMin = backing.rectTransform.anchorMax = new Vector2(0f, 0.5f);
                    // Anchored at the left middle and centred half a portrait width in, the
                    // backings span x from 0 to portraitWidth.
                    backing.rectTransform.anchoredPosition = new Vector2(portraitWidth * 0.5f, 0f);
                    backing.rectTransform.sizeDelta = new Vector2(portraitWidth, shieldHeight);
                }
                // The shield starts at 70% of the portrait width, so the portrait backing overlaps
                // its left end.
                badge.Fill.rectTransform.offsetMin = badge.Outline.rectTransform.offsetMin = new Vector2(portraitWidth * 0.7f, 0f);
                // The name fills the span between the portrait and the right edge, less the
                // per-author inset and a further 12 on the right.
                badge.Name.rectTransform.offsetMin = new Vector2(portraitWidth + sizes.portrait[i], 2f);
                badge.Name.rectTransform.offsetMax = new Vector2(-sizes.portrait[i] - 12f, -2f);
                RectTransform mask = badge.PortraitMask;
                mask.anchorMin = mask.anchorMax = new Vector2(0f, 0.5f);
                mask.anchoredPosition = new Vector2(portraitWidth * 0.5f, shieldHeight * 0.25f);
                // Centred 0.25 shield heights up and 1.5 tall, the mask spans from −0.5 to +1.0
                // shield heights: bottom flush with the backing, reaching half a shield above it.
                mask.sizeDelta = new Vector2(portraitWidth, shieldHeight * 1.5f);
                // The sticker is the author's portrait where one is supplied, else the empty slot.
                float stickerSize = portraitWidth * 409f / 822f * 2.4f;
                // A 100-wide portrait gives a sticker of 100 × 409 / 822 × 2.4 ≈ 119.4, lifted by
                // 119.4 × 0.085 minus 0.15 of the shield height.
                Rect drawn = VoteCardPictogramView.ShowSticker(badge.Stroke, badge.Portrait, author.Portrait ?? PortraitSpriteLibrary.EmptySlot, Color.white, Color.white, new Vector2(0f, stickerSize * 0.085f - shieldHeight * 0.15f), stickerSize, 0.5f);
                // DrawnIn reads this pair, so the space must match whichever part is active, with
                // a full unit rect when the stroke is hidden.
                badge.Sticker = ((badge.Stroke.gameObject.activeSelf ? (RectTransform)badge.Stroke.transform : (RectTransform)badge.Portrait.transform), badge.Stroke.gameObject.activeSelf ? drawn : new Rect(0f, 0f, 1f, 1f));
            }
        }

        private AuthorBadge NewAuthor()
        {
            // Children are created in draw order: shield fill and ink, portrait backings, name,
            // then the mask holding the stroke and portrait.
            RectTransform root = VoteCombatUiFactory.Rect("[Answer Author]", panel);
            Image fill = VoteCombatUiFactory.Image("Slot Color", root, art.NameFill, 1f, false);
            Image outline = VoteCombatUiFactory.Image("Banner Ink", root, art.NameOutline, 1f, false);
            foreach (Image shield in new[] { fill, outline })
            {
                VoteCombatUiFactory.Stretch(shield.rectTransform);
                VoteCombatUiFactory.SetArtScale(shield, 0.1f);
            }
            Image portrait = VoteCombatUiFactory.Image("Portrait Slot Color", root, art.PortraitFill, 0f, true);
            Image frame = VoteCombatUiFactory.Image("Portrait Backing Ink", root, art.PortraitOutline, 0f, true);
            TMP_Text name = Label("Player Name", root, answerText);
            name.fontStyle = FontStyles.Normal;
            name.color = Color.white;
            name.fontSizeMin = 1;
            VoteCombatUiFactory.Stretch(name.rectTransform);
            // Placeholder offsets only; ShowAuthors overwrites both on every layout.
            name.rectTransform.offsetMax = new Vector2(-32f, -2f);
            Image maskImage = VoteCombatUiFactory.Image("Portrait Mask", root, art.PortraitMask, 0f, false);
            // The mask clips the stroke and portrait to its sprite without drawing the sprite
            // itself.
            maskImage.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            Image stroke = VoteCombatUiFactory.Image("Portrait Stroke", maskImage.transform, null, 0f, true);
            Image marker = VoteCombatUiFactory.Image("Player Icon", maskImage.transform, null, 0f, true);
            return new AuthorBadge { Root = root, Fill = fill, Outline = outline, PortraitFill = portrait, PortraitOutline = frame, PortraitMask = maskImage.rectTransform, Name = name, Stroke = stroke, Portrait = marker };
        }

        /// <summary>
        /// Builds an auto-sizing, single-line, truncating label styled after donor; with a null
        /// donor it keeps the factory's default font and style.
        /// </summary>
        internal static TMP_Text Label(string name, Transform parent, TMP_Text donor)
        {
            TextMeshProUGUI label = VoteCombatUiFactory.Text(name, parent, donor != null ? donor.font : null, 36f, AnswerCardArt.Ink, TextAlignmentOptions.Midline, false);
            if (donor != null)
            {
                label.fontSharedMaterial = donor.fontSharedMaterial;
                // Copies the donor's style minus UpperCase, so names keep their own letter case.
                label.fontStyle = donor.fontStyle & ~FontStyles.UpperCase;
            }
            label.enableAutoSizing = true;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Truncate;
            label.margin = Vector4.zero;
            label.isOrthographic = true;
            return label;
        }
    }

    /// <summary>
    /// An answer's display title and caption; both fields are never null, which the Has properties
    /// and AsText rely on.
    /// </summary>
    public readonly struct AnswerItemText
    {
        private const string Ellipsis = "...";
        /// <summary>
        /// Shared empty value returned by Resolve for a null answer.
        /// </summary>
        public static readonly AnswerItemText None = new AnswerItemText(string.Empty, string.Empty);
        public readonly string Title;
        public readonly string Caption;

        public AnswerItemText(string title, string caption)
        {
            Title = title ?? string.Empty;
            Caption = caption ?? string.Empty;
        }

        public bool HasTitle { get { return !string.IsNullOrEmpty(Title); } }
        public bool HasCaption { get { return !string.IsNullOrEmpty(Caption); } }
        public bool HasAny { get { return HasTitle || HasCaption; } }

        public string AsText()
        {
            if (HasTitle && HasCaption)
            {
                // A title "Kite" with caption "Flies far" gives "Kite: Flies far"; with only one
                // part present, that part alone is returned.
                return Title + ": " + Caption;
            }
            return HasTitle ? Title : Caption;
        }

        public static bool IsDesignAnswer(Answer answer)
        {
            // Any non-null description, even an empty one, marks a design answer.
            return answer?.ItemDescription != null;
        }

        /// <summary>Whether an answer shows as a polaroid: it carries a drawing and a name or description.</summary>
        public static bool ShowsAsPolaroid(Answer answer)
        {
            // A drawing alone is not enough; a non-null name or description is also required.
            return answer != null && answer.ContainsDrawing && (answer.ItemName != null || answer.ItemDescription != null);
        }

        public static AnswerItemText Resolve(Answer answer, string untitledFallback)
        {
            if (answer == null)
            {
                return None;
            }

            string title = Flatten(answer.ItemName);
            if (title.Length == 0 && IsDesignAnswer(answer))
            {
                // The fallback title is used only for design answers whose own name is blank.
                title = Flatten(untitledFallback);
            }

            // Titles are cut to 24 characters and captions to 90; both inputs are never null here.
            return new AnswerItemText(Clamp(title, 24), Clamp(NormalizeCaption(answer.ItemDescription), 90));
        }

        private static string Flatten(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
            // Splitting on null separators breaks on any whitespace, so "  Big   red\tboat "
            // becomes "Big red boat".
            return string.Join(" ", value.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries));
        }

        private static string NormalizeCaption(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // Unlike Flatten, line breaks survive: CRLF and lone CR both become LF, and only the
            // ends are trimmed.
            return value.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        }

        private static string Clamp(string value, int maxLength)
        {
            // Null passes through unchanged; Resolve never supplies null.
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            {
                return value;
            }
            if (maxLength <= Ellipsis.Length)
            {
                // With a limit of three or less there is no room for the dots, so the text is cut
                // plainly; negative limits give an empty string.
                return value.Substring(0, System.Math.Max(0, maxLength));
            }
            // A 30-character title with limit 24 is clipped at 21, trailing spaces are trimmed,
            // then "..." is appended.
            return (StringExtensions.ClipAt(value, maxLength - Ellipsis.Length).TrimEnd() + Ellipsis);
        }
    }
}
