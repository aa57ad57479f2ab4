using System;
using System.Collections.Generic;
using System.Globalization;
using DG.Tweening;
using Syretec.HostUi;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.ReadingPrompt
{
    /// <summary>
    /// Lays out the turn bookmark: the progress numbers with the label above them.
    ///
    /// The art stretches only through its middle, growing downward in half-unit steps to fit the words. Everything is laid out given the
    /// stretch, and the label and numbers are centred as one block between the visible top and the cloth's bottom.
    /// </summary>
    public sealed class TurnBookmarkLayout
    {
        /// <summary>
        /// Every measurement below is in art units of the unstretched cloth. The stretch adds
        /// length below ArtGoldTop, and ClothHeight is ArtHeight plus that stretch.
        /// </summary>
        public const float Width = 129.5f;
        public const float ArtHeight = 191;
        public const float ArtGoldTop = 72.5f;              // Where the gold cloth starts — the stretch grows below this.
        public const float StretchTop = 22.5f;
        public const float StretchBottom = 56.5f;
        public const float VisibleTop = 28.5f;
        public const float Line = 3.6f;
        public const float SideClear = 7;
        public const float LabelCapHeight = 18;
        public const float NumberMaxSize = 58;
        public const float SlashGap = 0.14f;                // Every gap is a fraction of the size
        public const float LineGap = 9;                     // …between the label and the numbers

        public const float Air = 15;

        // Cap height share of the body face's em.
        public const float DuperCapShare = 0.625f;

        // Cap height share of the fallback face's em.
        public const float FallbackCapShare = 0.72f;
        public const float LabelTracking = 0.06f;

        /// <summary>
        /// RectUnder's x range is Right - Width through Right, so the cloth's right edge sits at
        /// this value.
        /// </summary>
        public const float Right = 1690;                    // The cloth hangs at the window's right edge
        public const float Tuck = 34;
        public const float HourglassLeft = 1728;
        public const float SwingDegrees = 2.5f;
        public const float SwingFullStep = 60;
        public const float SwingPeriod = 0.42f;
        public const float SwingDecay = 0.22f;
        public float ClothHeight => ArtHeight + Stretch;    // What the page must leave below VisibleTop for this turn's own cloth.

        /// <summary>The cloth's rect under the page's own bottom.</summary>
        public Rect RectUnder(float pageBottom) => RectUnder(pageBottom, ClothHeight);
        /// <summary>
        /// The rect starts Tuck below pageBottom and is clothHeight tall. For example, a page
        /// bottom at 500 with a 191 cloth gives 466 through 657.
        /// </summary>
        public static Rect RectUnder(float pageBottom, float clothHeight) =>
            Rect.MinMaxRect(Right - Width, pageBottom - Tuck, Right, pageBottom - Tuck + clothHeight);

        /// <summary>The bookmark's swing angle <paramref name="seconds"/> after a step: a damped sine scaled by the step's size.</summary>
        public static float Swing(float step, float seconds) =>
            seconds >= 0 && step > 0 ? SwingDegrees * Math.Min(1, step / SwingFullStep) * Mathf.Exp(-seconds / SwingDecay) * Mathf.Sin(Mathf.PI * 2 * seconds / SwingPeriod) : 0;

        // NumberMarkup — the <space> pairs that re-seat each number. Computed, not typed: they let the view
        // use the measurer's advances instead of a renderer's kerning of the same string.

        public string Label { get; private set; }
        public float LabelSize { get; private set; }
        /// <summary>
        /// Scales with LabelSize and is zero for a fallback face, whose letters carry no tracking.
        /// </summary>
        public float LabelTrackingUnits { get; private set; }            // Written by the view as inter-character spacing between the cells.
        public float LabelWidth { get; private set; }
        public float LabelPenX { get; private set; }
        public float LabelBaseline { get; private set; }
        public string[] NumberRuns { get; private set; }
        public float NumberSize { get; private set; }
        public float[] NumberPens { get; private set; }
        public float NumberWidth { get; private set; }
        public float NumberBaseline { get; private set; }
        public string NumberMarkup { get; private set; }
        public float Stretch { get; private set; }                       // The cloth's lengthening, from ArtGoldTop down
        public float AirAbove { get; private set; }
        public float AirBelow { get; private set; }
        public static float Inner => 108.3f;                             // The lettering's width between the parchment's sides — 108.3

        private TurnBookmarkLayout() { }

        /// <summary>Lays the page: <paramref name="label"/> and the numbers in the <paramref name="measurer"/>'s face, the numbers as big as fits the inner breadth, the cloth stretched to fit, and the block centred.</summary>
        public static TurnBookmarkLayout Lay(string label, int current, int limit, ITextMeasurer measurer,
            float visibleTop = VisibleTop)
        {
            // A null label lays out as empty, which skips the label ink below and gives it zero
            // width.
            var page = new TurnBookmarkLayout { Label = label ?? string.Empty };
            string currentText = current.ToString(CultureInfo.InvariantCulture), limitText = limit.ToString(CultureInfo.InvariantCulture);
            page.NumberRuns = new[] { currentText, SlashRun, limitText };
            float size = NumberMaxSize;
            float[] pens;
            float total, top, bottom;
            // The numbers shrink in half-unit steps from NumberMaxSize. Once a size below 30 has
            // been measured (29.5 at the least), the loop stops even if the group still overflows
            // Inner.
            while (true)
            {
                Number(measurer, currentText, limitText, size, out pens, out total, out top, out bottom);
                if (total <= Inner || size < 30f) { break; }
                size -= 0.5f;
            }
            page.NumberSize = size;
            page.NumberWidth = total;
            // The label: its cap height is fixed, and it only shrinks when it would overflow the inner breadth.
            bool fallback = measurer.UsesFallback(page.Label, PromptFace.Body);
            float capShare = fallback ? FallbackCapShare : DuperCapShare;
            float size2 = LabelCapHeight / capShare;
            float tracking = fallback ? 0 : LabelTracking * size2;
            float width = LabelAdvance(measurer, page.Label, size2, tracking);
            // Tracking scales with size, so it is recomputed and the width re-measured after the
            // proportional shrink. Without the re-measure, LabelWidth would keep the overflowing
            // value.
            if (width > Inner) { size2 *= Inner / width; tracking = fallback ? 0 : LabelTracking * size2; width = LabelAdvance(measurer, page.Label, size2, tracking); }
            page.LabelSize = size2;
            page.LabelTrackingUnits = tracking;
            page.LabelWidth = width;
            // Vertically: the numbers' ink sits below the label's baseline, and the whole block centres between VisibleTop and the cloth's bottom.
            float labelInkTop = page.Label.Length > 0 ? measurer.Ink(page.Label, size2, PromptFace.Body).Top : 0;
            float contentInkHeight = labelInkTop + LineGap + (top - bottom);
            // This leaves 30 units under the ink and rounds to half units, never below zero. For
            // example, 28.5 + 60.3 + 30 - 72.5 = 46.3 gives 92.6, which rounds to 93, so the
            // stretch is 46.5.
            float stretch = Math.Max(0, Mathf.Round((visibleTop + contentInkHeight + 30f - ArtGoldTop) * 2) / 2);  // In half art units
            float clothBottom = ArtGoldTop + stretch;
            // Centres the ink between visibleTop and clothBottom. For example, 28.5 and 118.5 with
            // 60 of ink give a block top of 73.5 - 30 = 43.5.
            float blockTop = (visibleTop + clothBottom) / 2 - contentInkHeight / 2;  // The common centred block
            page.Stretch = stretch;
            page.LabelBaseline = blockTop + labelInkTop;
            page.LabelPenX = (Width - width) / 2;
            // The numbers' baseline sits LineGap plus their own ink top below the label's
            // baseline, so their tallest ink starts exactly LineGap under it.
            page.NumberBaseline = page.LabelBaseline + LineGap + top;
            float groupLeft = (Width - total) / 2;
            page.NumberPens = new[] { groupLeft + pens[0], groupLeft + pens[1], groupLeft + pens[2] };
            page.AirAbove = blockTop - visibleTop;
            page.AirBelow = clothBottom - (page.NumberBaseline - bottom);
            // The spaces fill what separates each run's advance from the next pen. Written after
            // each run, they put the renderer's pens where the measured inks expect them.
            float padded = pens[1] - (pens[0] + measurer.Advance(currentText, size, PromptFace.Body)),
                  second = pens[2] - (pens[1] + measurer.Advance(SlashRun, size, PromptFace.Body));
            // The "0.##" format uses the invariant culture so the markup always gets a dot
            // decimal.
            page.NumberMarkup = string.Format(CultureInfo.InvariantCulture, "{0}<space={1:0.##}>{2}<space={3:0.##}>{4}", currentText, padded, SlashRun, second, limitText);
            return page;
        }

        /// <summary>The label's advance plus the inter-character tracking its written form carries.</summary>
        private static float LabelAdvance(ITextMeasurer measurer, string label, float size, float tracking)
        {
            float width = 0;
            // Characters are measured one by one, so no pair kerning enters the width. This
            // matches a label written with per-character spacing.
            for (int i = 0; i < label.Length; i += 1)
            {
                width += measurer.Advance(label[i].ToString(), size, PromptFace.Body);
            }
            return width + tracking * Math.Max(0, label.Length - 1);  // Spacing after every character but the last
        }

        private const string SlashRun = "/";

        /// <summary>Each run's pen origin (its ink starting past its own left bearing), the group's total advance, and the ink's top and bottom, all from the measurer's own inks.</summary>
        private static void Number(ITextMeasurer measurer, string n, string limit, float size, out float[] pens, out float total, out float inkTop, out float inkBottom)
        {
            float gap = SlashGap * size;
            PromptInk first = measurer.Ink(n, size, PromptFace.Body), second = measurer.Ink(SlashRun, size,
                PromptFace.Body), last = measurer.Ink(limit, size, PromptFace.Body);
            // Each pen offsets its run by the negative left bearing, so run ink begins exactly
            // where intended. The first ink starts at 0, and each later ink starts SlashGap × size
            // past the previous ink's right edge.
            pens = new[] { -first.Left, -first.Left + first.Right + gap - second.Left,
                -first.Left + first.Right + gap - second.Left + second.Right + gap - last.Left };
            // The total is the ink extent from the first ink's left to the last ink's right, not
            // the sum of the advances.
            total = pens[2] + last.Right;
            inkTop = Math.Max(first.Top, Math.Max(second.Top, last.Top));
            inkBottom = Math.Min(first.Bottom, Math.Min(second.Bottom, last.Bottom));
        }
    }

    /// <summary>
    /// The prompt banner: lays out a message's narration blocks and speaker capsules on a page that grows line by line, clipping and scrolling
    /// the blocks when the page is held to a compact height.
    /// </summary>
    public sealed class PromptBannerView : MonoBehaviour, IPromptPage
    {
        [SerializeField] private PromptPageView page;
        [SerializeField, Tooltip("The blocks' parent: stretched over the page, so its top left is the page's.")]
        private RectTransform blocks;
        [SerializeField] private NarrationBlockView narrationTemplate;
        [SerializeField] private SpeakerCapsuleView capsuleTemplate;
        [SerializeField, Tooltip("The turn bookmark hanging under the page: bubbles keep clear of its final rect while it shows (hidden while a message is read, it drops in with SubmittingAnswers).")]
        private TurnBookmarkView bookmark;
        [SerializeField] private TMPro.TMP_FontAsset duper;
        [SerializeField] private TMPro.TMP_FontAsset lettering;

        private readonly List<NarrationBlockView> narrationPool = new List<NarrationBlockView>();
        private readonly List<SpeakerCapsuleView> capsulePool = new List<SpeakerCapsuleView>();
        private readonly List<NarrationBlockView> narrations = new List<NarrationBlockView>();
        private readonly List<SpeakerCapsuleView> capsules = new List<SpeakerCapsuleView>();
        /// <summary>
        /// Keyed by line index. Cleared and refilled whenever Build runs, so views from an earlier
        /// message never remain here.
        /// </summary>
        private readonly Dictionary<int, Line> lines = new Dictionary<int, Line>();
        private PromptLinePlan requested;
        private PromptStage stage;
        private PromptMessagePlan message;
        private PromptHeightPolicy policy;
        private PromptPageMode mode;
        /// <summary>
        /// The highest line index already seen. -1 means none; it survives a pending rebuild so
        /// Restore can catch up.
        /// </summary>
        private int begunThrough = -1;
        /// <summary>
        /// Animates is false during the frame the view was enabled, so anything arriving with an
        /// enable snaps instead of easing in.
        /// </summary>
        private int enabledOnFrame = -1;
        private bool pending;
        private bool clipped;

        private UnityEngine.UI.RectMask2D clip;                   // The blocks' fade + bottom crop, present only while the element is clipped.
        private const float ClipBottomSlack = 400;
        private Tween scroll;
        private RectTransform canvasSpace;                       // The outermost canvas this page lays out in.
        private TMPro.TMP_FontAsset bodyFont;                    // This message's own body font, shared by all measuring and writing.

        /// <summary>The measurer this view's own measuring pass uses.</summary>
        public ITextMeasurer MeasurerFor(string text) =>
            new TmpTextMeasurer(duper, lettering, text);

        private sealed class Line
        {
            public readonly List<PromptTypedText> Texts = new List<PromptTypedText>();
            public SpeakerCapsuleView Capsule;
            public string PacingText;
            public float? Clip;
            /// <summary>
            /// Index of the text currently revealing. int.MaxValue marks the line as settled or not
            /// yet typed, and Update then skips it.
            /// </summary>
            public int Next = int.MaxValue;
        }

        /// <summary>The fading band's height — the page's first leading.</summary>
        public float FadeHeight => message is null ? 0
            : message.Page.Blocks.Count > 0 ? message.Page.Blocks[0].Leading : message.Page.FontSize * 1.17f;

        /// <summary>The border's softness, in pixels.</summary>
        public static int FadeSoftness(float height) => Mathf.RoundToInt(2 * height);

        public PromptMessagePlan Message => message;
        public PromptLinePlan Plan => message?.Lines;
        public PromptPage Layout => message?.Page;
        public PromptHeightPolicy Policy => policy;
        public RectTransform CanvasSpace
        {
            get
            {
                if (canvasSpace != null) { return canvasSpace; }
                Canvas root = null;
                // Walks all the way up and keeps the last canvas found, so nested canvases resolve
                // to the outermost. The result is cached after the first hit.
                for (Transform parent = transform; parent != null; parent = parent.parent)
                {
                    if (parent.TryGetComponent(out Canvas found)) { root = found; }
                }
                canvasSpace = root != null ? (RectTransform)root.transform : null;
                return canvasSpace;
            }
        }
        public RenraVoTypewriterByCharacter PacingTypewriter => narrationTemplate.Text.Typewriter;
        public string Text => message?.Lines.GetPromptText() ?? string.Empty;

        public IReadOnlyList<PromptTypedText> TextsOf(int index)
        {
            if (pending || !lines.TryGetValue(index, out Line put)) { return Array.Empty<PromptTypedText>(); }
            return put.Texts;
        }

        public SpeakerCapsuleView CapsuleOf(int index)
        {
            if (pending || !lines.TryGetValue(index, out Line put)) { return null; }
            return put.Capsule;
        }

        private bool Animates => isActiveAndEnabled && enabledOnFrame != Time.frameCount;

        public void Present(PromptLinePlan lines, PromptStage onStage, PromptHeightPolicy heightPolicy, int shownThrough = -1, PromptPageMode pageMode = PromptPageMode.Always)
        {
            requested = lines ?? new PromptLinePlan(null, null);
            stage = onStage;
            policy = heightPolicy;
            mode = pageMode;
            clipped = false;
            // Read before anything changes, because Build and Restore must use this call's
            // animation decision.
            bool animate = Animates;
            begunThrough = shownThrough;
            Solve();
            // An inactive view or a page-less message only measures now; OnEnable builds and
            // restores it later.
            pending = !isActiveAndEnabled || !message.ShowsPage;
            if (pending) { return; }
            Build(animate);
            if (shownThrough >= 0) { Restore(shownThrough, animate); }
        }

        /// <summary>Re-lays the page for another height policy; a clipped change only re-applies the height.</summary>
        public bool Relayout(PromptHeightPolicy heightPolicy)
        {
            if (message is null || heightPolicy == policy) { return false; }
            bool wasClipped = clipped, nowClipped = heightPolicy == PromptHeightPolicy.Compact;
            // Toggling clipping keeps the block layout, so only the height and scroll are
            // reapplied. Any other policy change re-presents the page.
            if (nowClipped || wasClipped)
            {
                bool animate = Animates;
                policy = heightPolicy;
                clipped = nowClipped;
                if (!pending) { ApplyHeight(HeightThrough(begunThrough), animate); }
                return true;
            }
            Present(requested, stage, heightPolicy, begunThrough, mode);
            return true;
        }
        public bool IsClipped => clipped;
        // How far the blocks' top edge is scrolled up over the page's overflow.
        public float ScrolledUp => blocks.offsetMax.y;
        public void OpenSlot(int line)
        {
            if (message is null || line < 0 || line >= message.Lines.Count) { return; }
            begunThrough = Mathf.Max(begunThrough, line);  // Carried through a pending rebuild, so the open slot still lands after it
            if (pending) { return; }
            // Every growth step of this line is applied in order, so the last one it lists wins.
            foreach (PromptGrowthStep step in message.Growth)
            {
                if (step.Line == line) { ApplyHeight(step.Height, Animates); }
            }
        }
        public void ShowCapsule(int line, bool speaking)
        {
            if (pending || !lines.TryGetValue(line, out var put) || put.Capsule == null) { return; }
            put.Capsule.Appear(Animates);
            put.Capsule.Medallion.SetSpeaking(speaking, Animates);
        }
        public void Type(int line, float? clip, int shown)
        {
            if (pending || !lines.TryGetValue(line, out var put) || put.Texts.Count == 0) { return; }
            put.PacingText = message.Lines[line].Text;
            put.Clip = clip;
            put.Next = 0;
            put.Texts[0].Reveal(put.PacingText, put.Clip, shown);
            if (put.Capsule != null) { put.Capsule.GrowWithWords(shown, Animates); }
        }
        public bool IsTyping(int line)
        {
            return !pending && lines.TryGetValue(line, out var pass) && isTyping(pass);
        }
        public void Finish(int line)
        {
            if (pending || !lines.TryGetValue(line, out var done)) { return; }
            showWhole(done);
            if (done.Capsule == null) { return; }
            done.Capsule.Whole();
            done.Capsule.Medallion.SetSpeaking(false, Animates);
        }
        public void Land(int line)
        {
            begunThrough = Mathf.Max(begunThrough, line);
            if (pending || !lines.TryGetValue(line, out var passed)) { return; }
            showWhole(passed);
            if (passed.Capsule == null) { return; }
            passed.Capsule.Whole();
            passed.Capsule.Medallion.SetSpeaking(false, false);
            passed.Capsule.Land(Animates);
        }
        public void CompleteAll()
        {
            if (message is null) { return; }
            // While pending, this only records the progress; OnEnable then restores everything.
            if (pending) { begunThrough = message.Lines.Count - 1; return; }
            Restore(message.Lines.Count - 1, false);
        }
        private void OnEnable()
        {
            enabledOnFrame = Time.frameCount;
            if (!pending) { return; }
            int keep = begunThrough;                       // Present measured the pending page without laying anything out;
            pending = false;                               // here it is built and restored through the same path a live one uses
            Build(false);
            Restore(keep, false);
        }

        /// <summary>
        /// Advances each line's reveal to its next text once the current one has finished revealing.
        /// </summary>
        private void Update()
        {
            foreach (Line put in lines.Values)
            {
                // The index check comes first, so a settled line (int.MaxValue) is skipped without
                // indexing Texts. The last text is never advanced past.
                if (put.Next >= put.Texts.Count - 1 || put.Texts[put.Next].IsRevealing) { continue; }
                put.Next += 1;
                put.Texts[put.Next].Reveal(put.PacingText, put.Clip, 0);
            }
        }

        /// <summary>
        /// A line is still typing while a later text waits or the current one is revealing.
        /// </summary>
        private static bool isTyping(Line line) => line.Next < line.Texts.Count && (line.Next < line.Texts.Count - 1 || line.Texts[line.Next].IsRevealing);

        private static void showWhole(Line line)
        {
            foreach (PromptTypedText text in line.Texts) { text.ShowAll(); }
            line.Next = int.MaxValue;  // Settled: no further text of this line starts revealing
        }

        /// <summary>Shows <paramref name="through"/>'s lines whole and applies the height they have grown the page to.</summary>
        private void Restore(int through, bool animate)
        {
            begunThrough = through;
            for (int k = 0; k <= through; k += 1)
            {
                if (!lines.TryGetValue(k, out Line passed)) { continue; }
                showWhole(passed);
                if (passed.Capsule == null) { continue; }
                passed.Capsule.Whole();
                passed.Capsule.Appear(false);
                passed.Capsule.Medallion.SetSpeaking(false, false);
            }
            ApplyHeight(HeightThrough(through), animate);
        }

        private void ApplyHeight(float full, bool animate)
        {
            float applied = full;
            if (clipped)
            {
                RectTransform space = CanvasSpace;
                float top = space != null ? space.rect.height : 1080;      // Reference 1080 when the page isn't parented to a canvas
                // A clipped page stops at 12 above the comfort bottom. The difference becomes
                // scroll, so the newest lines stay visible.
                applied = Mathf.Min(full, PromptGeometry.ComfortBottom(top) - 12);
            }
            Scroll(full - applied, animate);
            page.SetHeight(applied, animate);
        }

        /// <summary>
        /// Slides the blocks' overflow up over the page's top, so a clipped page shows its newest lines.
        /// </summary>
        private void Scroll(float overflow, bool animate)
        {
            scroll?.Kill();
            scroll = null;
            // Snapping also covers a distance under 0.01, so no tween is made for a no-op.
            if (!animate || !HostUiMotion.Enabled || !isActiveAndEnabled || Mathf.Abs(overflow - blocks.offsetMax.y) < 0.01f)
            {
                SetScroll(overflow);
                return;
            }
            scroll = DOTween.To(() => blocks.offsetMax.y, SetScroll, overflow, PromptPageView.GrowSeconds)
                .SetEase(Ease.OutCubic)
                .SetUpdate(true)
                .SetLink(gameObject);
        }

        private void SetScroll(float overflow)
        {
            blocks.offsetMax = new Vector2(blocks.offsetMax.x, overflow);
            bool needed = overflow > 0.01f;
            // The RectMask2D is added only the first time overflow appears, then toggled after
            // that.
            if (clip == null && !needed) { return; }
            if (clip == null)
            {
                clip = blocks.GetComponent<UnityEngine.UI.RectMask2D>();
                if (clip == null) { clip = blocks.gameObject.AddComponent<UnityEngine.UI.RectMask2D>(); }
            }
            if (clip.enabled != needed) { clip.enabled = needed; }
            if (!needed) { return; }
            // The negative bottom padding leaves ClipBottomSlack open below. The top inset hides
            // the scrolled-off overflow plus 13 more, softened into the fade.
            clip.padding = new Vector4(0, -ClipBottomSlack, 0, overflow + 13);  // top: the fade border; bottom: open
            clip.softness = new Vector2Int(0, FadeSoftness(FadeHeight));
        }

        /// <summary>The page's settled height for what's been seen through <paramref name="through"/>.</summary>
        private float HeightThrough(int through)
        {
            float full = message.Page.HeightWithLinesBefore(0);
            foreach (PromptGrowthStep step in message.Growth)
            {
                // Growth steps can come in any order, so the height is the highest one among the
                // seen lines and never below the empty page's height.
                if (step.Line <= through) { full = Mathf.Max(full, step.Height); }
            }
            return full;
        }

        /// <summary>The reason the page <paramref name="lines"/> would lay out to under <paramref name="heightPolicy"/>, measured without touching this view's state.</summary>
        public PromptPageReason PreviewReason(PromptLinePlan lines, PromptHeightPolicy heightPolicy)
        {
            RectTransform space = CanvasSpace;
            float top = space != null ? space.rect.height : 1080;
            return PromptPageLayout.Lay(lines, MeasurerFor(lines.GetPromptText()), heightPolicy, top).Reason;
        }

        private void Solve()
        {
            string writingText = requested.GetPromptText();
            bodyFont = PromptTextStyle.BodyFontFor(duper, writingText);
            ITextMeasurer measurer = MeasurerFor(writingText);
            RectTransform space = CanvasSpace;
            float canvasTop = space != null ? space.rect.height : 1080;
            // A stage is reused only when it was planned for this canvas height; otherwise an
            // empty stage of the current height replaces it.
            PromptStage onStage = stage != null && Mathf.Approximately(stage.CanvasHeight, canvasTop) ? stage : PromptStage.Empty(canvasTop);
            // Clearance is reserved only while the bookmark object is active.
            float? bookmarkClearance = bookmark != null && bookmark.gameObject.activeSelf ? (float?)bookmark.ClothHeight : null;
            message = PromptMessagePlanner.Plan(requested, onStage, measurer, policy, bookmarkClearance, mode);
        }
        private void Build(bool animate)
        {
            TMPro.TMP_FontAsset face = bodyFont;
            bool narrow = face != duper;
            ReleaseAll();
            foreach (PromptBlock block in message.Page.Blocks)
            {
                if (!lines.TryGetValue(block.Line, out Line passed)) { passed = new Line(); lines[block.Line] = passed; }
                if (block is PromptNarrationBlock bodyBlock)
                {
                    NarrationBlockView view = take(narrationPool, narrations, narrationTemplate, blocks);
                    view.Show(bodyBlock, message.Lines, face, narrow);
                    passed.Texts.Add(view.Text);
                }
                else if (block is PromptCapsuleBlock answerBlock)
                {
                    SpeakerCapsuleView view = take(capsulePool, capsules, capsuleTemplate, blocks);
                    view.Show(answerBlock, message.Lines[answerBlock.Line], face, narrow);
                    // Concealed until typing grows it, so a capsule with no words never flashes
                    // in.
                    view.Conceal();                                        // Grows with the writer's words — an empty capsule never shows
                    passed.Capsule = view;
                    passed.Texts.Add(view.Text);
                }
            }
            // -1 means no line is seen, so only the base height (and steps with a line below 0)
            // applies.
            ApplyHeight(HeightThrough(-1), animate);
        }

        private void ReleaseAll()
        {
            foreach (NarrationBlockView view in narrations)
            {
                // Views are revealed fully before they are parked in the pool.
                view.Text.ShowAll();
                release(view, narrationPool);
            }
            foreach (SpeakerCapsuleView view in capsules)
            {
                view.Text.ShowAll();
                release(view, capsulePool);
            }
            narrations.Clear();
            capsules.Clear();
            lines.Clear();
        }

        private static T take<T>(List<T> pool, List<T> active, T template, RectTransform parent) where T : Component
        {
            T view;
            if (pool.Count > 0)
            {
                // Takes the last pooled view so removal doesn't shift the list.
                view = pool[pool.Count - 1];
                pool.RemoveAt(pool.Count - 1);
            }
            else
            {
                view = Instantiate(template, parent, false);
                view.name = template.name.Replace("Template", string.Empty);
            }
            view.gameObject.SetActive(true);
            view.transform.SetAsLastSibling();  // Newest on top (after SetActive: an inactive object's SetAsLastSibling doesn't stick)
            active.Add(view);
            return view;
        }

        private static void release<T>(T view, List<T> pool) where T : Component
        {
            if (view == null) { return; }
            view.gameObject.SetActive(false);
            pool.Add(view);
        }
    }
}
