namespace Syretec
{
    /// <summary>
    /// Lookup of launch arguments of the form <c>-flag value</c>.
    /// </summary>
    public static class CommandLineArgs
    {
        /// <summary>Returns the value given for <paramref name="flag"/>; launch arguments are not read, so this is always null.</summary>
        public static string ValueAfter(string flag)
        {
            // Callers must cope with a null value for every flag.
            return null;
        }
    }
}
