using Syretec.HostUi;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.GameOver
{
    /// <summary>
    /// The marks on the end screen's page: where the medallion sits, where the
    /// winner line sits, how wide that line may run, and where the choices
    /// column starts for each layout.
    /// </summary>
    /// <remarks>
    /// Every position is measured down from the page's top anchor. The classic
    /// layout centres the medallion above the winner line; the compact layout
    /// scales it down and puts it to the line's left. When Play Again's
    /// caption wraps to two lines the whole composition lifts.
    /// </remarks>
    public sealed class VerdictPage : MonoBehaviour
    {
        /// <summary>Her medallion (pivot on its face's centre).</summary>
        [Tooltip("Her medallion (pivot on its face's centre).")]
        [SerializeField] private RectTransform medallion;
        /// <summary>Her ring over the portrait: turned so its tail points at the winner (its pivot on the face's centre).</summary>
        [Tooltip("Her ring over the portrait: turned so its tail points at the winner (its pivot on the face's centre).")]
        [SerializeField] private RectTransform ring;
        /// <summary>The winner line: the template's words before the name, the name, the words after it.</summary>
        [Tooltip("The winner line: the template's words before the name, the name, the words after it.")]
        [SerializeField] private TMP_Text prefix;
        [SerializeField] private TMP_Text winnerName;
        [SerializeField] private TMP_Text suffix;
        /// <summary>The choices' column (its top padding places Play Again).</summary>
        [Tooltip("The choices' column (its top padding places Play Again).")]
        [SerializeField] private VerticalLayoutGroup choices;
        /// <summary>Play Again's caption: when it wraps to two lines the block lifts.</summary>
        [Tooltip("Play Again's caption: when it wraps to two lines the block lifts.")]
        [SerializeField] private TMP_Text firstCaption;
        /// <summary>Her face, measured down from the top.</summary>
        public const float FaceY = 95f;
        /// <summary>The winner line's baseline measured down from the top.</summary>
        public const float LineY = 185f;
        /// <summary>The first choice's top edge measured down from the top.</summary>
        public const float ChoicesTop = 213f;
        /// <summary>Spacing between neighbouring entries.</summary>
        public const float ChoiceGap = 12f;
        /// <summary>The compact layout's winner line baseline, measured down from the top.</summary>
        public const float CompactRowY = 123f;
        /// <summary>The first choice's top edge in the compact layout.</summary>
        public const float CompactChoicesTop = 139f;
        /// <summary>No spacing between entries in the compact layout.</summary>
        public const float CompactChoiceGap = 0f;
        /// <summary>The medallion's scale in the compact layout.</summary>
        public const float CompactRingScale = 0.8f;
        /// <summary>Between the medallion and the line in the compact layout.</summary>
        public const float CompactGap = 14f;
        /// <summary>How far her face sits above the compact row's baseline.</summary>
        public const float CompactFaceAboveBaseline = 14f;
        /// <summary>The whole composition's lift when Play Again wraps to two lines, in canvas px.</summary>
        public const float WrapLift = 19f;
        /// <summary>
        /// The most width the winner line may take; beyond it the three runs
        /// shrink together.
        /// </summary>
        public const float LineMeasure = 428f;
        /// <summary>Her ring's turn in the classic layout, in degrees, so its tail points at the winner.</summary>
        public const float TailDown = -90f;

        private const string NameMark = "\u0001";

        private bool compact;
        private bool dirty;
        /// <summary>The caption measure used when the caption's parent has no width yet.</summary>
        private const float CaptionLine = 340f;
        private bool wrapped;
        private bool laidWrapped;
        private string measuredText;
        private TMP_FontAsset measuredFont;
        private float measuredLine;
        /// <summary>Slack added to each run's width so its last antialiased glyph is not clipped.</summary>
        private const float RunSlack = 2f;

        /// <summary>
        /// Writes the winner line. A winner splits at the name mark: the
        /// template's words on each side and the name on its own run under
        /// <c>&lt;noparse&gt;</c> (a name must not be read as rich text). A tie
        /// prints its one whole line.
        /// </summary>
        /// <param name="name">The winner's name; null on a tie.</param>
        /// <param name="winnerKey">The winner line's wording, taking {name} (a resource key).</param>
        /// <param name="tieKey">The tie line's wording (a resource key), winner-less.</param>
        public void Write(string name, string winnerKey, string tieKey)
        {
            // A null name is the tie case; an empty name still takes the winner path and prints an
            // empty name run.
            if (name == null)
            {
                prefix.text = string.Empty;
                winnerName.text = string.Empty;
                suffix.text = Localization.T(tieKey);
            }
            else
            {
                // The template's {name} is filled with a control character so the words on each
                // side can be cut out around it; the mark has to be a character no wording would
                // carry.
                var line = Localization.T(winnerKey, ("name", (object)NameMark));
                var at = line.IndexOf(NameMark, System.StringComparison.Ordinal);
                // With the name first (at 0) or missing from the template (-1), the prefix stays
                // empty.
                prefix.text = at > 0 ? line.Substring(0, at) : string.Empty;
                winnerName.text = "<noparse>" + name + "</noparse>";
                // When the template has no {name} the whole line goes to the suffix, so the name
                // run then sits before it.
                suffix.text = at >= 0 ? line.Substring(at + NameMark.Length) : line;
            }
            // Runs on the tie line too, since both branches end with text in the suffix.
            InkEdge.TrimTrailingWide(suffix);
            // Re-lays with the current layout, because the run widths that centre the line have
            // just changed.
            Lay(compact);
        }

        /// <summary>Places the page for the given layout: classic, or compact with the medallion beside the line.</summary>
        public void Lay(bool compactPage)
        {
            // The layout is remembered so a later Write lays out the same way.
            compact = compactPage;
            dirty = true;
            // An inactive page is only marked dirty; LateUpdate applies it once the page is
            // running again.
            if (isActiveAndEnabled)
            {
                Apply();
            }
        }

        /// <summary>
        /// Runs every frame, but the wrap check is cached on text, font and measure, so a frame
        /// where nothing changes costs no text measuring.
        /// </summary>
        private void LateUpdate()
        {
            // The caption's measure comes from rendered text, so it can settle
            // a frame after the string lands; a change re-lays the page as a
            // whole, so the composition lifts as one.
            if (dirty || CaptionWraps() != laidWrapped)
            {
                Apply();
            }
        }

        private void Apply()
        {
            // Cleared first, so a caption change found in this same pass needs no second pass.
            dirty = false;
            var compactNow = compact;
            var wrapNow = CaptionWraps();
            // Recorded before anything is placed, so LateUpdate compares against the state this
            // pass actually laid.
            laidWrapped = wrapNow;
            var lift = wrapNow ? WrapLift : 0f;
            // The ring has no turn in the compact layout because the medallion sits beside the
            // line rather than above it.
            ring.localRotation = Quaternion.Euler(0f, 0f, compactNow ? 0f : TailDown);
            medallion.localScale = Vector3.one * (compactNow ? CompactRingScale : 1f);
            medallion.gameObject.SetActive(true);

            // Size the runs first: the compact row centres on their total width.
            var runWidth = FitLine();
            if (compactNow)
            {
                // The medallion's laid width after scaling; for example a 100 px medallion at 0.8
                // takes 80 px of the row.
                var ringWidth = medallion.rect.width * CompactRingScale;
                var gap = CompactGap;
                // Left edge of the whole row, which centres on x = 0; with 80 px ring, 14 px gap
                // and 200 px runs, left = -147.
                var left = -(ringWidth + gap + runWidth) / 2f;
                // The medallion is positioned by its pivot, so the face's offset from its left
                // edge is added back.
                var faceX = medallion.pivot.x * ringWidth;
                // The face sits 14 px above the row's baseline; the wrap lift moves face, line and
                // choices by the same amount.
                medallion.anchoredPosition = new Vector2(left + faceX, -(CompactRowY - CompactFaceAboveBaseline - lift));
                // Centre of the runs: -147 + 80 + 14 + 100 = 47 in the example above.
                PlaceLine(left + ringWidth + gap + runWidth / 2f, CompactRowY - lift);
                SetChoices(CompactChoicesTop - lift, CompactChoiceGap);
                return;
            }
            medallion.anchoredPosition = new Vector2(0f, -(FaceY - lift));
            PlaceLine(0f, LineY - lift);
            SetChoices(ChoicesTop - lift, ChoiceGap);
        }

        /// <summary>Whether Play Again's caption runs wider than its column (resource wording arrives at runtime).</summary>
        private bool CaptionWraps()
        {
            if (firstCaption == null || string.IsNullOrEmpty(firstCaption.text))
            {
                return false;
            }
            // An inactive label cannot be measured, so the last answer stands.
            if (!firstCaption.isActiveAndEnabled)
            {
                // Keeps the last answer so a hidden label does not drop the lift.
                return wrapped;
            }
            // The column's own width, falling back to a fixed measure while
            // the parent has not been laid out yet.
            float line;
            var parent = firstCaption.transform.parent as RectTransform;
            // A width of 1 px or less is treated as not yet laid out.
            if (parent != null && parent.rect.width > 1f)
            {
                line = parent.rect.width;
            }
            else
            {
                line = CaptionLine;
            }
            // Re-ask only on a new wording, font, or measure.
            if ((object)measuredText == firstCaption.text && measuredFont == firstCaption.font
                && Mathf.Approximately(measuredLine, line))
            {
                return wrapped;
            }
            measuredText = firstCaption.text;
            measuredFont = firstCaption.font;
            measuredLine = line;
            // The label's margins would pad the measure; the question is the
            // glyphs' width alone, so they are cleared while asking.
            var padding = firstCaption.margin;
            // The margin is restored right after the measure, so nothing is ever drawn with a
            // zeroed margin.
            firstCaption.margin = Vector4.zero;
            var measure = firstCaption.GetPreferredValues(firstCaption.text,
                float.PositiveInfinity, float.PositiveInfinity).x;
            firstCaption.margin = padding;
            wrapped = measure > line;
            return wrapped;
        }

        private void SetChoices(float top, float gap)
        {
            if (choices == null)
            {
                return;
            }
            // The padding is integral, so a fractional top is rounded to whole pixels.
            choices.padding = new RectOffset(0, 0, Mathf.RoundToInt(top), 0);
            choices.spacing = gap;
            // The group only picks up the new padding and spacing after a rebuild.
            LayoutRebuilder.MarkLayoutForRebuild((RectTransform)choices.transform);
        }

        /// <summary>
        /// Sizes the three runs to their measures and shrinks them together
        /// when the whole line cannot fit its measure. Each run's field gets
        /// a small slack on top of its measure; the returned width, used to
        /// centre the line, leaves that slack out.
        /// </summary>
        private float FitLine()
        {
            var runs = new[] { prefix, winnerName, suffix };
            var measure = new float[runs.Length];
            var total = 0f;
            for (var i = 0; i < runs.Length; i++)
            {
                // Measure each run at its full scale; the shared shrink is
                // applied below.
                if (runs[i].TryGetComponent(out HostUiText text))
                {
                    // Reset to full scale before measuring; otherwise the last pass's shrink would
                    // be measured and compounded.
                    text.ColumnScale = 1f;
                    text.Refresh();
                    // An empty run measures 0, so on a tie only the suffix takes up width.
                    measure[i] = string.IsNullOrEmpty(runs[i].text)
                        ? 0f
                        : runs[i].GetPreferredValues(runs[i].text,
                            float.PositiveInfinity, float.PositiveInfinity).x;
                    total += measure[i];
                }
            }
            // One shared factor keeps the three runs at the same type size; for example 535 px of
            // text gives 428/535 = 0.8.
            var shrink = total > LineMeasure ? LineMeasure / total : 1f;
            var run = 0f;
            for (var i = 0; i < runs.Length; i++)
            {
                if (runs[i].TryGetComponent(out HostUiText text))
                {
                    text.ColumnScale = shrink;
                }
                measure[i] *= shrink;
                runs[i].rectTransform.sizeDelta = new Vector2(
                    measure[i] + RunSlack, runs[i].rectTransform.sizeDelta.y);
                run += measure[i];
            }
            return run;
        }

        /// <summary>Centres the winner line's three runs on a horizontal point, each on the shared baseline.</summary>
        private void PlaceLine(float centreX, float baseline)
        {
            var runs = new[] { prefix, winnerName, suffix };
            // The runs are wider than their ink by the slack, so the centring
            // uses the slack-trimmed span.
            var run = 0f;
            foreach (var text in runs)
            {
                run += text.rectTransform.sizeDelta.x - RunSlack;
            }
            // Each run's pivot is centred, so it sits half its width past the running left edge.
            var left = centreX - run / 2f;
            foreach (var text in runs)
            {
                var rect = text.rectTransform;
                var width = rect.sizeDelta.x - RunSlack;
                var top = new Vector2(0.5f, 1f);
                rect.anchorMin = top;
                rect.anchorMax = top;
                rect.pivot = new Vector2(0.5f, 0.5f);
                // Anchored at the page's top centre, so the negative y measures the baseline down
                // from the top.
                rect.anchoredPosition = new Vector2(left + width / 2f, -baseline);
                left += width;
            }
        }
    }
}
