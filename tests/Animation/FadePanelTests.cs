using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests.Animation
{
    public class FadePanelTests
    {
        // Hiding the voting backdrop fades its image out over fadeSeconds (0.5 s, InOutSine) on the
        // engine's frames, and only when the fade has finished is the panel deactivated.
        [Fact]
        public void HidingFadesTheImageOutOverFramesThenDeactivatesThePanel()
        {
            EngineLoop.Reset();
            var go = new GameObject("FadePanel");
            var image = go.AddComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0.8f);
            var panel = go.AddComponent<FadePanel>();
            panel.SetShown(true);
            EngineLoop.Tick(0.6f);

            panel.SetShown(false);
            EngineLoop.Tick(0.25f);

            // Half way through an InOutSine fade the alpha is half way down.
            Assert.Equal(0.4f, image.color.a, 3);
            Assert.True(go.activeSelf);

            EngineLoop.Tick(0.25f);

            Assert.Equal(0f, image.color.a, 3);
            Assert.False(go.activeSelf);
            Assert.False(panel.IsShown);
        }
    }
}
