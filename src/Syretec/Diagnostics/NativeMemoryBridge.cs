namespace Syretec.Diagnostics
{
    /// <summary>
    /// The OS's memory numbers for this process. This build reports neither.
    /// </summary>
    public static class NativeMemoryBridge
    {
        /// <summary>-1 where the platform cannot report one.</summary>
        public static long AvailableBytes() => -1;

        /// <summary>
        /// Resident bytes of this process as the OS counts them. -1 where the platform cannot
        /// report one; then Unity's reserved memory is the best equivalent.
        /// </summary>
        public static long ResidentFootprintBytes() => -1;
    }
}
