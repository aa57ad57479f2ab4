using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Deterministic selection for background scenery: which pool entries/tiles a room picks
/// must never depend on UnityEngine.Random consumption order. Hash and comparison are
/// stable across platforms, runs, and .NET/Mono versions.
/// </summary>
public static class GridDeterministicSelection
{
    const uint FnvOffsetBasis = 2166136261u;
    const uint FnvPrime = 16777619u;

    /// <summary>FNV-1a over the key list's culture-invariant string forms; stable index in [0, count).</summary>
    public static int Index(int count, params object[] keys)
    {
        if (count <= 0) return 0;
        int hash = ComputeHash(keys);
        // Mapping int.MinValue to 0 slightly biases that one hash toward index 0, which stays
        // deterministic.
        if (hash == int.MinValue) hash = 0; // Math.Abs(int.MinValue) overflows
        return Math.Abs(hash) % count;
    }

    /// <summary>
    /// Picks count items ranked by a hash of the keys plus each item's index (ties break on
    /// index), so the choice is stable. When count covers the whole list, every item is
    /// returned in its original order.
    /// </summary>
    public static List<T> Sample<T>(IReadOnlyList<T> items, int count, params object[] keys)
    {
        var result = new List<T>();
        if (items == null || items.Count == 0 || count <= 0) return result;
        // The whole list comes back unranked here, so the order differs from the hash ranking used
        // for smaller counts.
        if (count >= items.Count)
        {
            result.AddRange(items);
            return result;
        }
        var ranked = new List<(int hash, int index)>(items.Count);
        for (int i = 0; i < items.Count; i++)
            ranked.Add((ComputeHash(Append(keys, i)), i));
        // Ties on hash are broken by index so the order is total and the same on every run.
        ranked.Sort((a, b) => a.hash != b.hash ? a.hash.CompareTo(b.hash) : a.index.CompareTo(b.index));
        for (int i = 0; i < count; i++)
            result.Add(items[ranked[i].index]);
        return result;
    }

    static object[] Append(object[] keys, object extra)
    {
        int keyCount = keys != null ? keys.Length : 0;
        var appended = new object[keyCount + 1];
        if (keys != null)
            Array.Copy(keys, appended, keyCount);
        appended[keyCount] = extra;
        return appended;
    }

    /// <summary>FNV-1a over a string's UTF-16 code units; stable across platforms, runs, and .NET/Mono versions.</summary>
    public static uint Fnv1a(string text, uint hash = FnvOffsetBasis)
    {
        if (text != null)
        {
            foreach (char c in text)
            {
                // Each UTF-16 unit is folded in as a whole, not as separate bytes, so values
                // differ from byte-wise FNV-1a over UTF-8.
                hash ^= c;
                hash *= FnvPrime;
            }
        }
        return hash;
    }

    static int ComputeHash(object[] keys)
    {
        uint hash = FnvOffsetBasis;
        if (keys != null)
        {
            foreach (object key in keys)
            {
                // Invariant culture keeps numbers such as 1.5 formatting the same on every locale;
                // a null key hashes like the empty string.
                hash = Fnv1a(Convert.ToString(key, CultureInfo.InvariantCulture), hash);
                hash ^= 31u; // keep adjacent keys from colliding on concatenation ("1"+"23" vs "12"+"3")
                hash *= FnvPrime;
            }
        }
        // The unchecked cast can give negative values; Index folds them with Math.Abs.
        return (int)hash;
    }
}
