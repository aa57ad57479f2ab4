/*
 * Immutable value holding one countdown update: whether the displayed seconds changed, the seconds
 * to display, and whether a tick sound should play.
 */
namespace Syretec.VoteCombat.Core
{
    public readonly struct CountdownTick
    {
        public CountdownTick(bool displayChanged, int displaySeconds, bool shouldPlayTickSfx)
        {
            DisplayChanged = displayChanged;
            DisplaySeconds = displaySeconds;
            ShouldPlayTickSfx = shouldPlayTickSfx;
        }

        public bool DisplayChanged { get; }
        public int DisplaySeconds { get; }
        public bool ShouldPlayTickSfx { get; }
    }
}
