namespace Syretec.Diagnostics
{
    public static partial class MainThreadProbe
    {
        /// <summary>Player-loop marker of the system that closes a frame's main-thread measurement.</summary>
        public struct FrameEnd
        {
        }
    }
}
