using System;
using System.Collections.Generic;
using System.Text;

namespace Syretec.Diagnostics
{
    /// <summary>
    /// Thread-safe, size-capped ring of session-log lines.
    /// Pure data structure — no Unity dependency, so edit-mode tests cover cap semantics directly.
    /// Oldest lines are dropped first once the character budget is exceeded; the drop count is
    /// surfaced at the head of the rendered log so a truncated report is self-describing.
    /// </summary>
    public sealed class SessionLogBuffer
    {
        /// <summary>Default budget: 256 KiB of text per session.</summary>
        public const int DefaultCapacityChars = 256 * 1024;

        readonly object gate = new object();
        readonly LinkedList<string> lines = new LinkedList<string>();
        int chars;
        int dropped;

        public SessionLogBuffer(int capacityChars = DefaultCapacityChars)
        {
            // A zero or negative cap would make the trimming loop in Append drop every line.
            if (capacityChars <= 0) throw new ArgumentOutOfRangeException(nameof(capacityChars));
            CapacityChars = capacityChars;
        }

        public int CapacityChars { get; }

        public int Count { get { lock (gate) return lines.Count; } }

        public int DroppedCount { get { lock (gate) return dropped; } }

        public void Append(string line)
        {
            if (line == null) return;
            // A single enormous line can't blow the budget on its own; its end is kept.
            if (line.Length > CapacityChars) line = "…" + line.Substring(line.Length - CapacityChars + 1);

            lock (gate)
            {
                lines.AddLast(line);
                chars += line.Length;
                // At least one line is always kept, so the newest entry is never dropped even when
                // it alone fills the cap.
                while (chars > CapacityChars && lines.Count > 1)
                {
                    chars -= lines.First.Value.Length;
                    lines.RemoveFirst();
                    dropped++;
                }
            }
        }

        public string Render()
        {
            lock (gate)
            {
                // 128 extra characters cover the dropped-count banner.
                var sb = new StringBuilder(chars + 128);
                if (dropped > 0)
                    sb.Append("… ").Append(dropped).Append(" older entries dropped (buffer cap ")
                      .Append(CapacityChars).Append(" chars)").Append('\n');
                foreach (var line in lines) sb.Append(line).Append('\n');
                return sb.ToString();
            }
        }

        /// <summary>Most recent lines fitting within <paramref name="maxChars"/>, oldest first.</summary>
        public string Tail(int maxChars)
        {
            if (maxChars <= 0) return string.Empty;
            lock (gate)
            {
                var picked = new List<string>();
                int used = 0;
                for (var node = lines.Last; node != null; node = node.Previous)
                {
                    // The +1 counts the newline that Join puts between picked lines.
                    int cost = node.Value.Length + 1;
                    if (used + cost > maxChars) break;
                    picked.Add(node.Value);
                    used += cost;
                }
                if (picked.Count == 0 && lines.Last != null)
                {
                    // One giant final line — return its suffix rather than nothing.
                    var last = lines.Last.Value;
                    // Math.Min guards against a last line shorter than maxChars, though that case
                    // is already picked above.
                    return last.Substring(last.Length - Math.Min(last.Length, maxChars));
                }
                picked.Reverse();
                return string.Join("\n", picked);
            }
        }

        public void Clear()
        {
            lock (gate)
            {
                lines.Clear();
                chars = 0;
                // The dropped count is reset too, so a cleared buffer renders with no truncation
                // banner.
                dropped = 0;
            }
        }
    }
}
