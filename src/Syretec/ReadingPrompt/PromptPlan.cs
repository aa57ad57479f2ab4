using System.Collections.Generic;
using System.Linq;

namespace Syretec.ReadingPrompt
{
    /// <summary>A prompt's named voice: its id, display name and colour.</summary>
    public readonly struct PromptNamedCast
    {
        public PromptNamedCast(string id, string displayName, SpeakerColour colour)
        {
            Id = id;
            DisplayName = displayName;
            Colour = colour;
        }

        public string Id { get; }
        public string DisplayName { get; }
        public SpeakerColour Colour { get; }
    }

    /// <summary>
    /// One presentable line of a composed prompt: the text and the corner its speaker holds, in
    /// the composed sentence's own order so a consumer joins <see cref="PromptLinePlan.GetPromptText"/>
    /// against it without reassembling anything.
    /// </summary>
    public sealed class PromptPlannedLine
    {
        public PromptPlannedLine(int index, PromptLineRole role, string speakerId,
                                 PromptSpeakerIdentity? identity, SpeakerColour colour,
                                 PromptSide side, string text, int bubbleRows = 0)
        {
            Index = index;
            Role = role;
            SpeakerId = speakerId;
            Identity = identity;
            Colour = colour;
            Side = side;
            Text = text ?? string.Empty;
            BubbleRows = bubbleRows;
        }

        public int Index { get; }
        public PromptLineRole Role { get; }
        public string SpeakerId { get; }

        public PromptSpeakerIdentity? Identity { get; }
        public string DisplayName => Identity?.DisplayName ?? string.Empty;
        public SpeakerColour Colour { get; }
        public PromptSide Side { get; }
        public string Text { get; }

        /// <summary>Capsule rows a bubbled line ended up with; 0 for every line the sequencer passes through.</summary>
        public int BubbleRows { get; }

        public bool IsNarration => Role == PromptLineRole.Narration;

        /// <summary>No writing after stripping markup: a blank line holds no stage.</summary>
        public bool IsEmpty => IsBlank(Text);

        /// <summary>
        /// <see cref="IsEmpty"/>, over the line text itself: inline markup tags carry no writing.
        /// </summary>
        public static bool IsBlank(string text)
        {
            if (string.IsNullOrEmpty(text))
                return true;

            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (ch == '<')
                {
                    // A '<' with no closing '>' is not treated as a tag, so it counts as writing.
                    int close = text.IndexOf('>', i + 1);
                    if (close > i)
                    {
                        // Jumping to the '>' skips the tag's contents; the loop's increment then
                        // moves past it.
                        i = close;
                        continue;
                    }
                }

                if (!char.IsWhiteSpace(ch))
                    return false;
            }

            return true;
        }

        public bool IsBubbled => Role == PromptLineRole.OnStage && BubbleRows > 0;
    }

    /// <summary>The prompt's lines in their order, with the named cast that plays them.</summary>
    public sealed class PromptLinePlan
    {
        public PromptLinePlan(IReadOnlyList<PromptPlannedLine> lines, IReadOnlyList<PromptNamedCast> namedCast)
        {
            // Null inputs become empty lists, so Count and the indexer never see null.
            Lines = lines ?? System.Array.Empty<PromptPlannedLine>();
            NamedCast = namedCast ?? System.Array.Empty<PromptNamedCast>();
        }

        public IReadOnlyList<PromptPlannedLine> Lines { get; }

        /// <summary>Every named cast resolved for this prompt.</summary>
        public IReadOnlyList<PromptNamedCast> NamedCast { get; }

        public int Count => Lines.Count;
        public PromptPlannedLine this[int index] => Lines[index];

        /// <summary>Every planned line's text, newline-joined, aligned by index with <see cref="Lines"/>.</summary>
        public string GetPromptText()
            => string.Join("\n", Lines.Select(l => l.Text));

        /// <summary>The plan with on-stage lines keeping their role and bubble rows when bubbled, and recast otherwise.</summary>
        public PromptLinePlan WithBubbles(IReadOnlyDictionary<int, int> bubbleRows)
        {
            var lines = new List<PromptPlannedLine>(Lines.Count);
            foreach (var line in Lines)
            {
                if (line.Role != PromptLineRole.OnStage)
                {
                    lines.Add(line);
                    continue;
                }

                // A line missing from the dictionary, or one with zero rows, counts as not
                // bubbled.
                bool bubbled = bubbleRows.TryGetValue(line.Index, out int rows) && rows > 0;
                lines.Add(new PromptPlannedLine(line.Index,
                    bubbled ? PromptLineRole.OnStage : PromptLineRole.Fallback, line.SpeakerId,
                    line.Identity, line.Colour, line.Side, line.Text,
                    bubbled ? rows : 0));
            }

            return new PromptLinePlan(lines, NamedCast);
        }
    }
}
