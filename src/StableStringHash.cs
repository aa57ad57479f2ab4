// Deterministic string hash, stable across platforms and runtimes — unlike
// string.GetHashCode.
public static class StableStringHash
{
    public static int Hash(string value)
    {
        unchecked
        {
            // Null and empty strings both hash to 23.
            int hash = 23;
            if (value != null)
            {
                for (int index = 0; index < value.Length; index++)
                {
                    // Unchecked, so long strings wrap around instead of throwing on overflow.
                    hash = (hash * 31) + value[index];
                }
            }

            return hash;
        }
    }
}
