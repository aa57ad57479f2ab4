using System;
using System.Collections.Generic;

namespace Syretec
{
    /// <summary>
    /// Pads a <see cref="GuidedQuestClassifyResponse"/>'s question list out to the (player-count dependent) number asked, filling any
    /// question the model left empty with a preset prompt, and marks exactly one entry as the draw question.
    /// </summary>
    public static class GuidedQuestQuestionNormalizer
    {
        /// <summary>
        /// Localization keys used as fallback prompts when the model's question is missing its prompt.
        /// </summary>
        public const string FallbackStep2PromptKey = "guidedCustomQuest.fallbackStep2Prompt";
        /// <summary>
        /// The first two keys double as the step-specific fallbacks for the legacy two-step shape
        /// in EnforceLegacySteps.
        /// </summary>
        public const string FallbackStep3PromptKey = "guidedCustomQuest.fallbackStep3Prompt";
        public const string FallbackDrawPromptKey = "guidedCustomQuest.fallbackDrawRoundPrompt";
        public const string FallbackSubjectId = "guided_custom_quest_subject";

        /// <summary>
        /// Fallback prompt keys for text questions, used in order; the last one repeats once the list runs out.
        /// </summary>
        public static readonly string[] FallbackTextPromptKeys = { FallbackStep2PromptKey, FallbackStep3PromptKey, "guidedCustomQuest.fallbackTextPrompt3" };

        /// <summary>
        /// Returns a list of exactly <paramref name="requestedCount"/> questions (at least one) for this round. The response's
        /// `questions` list is used when present (null entries dropped), otherwise the legacy `step2`/`step3` pair. Missing
        /// slots are padded with empty text questions and extra ones trimmed. The entry at the (clamped) draw index becomes the
        /// draw question that votes on drawings; every other entry becomes a text question, and empty text questions get the
        /// fallback text prompts in order.
        /// </summary>
        public static List<GuidedQuestStepPayload> Normalize(GuidedQuestClassifyResponse response, int requestedCount, Func<string, string> localize)
        {
            if (localize == null)
            {
                // With the identity fallback, the raw key becomes the prompt text.
                localize = key => key; // identity fallback when no localization service is wired up (editor/tests)
            }

            // A zero or negative request still yields one question, so there is always a slot for
            // the draw question.
            var count = Math.Max(requestedCount, 1);
            var questions = new List<GuidedQuestStepPayload>();

            var drawIndex = 0;
            // The `questions` list wins over step2/step3 whenever it has any entries, even if
            // every entry is null.
            if (response?.questions != null && response.questions.Count > 0)
            {
                foreach (var question in response.questions)
                {
                    if (question != null)
                    {
                        questions.Add(question);
                    }
                }
                // The model's index is taken raw here; it is clamped only after padding and
                // trimming.
                drawIndex = response.drawQuestionIndex;
            }
            else if (response?.step2 != null && response.step3 != null)
            {
                // Legacy two-step response shape.
                questions.Add(response.step2);
                questions.Add(response.step3);
                // `drawOnStep == 3` means the step-3 slot is drawn, otherwise the step-2 slot.
                drawIndex = response.drawOnStep == 3 ? 1 : 0;
            }

            // Padding covers both a short model list and a response with neither shape, which ends
            // up as all fallback questions.
            while (questions.Count < count)
            {
                questions.Add(new GuidedQuestStepPayload
                {
                    narratorLine = "",
                    kind = "text",
                    voteOnDrawings = false,
                    drawing = EmptyDrawing(),
                });
            }
            if (questions.Count > count)
            {
                // Trimming drops the tail, so a draw index pointing past the end gets clamped onto
                // the last kept entry.
                questions.RemoveRange(count, questions.Count - count);
            }

            // For count 3, an index of 5 becomes 2 and -1 becomes 0, so exactly one entry is ever
            // the draw question.
            drawIndex = Math.Min(Math.Max(drawIndex, 0), count - 1);

            var fallbackTextPromptIndex = 0;
            for (var i = 0; i < questions.Count; i++)
            {
                var q = questions[i];
                if (i == drawIndex)
                {
                    q.voteOnDrawings = true;
                    FillDrawQuestion(q, localize);
                }
                else
                {
                    // The index stops at the last key, so a fourth empty text question reuses the
                    // third prompt.
                    var fallbackKey = FallbackTextPromptKeys[Math.Min(fallbackTextPromptIndex, FallbackTextPromptKeys.Length - 1)];
                    if (FillTextQuestion(q, fallbackKey, localize))
                    {
                        // Only questions that actually received a fallback advance the index, so
                        // the model's own prompts don't use up fallback keys.
                        fallbackTextPromptIndex += 1;
                    }
                }
            }

            return questions;
        }

        /// <summary>
        /// Legacy two-step helper for legacy-shape responses (<c>step2</c>/<c>step3</c> set): makes the step-2/step-3 shape
        /// explicit on the response object itself — one plain text prompt, the other a drawing. Step 3 is drawn only when the
        /// model already chose it (<c>drawOnStep == 3</c>); otherwise step 2 is drawn.
        /// </summary>
        public static void EnforceLegacySteps(GuidedQuestClassifyResponse response, Func<string, string> localize)
        {
            if (response?.step2 == null || response.step3 == null)
            {
                return; // not the legacy two-step response shape
            }
            if (localize == null)
            {
                localize = key => key;
            }

            // The variable is true whenever the model did not choose step 3, including an unset or
            // out-of-range drawOnStep, and then step 2 is drawn.
            var drawOnStep3 = response.drawOnStep != 3; // false when the model already chose step 3 for the drawing
            // This writes the choice back as exactly 2 or 3, so later readers see a normalized
            // value.
            response.drawOnStep = drawOnStep3 ? 2 : 3;
            FillTextQuestion(drawOnStep3 ? response.step3 : response.step2, drawOnStep3 ? FallbackStep3PromptKey : FallbackStep2PromptKey, localize);
            FillDrawQuestion(drawOnStep3 ? response.step2 : response.step3, localize);
        }

        private static bool FillTextQuestion(GuidedQuestStepPayload q, string fallbackKey, Func<string, string> localize)
        {
            // Any drawing data is cleared even when the prompt is kept, so a text question never
            // carries a drawing subject.
            q.kind = "text";
            q.voteOnDrawings = false;
            q.drawing = EmptyDrawing();
            if (!string.IsNullOrWhiteSpace(q.narratorLine))
            {
                // The return value tells Normalize whether a fallback key was used up.
                return false;
            }

            q.narratorLine = localize(fallbackKey);
            return true;
        }

        /// <summary>
        /// A draw question left empty by the model: default the narrator line to the fallback draw prompt, the drawing's
        /// subject to <see cref="FallbackSubjectId"/> (OptionType Named), and the players' prompt to the narrator line.
        /// </summary>
        private static void FillDrawQuestion(GuidedQuestStepPayload q, Func<string, string> localize)
        {
            q.kind = "draw";
            if (string.IsNullOrWhiteSpace(q.narratorLine))
            {
                q.narratorLine = localize(FallbackDrawPromptKey);
            }
            // The whole drawing is replaced only when its id is blank; a drawing with an id keeps
            // its own fields.
            if (q.drawing == null || string.IsNullOrWhiteSpace(q.drawing.id))
            {
                q.drawing = new GuidedQuestDrawingPayload
                {
                    id = FallbackSubjectId,
                    optionType = "Named",
                    combatantIds = new List<string>(),
                };
            }
            // This runs after the narrator fallback, so players always get at least the fallback
            // draw prompt.
            if (string.IsNullOrWhiteSpace(q.drawing.promptForPlayers))
            {
                q.drawing.promptForPlayers = q.narratorLine;
            }
        }

        private static GuidedQuestDrawingPayload EmptyDrawing() => new GuidedQuestDrawingPayload
        {
            id = "",
            optionType = "Named",
            combatantIds = new List<string>(),
            promptForPlayers = "",
        };
    }
}
