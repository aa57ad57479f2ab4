using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.ReadingPrompt
{
    /// <summary>One scene panel's picture: the characters on it, each id once,
    /// and the panel-local rectangles the text must keep clear of.
    ///
    /// Nothing here names Unity's `Transform`, `Renderer` or `SpriteRenderer`.</summary>
    public sealed class PromptStage
    {
        /// <summary><c>byId</c> is one ordinal dictionary whose keys are exactly
        /// the ids of <c>Characters</c>.</summary>
        readonly Dictionary<string, PromptStageSpeaker> byId =
            new Dictionary<string, PromptStageSpeaker>(StringComparer.Ordinal);

        /// <summary>
        /// A null character list or keepClear counts as empty. Null speakers and those with a null
        /// or empty id are dropped, and when an id repeats the first speaker wins.
        /// </summary>
        public PromptStage(float canvasHeight,
            IEnumerable<PromptStageSpeaker> characters,
            IReadOnlyList<Rect> keepClear = null)
        {
            CanvasHeight = canvasHeight;
            KeepClear = keepClear ?? Array.Empty<Rect>();
            var kept = new List<PromptStageSpeaker>();
            foreach (var character in characters ?? Array.Empty<PromptStageSpeaker>())
            {
                // Skipping these rather than throwing keeps byId and Characters in step, so every
                // kept speaker has exactly one key.
                if (character == null || string.IsNullOrEmpty(character.Id)
                    || byId.ContainsKey(character.Id))
                {
                    continue;
                }
                byId[character.Id] = character;
                kept.Add(character);
            }
            Characters = kept;
        }

        /// <summary>A stage with no characters and nothing to keep clear.</summary>
        public static PromptStage Empty(float canvasHeight) =>
            new PromptStage(canvasHeight, null, null);

        /// <summary>The panel's height.</summary>
        public float CanvasHeight { get; }

        /// <summary>The speakers, in the order given, each id once.</summary>
        public IReadOnlyList<PromptStageSpeaker> Characters { get; }

        /// <summary>Panel-local rectangles the text must keep clear of.</summary>
        public IReadOnlyList<Rect> KeepClear { get; }

        /// <summary>Returns this stage with extra rectangles added after <see cref="KeepClear"/>.</summary>
        public PromptStage KeepingClear(IReadOnlyList<Rect> more)
        {
            // With nothing to add, the same instance comes back, so callers can't count on getting
            // a new stage.
            if (more == null || more.Count == 0)
            {
                return this;
            }
            var merged = new List<Rect>(KeepClear);
            merged.AddRange(more);
            // Characters goes back through the constructor's filter, which keeps them all because
            // they were filtered already.
            return new PromptStage(CanvasHeight, Characters, merged);
        }

        /// <summary>
        /// A null id returns null before the lookup, because Dictionary throws on a null key.
        /// </summary>
        public PromptStageSpeaker Find(string id) =>
            id != null && byId.TryGetValue(id, out var match) ? match : null;
    }
}
