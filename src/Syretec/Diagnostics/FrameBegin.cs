namespace Syretec.Diagnostics
{
    public static partial class MainThreadProbe
    {
        /// <summary>Player-loop marker of the system that opens a frame's main-thread measurement.</summary>
        public struct FrameBegin
        {
        }
    }
}
