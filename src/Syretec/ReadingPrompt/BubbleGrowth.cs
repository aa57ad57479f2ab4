using System;
using UnityEngine;

namespace Syretec.ReadingPrompt
{
    /// <summary>
    /// A bubble growing with its words: the paper opens one row tall and gains a row each time the
    /// typing crosses into it. The paper's foot (where the tail and the name hang) stays put, so it
    /// grows upward, and the words, set for the full paper, drop by the rows still to come.
    /// </summary>
    public sealed class BubbleGrowth
    {
        private readonly BubblePlacement placement;
        // The non-blank characters before each row: the typing reaches row r past starts[r].
        private readonly int[] starts;

        public BubbleGrowth(BubblePlacement placement)
        {
            this.placement = placement ?? throw new ArgumentNullException(nameof(placement));
            starts = RowStarts(placement.Text.BrokenText(), placement.Text.Count);
        }

        /// <summary>The full row count.</summary>
        public int Rows => Math.Max(1, placement.Text.Count);

        /// <summary>The rows the typing has reached with <paramref name="shown"/> non-blank characters (at least 1).</summary>
        public int RowsFor(int shown) => RowsReached(starts, shown, Rows);

        /// <summary>The paper for a (possibly fractional) row count.</summary>
        public Rect PaperFor(float rows)
        {
            Rect full = placement.Paper;
            float height = Mathf.Max(0f, full.height - WordsDrop(rows));
            return Rect.MinMaxRect(full.xMin, full.yMax - height, full.xMax, full.yMax);
        }

        /// <summary>How far below their full-paper place the words sit at a row count.</summary>
        public float WordsDrop(float rows) => Mathf.Max(0f, Rows - Mathf.Clamp(rows, 1f, Rows)) * placement.Text.Leading;

        internal static int[] RowStarts(string broken, int rowCount)
        {
            var starts = new int[Math.Max(1, rowCount)];
            int row = 0, count = 0;
            foreach (char c in broken ?? string.Empty)
            {
                if (c == '\n')
                {
                    if (row + 1 < starts.Length) starts[++row] = count;
                    continue;
                }
                if (!char.IsWhiteSpace(c)) count++;
            }
            // Rows the text never reached start past its end.
            for (int r = row + 1; r < starts.Length; r++) starts[r] = int.MaxValue;
            return starts;
        }

        internal static int RowsReached(int[] starts, int shown, int rows)
        {
            int reached = 1;
            for (int r = 1; r < starts.Length && r < rows; r++)
            {
                if (shown > starts[r]) reached = r + 1;
            }
            return reached;
        }
    }
}
