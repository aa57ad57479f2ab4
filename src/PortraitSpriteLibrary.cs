using System.Collections.Generic;
using Syretec;
using UnityEngine;

public static class PortraitSpriteLibrary
{
    private static readonly Dictionary<CharacterId, Sprite> cache = new();
    private static Sprite emptySlot;

    /// <summary>
    /// Synchronously loads every character portrait into the lookup cache, so later lookups
    /// never hit a portrait that has not loaded yet.
    /// </summary>
    public static void PreloadAll()
    {
        // Touches every character except None, so PreloadAll costs one synchronous Resources.Load
        // per character.
        foreach (CharacterId id in System.Enum.GetValues(typeof(CharacterId)))
        {
            if (id == CharacterId.None) continue;
            Get(id);
        }
    }

    public static Sprite Get(CharacterId id)
    {
        if (id == CharacterId.None) return null;

        // The cache may hold a null for characters that ship no art, so a hit must
        // fall through to the real load rather than returning that stored null.
        if (cache.TryGetValue(id, out var cached) && cached != null) return cached;

        var sprite = Resources.Load<Sprite>(GetResourcePath(id));
        // A null result is stored too, but it never counts as a hit, so every Get for such a
        // character reloads.
        cache[id] = sprite;
        return sprite;
    }

    public static Sprite EmptySlot
    {
        get
        {
            // A failed load is not remembered, so the empty-slot sprite is tried again on each
            // access until one loads.
            if (emptySlot == null)
            {
                emptySlot = Resources.Load<Sprite>(GetResourcePath(CharacterId.None));
            }
            return emptySlot;
        }
    }

    public static string ArtNameOf(CharacterId id)
    {
        // An aliased character shares another character's art, so both map to the same portrait
        // file.
        if (PortraitAliases.ArtOf.TryGetValue(id, out var art))
            id = art;
        string name = id.ToString();
        // A BOSS suffix is dropped so a boss uses its base character's portrait; for example a
        // name FOOBOSS loads the art FOO.
        return name.EndsWith("BOSS") ? name.Substring(0, name.Length - "BOSS".Length) : name;
    }

    private static string GetResourcePath(CharacterId id)
    {
        // Lower-cased so the enum name matches the portrait asset name under Resources/Portraits.
        return "Portraits/" + ArtNameOf(id).ToLowerInvariant();
    }
}
