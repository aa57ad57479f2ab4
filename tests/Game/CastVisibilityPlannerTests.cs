using System.Collections.Generic;
using Xunit;

namespace Tests.Game
{
    public class CastVisibilityPlannerTests
    {
        // The stage holds four figures. A pinned figure already standing keeps its place when a new
        // cast of four arrives, so only three of the new cast fit: the first listed are shown and the
        // last is left off, and the pinned figure is not hidden.
        [Fact]
        public void PinnedFigureKeepsItsPlaceWhenTheNewCastWouldFillTheStage()
        {
            var onStage = new[] { "guard" };
            var desired = new List<string> { "a", "b", "c", "d" };

            CastVisibilityPlanner.Plan plan = CastVisibilityPlanner.Resolve(
                onStage, desired, killed: null, revived: null,
                staysUnlisted: _ => false, pinned: id => id == "guard");

            Assert.Equal(new[] { "a", "b", "c" }, plan.Shows);
            Assert.Empty(plan.Hides);
            Assert.Empty(plan.Deaths);
        }
    }
}
