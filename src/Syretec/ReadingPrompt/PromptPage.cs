using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.ReadingPrompt
{
    /// <summary>
    /// A laid-out dialogue page: its blocks, its height and the pads around its content.
    /// </summary>
    public sealed class PromptPage
    {
        public float FontSize { get; }
        public PromptPageReason Reason { get; }
        /// <summary>Each trail step's (transition at line, rise above the floor).</summary>
        public IReadOnlyList<(float at, float rise)> Trail { get; }
        public float Height { get; }
        /// <summary>The page's bottom edge.</summary>
        public float Bottom => 12f + Height;
        public Rect Rect => Rect.MinMaxRect(120f, 12f, 1800f, Bottom);

        // The composition's pads above and below the content, its total block height and where it starts.
        public float TopPad { get; }
        public float BottomPad { get; }
        public float ContentHeight { get; }
        public float ContentTop { get; }

        public IReadOnlyList<PromptBlock> Blocks { get; }
        public bool Cjk { get; }

        /// <summary>Where the page grows to while <paramref name="line"/> speaks: the height
        /// enclosing every block of the lines before it.</summary>
        public float HeightWithLinesBefore(int line)
        {
            float extent = 0;
            // Blocks of this line and later are left out, so the height is what the page shows
            // before this line enters.
            foreach (var b in Blocks) if (b.Line < line) extent = Math.Max(extent, b.Extent);
            return HeightForExtent(extent);
        }

        public float BottomWhileSpeaking(int line) => 12f + HeightWithLinesBefore(line);

        /// <summary>
        /// One growth step per line, in block order: the page's height once that line's blocks
        /// have entered.
        /// </summary>
        public IReadOnlyList<PromptGrowthStep> GrowthSchedule()
        {
            var steps = new List<PromptGrowthStep>();
            float extent = 0;
            int lastLine = -1;
            // Steps follow block order; a line with several adjacent blocks ends with one step
            // holding their combined extent.
            foreach (var b in Blocks)
            {
                extent = Math.Max(extent, b.Extent);
                // Several blocks of one line share its step.
                if (b.Line == lastLine)
                {
                    // The last step is replaced rather than added, so a line with several blocks
                    // keeps a single step at its largest extent.
                    steps[steps.Count - 1] = new PromptGrowthStep(lastLine, HeightForExtent(extent));
                    continue;
                }
                lastLine = b.Line;
                steps.Add(new PromptGrowthStep(lastLine, HeightForExtent(extent)));
            }
            return steps;
        }

        // A page at its 298-px floor keeps its height; above it the page fits content reaching
        // the extent, plus its pads and a 33-px gap, never below the floor nor past its full height.
        float HeightForExtent(float extent)
            => Height <= 298.5f ? Height
                : Math.Min(Height, Math.Max(298f, 13 + TopPad + extent + BottomPad + 33f));

        internal PromptPage(float fontSize, PromptPageReason reason, IReadOnlyList<(float, float)> trail, float height,
            float topPad, float bottomPad, float contentHeight, float contentTop, IReadOnlyList<PromptBlock> blocks, bool cjk)
        {
            FontSize = fontSize; Reason = reason; Trail = trail; Height = height;
            TopPad = topPad; BottomPad = bottomPad; ContentHeight = contentHeight; ContentTop = contentTop;
            Blocks = blocks; Cjk = cjk;
        }

        public PromptCapsuleBlock CapsuleOf(int line)
        {
            foreach (var b in Blocks) if (b.Line == line && b is PromptCapsuleBlock c) return c;
            return null;
        }
    }
}
