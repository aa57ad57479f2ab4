namespace Syretec
{
    public static class ActionRestTier
    {
        /// <summary>
        /// Wire values are lower camelCase, unlike the ActionID values.
        /// </summary>
        public const string AtWill = "atWill";
        public const string Nap = "nap";
        public const string Camp = "camp";
    }
}
