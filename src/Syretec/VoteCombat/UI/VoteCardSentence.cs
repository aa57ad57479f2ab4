/*
 * Turns a card's authored face sentence into an ordered list of parts (text runs, die pictures and
 * recipient portraits), renders those parts into rich text split per sentence with a link
 * placeholder for each picture, and lays that text out in a TextMeshPro label. Data flows from
 * Compose into a VoteCardSentence, through VoteCardSentenceRenderer.Sentences and Join, into
 * VoteCardSentenceView.Apply. Apply searches for the largest font that fits, first with whole
 * sentences per line and then with free wrapping. Each layout try redraws pooled dice images,
 * sticker views and captions over the placeholders, and the last try decides what the label shows.
 * An optional hero icon above the words is kept only when the words still fit beneath it at most
 * of their size.
 */
using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// Whole-sentence rendering of a face card.
    ///
    /// The card shows the card's authored sentence, cut only at its `{dice}` and `{target}` tokens.
    /// Those tokens become pictures where they can, and the words between them stay as text.
    /// </summary>
    public sealed class VoteCardSentence
    {
        /// <summary>
        /// A null parts list is stored as an empty array, so readers can iterate Parts without a
        /// null check.
        /// </summary>
        public VoteCardSentence(
            IReadOnlyList<VoteCardSentencePart> parts,
            VoteCardFaceIcon? hero)
        {
            Parts = parts ?? Array.Empty<VoteCardSentencePart>();
            Hero = hero;
        }

        public IReadOnlyList<VoteCardSentencePart> Parts { get; }

        /// <summary>The face's own primary icon. Null when there is none, or when the sentence already
        /// holds a picture.</summary>
        public VoteCardFaceIcon? Hero { get; }
    }

    /// <summary>
    /// Walks the authored template's parts and collects words in a buffer until a token can become
    /// a picture. Because the buffer is flushed only before a picture and at the end, two text
    /// parts are never adjacent in the result.
    /// </summary>
    public static class VoteCardSentenceComposer
    {
        /// <summary>The tokens a localized face is written with: `{dice}` (a die) and `{target}`
        /// (the recipient).</summary>
        public const string DiceToken = "dice";

        public const string TargetToken = "target";

        /// The face's sentence laid over the card's authored text. Null when the card has no authored
        /// sentence matching this face, so the caller keeps the catalog face it already had.
        public static VoteCardSentence Compose(
            VoteCombatHostViewState state,
            DealtCard card,
            VoteCardFace face,
            IReadOnlyList<DescriptionSegment> segments,
            IVoteCombatText text)
        {
            // Returning null here, for a missing definition, a missing text source or a companion
            // card, tells the caller to keep the face it already has.
            if (card?.Def == null || text == null
                || VoteCardViewBuilder.IsCompanionCard(card.Def))
                return null;
            var template = text.CardText(card.Def.Id);
            // The template is used only when VoteCardAuthoredText.StandsIn accepts it for these
            // segments; otherwise the result is null as well.
            if (!VoteCardAuthoredText.StandsIn(template, segments))
                return null;
            // A null state is replaced with Empty so RecipientOf and NameUnder can query it
            // without null checks.
            state = state ?? VoteCombatHostViewState.Empty;

            var parts = new List<VoteCardSentencePart>();
            var words = new System.Text.StringBuilder();
            // Turns the pending words into one text part; an empty buffer adds nothing, so a
            // picture at the very start leaves no empty text part before it.
            void Flush()
            {
                if (words.Length == 0) return;
                parts.Add(VoteCardSentencePart.OfText(words.ToString()));
                words.Clear();
            }

            // Set once any token becomes a picture; the sentence then carries no hero, because it
            // already shows an image.
            var pictured = false;
            foreach (var part in VoteCardAuthoredText.Parts(template, segments))
            {
                if (!part.IsToken)
                {
                    words.Append(part.Text);
                    continue;
                }

                // Only a single unsigned die becomes a picture; anything else stays as text.
                if (part.Param == DiceToken
                    && VoteCardPictogramComposer.TryParseDice(part.Value, out var die, out var count, out var sign)
                    && count == 1 && sign == null)
                {
                    // Flushing first keeps the words that came before the die ahead of it in the
                    // parts list.
                    Flush();
                    parts.Add(VoteCardSentencePart.OfDie(die));
                    pictured = true;
                    continue;
                }

                // A target token can only be pictured when there is a face to resolve the
                // recipient against; without one it falls through to plain text.
                if (part.Param == TargetToken && face != null)
                {
                    var item = VoteCardPictogramComposer.RecipientOf(
                        state, card, face, text, part.Value);
                    // Only a non-empty sticker group becomes portraits. Any other recipient kind,
                    // or an empty group, drops through and is written out as words.
                    if (item.Kind == VoteCardPictogramItemKind.Stickers && item.Stickers.Count > 0)
                    {
                        Flush();
                        parts.Add(VoteCardSentencePart.OfPortraits(
                            item.Stickers, NameUnder(state, item.Stickers)));
                        pictured = true;
                        continue;
                    }
                }

                // A token that did not become a picture, such as a die with a count other than one
                // or with a sign, is written out as its resolved text and joins the running words.
                words.Append(VoteCardDescriptionRenderer.ResolveParam(part.Param, part.Value, text));
            }
            // Flushes the words that follow the last picture, or the whole sentence when nothing
            // was pictured.
            Flush();

            return new VoteCardSentence(
                parts, pictured ? (VoteCardFaceIcon?)null : HeroOf(face));
        }

        // A lone human target gets its name under the picture.
        static string NameUnder(
            VoteCombatHostViewState state, IReadOnlyList<VoteCardSticker> stickers)
        {
            // Only a single portrait gets a caption. With two or more, or none, the result is
            // null, and that part is drawn without a name.
            if (stickers.Count != 1) return null;
            var id = stickers[0].CombatantId;
            var snapshot = state.CombatantOf(id);
            // A snapshot that is missing or not human also yields null, so only a lone human
            // combatant shows its display name.
            return (snapshot == null || !snapshot.IsHuman) ? null : state.DisplayNameOf(id);
        }

        static VoteCardFaceIcon? HeroOf(VoteCardFace face)
        {
            var primary = face?.Primary;
            // A primary whose origin key is "voteCombat.desc.nothing" is treated like a missing
            // primary, so no hero icon is produced.
            return primary == null || primary.OriginKey == "voteCombat.desc.nothing"
                ? (VoteCardFaceIcon?)null : primary.Icon;
        }
    }

    /// <summary>
    /// Ties a placeholder's link id to the part it stands for, with the part's drawn size in em.
    /// Width may come from a measure the view supplies; height always comes from
    /// VoteCardSentenceRenderer.HeightOf.
    /// </summary>
    public sealed class VoteCardSentenceGlyph : IVoteCardGlyph
    {
        public VoteCardSentenceGlyph(string linkId, VoteCardSentencePart part, float widthEm, float heightEm)
        {
            LinkId = linkId;
            Part = part;
            WidthEm = widthEm;
            HeightEm = heightEm;
        }
        public string LinkId { get; }
        public VoteCardSentencePart Part { get; }
        public float WidthEm { get; }
        public float HeightEm { get; }
    }

    /// <summary>
    /// Words is the drawn text rectangle after Apply has centred it. HeroCenter and HeroScale place
    /// the hero icon, and they apply only when HeroShown is true.
    /// </summary>
    internal readonly struct VoteCardSentenceLayout
    {
        public VoteCardSentenceLayout(Rect words, bool heroShown, Vector2 heroCenter, float heroScale)
        { Words = words; HeroShown = heroShown; HeroCenter = heroCenter; HeroScale = heroScale; }
        public Rect Words { get; }
        public bool HeroShown { get; }
        public Vector2 HeroCenter { get; }
        public float HeroScale { get; }
    }

    /// <summary>
    /// One of three kinds. Fields a kind does not use still hold fixed values: null text for
    /// pictures, D4 as the die on non-die parts, and an empty sticker list when none is given.
    /// </summary>
    public sealed class VoteCardSentencePart
    {
        VoteCardSentencePart(
            VoteCardSentencePartKind kind, string text, DiceType die,
            IReadOnlyList<VoteCardSticker> stickers, string caption)
        {
            Kind = kind; Text = text; Die = die;
            Stickers = stickers ?? Array.Empty<VoteCardSticker>();
            Caption = caption;
        }

        /// <summary>
        /// Text is never null for a text part, so renderers can read its characters directly.
        /// </summary>
        public static VoteCardSentencePart OfText(string text)
            => new VoteCardSentencePart(VoteCardSentencePartKind.Text, text ?? string.Empty,
                DiceType.D4, null, null);

        public static VoteCardSentencePart OfDie(DiceType die)
            => new VoteCardSentencePart(VoteCardSentencePartKind.Die, null, die, null, null);

        /// <summary>
        /// An empty caption is stored as null, so the view only needs a null check to decide
        /// whether to draw a name.
        /// </summary>
        public static VoteCardSentencePart OfPortraits(IReadOnlyList<VoteCardSticker> stickers, string caption)
            => new VoteCardSentencePart(VoteCardSentencePartKind.Portraits, null, DiceType.D4,
                stickers, string.IsNullOrEmpty(caption) ? null : caption);

        public VoteCardSentencePartKind Kind { get; }
        public string Text { get; }
        public DiceType Die { get; }
        public IReadOnlyList<VoteCardSticker> Stickers { get; }

        /// The name under the picture, or null.
        public string Caption { get; }

        public bool IsPicture => Kind != VoteCardSentencePartKind.Text;
    }

    /// <summary>
    /// Renders a <see cref="VoteCardSentence"/> into rich text, with each picture held in a
    /// placeholder a <see cref="VoteCardSentenceGlyph"/> names.
    /// </summary>
    public static class VoteCardSentenceRenderer
    {
        /// <summary>
        /// Link ids are built from this prefix and a running index, so they are unique within one
        /// Sentences call, and Join keeps their order.
        /// </summary>
        public const string LinkPrefix = "vcs";

        public const float DieEm = 1.45f;

        public const float StickerEm = 1.75f;

        /// Step between two stickers of one group.
        public const float StickerStepEm = 1.05f;

        /// A group never widens past this.
        public const float MaxGroupEm = 5.4f;

        /// <summary>
        /// Padding added on each side of a picture's placeholder. For example, a die's placeholder
        /// is 1.45 + 2 × 0.12 = 1.69 em wide.
        /// </summary>
        public const float PictureGapEm = 0.12f;

        /// One text per sentence, with a record of the pictures each one holds.
        public static IReadOnlyList<VoteCardSentenceText> Sentences(
            VoteCardSentence sentence, Func<VoteCardSentencePart, float> widthOf = null)
        {
            // Splits the parts into sentences as it copies them into rich text. Each picture
            // becomes a placeholder and a glyph record, and '<' is escaped. A sentence closes
            // after an ending mark that SentenceEndsHere accepts. Leading spaces are dropped and
            // remembered as SpaceBefore, so Join can restore them.
            var sentences = new List<VoteCardSentenceText>();
            if (sentence == null) return sentences;

            var sb = new System.Text.StringBuilder();
            var glyphs = new List<VoteCardSentenceGlyph>();
            var nextLink = 0;
            // spaceBefore belongs to the sentence being built. pendingSpace records that one or
            // more spaces were dropped while no sentence was open; several such spaces collapse
            // into one flag.
            var spaceBefore = false;
            var pendingSpace = false;

            // An empty buffer closes nothing, so back-to-back enders or stray spaces never produce
            // empty sentences. Glyphs are copied to an array because the list is reused for the
            // next sentence.
            void Close()
            {
                if (sb.Length == 0) return;
                sentences.Add(new VoteCardSentenceText(sb.ToString(), glyphs.ToArray(), spaceBefore));
                sb.Clear();
                glyphs.Clear();
                spaceBefore = false;
            }
            // Does nothing once the sentence has content, so only the first character or picture
            // of a sentence consumes the pending space.
            void Begin()
            {
                if (sb.Length > 0) return;
                // A space dropped at the start of a sentence is remembered so the join can put it back.
                spaceBefore = pendingSpace && sentences.Count > 0;
                pendingSpace = false;
            }

            // A null parts list counts as empty, and null parts are skipped.
            for (var p = 0; p < (sentence.Parts?.Count ?? 0); p++)
            {
                var part = sentence.Parts[p];
                if (part == null) continue;
                if (part.IsPicture)
                {
                    Begin();
                    // The view supplies measured widths through widthOf. Without it, the fixed em
                    // sizes from WidthOf are used.
                    var width = widthOf != null ? widthOf(part) : WidthOf(part);
                    var link = VoteCardGlyphPlaceholder.LinkId(LinkPrefix, nextLink);
                    nextLink++;
                    glyphs.Add(new VoteCardSentenceGlyph(link, part, width, HeightOf(part)));
                    // The glyph keeps the bare picture width, while the placeholder also reserves
                    // the gap on both sides.
                    VoteCardGlyphPlaceholder.Append(sb, link, width + PictureGapEm * 2f);
                    continue;
                }

                var text = part.Text ?? string.Empty;
                for (var i = 0; i < text.Length; i++)
                {
                    var c = text[i];
                    // A space with nothing yet in the sentence is not written; it only marks that
                    // the next sentence may need one when joined.
                    if (c == ' ' && sb.Length == 0) { pendingSpace = true; continue; }
                    Begin();
                    // A literal '<' is wrapped in noparse so the label shows it instead of reading
                    // it as the start of a rich-text tag.
                    if (c == '<') sb.Append("<noparse><</noparse>");
                    else sb.Append(c);
                    // A sentence ends at its own full stop.
                    if (EndsASentence(c) && SentenceEndsHere(sentence, p, i)) Close();
                }
            }
            // Closes the trailing sentence even when it has no ending mark.
            Close();
            return sentences;
        }

        /// The same text, with a newline where `lineStarts` says one sentence ends and the next begins.
        public static VoteCardSentenceText Join(
            IReadOnlyList<VoteCardSentenceText> sentences, ICollection<int> lineStarts = null)
        {
            // Concatenates sentences in order, along with their glyphs, so placeholder links still
            // match their records. Sentence i starts on a new line when lineStarts contains i, and
            // that newline replaces any space. For example, "Roll." and "Hit." with lineStarts {1}
            // give "Roll.\nHit.", and without it "Roll. Hit." if the second has SpaceBefore.
            var sb = new System.Text.StringBuilder();
            var glyphs = new List<VoteCardSentenceGlyph>();
            for (var i = 0; sentences != null && i < sentences.Count; i++)
            {
                var text = sentences[i];
                if (i > 0)
                {
                    if (lineStarts != null && lineStarts.Contains(i)) sb.Append('\n');
                    else if (text.SpaceBefore) sb.Append(' ');
                }
                sb.Append(text.RichText);
                glyphs.AddRange(text.Glyphs);
            }
            // The joined text keeps the default SpaceBefore of false, because it is never joined
            // again.
            return new VoteCardSentenceText(sb.ToString(), glyphs);
        }

        /// <summary>
        /// Gives one line of text with fixed em widths and no line breaks chosen.
        /// </summary>
        public static VoteCardSentenceText Render(VoteCardSentence sentence) => Join(Sentences(sentence));

        /// <summary>Drawn width of a picture, in em, before any fit has chosen a size.</summary>
        public static float WidthOf(VoteCardSentencePart part)
        {
            // A null part takes no width.
            if (part == null) return 0;
            if (part.Kind == VoteCardSentencePartKind.Die) return DieEm;
            var count = part.Stickers.Count;
            // A group grows by one step per extra sticker, up to MaxGroupEm. Three stickers give
            // 1.75 + 2 × 1.05 = 3.85 em, while five would give 5.95 and are capped at 5.4.
            return count <= 1
                ? StickerEm
                : Math.Min(MaxGroupEm, StickerEm + (count - 1) * StickerStepEm);
        }

        /// <summary>Drawn height of a picture, in em.</summary>
        public static float HeightOf(VoteCardSentencePart part)
            => part == null ? 0
                : part.Kind == VoteCardSentencePartKind.Die ? DieEm : StickerEm;

        static bool EndsASentence(char c) => c == '.' || c == '!' || c == '?' || IsWideEnder(c);

        /// <summary>
        /// Full-width stops end a sentence with no following space, as SentenceEndsHere applies.
        /// </summary>
        static bool IsWideEnder(char c) => c == '。' || c == '！' || c == '？';

        /// A wide full stop always ends a sentence. Otherwise the stop ends one when a space follows it;
        /// at the end of its part, a following picture keeps the sentence open.
        static bool SentenceEndsHere(VoteCardSentence sentence, int partIndex, int index)
        {
            // Examples: in "Deal 3. Then", the '.' is followed by a space and ends the sentence;
            // the '.' in "3.5" does not. A stop that is last in its part looks ahead past null and
            // empty parts. A picture keeps the sentence open, text starting with a space ends it,
            // and reaching the end of the parts ends it too.
            var text = sentence.Parts[partIndex].Text;
            if (IsWideEnder(text[index])) return true;
            if (index + 1 < text.Length) return text[index + 1] == ' ';

            for (var p = partIndex + 1; p < sentence.Parts.Count; p++)
            {
                var next = sentence.Parts[p];
                if (next == null) continue;
                if (next.IsPicture) return false;
                if (!string.IsNullOrEmpty(next.Text)) return next.Text[0] == ' ';
            }
            return true;
        }
    }

    /// <summary>
    /// Rich text plus its glyph records. SpaceBefore matters only between sentences, when Join
    /// decides whether a space goes back in.
    /// </summary>
    public sealed class VoteCardSentenceText : VoteCardGlyphText<VoteCardSentenceGlyph>
    {
        public VoteCardSentenceText(
            string richText, IReadOnlyList<VoteCardSentenceGlyph> glyphs, bool spaceBefore = false)
            : base(richText, glyphs) => SpaceBefore = spaceBefore;

        /// Whether the sentence takes a space after the one before it.
        public bool SpaceBefore { get; }
    }

    /// <summary>
    /// The sentence's label and the pictures drawn over its placeholders.
    /// </summary>
    internal sealed class VoteCardSentenceView
    {
        /// <summary>
        /// MinFont is the smallest size the fit tries, and FontStep is the gap between tried sizes.
        /// The two line spacings are used when pictures, or captions under pictures, need taller
        /// lines.
        /// </summary>
        public const float MinFont = 28;
        public const float FontStep = 2;
        public const float PictureLineSpacing = 38;
        public const float CaptionLineSpacing = 92;
        public const float HeroShare = 0.5f;
        public const float HeroGap = 4;

        /// The words may shrink to this share of their size to make room for the hero.
        public const float HeroWordsShare = 0.8f;

        public const float CaptionShare = 0.62f;
        public const float CaptionFloor = 20;
        public const float CaptionMaxEm = 4.6f;

        /// <summary>
        /// drawnStickers is shared with every sticker view and cleared on each Lay, so it holds
        /// only the stickers of the latest layout.
        /// </summary>
        readonly VoteCombatUiKit kit;
        readonly VoteCombatPortraitResolver resolver;
        readonly ICollection<(VoteCardSticker sticker, Color colour)> drawnStickers;
        readonly RectTransform rect;
        readonly TextMeshProUGUI label;
        /// <summary>
        /// Pools grow on demand and are reused. The used counters count how many items the current
        /// Lay has drawn, and any pooled items past those counts are hidden.
        /// </summary>
        readonly List<Image> dice = new List<Image>();
        readonly List<VoteCardStickerView> stickers = new List<VoteCardStickerView>();
        readonly List<TextMeshProUGUI> captions = new List<TextMeshProUGUI>();

        /// <summary>
        /// Cache for the last rendered sentence, compared by reference: its split sentences, the
        /// freely wrapping join, and per-point widths measured at size 100. A new instance with the
        /// same content is measured again.
        /// </summary>
        VoteCardSentence rendered;
        IReadOnlyList<VoteCardSentenceText> sentences;
        VoteCardSentenceText free;
        float spacePerPoint;
        readonly List<float> widthPerPoint = new List<float>();
        /// <summary>
        /// Filled by WholeLines on each call and passed to Join, so it is only valid for the most
        /// recent try.
        /// </summary>
        readonly List<int> lineStarts = new List<int>();
        bool pictured;
        bool captioned;
        int usedDice, usedStickers, usedCaptions;

        public VoteCardSentenceView(
            Transform parent, VoteCombatUiKit kit, VoteCombatPortraitResolver resolver,
            ICollection<(VoteCardSticker sticker, Color colour)> drawnStickers)
        {
            this.kit = kit;
            this.resolver = resolver;
            this.drawnStickers = drawnStickers;
            rect = VoteCombatUiFactory.Stretch("Sentence", parent);
            label = VoteCombatUiFactory.Text(
                "Words", rect, kit.BodyFont, 34, kit.InkLight,
                TextAlignmentOptions.Center, richText: true);
            // Overflow is allowed and auto-sizing is off because this class picks the size itself
            // and measures the drawn bounds.
            label.overflowMode = TextOverflowModes.Overflow;
            label.enableAutoSizing = false;
        }

        public RectTransform Root => rect;
        public TextMeshProUGUI Label => label;
        public float FontSize { get; private set; }
        public bool Fits { get; private set; }
        public Rect Box { get; private set; }

        /// What the last <see cref="Apply"/> laid out, or default before it.
        public VoteCardSentenceLayout Laid { get; private set; }
        public bool Shown => rect.gameObject.activeSelf;

        public void Hide() => VoteCombatUiFactory.SetActive(rect, false);

        /// Lays the sentence out. `largestFont` is the word size the card wants first; below it the fit
        /// gives up a step at a time.
        public VoteCardSentenceLayout Apply(
            VoteCardSentence face, Rect box, CombatSide side, float largestFont)
        {
            VoteCombatUiFactory.SetActive(rect, true);
            Box = box;

            // Rendering, font choice and measuring happen only for a new sentence. A changed box
            // or side reuses the cached measurements.
            if (!ReferenceEquals(face, rendered))
            {
                sentences = VoteCardSentenceRenderer.Sentences(face, WidthOf);
                free = VoteCardSentenceRenderer.Join(sentences);
                pictured = free.Glyphs.Count > 0;
                captioned = false;
                // Any captioned glyph selects the larger line spacing.
                foreach (var glyph in free.Glyphs) captioned |= glyph.Part.Caption != null;
                rendered = face;
                label.lineSpacing = captioned ? CaptionLineSpacing : pictured ? PictureLineSpacing : 0;
                var font = VoteCombatScriptFont.For(kit.BodyFont, free.RichText);
                VoteCombatScriptFont.SetFont(label, kit.BodyFont, font, 0.14f, 0.2f);
                // Measuring comes after SetFont, because sentence widths depend on the font that
                // was chosen.
                Measure();
            }
            label.color = side == CombatSide.Enemy ? kit.InkDark : kit.InkLight;

            // Start size is never below MinFont. For example, a wanted size of 20 is tried at 28.
            var start = Mathf.Max(MinFont, largestFont);
            var fitting = Fit(box, start, side);

            var hero = false;
            var heroScale = 0f;
            var figure = 0f;
            // The hero is only considered when the words already fit the whole box.
            if (face.Hero != null && fitting.Fits)
            {
                // Example: a box 200 high gives heroScale min(1, 100 / 118) ≈ 0.847, an icon 100
                // high, and a figure of 104 including the gap.
                heroScale = Mathf.Min(1f, box.height * HeroShare / 118f);
                figure = 118f * heroScale + HeroGap;
                var room = Rect.MinMaxRect(box.xMin, box.yMin, box.xMax,
                    Mathf.Max(box.yMin + 1, box.yMax - figure));

                // The words get the room below the hero, as long as they keep most of their size.
                var taller = Fit(room, start, side);
                // The hero stays only if the words fit below it at no less than 80% of their
                // full-box size. A full-box fit at 40 needs 32 or more.
                hero = taller.Fits && taller.Size >= fitting.Size * HeroWordsShare;
                if (hero) fitting = taller;
                else fitting = Try(box, fitting.Size, side, fitting.Wrap);

            }
            // Without a hero, the centring below uses the words alone.
            if (!hero) figure = 0;
            Fits = fitting.Fits;

            var words = fitting.Words;
            // The words and the hero above them are centred in the box together.
            var top = box.center.y + (figure + words.height) / 2 - figure;
            var shift = new Vector2(box.center.x - words.center.x, top - words.height / 2 - words.center.y);
            // The shift is measured from where the last Lay put the label. The pictures are
            // children of the label, so they move with it.
            label.rectTransform.anchoredPosition += shift;
            var icon = 118f * heroScale;

            Laid = new VoteCardSentenceLayout(
                new Rect(words.position + shift, words.size),
                hero,
                new Vector2(box.center.x, top + HeroGap + icon / 2),
                heroScale);
            return Laid;
        }

        /// Largest size whose lines fit the room: whole sentences per line first, then wrapped text,
        /// then the floor.
        Fitting Fit(Rect room, float largest, CombatSide side)
        {
            // Tries whole sentences per line first, then free wrapping. If neither fits, the words
            // are wrapped at MinFont and reported as not fitting.
            var fitting = Largest(room, largest, side, false);
            if (fitting.Fits) return fitting;

            var wrapped = Largest(room, largest, side, true);
            if (wrapped.Fits) return wrapped;

            // Lay runs again here because the failed searches left the label showing their last
            // try.
            return new Fitting(false, MinFont, true, Lay(free, room, MinFont, side, true));
        }

        Fitting Largest(Rect room, float largest, CombatSide side, bool wrap)
        {
            var min = 0;
            // Binary search over step indices, where index 0 is the largest size. Example: a
            // largest size of 40 gives max 6 and sizes 40 down to 28. A largest size of 41 gives
            // max 7, and the last index clamps 27 up to 28. The search treats fitting as monotonic
            // in size.
            var max = Mathf.CeilToInt((largest - MinFont) / FontStep);
            var best = new Fitting();
            var found = false;
            while (min <= max)
            {
                var mid = (min + max) / 2;
                var size = Mathf.Max(MinFont, largest - mid * FontStep);
                var tried = Try(room, size, side, wrap);
                found = tried.Fits;
                if (tried.Fits) { best = tried; max = mid - 1; }
                else min = mid + 1;
            }
            // found reflects only the last try. If that one failed while an earlier one fitted,
            // the label shows the failed layout, so the best size is laid again. If nothing
            // fitted, the default Fitting is returned with Fits false.
            if (!best.Fits || found) return best;

            // The last try did not fit, so the label holds its layout; lay the best size again.
            return Try(room, best.Size, side, wrap);
        }

        Fitting Try(Rect room, float size, CombatSide side, bool wrap)
        {
            // Whole-line text can be null when one sentence alone is too wide. The default Fitting
            // then reports no fit and size 0, so the search moves to smaller sizes.
            var text = wrap ? free : WholeLines(room.width, size);
            if (text == null) return default;

            var words = Lay(text, room, size, side, wrap);
            return new Fitting(StandsIn(words, room), size, wrap, words);
        }

        /// Whether the drawn text stays inside the room.
        static bool StandsIn(Rect words, Rect room)
            => words.width <= room.width + 0.5f && words.height <= room.height + 0.5f;

        /// Measures each sentence's width, and a space's, per point of font size.
        void Measure()
        {
            // Measures at size 100 without wrapping and divides by 100, assuming widths scale
            // linearly with size. The space width is the difference between "a a" and "aa". The
            // label is left at size 100 with no wrapping; Lay sets both again.
            widthPerPoint.Clear();
            spacePerPoint = 0;
            // Without a font, the lists stay empty, and WholeLines falls back to a plain join.
            if (label.font == null) return;

            label.fontSize = 100;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            spacePerPoint = (Preferred("a a") - Preferred("aa")) / 100;
            foreach (var text in sentences)
                widthPerPoint.Add(Preferred(text.RichText) / 100);
        }

        float Preferred(string richText)
            => label.GetPreferredValues(richText, float.PositiveInfinity, float.PositiveInfinity).x;

        /// Whole sentences packed onto lines at this size. Null when one sentence alone is wider than
        /// the room. Without measurements the sentences are joined as they are.
        VoteCardSentenceText WholeLines(float width, float size)
        {
            // A count mismatch means measuring was skipped, so there are no line breaks to choose.
            if (widthPerPoint.Count != sentences.Count)
                return VoteCardSentenceRenderer.Join(sentences);

            lineStarts.Clear();
            var line = 0f;
            for (var i = 0; i < sentences.Count; i++)
            {
                var lift = widthPerPoint[i] * size;
                if (lift > width) return null;
                var gap = i > 0 && sentences[i].SpaceBefore ? spacePerPoint * size : 0f;
                if (i > 0 && line + gap + lift > width)
                {
                    lineStarts.Add(i);
                    line = lift;
                }
                else
                {
                    line += gap + lift;
                }
            }
            return VoteCardSentenceRenderer.Join(sentences, lineStarts);
        }

        /// What the label draws a sentence's picture as, in em.
        float WidthOf(VoteCardSentencePart part)
        {
            // A die is narrowed when its icon's aspect is below 1. The aspect is capped at 1, so a
            // die is never wider than DieEm.
            if (part.Kind == VoteCardSentencePartKind.Die)
                return VoteCardSentenceRenderer.DieEm * Mathf.Min(1f, VoteCardPictogramView.AspectOf(kit.DiceIcon(part.Die)));

            if (part.Stickers.Count != 1) return VoteCardSentenceRenderer.WidthOf(part);

            // A lone sticker is as wide as its silhouette, within bounds.
            return VoteCardSentenceRenderer.StickerEm
                * Mathf.Clamp(SilhouetteOf(part.Stickers[0]).width, 0.35f, 1f);
        }

        Rect SilhouetteOf(VoteCardSticker sticker)
        {
            // A missing resolver passes null to StickerExtent instead of calling Resolve.
            var portrait = resolver?.Resolve(sticker.PortraitKey);
            return VoteCardPictogramView.StickerExtent(portrait);
        }

        /// Sets the text at this size and draws its pictures. Returns the drawn extent relative to the
        /// room.
        Rect Lay(VoteCardSentenceText text, Rect room, float size, CombatSide side, bool wrap)
        {
            // Each Lay places the label back at the room centre, which is the base that Apply's
            // shift assumes, and it restarts the pools.
            VoteCombatUiFactory.Place(label.rectTransform, room.center, room.size);
            label.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            label.fontSize = size;
            FontSize = size;
            VoteCombatUiFactory.SetText(label, text.RichText);
            drawnStickers?.Clear();
            usedDice = 0; usedStickers = 0; usedCaptions = 0;

            var bounds = default(Rect);
            var any = false;
            if (label.font != null && text.RichText.Length > 0)
            {
                // The mesh is forced to update so textBounds and textInfo describe the text just
                // set, not the previous try.
                label.ForceMeshUpdate(true, false);
                var extent = label.textBounds;
                // Text bounds with no width are ignored, and the extent then comes from pictures
                // only.
                if (extent.size.x > 0)
                {
                    bounds = Rect.MinMaxRect(extent.min.x, extent.min.y, extent.max.x, extent.max.y);
                    any = true;
                }

                // Pictures are sized by the placeholder character's own point size.
                var info = label.textInfo;
                // Each link is matched to its glyph record, and the picture is drawn at the
                // placeholder's centre. Every drawn extent widens the bounds.
                for (var li = 0; li < info.linkCount; li++)
                {
                    if (!VoteCardGlyphPlaceholder.TryFind(info, li, text, out var glyph, out var character)) continue;
                    var extra = Stand(glyph, VoteCardGlyphPlaceholder.Center(character), character.pointSize, side);
                    bounds = any ? VoteCardPictogramView.Union(bounds, extra) : extra;
                    any = true;
                }
            }
            // Hides pooled items left over from an earlier layout that drew more of them.
            for (var i = usedDice; i < dice.Count; i++) VoteCombatUiFactory.SetActive(dice[i], false);
            for (var i = usedStickers; i < stickers.Count; i++) stickers[i].Hide();
            for (var i = usedCaptions; i < captions.Count; i++) VoteCombatUiFactory.SetActive(captions[i], false);
            // Nothing drawn gives an empty rectangle at the room centre.
            if (!any) return new Rect(room.center, Vector2.zero);
            // The bounds are local to the label, which sits at the room centre, so they are moved
            // into the parent's space.
            return new Rect(bounds.x + room.center.x, bounds.y + room.center.y, bounds.width, bounds.height);
        }

        Rect Stand(VoteCardSentenceGlyph glyph, Vector2 center, float em, CombatSide side)
        {
            var part = glyph.Part;
            if (part.Kind == VoteCardSentencePartKind.Die)
            {
                // The die is drawn as a square HeightEm × em on a side, while the extent uses
                // WidthEm, so a narrowed die reports its narrower width. At em 30 the square is
                // 43.5.
                var d = Die(usedDice++);
                d.sprite = kit.DiceIcon(part.Die);
                var s = glyph.HeightEm * em;
                VoteCombatUiFactory.Place(d.rectTransform, center, new Vector2(s, s));
                VoteCombatUiFactory.SetActive(d, true);
                var w = glyph.WidthEm * em;
                return new Rect(center.x - w / 2, center.y - s / 2, w, s);
            }

            var count = part.Stickers.Count;
            var size = VoteCardSentenceRenderer.StickerEm * em;

            var drawn = default(Rect);
            if (count == 1)
            {
                var figure = VoteCardPictogramView.CanvasCenterFor(center, size, SilhouetteOf(part.Stickers[0]));
                drawn = Sticker(usedStickers++).Apply(part.Stickers[0], figure, size);
            }
            else
            {
                // A group is spread evenly over the glyph's width.
                var width = glyph.WidthEm * em;
                // Example: three stickers, WidthEm 3.85, em 20. That gives a width of 77, size 35
                // and a pitch of 21, with centres at cx-21, cx and cx+21. With no stickers the
                // loop does nothing, and the extent stays empty.
                var pitch = count > 1 ? (width - size) / (count - 1) : 0f;
                var start = center.x - width / 2 + size / 2;
                for (var s = 0; s < count; s++)
                {
                    var at = new Vector2(start + s * pitch, center.y);
                    var extent = Sticker(usedStickers++).Apply(part.Stickers[s], at, size);
                    drawn = s == 0 ? extent : VoteCardPictogramView.Union(drawn, extent);
                }
            }
            // A caption is drawn only when there is one and at least one sticker to place it
            // under.
            if (part.Caption == null || count == 0) return drawn;

            var caption = Caption(usedCaptions++);
            // Example: em 40 gives a caption size of max(20, 24.8) = 24.8.
            var font = Mathf.Max(CaptionFloor, em * CaptionShare);
            caption.color = side == CombatSide.Enemy ? kit.InkDark : kit.InkLight;
            caption.fontSize = font;
            VoteCombatScriptFont.SetText(
                caption, kit.BodyFont, part.Caption, 0.14f, null, 0.2f, false);
            // The caption width is its preferred width plus 4, capped at 4.6 em. Longer names are
            // cut by the ellipsis overflow set on the pooled label.
            var width2 = Mathf.Min(
                CaptionMaxEm * em,
                caption.GetPreferredValues(part.Caption, float.PositiveInfinity, float.PositiveInfinity).x + 4);
            var height = font * 1.15f;
            // The caption is centred under the bottom edge of the drawn pictures, and it adds to
            // the returned extent.
            var bounds = new Vector2(drawn.center.x, drawn.yMin - height / 2);
            VoteCombatUiFactory.Place(caption.rectTransform, bounds, new Vector2(width2, height));
            VoteCombatUiFactory.SetActive(caption, true);
            return VoteCardPictogramView.Union(drawn,
                new Rect(bounds.x - width2 / 2, bounds.y - height / 2, width2, height));
        }

        Image Die(int index)
        {
            // Images are created under the label, so they move with Apply's shift, and they are
            // named by their pool index.
            while (dice.Count <= index)
                dice.Add(VoteCombatUiFactory.Image(
                    "Die" + dice.Count, label.rectTransform, null, 0, raycastTarget: true));
            return dice[index];
        }

        VoteCardStickerView Sticker(int index)
        {
            // New sticker views share the resolver and the drawnStickers collection.
            while (stickers.Count <= index)
                stickers.Add(new VoteCardStickerView(
                    label.rectTransform, "Sticker" + stickers.Count, kit, resolver, drawnStickers));
            return stickers[index];
        }

        TextMeshProUGUI Caption(int index)
        {
            // Caption labels are plain text, never wrap, and have a fixed size that Stand sets on
            // each use.
            while (captions.Count <= index)
            {
                var name = VoteCombatUiFactory.Text(
                    "Name" + captions.Count, label.rectTransform, kit.BodyFont, CaptionFloor,
                    kit.InkLight, TextAlignmentOptions.Center, richText: false);
                name.textWrappingMode = TextWrappingModes.NoWrap;
                name.overflowMode = TextOverflowModes.Ellipsis;
                name.enableAutoSizing = false;
                captions.Add(name);
            }
            return captions[index];
        }

        /// <summary>
        /// The default value has Fits false and Size 0, which the search reads as a failed try.
        /// </summary>
        readonly struct Fitting
        {
            public Fitting(bool fits, float size, bool wrap, Rect words)
            { Fits = fits; Size = size; Wrap = wrap; Words = words; }
            public bool Fits { get; }
            public float Size { get; }
            public bool Wrap { get; }
            public Rect Words { get; }
        }
    }
}
