using UnityEngine;
using TMPro;

namespace Syretec.HostUi
{
    /// <summary>
    /// Her page art and type for any host screen: dark-purple ink (#000829), bronze
    /// small caps (#6A5410), rust for "leaves/destroys" (#962820), cream labels on cloth;
    /// Alba's lettering (DarumadropOne) for headers, ribbons, tabs, section caps and big
    /// values; Duper Bold for menu items, rows, values and prompts. Screens build her
    /// composites from the shared pieces with HostUiKit.asset + HostUiText for labels.
    /// </summary>
    [CreateAssetMenu(fileName = "HostUiKit", menuName = "Syretec/Host UI Kit")]
    public sealed class HostUiKit : ScriptableObject
    {
        [Header("Fonts (HostUiText picks one face per label)")]
        [Tooltip("Headers, ribbons, tabs, section caps, big values: Alba's lettering (DarumadropOne SDF; Latin and kana).")]
        [SerializeField] private TMP_FontAsset display;
        [Tooltip("Menu items, rows, values, help, prompts: Duper Bold (Latin).")]
        [SerializeField] private TMP_FontAsset body;
        [Tooltip("Russian, Chinese, Korean and Japanese with kanji, display and body (Noto Sans CJK SC, dilated to Alba's weight). While a FontManager is up, ScriptFallback is the locale's build of it instead (the JP build in Japanese).")]
        [SerializeField] private TMP_FontAsset scriptFallback;

        [Header("Books (UI ELEMENTS ALBABG: Main Page 1 and 2, corner stars lifted off)")]
        [SerializeField] private Sprite bookPage1;
        [SerializeField] private Sprite bookPage2;
        [Tooltip("Page 2's 8-point corner star re-dyed gold (purple means focus only).")]
        [SerializeField] private Sprite bookStar2;

        public TMP_FontAsset Display => display;
        public TMP_FontAsset Body => body;

        /// <summary>
        /// The script fallback a label draws its Russian, Chinese, Korean and Japanese
        /// glyphs from: while a FontManager is up, its CJK build for the active locale,
        /// otherwise the pre-baked file.
        /// </summary>
        public TMP_FontAsset ScriptFallback =>
            FontManager.CjkFallback != null ? FontManager.CjkFallback : scriptFallback;

        /// <summary>Share of a display label's size it gets when it resolved to the script fallback (Noto's capitals are taller).</summary>
        public float FallbackDisplayScale => fallbackDisplayScale;
        /// <summary>The same share for a body label set in the script fallback.</summary>
        public float FallbackBodyScale => fallbackBodyScale;
        /// <summary>The dilate a Cyrillic body label in the fallback is built from (CJK body text is never dilated).</summary>
        public float FallbackBodyDilate => fallbackBodyDilate;
        /// <summary>The dilate for a display label in the fallback in Cyrillic or Latin.</summary>
        public float FallbackDisplayDilate => fallbackDisplayDilate;
        /// <summary>The display dilate for a dense script (kanji, kana, Hangul) at any size.</summary>
        public float FallbackDisplayDilateDense => fallbackDisplayDilateDense;
        /// <summary>Extra dilate for a small display label (SmallDisplay and under) in Cyrillic or Latin.</summary>
        public float FallbackSmallDisplayBoost => fallbackSmallDisplayBoost;
        /// <summary>Extra character tracking a display label gets when it resolved to the script fallback.</summary>
        public float FallbackDisplaySpacing => fallbackDisplaySpacing;
        /// <summary>Extra line spacing a label gets when it resolved to the script fallback.</summary>
        public float FallbackLineSpacing => fallbackLineSpacing;

        public HostFocusMetrics Focus => focus;
        public HostMotionTimings Motion => motion;

        [Header("Ink (sampled from her pages)")]
        [SerializeField] private Color ink = new Color32(0x00, 0x08, 0x29, 0xFF);
        [Tooltip("Captions, subtexts, disabled reasons (>= 5.4:1 on the page).")]
        [SerializeField] private Color inkMuted = new Color32(0x6A, 0x54, 0x38, 0xFF);
        [Tooltip("Section small caps (bronze).")]
        [SerializeField] private Color inkCaps = new Color32(0x6A, 0x54, 0x10, 0xFF);
        [Tooltip("Leaves or destroys something (with the skull).")]
        [SerializeField] private Color inkRust = new Color32(0x96, 0x28, 0x20, 0xFF);
        [Tooltip("Labels on cloth (the fabric tabs), always with the ink stroke.")]
        [SerializeField] private Color cream = new Color32(0xFF, 0xF9, 0xEB, 0xFF);
        [Tooltip("A disabled control's ink: her ink pressed lighter, warm (drawn under the disabled group's alpha it reads #857867 on her page, ~3.3:1), never a cool grey.")]
        [SerializeField] private Color inkFaded = new Color32(0x5D, 0x4A, 0x2F, 0xFF);

        [Tooltip("Page 1's corner stars, top left, top right, bottom left, bottom right (Main Page 1 > Book: AlbaSparkle0-3).")]
        [SerializeField] private Sprite[] bookStars1 = new Sprite[4];
        [Tooltip("Each page's bottom silhouette: how high above the sprite's bottom edge (book px) her page stack ends, at even steps across its width (slices.json 'bottom'). The bookmarks hang from just above it, so their cloth shows.")]
        [SerializeField] private float[] bookBottom1 = System.Array.Empty<float>();
        [SerializeField] private float[] bookBottom2 = System.Array.Empty<float>();

        [Header("Slicing (slices.json 'repeat': where each sliced piece repeats when drawn longer than her art)")]
        [SerializeField] private HostSliceRepeat.Window[] repeatWindows = System.Array.Empty<HostSliceRepeat.Window>();

        [Header("Text")]
        [Tooltip("A display label set in the script fallback is drawn at this share of its size (Noto's capitals are taller).")]
        [SerializeField] private float fallbackDisplayScale = 0.9f;

        [Tooltip("A body label in the script fallback: smaller and lighter than VoteCombat's, so a Japanese or Russian row sits level with the Duper rows round it.")]
        [SerializeField] private float fallbackBodyScale = 0.88f;
        [Tooltip("A body label in the fallback in Cyrillic (at CyrillicBodyShare), made about as heavy as Duper Bold beside it. CJK body text is never dilated: Noto's own weight keeps kanji, kana and Hangul counters open.")]
        [SerializeField, Range(0f, 1f)] private float fallbackBodyDilate = 0.16f;
        [Tooltip("A display label in the fallback (headers, ribbons, tabs, the winner line) in Cyrillic or Latin: at least as heavy as the body rows under it.")]
        [SerializeField, Range(0f, 1f)] private float fallbackDisplayDilate = 0.24f;
        [Tooltip("A display label in a dense script (kanji, kana, Hangul) at any size: barely dilated, so 再, 開, 選 and 達 keep their counters open at 1080p and 4K (0.16 filled them: Rowan, 2026-10-07).")]
        [SerializeField, Range(0f, 1f)] private float fallbackDisplayDilateDense = 0.06f;
        [Tooltip("Added for small Cyrillic display text (section caps, ribbons: 30 px and under), which otherwise reads thin and tracked beside her chunky Latin caps (never for CJK).")]
        [SerializeField, Range(0f, 0.3f)] private float fallbackSmallDisplayBoost = 0.06f;
        [Tooltip("Extra tracking (em / 100) for a display label in the fallback: its tight capitals and kana set a little apart, like her lettering.")]
        [SerializeField] private float fallbackDisplaySpacing = 2f;
        [Tooltip("Extra line spacing (em / 100) for a wrapping label in the fallback: Noto's lines sit ~1.0 apart at the menus' sizes; this brings them to ~1.3.")]
        [SerializeField] private float fallbackLineSpacing = 24f;

        [Header("Focus (one cursor per menu: plate, arrow, spark)")]
        [SerializeField] private HostFocusMetrics focus = HostFocusMetrics.Default;

        [Header("Motion (STYLE_GUIDE section 10; unscaled time)")]
        [SerializeField] private HostMotionTimings motion = HostMotionTimings.Default;

        public Color Ink(HostInk tone)
        {
            switch (tone)
            {
                case HostInk.Muted: return inkMuted;
                case HostInk.Caps: return inkCaps;
                case HostInk.Rust: return inkRust;
                case HostInk.Cream: return cream;
                default: return ink;
            }
        }

        /// <summary>
        /// Any page value other than Page1 draws page 2's art.
        /// </summary>
        public Sprite BookPage(HostBookPage page) => page != HostBookPage.Page1 ? bookPage2 : bookPage1;

        /// <summary>A disabled control's ink on her page.</summary>
        public Color InkFaded => inkFaded;

        /// <summary>
        /// Where her page's ink stops at a page's horizontal share (0..1), as a height above the
        /// sprite's bottom edge in book pixels, taken highest over the steps either side within
        /// halfSpan; -1 when the page has no silhouette.
        /// </summary>
        public float BookBottom(HostBookPage page, float share, float halfSpan)
        {
            float[] profile = page == HostBookPage.Page1 ? bookBottom1 : bookBottom2;
            // A profile needs at least two steps to span the page's width. With fewer there is no
            // silhouette, so callers get -1.
            if (profile == null || profile.Length < 2) return -1f;
            // Starts at 0, so a profile with only negative heights still reports 0, never a value
            // below the sprite's bottom edge.
            float low = 0f;
            int last = profile.Length - 1;
            // Maps the 0..1 share onto profile indices. Example: 11 steps (last = 10), share 0.5
            // and halfSpan 0.1 scan indices 4 through 6 and keep the highest value.
            int from = Mathf.Clamp(Mathf.RoundToInt((share - halfSpan) * last), 0, last);
            // Both ends are clamped, so a share window that runs past either edge of the page
            // reads the edge steps instead of indexing out of range.
            int to = Mathf.Clamp(Mathf.RoundToInt((share + halfSpan) * last), 0, last);
            for (int i = from; i <= to; i++) low = Mathf.Max(low, profile[i]);
            return low;
        }

        public bool TryGetRepeatWindow(Sprite sprite, out Vector4 texels)
        {
            // The first entry whose sprite matches wins, so a duplicate entry for the same sprite
            // is never read. Entries with no sprite are skipped.
            foreach (HostSliceRepeat.Window entry in repeatWindows)
            {
                if (entry.sprite != null && entry.sprite == sprite)
                {
                    texels = entry.texels;
                    return true;
                }
            }

            // On a miss the out value is zeroed, so callers must check the return before using the
            // texels.
            texels = default;
            return false;
        }

        /// <summary>A page's corner star: page 1's own star for the corner, page 2's gold one otherwise.</summary>
        public Sprite BookStar(HostBookPage page, int corner)
        {
            // Page 2 has only the one gold star. Page 1 also falls back to it when its corner
            // array is empty or unassigned.
            if (page == HostBookPage.Page2 || bookStars1 == null || bookStars1.Length == 0) return bookStar2;
            // The corner index is wrapped by the array length, and Mathf.Abs keeps a negative
            // corner in range. Corner 5 with four stars picks corner 1.
            return bookStars1[Mathf.Abs(corner) % bookStars1.Length];
        }
    }

    /// <summary>The design facts of a focused control.</summary>
    [System.Serializable]
    public struct HostFocusMetrics
    {
        [Tooltip("The plate is lifted this far above its item.")]
        public float plateLift;
        [Tooltip("The plate's height at least (an item with a subtext gets its own height).")]
        public float plateMinHeight;
        [Tooltip("Arrow length (its height when pointing right).")]
        public float arrowSize;
        [Tooltip("Gap between the arrow's tip and the plate.")]
        public float arrowGap;
        public float sparkSize;
        [Tooltip("The spark sits on the plate's top-right corner, moved by this much (x right, y up): its halo over the corner's tip, never cutting a stray tick out of her line, and low enough to clear the item above.")]
        public Vector2 sparkInset;
        [Tooltip("On a list row (64 px apart) the spark is smaller and sits lower, clear of the row above.")]
        public float rowSparkSize;
        public Vector2 rowSparkInset;
        [Tooltip("The plate's shadow (its own silhouette, blurred; umber) at this alpha (linear blending: 0.5 reads as a soft lift)...")]
        [Range(0f, 1f)] public float plateShadowAlpha;
        [Tooltip("...falling this far below it.")]
        public float plateShadowOffset;
        [Tooltip("A tab's up-arrow: its rect this far under the tab's bottom edge (negative: her arrow's own margin tucked under, so its tip sits just below the tab's ink).")]
        public float tabArrowGap;
        [Tooltip("A focused fabric tab rises this far (its own focus state, not only the cursor's: a still frame still shows which tab).")]
        public float tabLift;
        [Tooltip("A focused primary plaque grows to this scale (its label with it) as it lifts.")]
        public float plaqueFocusScale;
        [Tooltip("An unfocused primary plaque's wood and paper are tinted this (a warm step down, never grey: a resting Play must not read disabled); focused they come up to full.")]
        public Color plaqueRestTint;
        [Tooltip("A lifted plaque's shadow is this many times its resting alpha.")]
        public float plaqueShadowDeepen;
        [Tooltip("A plate's tapered right end: it reaches this much further right than left, so the label clears the taper's inner point by the full padding.")]
        public float plateTaper;
        [Tooltip("A plate framing two lines (a label and its subtext, a name and its 'Selected' line) is at least this tall...")]
        public float plateTwoLineHeight;
        [Tooltip("...and its edge reaches this far below its lowest line's descenders (its 4 px lift and her 3.5 px line taken off, 10 px of clear cream under them).")]
        public float plateBelowDescender;
        [Tooltip("A list row's plate (rows 64 px apart): this tall at least...")]
        public float rowPlateHeight;
        [Tooltip("...and lifted this far: its ink stays 8 px clear of the section caps above and of the 44 px value plaques of the rows either side.")]
        public float rowPlateLift;
        [Tooltip("The arrow never sits on a book's page stack: its tail stays this far right of where the book's clean paper starts (HostBookLayout.PaperLeft).")]
        public float arrowPaperGap;

        public static HostFocusMetrics Default => new HostFocusMetrics
        {
            plateLift = 4f,
            plateMinHeight = 78f,
            arrowSize = 52f,
            arrowGap = 13f,
            sparkSize = 50f,
            sparkInset = new Vector2(-8f, -5f),
            rowSparkSize = 42f,
            rowSparkInset = new Vector2(-2f, -5f),
            plateShadowAlpha = 0.45f,
            plateShadowOffset = 8f,
            tabArrowGap = -6f,
            tabLift = 8f,
            plaqueFocusScale = 1.04f,
            plaqueRestTint = new Color(0.97f, 0.94f, 0.88f, 1f),
            plaqueShadowDeepen = 2.4f,
            plateTaper = 16f,
            plateTwoLineHeight = 94f,
            plateBelowDescender = 18f,
            rowPlateHeight = 66f,
            rowPlateLift = 1f,
            arrowPaperGap = 8f
        };
    }

    /// <summary>The kit's motion beats.</summary>
    [System.Serializable]
    public struct HostMotionTimings
    {
        [Header("Open")]
        public float dimIn;
        public float bookIn;
        [Tooltip("The book appears over this long (from nothing: never a blank page on frame 0).")]
        public float bookFadeIn;
        public float bookRise;
        public float bookStartScale;
        public float bookStartTilt;
        public float headerDelay;
        public float headerIn;
        public float headerStartScaleX;
        public float tabStagger;
        public float tabIn;
        public float rowStagger;
        public float rowIn;
        public float rowRise;
        [Tooltip("The last cascading row has landed by this time, however many rows there are (the stagger shrinks).")]
        public float rowsLandBy;
        public float bookmarkSwing;
        public float bookmarkSwingDegrees;
        [Header("Close")]
        public float close;
        public float closeDrop;
        [Header("Focus")]
        public float plateMove;
        [Tooltip("The plate draws in by this share as it travels and lands (deepest mid-move), back to its size as it settles: alive, and never drawn larger than her pixels (Rowan's rule holds mid-motion too).")]
        public float plateDip;
        [Tooltip("On landing an item's plate tilts this many degrees toward where it came from and settles (a wide row's stays level)...")]
        public float plateArriveTilt;
        [Tooltip("...over this long after its move.")]
        public float plateArrive;
        public float arrowMove;
        [Tooltip("The arrow sets off this long after the plate (it trails, then overshoots onto its spot).")]
        public float arrowLag;
        public float sparkPop;
        [Tooltip("The spark turns from this many degrees as it pops onto the new corner.")]
        public float sparkTwist;
        public float liftDrop;
        public float arrowBob;
        public float arrowBobHz;
        public float breathe;
        public float breathePeriod;
        public float pressDown;
        public float pressUp;
        public float pressSquash;
        public float wallNudge;
        public float wallNudgeTime;
        [Header("Controls")]
        public float valuePunch;
        public float stampIn;
        public float stampOut;
        public float tabWobble;
        public float tabWobbleDegrees;

        public static HostMotionTimings Default => new HostMotionTimings
        {
            dimIn = 0.16f,
            bookIn = 0.36f,
            bookFadeIn = 0.09f,
            bookRise = 48f,
            bookStartScale = 0.94f,
            bookStartTilt = -2f,
            headerDelay = 0.12f,
            headerIn = 0.2f,
            headerStartScaleX = 0.6f,
            tabStagger = 0.04f,
            tabIn = 0.18f,
            rowStagger = 0.024f,
            rowIn = 0.16f,
            rowRise = 8f,
            rowsLandBy = 0.3f,
            bookmarkSwing = 0.9f,
            bookmarkSwingDegrees = 6f,
            close = 0.16f,
            closeDrop = 40f,
            plateMove = 0.12f,
            plateDip = 0.05f,
            plateArriveTilt = 1.5f,
            plateArrive = 0.12f,
            arrowMove = 0.14f,
            arrowLag = 0.03f,
            sparkPop = 0.16f,
            sparkTwist = 30f,
            liftDrop = 0.09f,
            arrowBob = 4f,
            arrowBobHz = 1.2f,
            breathe = 0.02f,
            breathePeriod = 2.4f,
            pressDown = 0.06f,
            pressUp = 0.14f,
            pressSquash = 0.95f,
            wallNudge = 6f,
            wallNudgeTime = 0.09f,
            valuePunch = 0.14f,
            stampIn = 0.16f,
            stampOut = 0.09f,
            tabWobble = 0.24f,
            tabWobbleDegrees = 2f
        };
    }

    /// <summary>
    /// The one switch every host screen's motion hangs off: <see cref="Off"/> turns it off
    /// until the returned scope is disposed, which puts back the value it found.
    /// </summary>
    public static class HostUiMotion
    {
        public static bool Enabled { get; set; } = true;

        public static System.IDisposable Off()
        {
            // The current value is captured before switching off. Disposing therefore restores
            // that value, and nested Off scopes unwind back to whatever the outer scope found.
            Scope scope = new Scope(Enabled);
            Enabled = false;
            return scope;
        }

        /// <summary>Settles every motion under a root, inactive ones included.</summary>
        public static void CompleteAll(GameObject root)
        {
            if (root == null) return;
            // Passing true includes inactive children, so motions on hidden objects also settle to
            // their end state.
            IHostMotion[] motions = root.GetComponentsInChildren<IHostMotion>(true);
            foreach (IHostMotion motion in motions) motion.Settle();
        }

        private sealed class Scope : System.IDisposable
        {
            private readonly bool previous;
            private bool disposed;

            public Scope(bool previous) { this.previous = previous; }

            public void Dispose()
            {
                // A second Dispose is a no-op. Without this guard, a scope disposed late could
                // switch motion back on after an inner or later scope had turned it off.
                if (disposed) return;
                disposed = true;
                Enabled = previous;
            }
        }
    }

    /// <summary>
    /// One of her drawn labels: the Display or Body face (or the script fallback) picked
    /// per string, size and ink set here (the TMP asset's values never show). Auto-sizing
    /// shrinks a label down to minScale of its size; the optional stroke underlayer is a
    /// second label behind this one in her ink.
    /// </summary>
    [RequireComponent(typeof(TMP_Text))]
    [DisallowMultipleComponent]
    public sealed class HostUiText : MonoBehaviour
    {
        [SerializeField] private HostUiKit kit;
        [SerializeField] private HostInk ink;
        [Tooltip("Optional stroke underlayer: a second label BEHIND this one (earlier sibling) mirrored onto it in ink.")]
        [SerializeField] private TMP_Text stroke;
        [Tooltip("A code or an address that reads the same in every language (a room code, 'play.example'): set in the role's face in every locale (the one-face-per-screen rule is for translated text), so the screen's hero never changes personality with the language.")]
        [SerializeField] private bool latinAlways;
        [Tooltip("The face's weight: added to its dilate (negative: lighter, a regular weight beside Duper Bold's labels).")]
        [SerializeField, Range(-0.3f, 0.3f)] private float weight;
        [SerializeField] private HostTextRole role = HostTextRole.Body;
        [Tooltip("The size at the 1920x1080 reference canvas (the Latin face's).")]
        [SerializeField, Min(1f)] private float size = 36f;
        [Tooltip("Shrinks to this share of Size to fit before anything else (labels never wrap). 1: never shrinks.")]
        [SerializeField, Range(0.5f, 1f)] private float minScale = 0.7f;
        [Tooltip("The stroke's width (a share of the font's SDF spread).")]
        [SerializeField, Range(0f, 1f)] private float strokeWidth = 0.6f;
        [Tooltip("The ink drawn at this share: a line that must sit a step under the label it qualifies (a disabled row's reason under its faded label).")]
        [SerializeField, Range(0.3f, 1f)] private float inkShare = 1f;

        private TMP_Text label;
        private string shown;
        private float spacingAdded;
        private float lineSpacingAdded;
        private float fitted;
        private bool faded;
        private float columnScale = 1f;

        /// <summary>The size a wrapping label's auto-fit may not go below at full size (WrapFloor scales it into the label's own face).</summary>
        public const float TextFloor = 24f;
        /// <summary>The size at or below which a DISPLAY label counts as small and takes the small display boost.</summary>
        public const float SmallDisplay = 30f;
        /// <summary>The share of the kit's body dilate a non-CJK body label in the fallback runs at.</summary>
        public const float CyrillicBodyShare = 0.65f;

        public HostTextRole Role => role;
        public float Size => size;

        /// <summary>
        /// The share of <see cref="Size"/> (minScale..1) this label is drawn at in its column,
        /// set by whoever lays out its block.
        /// </summary>
        public float ColumnScale
        {
            get => columnScale;
            set
            {
                // The column scale can never go below the label's own minScale or above 1, and an
                // unchanged value does no work.
                float next = Mathf.Clamp(value, minScale, 1f);
                if (Mathf.Approximately(next, columnScale)) return;
                columnScale = next;
                // Before the first Refresh, fitted is 0 and no size has been set. The new scale is
                // stored and only applied once Refresh has computed fitted.
                if (fitted > 0f) ApplySize();
            }
        }

        /// <summary>
        /// The share (minScale..1) this label needs for its text as shown now: 1 when it
        /// fits its column at full fitted size, otherwise its width over the text's
        /// preferred width (the column scale divided out).
        /// </summary>
        public float FitShare()
        {
            TMP_Text text = Label;
            // The displayed text changed since the last Refresh, so font, size and fitted are
            // re-derived before the width is measured against them.
            if (!object.ReferenceEquals(text.text, shown)) Refresh();
            float width = text.rectTransform.rect.width;
            // An unlaid-out rect, an empty string or a label that was never fitted reports 1,
            // meaning no shrink is needed.
            if (fitted <= 0f || width <= 0f || string.IsNullOrEmpty(text.text)) return 1f;
            // The preferred width is measured at the current column scale, so it is divided back
            // out to get the full-size width. The 0.01 floor guards against dividing by zero.
            float natural = text.GetPreferredValues(text.text).x / Mathf.Max(0.01f, columnScale);
            // Example: a 300 px column holding text that is 400 px wide at full size gives 0.75,
            // clamped to minScale..1.
            return natural <= width ? 1f : Mathf.Clamp(width / natural, minScale, 1f);
        }

        public bool UsesFallback { get; private set; }

        /// <summary>
        /// A label that dims to disabled (an unavailable button's text): drawn in the kit's
        /// warm <see cref="HostUiKit.InkFaded"/>. Cream labels keep their ink, whatever this.
        /// </summary>
        public bool Faded
        {
            get => faded;
            set
            {
                if (faded == value) return;
                faded = value;
                ApplyInk();
            }
        }

        private TMP_Text Label => label != null ? label : label = GetComponent<TMP_Text>();

        private void OnEnable()
        {
            Localization.OnLocaleChanged += Refresh;
            Refresh();
        }

        private void OnDisable()
        {
            Localization.OnLocaleChanged -= Refresh;
        }

        private void LateUpdate()
        {
            // A reference check rather than string equality, so any assignment of a new string
            // object triggers a Refresh, even one with the same content.
            if (!object.ReferenceEquals(Label.text, shown)) Refresh();
        }

        public void Refresh()
        {
            TMP_Text text = Label;
            // A wrapping label breaks on phrase boundaries.
            if (text.textWrappingMode != TextWrappingModes.NoWrap)
            {
                // Phrasing may rewrite the text. The write only happens on a real change, so shown
                // matches text afterwards and LateUpdate does not loop on Refresh.
                string phrased = SettingsBalancedText.Phrased(text.text);
                if (phrased != text.text) text.text = phrased;
            }
            // Recorded before the kit check, so a label without a kit still stops LateUpdate from
            // refreshing it every frame.
            shown = text.text;
            if (kit == null) return;
            bool display = role == HostTextRole.Display;
            TMP_FontAsset primary = display ? kit.Display : kit.Body;
            // A code or address reads the same in every language: the role's Latin face always (latinAlways).
            bool fallbackLocale = IsFallbackLocale(Localization.CurrentLocale) && !latinAlways;
            TMP_FontAsset font = Pick(display, shown, kit.Display, kit.Body, kit.ScriptFallback, fallbackLocale);
            // Falls back to the role's own face when Pick returns nothing. With no face at all,
            // the label's current material and size are left alone.
            if (font == null) font = primary;
            if (font == null) return;
            // Anything other than the role's primary face, whether the script fallback or the
            // other role's face, counts as the fallback for dilate, spacing and scale.
            UsesFallback = font != primary;
            // A stroked label picks its dilate at no less than 31 px.
            float strokeSize = stroke != null ? Mathf.Max(size, 31f) : size;
            // The stray flag is set outside a fallback locale: the text itself pulled in the
            // fallback, so Cyrillic body text there gets half the usual dilate.
            float dilate = UsesFallback ? FallbackDilate(kit, display, shown, strokeSize, !fallbackLocale) : 0f;
            // In the fallback, a negative weight can lighten the face but never push its dilate
            // below 0.
            TmpFontMaterials.Apply(text, font, UsesFallback ? Mathf.Max(0f, dilate + weight) : (dilate + weight), 0f);
            // Display set in Noto tracks a touch wider to read like her lettering.
            float extra = UsesFallback && display ? kit.FallbackDisplaySpacing : 0f;
            float lineExtra = UsesFallback ? kit.FallbackLineSpacing : 0f;
            // Only the change from the previous Refresh is applied, so the label's authored
            // spacing is kept, and repeated refreshes or a switch back to the primary face never
            // stack the extra.
            text.characterSpacing += extra - spacingAdded;
            text.lineSpacing += lineExtra - lineSpacingAdded;
            spacingAdded = extra;
            lineSpacingAdded = lineExtra;
            // Example: a 36 px body label set in the fallback is fitted at 36 × 0.88 = 31.68 px;
            // display uses 0.9.
            fitted = size * (UsesFallback ? (display ? kit.FallbackDisplayScale : kit.FallbackBodyScale) : 1f);
            // Size runs before ink and before the stroke mesh update, so the stroke is styled from
            // a mesh at the final size.
            ApplySize();
            ApplyInk();
            if (stroke == null) return;
            stroke.text = shown;
            // The main label's mesh is built now, so the underlayer can mirror it within this same
            // frame.
            text.ForceMeshUpdate();
            // In the fallback, the outline grows with the face's dilate so it still clears the
            // thicker glyphs. Example: 0.24 + 0.6 × 0.8 = 0.72, clamped to at most 1.
            float outline = UsesFallback ? Mathf.Clamp01(dilate + strokeWidth * 0.8f) : strokeWidth;
            TmpUnderlayStroke.ApplyStrokeStyle(stroke, text, outline, kit.Ink(HostInk.Ink));
        }

        private void ApplyInk()
        {
            // Keep leaves whatever colour the TMP_Text already has, including its faded state.
            if (kit == null || ink == HostInk.Keep) return;
            // Cream labels sit on cloth and keep their cream when faded. Every other tone switches
            // to the faded ink.
            Color color = faded && ink != HostInk.Cream ? kit.InkFaded : kit.Ink(ink);
            color.a *= inkShare;
            // Assigning only on a change avoids dirtying the TMP graphic each time the ink is
            // reapplied.
            if (Label.color != color) Label.color = color;
        }

        private void ApplySize()
        {
            TMP_Text text = Label;
            // A minScale of 1 turns auto-sizing off, so the label always draws at its fitted size.
            text.enableAutoSizing = minScale < 1f;
            text.fontSizeMax = fitted * columnScale;
            // The minimum is the larger of the minScale share and the wrap floor, but it never
            // exceeds the maximum. Otherwise TMP would be given an inverted range when the column
            // scale is small.
            text.fontSizeMin = Mathf.Min(text.fontSizeMax, Mathf.Max(fitted * minScale, WrapFloor(text, size, fitted)));
            // The first frame shows the fitted size.
            text.fontSize = fitted * columnScale;
        }

        /// <summary>The font size a wrapping label's auto-fit may not go below: the 24 px rule scaled into the label's own face. Never for NoWrap labels.</summary>
        public static float WrapFloor(TMP_Text text, float size, float fitted)
        {
            // Example: a 36 px label fitted at 31.68 px may shrink no further than 31.68 × 24 / 36
            // = 21.12 px. A label 24 px or smaller keeps its fitted size as the floor.
            return text.textWrappingMode != TextWrappingModes.NoWrap && size > 0f
                ? fitted * Mathf.Min(1f, TextFloor / size)
                : 0f;
        }

        /// <summary>
        /// The dilate a label set in the script fallback carries: CJK display text the
        /// dense dilate and CJK body text none; other body text a share of the body dilate
        /// (halved again when stray); other display text the display dilate, plus the small
        /// display boost at <see cref="SmallDisplay"/> and under.
        /// </summary>
        public static float FallbackDilate(HostUiKit kit, bool display, string text, float size, bool stray = false)
        {
            // Any CJK character in the text decides it. Display text gets the light dense dilate,
            // and body text gets none so the counters stay open.
            if (Syretec.VoteCombat.UI.VoteCombatScriptFont.HasCjk(text)) return display ? kit.FallbackDisplayDilateDense : 0f;
            // Example with the defaults: 0.16 × 0.65 = 0.104, halved to 0.052 when the text is
            // stray.
            float body = kit.FallbackBodyDilate * CyrillicBodyShare;
            if (!display) return stray ? body * 0.5f : body;
            // Example: a 30 px display label gets 0.24 + 0.06 = 0.30, while a 31 px one gets 0.24.
            return size <= SmallDisplay ? kit.FallbackDisplayDilate + kit.FallbackSmallDisplayBoost : kit.FallbackDisplayDilate;
        }


        public static bool IsFallbackLocale(LanguageCode locale)
        {
            return locale == LanguageCode.Ru || locale == LanguageCode.Ja || locale == LanguageCode.ZhCn || locale == LanguageCode.Ko;
        }

        /// <summary>
        /// The face a label draws in: the script fallback throughout in a fallback locale
        /// (<see cref="IsFallbackLocale"/>); a kana-only display line in her display face
        /// when that face carries all its letters; otherwise the face
        /// VoteCombatScriptFont.ForDisplay picks for the text.
        /// </summary>
        public static TMP_FontAsset Pick(bool display, string text, TMP_FontAsset displayFont,
            TMP_FontAsset bodyFont, TMP_FontAsset fallback, bool fallbackLocale = false)
        {
            TMP_FontAsset primary = display ? displayFont : bodyFont;
            // In a fallback locale every label uses the fallback, whatever its letters, so a
            // screen never mixes faces. This only holds when a fallback asset exists.
            if (fallbackLocale && fallback != null) return fallback;
            string letters = Syretec.VoteCombat.UI.VoteCombatScriptFont.LettersOf(text);
            // A kana-only display line stays in her display face when it carries every glyph.
            if (display && displayFont != null && IsKanaOnly(letters) && displayFont.HasCharacters(letters, out _, false, true)) return displayFont;
            return Syretec.VoteCombat.UI.VoteCombatScriptFont.ForDisplay(primary, text, fallback, fallback);
        }
        /// <summary>True when a label's letters are kana alone (hiragana, katakana, halfwidth katakana); an empty line is not.</summary>
        private static bool IsKanaOnly(string letters)
        {
            // Empty text, or text with no letters, is not kana-only, so it takes the normal route
            // through ForDisplay.
            if (string.IsNullOrEmpty(letters)) return false;
            foreach (char c in letters)
            {
                bool hiragana = c >= '\u3040' && c <= '\u309F';
                bool katakana = c >= '\u30A0' && c <= '\u30FF' || c >= '\uFF66' && c <= '\uFF9F';
                if (!hiragana && !katakana) return false;
            }
            return true;
        }
    }


    /// <summary>
    /// An idle motion of an authored scene piece: a slow drift around the rest position
    /// captured where the component wakes.
    /// </summary>
    public sealed class IdleBob : HostIdleMotion
    {
        [Tooltip("The farthest the piece drifts from its authored position, either way (capped at 4 px a side by design; the boot stars use 6).")]
        [SerializeField] private Vector2 offset = new Vector2(0f, 4f);
        [SerializeField, Min(0.5f)] private float period = 3f;
        private Vector2 restPosition;

        protected override void CaptureRest()
        {
            // Captures the authored position. Later poses are offsets from it, so the drift never
            // accumulates.
            restPosition = Rect.anchoredPosition;
        }

        protected override void Pose(float seconds, float weight)
        {
            // The drift is scaled by weight, so a weight of 0 holds the piece exactly at its
            // captured rest position.
            Rect.anchoredPosition = restPosition + offset * (weight * Wave(seconds, period));
        }
    }

    public sealed class IdleSway : HostIdleMotion
    {
        [Tooltip("Swing either side of the authored angle (capped at 2.5).")]
        [SerializeField, Range(0f, 2.5f)] private float degrees = 2f;
        [SerializeField, Min(0.5f)] private float period = 4f;
        private float restAngle;

        protected override void CaptureRest()
        {
            // Only the z angle is captured. Pose rebuilds the rotation from z alone, so any x or y
            // tilt on the transform is dropped.
            restAngle = transform.localEulerAngles.z;
        }

        protected override void Pose(float seconds, float weight)
        {
            float angle = restAngle + degrees * weight * Wave(seconds, period);
            // The rotation is set absolutely each pose rather than added to, so the swing never
            // drifts away from the rest angle.
            transform.localRotation = Quaternion.Euler(0f, 0f, angle);
        }
    }
}
