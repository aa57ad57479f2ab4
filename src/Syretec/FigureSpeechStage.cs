using System.Collections.Generic;
using UnityEngine;
using Syretec.Dungeon;
using Syretec.ReadingPrompt;

namespace Syretec
{
    /// <summary>
    /// A real stage figure's speech placement only: staging, boxes, and clear
    /// rects are taken from the bound Spine figure and its canvas.
    /// </summary>
    public static class FigureSpeechStage
    {
        public static PromptStageReader Create(string speakerId, SpineUICharacterRepresentation figure, CharacterId character, AnswerSlot card, PromptUIHandler prompt)
        {
            // Resolves only this speaker and only while its figure is active; any other id, or a
            // hidden figure, gives null.
            var locator = new StageSpeakerLocator(id => id == speakerId && figure != null && figure.isActiveAndEnabled ? figure : null, false);
            string[] cast = { speakerId };
            // Reused on every query to avoid a new list each frame; the callback returns a copy
            // through ToArray.
            var clear = new List<Rect>(3);
            return new PromptStageReader(
                locator,
                () => cast,
                id => id == speakerId ? character : CharacterId.None,
                () => prompt.CanvasSpace,
                () =>
                {
                    clear.Clear();
                    RectTransform space = prompt.CanvasSpace;
                    // With no canvas there is no frame to measure against, so nothing is kept
                    // clear.
                    if (space == null) return clear.ToArray();
                    if (card != null && card.isActiveAndEnabled)
                        clear.Add(PaperOf(card, space));
                    if (prompt.IsVisible)
                        clear.Add(Rect.MinMaxRect(120f, 0, 1800f, prompt.WordsBottom + 16));
                    // A narrow column from the frame's bottom up to the
                    // speaker's head stays clear too.
                    if (locator.TryLocate(speakerId, space, out var placement))
                    {
                        Vector2 head = PromptStageSpeaker.ToFrame(placement.Head, space.rect);
                        // Two units wide, so bubbles are kept off the line between the speaker's
                        // head and the frame bottom.
                        clear.Add(Rect.MinMaxRect(head.x - 1, 0, head.x + 1, head.y));
                    }
                    return clear.ToArray();
                },
                false,
                null
            );
        }

        public static Rect PaperOf(AnswerSlot card, RectTransform space)
        {
            // Measures the card at its resting pose, so the clear rect does not follow its
            // entrance motion.
            return GridSpeechStage.FrameRectOf(card.transform, card.CardAtRest, space);
        }

        // The speaker's speech bubbles over the credits, drawn one sorting
        // step above the prompt's canvas.
        public static GridSpeechBubbles Bubbles(PromptUIHandler prompt, string speakerId, SpineUICharacterRepresentation figure, CharacterId character, AnswerSlot card)
        {
            if (prompt == null) return null;
            var stage = Create(speakerId, figure, character, card, prompt);
            var bubbles = GridSpeechBubbles.Create(prompt, stage, null);
            var creditsCanvas = prompt.CanvasSpace != null ? prompt.CanvasSpace.GetComponent<Canvas>() : null;
            // Without the prompt's canvas there is no sorting order to place the bubbles above, so
            // they keep the default.
            if (bubbles == null || creditsCanvas == null) return bubbles;
            // The bubbles get their own canvas, sorted just above the prompt's.
            var bubbleCanvas = bubbles.GetComponent<Canvas>();
            if (bubbleCanvas == null) bubbleCanvas = bubbles.gameObject.AddComponent<Canvas>();
            // overrideSorting must be set or the sortingOrder below is ignored and the bubbles
            // take the parent canvas's order.
            bubbleCanvas.overrideSorting = true;
            bubbleCanvas.sortingOrder = creditsCanvas.sortingOrder + 1;
            return bubbles;
        }
    }

    /// <summary>
    /// A speech bubble text that never stretches the box it sits in: the
    /// preferred width is the natural single-line width, capped at
    /// <see cref="maxWidth"/> (longer captions wrap).
    /// </summary>
    [ExecuteAlways]
    [RequireComponent(typeof(UnityEngine.UI.LayoutElement))]
    public class MaxWidthBubbleText : MonoBehaviour
    {
        [SerializeField] float maxWidth = 200f;

        TMPro.TMP_Text text;
        UnityEngine.UI.LayoutElement layoutElement;
        string lastText;

        void OnEnable()
        {
            text = GetComponent<TMPro.TMP_Text>();
            layoutElement = GetComponent<UnityEngine.UI.LayoutElement>();
            Apply();
        }

        /// <summary>
        /// Polls the text each frame so changes made by any other script also reset the width.
        /// </summary>
        void Update()
        {
            // Re-apply whenever the text has changed.
            if (text != null && text.text != lastText) Apply();
        }

        public void Apply()
        {
            if (text == null || layoutElement == null) return;
            // Wrapping must stay on for text wider than maxWidth to break onto more lines instead
            // of overflowing.
            text.enableWordWrapping = true;
            // The unconstrained width is the line's own width.
            float line = text.GetPreferredValues(text.text, float.PositiveInfinity, float.PositiveInfinity).x;
            // A 300-wide caption gets 200 with the default cap and wraps; a 120-wide caption keeps
            // its 120.
            layoutElement.preferredWidth = Mathf.Min(line, maxWidth);
            lastText = text.text;
            // Marks the parent layout for a rebuild so the bubble box picks up the new preferred
            // width.
            UnityEngine.UI.LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
        }
    }
}
