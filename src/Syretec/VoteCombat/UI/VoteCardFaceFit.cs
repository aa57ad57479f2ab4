using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Data;

namespace Syretec.VoteCombat.UI
{
    /// <summary>One body-size candidate resolved into a final face text.</summary>
    public sealed class VoteCardFaceFit
    {
        public VoteCardFaceFit(VoteCardFaceText text, float fontSize, VoteCardFaceLayout layout,
            bool belowReadableFloor, bool truncated, int numberSizePercent = 0)
        {
            NumberSizePercent = numberSizePercent;
            Text = text ?? VoteCardFaceText.Empty;
            FontSize = fontSize;
            Layout = layout;
            BelowReadableFloor = belowReadableFloor;
            Truncated = truncated;
        }

        public VoteCardFaceText Text { get; }
        public string RichText => Text.RichText;

        /// <summary>Body size in design pixels.</summary>
        public float FontSize { get; }
        public VoteCardFaceLayout Layout { get; }

        /// <summary>True when the body renders below the readable minimum.</summary>
        public bool BelowReadableFloor { get; }

        /// <summary>True only when nothing fits even at the hard floor — the rendered text is
        /// the best effort.</summary>
        public bool Truncated { get; }

        /// <summary>The figure's own size, as a percent of the body (0 = not rendered).</summary>
        public int NumberSizePercent { get; }

        public static readonly VoteCardFaceFit Empty =
            new VoteCardFaceFit(VoteCardFaceText.Empty, 0f, VoteCardFaceLayout.Stacked, false, false, 0);
    }

    /// <summary>The fit walk — the one place a face's text and its box are reconciled.
    ///
    /// The height measurement is a delegate, so the walk itself needs no Unity object.</summary>
    public static class VoteCardFaceFitter
    {
        public const float Step = 1f;

        /// <summary>Slack for floating-point height measurements, in design pixels.</summary>
        public const float Tolerance = 0.5f;

        public static readonly int[] FallbackNumberSizePercents = { 160, 140 };

        /// <summary>The body ladder, large → floor: whole steps down from the body size, and
        /// always the floor itself last.</summary>
        public static IEnumerable<float> Sizes(float bodySize, float hardFloor)
        {
            // The 0.001 slack keeps a body size that lands on the floor through float error from
            // being yielded twice.
            for (var size = bodySize; size > hardFloor + 0.001f; size -= Step)
                yield return size;
            // The floor is always offered last, clamped so a body size already below the floor is
            // tried once at its own size.
            yield return Math.Min(bodySize, hardFloor);
        }

        /// <summary>Resolves the face to the largest body size that fits. Every candidate
        /// renders at the secondary percent of its own size.</summary>
        public static VoteCardFaceFit Solve(
            VoteCardFace face,
            CombatSide side,
            IVoteCombatText text,
            VoteCombatInkPalette palette,
            VoteCardTargetArt targetArt,
            int numberSizePercent,
            string numberFont,
            float bodySize,
            float scale,
            float boxHeight,
            Func<string, float, float> measure,
            bool compact = false,
            string numberMaterial = null,
            VoteCardFaceLayout compactLayout = VoteCardFaceLayout.Compact)
        {
            if (face == null || face.Lines.Count == 0 || text == null || measure == null)
                return VoteCardFaceFit.Empty;

            // Scale is clamped above zero so floor and size calculations never see zero or
            // negative.
            scale = Math.Max(0.01f, scale);
            var hardFloor = VoteCardTypography.HardFloorDesign(bodySize, scale);
            var readableFloor = VoteCardTypography.ReadableFloorDesign(bodySize, scale);
            var layouts = LayoutsFor(face, compact, compactLayout);
            var fixedLayouts = layouts.FindAll(l => !IsFlowing(l));
            var flowingLayouts = layouts.FindAll(l => IsFlowing(l) && l != VoteCardFaceLayout.ChipsOnly);
            var chipsOnlyLayouts = layouts.FindAll(l => l == VoteCardFaceLayout.ChipsOnly);

            VoteCardFaceFit Try(float size, VoteCardFaceLayout layout, int number, int minNumber)
            {
                var secondary = VoteCardTypography.SecondarySizePercent(size * scale);
                // The below-floor flag uses on-screen size with a fixed 28-pixel threshold, not
                // the readable floor computed above.
                var belowFloor = size * scale < 27.99f;
                var composed = VoteCardFaceRenderer.Render(face, side, text, palette, targetArt, layout,
                    number, secondary, numberFont, numberMaterial, minNumber);
                // The measure delegate takes the composed rich text and the design body size and
                // returns the rendered height.
                var height = measure(composed.RichText, size);
                // Tolerance absorbs float measurement noise so a text that fits exactly is not
                // rejected.
                if (height <= boxHeight + Tolerance)
                    return new VoteCardFaceFit(
                        composed, size, layout, belowFloor, false, Math.Max(minNumber, number));
                return null;
            }

            VoteCardFaceFit FirstFit(List<float> sizes, List<VoteCardFaceLayout> candidates)
            {
                foreach (var size in sizes)
                {
                    foreach (var layout in candidates)
                    {
                        // Regular passes keep a 180 percent minimum for the figure; only the
                        // fallbacks below lower it.
                        var candidate = Try(size, layout, numberSizePercent, 180);
                        if (candidate != null) return candidate;
                    }
                }
                return null;
            }

            var readableSizes = new List<float>();
            var belowFloorSizes = new List<float>();
            foreach (var size in Sizes(bodySize, hardFloor))
            {
                // Sizes within 0.001 of the readable floor count as readable.
                if (size >= readableFloor - 0.001f) readableSizes.Add(size);
                else belowFloorSizes.Add(size);
            }

            // Readable sizes first: the fixed layouts, then the flowing ones, then chips alone.
            var fit = FirstFit(readableSizes, fixedLayouts)
                      ?? FirstFit(readableSizes, flowingLayouts)
                      ?? FirstFit(readableSizes, chipsOnlyLayouts);
            if (fit != null) return fit;

            // A smaller number at the smallest readable size.
            if (readableSizes.Count > 0)
            {
                var smallestReadable = readableSizes[readableSizes.Count - 1];
                foreach (var fallbackNumber in FallbackNumberSizePercents)
                {
                    // Only fallback percents smaller than the requested one are tried, so the
                    // figure never grows in a fallback.
                    if (fallbackNumber >= numberSizePercent) continue;
                    foreach (var layout in layouts)
                    {
                        var fallback = Try(smallestReadable, layout, fallbackNumber, fallbackNumber);
                        if (fallback != null) return fallback;
                    }
                }
            }

            // Below the readable floor, every layout at each size.
            fit = FirstFit(belowFloorSizes, layouts);
            if (fit != null) return fit;

            // The hard floor with the last layout and the smaller numbers.
            var final = layouts[layouts.Count - 1];
            foreach (var minNumber in FallbackNumberSizePercents)
            {
                var fallback = Try(hardFloor, final, minNumber, minNumber);
                if (fallback != null) return fallback;
            }

            var finalSecondary = VoteCardTypography.SecondarySizePercent(hardFloor * scale);
            // Nothing fit, so the face is rendered anyway at the hard floor with the smallest
            // fallback number and flagged both below floor and truncated.
            var truncatedNumber = FallbackNumberSizePercents[FallbackNumberSizePercents.Length - 1];
            return new VoteCardFaceFit(
                VoteCardFaceRenderer.Render(
                    face,
                    side,
                    text,
                    palette,
                    targetArt,
                    final,
                    truncatedNumber,
                    finalSecondary,
                    numberFont,
                    numberMaterial,
                    truncatedNumber),
                hardFloor,
                final,
                true,
                true,
                truncatedNumber);
        }

        /// <summary>Layouts in preference order. The flowing layouts join the lines as one run of
        /// text; the stacked layout stays first.</summary>
        public static List<VoteCardFaceLayout> LayoutsFor(VoteCardFace face, bool compact,
            VoteCardFaceLayout compactLayout = VoteCardFaceLayout.Compact)
        {
            var layouts = new List<VoteCardFaceLayout>();
            if (compact)
            {
                // Compact mode offers a single layout: CompactBare or CompactDigits when asked
                // for, otherwise Compact.
                layouts.Add(compactLayout == VoteCardFaceLayout.CompactBare
                            || compactLayout == VoteCardFaceLayout.CompactDigits
                    ? compactLayout
                    : VoteCardFaceLayout.Compact);
                return layouts;
            }

            layouts.Add(VoteCardFaceLayout.Stacked);

            var hasCaption = false;
            var lineCount = 0;
            foreach (var line in face.Lines)
            {
                // Null lines are ignored and do not count toward the multi-line layouts.
                if (line == null) continue;
                lineCount++;
                if (line.ScopeKey != null || line.NoteKey != null) hasCaption = true;
            }

            // The inline-caption layout only when a line has a caption.
            if (hasCaption) layouts.Add(VoteCardFaceLayout.CaptionsInline);
            // Joined and chip layouts need at least two lines to differ from stacked.
            if (lineCount > 1)
            {
                layouts.Add(VoteCardFaceLayout.Joined);
                layouts.Add(VoteCardFaceLayout.Chips);
                // Offered last.
                layouts.Add(VoteCardFaceLayout.ChipsOnly);
            }

            return layouts;
        }

        /// <summary>
        /// ChipsOnly counts as flowing here, but Solve pulls it out to try after the other flowing
        /// layouts.
        /// </summary>
        private static bool IsFlowing(VoteCardFaceLayout layout)
            => layout == VoteCardFaceLayout.Joined
               || layout == VoteCardFaceLayout.Chips
               || layout == VoteCardFaceLayout.ChipsOnly;
    }
}
