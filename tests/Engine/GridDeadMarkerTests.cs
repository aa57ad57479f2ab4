using System.Collections.Generic;
using Syretec.Dungeon;
using UnityEngine;
using Xunit;

// The engine stand-in keeps one world (like the engine's process), so tests that drive it must not run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests.Engine
{
    public class GridDeadMarkerTests
    {
        // The skull over a downed player spins 45 degrees a second about Y and bobs within 0.08 units of the
        // height it had when it was added, frame by frame on the engine's tick.
        [Fact]
        public void SkullSpinsAndBobsAroundItsRestingHeightOverFrames()
        {
            EngineLoop.Reset();
            var go = new GameObject("Skull");
            go.transform.localPosition = new Vector3(1f, 2f, 3f);
            go.AddComponent<GridDeadMarker>();

            var heights = new HashSet<float>();
            for (int frame = 0; frame < 50; frame++)
            {
                EngineLoop.Tick(0.02f);
                float y = go.transform.localPosition.y;
                Assert.InRange(y, 2f - 0.0801f, 2f + 0.0801f);
                heights.Add(y);
            }

            Assert.InRange(go.transform.localEulerAngles.y, 44.9f, 45.1f);
            Assert.True(heights.Count > 40);
            Assert.Equal(1f, go.transform.localPosition.x, 4);
            Assert.Equal(3f, go.transform.localPosition.z, 4);
        }
    }
}
