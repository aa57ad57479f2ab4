/*
 * Turns a turn's dialogue lines and the current stage into a PromptLinePlan. Each line becomes
 * narration when it has no speaker, on-stage when the stage holds its speaker, and off-stage
 * otherwise. Plan gathers every speaker in first-seen order, with the turn's lines before the
 * stage figures, and hands that list to SpeakerPalette.Assign for colours. It resolves each
 * identity once through a per-call cache, then picks sides and builds the named cast. Single
 * builds a one-line plan without the palette, using the first colour of the speaker's pair.
 */
using System;
using System.Collections.Generic;

namespace Syretec.ReadingPrompt
{
    public sealed class PromptLinePlanner
    {
        private readonly PromptSpeakerIdentityResolver identities;
        public PromptLinePlanner(PromptSpeakerIdentityResolver identities) { this.identities = identities; }

        /// <summary>
        /// Plans a single caption with an explicit speaker, no page. Without a speaker the line reads as
        /// narration; <paramref name="onStage"/> lets the caller place the line with the stage figure
        /// that speaks it.
        /// </summary>
        public static PromptLinePlan Single(string text, string speakerId, PromptSpeakerIdentity? speaker,
            PromptStageSpeaker onStage = null)
        {
            if (speaker == null)
            {
                return new PromptLinePlan(new[]
                {
                    new PromptPlannedLine(0, PromptLineRole.Narration, null, null, SpeakerColour.Red, PromptSide.Left, text, 0),
                }, null);
            }
            var colour = SpeakerPalette.PairFor(speaker.Value.CharacterId).Item1;
            // The line counts as on stage only when the given stage figure's id matches speakerId
            // exactly; otherwise it plays off stage on the left.
            bool recovered = onStage != null && !string.IsNullOrEmpty(speakerId) && onStage.Id == speakerId;
            return new PromptLinePlan(new[]
            {
                new PromptPlannedLine(0, recovered ? PromptLineRole.OnStage : PromptLineRole.OffStage, speakerId, speaker, colour,
                    recovered ? onStage.Side : PromptSide.Left, text, 0),
            }, null);
        }

        public PromptLinePlan Plan(IReadOnlyList<DialogueLine> lines, PromptStage stage)
        {
            if (lines == null) lines = Array.Empty<DialogueLine>();

            // Failed lookups are cached as null too, so each id reaches the resolver at most once
            // per Plan call.
            var resolved = new Dictionary<string, PromptSpeakerIdentity?>(StringComparer.Ordinal);
            PromptSpeakerIdentity? IdentityOf(string id)
            {
                if (string.IsNullOrEmpty(id)) return null;
                if (!resolved.TryGetValue(id, out var r))
                {
                    r = identities.TryResolve(id, out var the) ? (PromptSpeakerIdentity?)the : null;
                    resolved[id] = r;
                }
                return r;
            }

            // Every speaker that appears this turn or is on stage, in first-seen order.
            var order = new List<string>();
            foreach (DialogueLine line in lines)
            {
                string id = SpeakerOf(line);
                if (id != null && !order.Contains(id)) order.Add(id);
            }
            foreach (PromptStageSpeaker s in stage.Characters)
                if (!order.Contains(s.Id)) order.Add(s.Id);

            var ids = new List<(string, CharacterId)>(order.Count);
            // A speaker whose identity does not resolve falls back to the default CharacterId
            // value.
            foreach (string id in order) ids.Add((id, IdentityOf(id)?.CharacterId ?? 0));
            var colours = SpeakerPalette.Assign(ids);

            // Off-stage speakers alternate sides in order of appearance.
            var offStageOrder = new Dictionary<string, int>(StringComparer.Ordinal);

            var planned = new List<PromptPlannedLine>(lines.Count);
            for (int i = 0; i < lines.Count; i++)
            {
                string text = lines[i]?.text ?? string.Empty;
                string speaker = SpeakerOf(lines[i]);
                if (speaker == null)
                {
                    // Narration takes a fixed colour and the left side; i keeps the line's index
                    // in the input list.
                    planned.Add(new PromptPlannedLine(i, PromptLineRole.Narration, null, null, SpeakerColour.Red, PromptSide.Left, text, 0));
                    continue;
                }

                PromptStageSpeaker onStage = stage.Find(speaker);
                PromptSide side;
                if (onStage != null) side = onStage.Side;
                else
                {
                    // The rank is the number of distinct off-stage speakers seen before. The first
                    // gets rank 0 (Left), the second rank 1 (Right) and the third rank 2 (Left),
                    // and a repeat keeps its first side.
                    if (!offStageOrder.TryGetValue(speaker, out int rank)) { rank = offStageOrder.Count; offStageOrder[speaker] = rank; }
                    side = rank % 2 == 0 ? PromptSide.Left : PromptSide.Right;
                }

                // colours always has this key, because every non-null speaker was added to order
                // above.
                planned.Add(new PromptPlannedLine(i, onStage != null ? PromptLineRole.OnStage : PromptLineRole.OffStage,
                    speaker, IdentityOf(speaker), colours[speaker], side, text, 0));
            }

            var cast = new List<PromptNamedCast>();
            foreach (PromptStageSpeaker s in stage.Characters)
            {
                var id = IdentityOf(s.Id);
                string name = id?.DisplayName;
                // Stage figures with no resolved display name stay out of the cast, so NameSpans
                // has nothing to colour for them.
                if (!string.IsNullOrEmpty(name)) cast.Add(new PromptNamedCast(s.Id, name, colours[s.Id]));
            }

            return new PromptLinePlan(planned, cast);
        }

        /// <summary>
        /// A null line and an empty speaker string both read as no speaker, which makes the line
        /// narration.
        /// </summary>
        static string SpeakerOf(DialogueLine line) => string.IsNullOrEmpty(line?.speaker) ? null : line.speaker;
    }
}
