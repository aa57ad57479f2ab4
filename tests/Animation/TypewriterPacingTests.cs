using Febucci.UI;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests.Animation
{
    public class TypewriterPacingTests
    {
        // A line paced to a 3 s voice clip types out over the engine's frames and reports itself
        // shown when the clip ends, not before: punctuation keeps the typewriter's own pauses and
        // the rest of the clip is spread over the other characters.
        [Fact]
        public void PacedLineFinishesTypingWhenTheClipEnds()
        {
            EngineLoop.Reset();
            var go = new GameObject("Line");
            var label = go.AddComponent<TextMeshProUGUI>();
            var animator = go.AddComponent<TextAnimator_TMP>();
            var typewriter = go.AddComponent<RenraVoTypewriterByCharacter>();
            bool shown = false;
            typewriter.onTextShowed.AddListener(() => shown = true);

            const string line = "Hello there. Go!";
            TypewriterPacing.Pace(typewriter, line, 3f);
            animator.textFull = line;

            for (int frame = 0; frame < 87; frame++) EngineLoop.Tick(1f / 30f); // 2.9 s
            Assert.False(shown);

            for (int frame = 0; frame < 6; frame++) EngineLoop.Tick(1f / 30f); // 3.1 s
            Assert.True(shown);
            Assert.True(label.maxVisibleCharacters >= line.Length);
            Assert.Equal(line, label.text);
        }
    }
}
